/*
 * Runs the task's stored procedure in the database named after the task's first selected company
 * and logs each message row it returns. Work is synchronous and a completed task is returned.
 * Nothing runs when no company is selected or when Utile.IsUpdatingOrNotUpdated returns true.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace PelreRex
{
    internal class TaskProceduri : TaskMain
    {
        protected override Task Run()
        {
            // Care e compania?
            var societati = _taskInfo.GetSocietatiTask();
            if (societati.Rows.Count == 0)
            {
                _log.Information("Task-ul nu are o societate selectata");
                return Task.CompletedTask;
            }

            // Only the first selected company is used; any others are ignored.
            var den_soc = societati.Rows[0].Field<string>("denumire").Trim();
            if (Utile.IsUpdatingOrNotUpdated(den_soc, _log))
            {
                return Task.CompletedTask;
            }

            // Executa procedura
            var parameters = new[] { new SqlParameter("@id_task", _taskInfo.Id) };
            using var dt = Sql.ExecuteQuery($"[{den_soc.Replace("]", "]]")}].dbo.Tasks_Proceduri", parameters, CommandType.StoredProcedure);

            for (var i = 0; i < dt.Rows.Count; i++)
            {
                _log.Information("{mesaj}", dt.Rows[i]["mesaj"].ToString().Trim());
            }

            return Task.CompletedTask;
        }
    }
}
