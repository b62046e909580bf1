using Microsoft.Data.SqlClient;
using System.Data;

namespace PelreRex
{
    /// <summary>
    /// For each company of the task, runs one procedure of the company database (TaskRapoarte, TaskReges);
    /// a company that fails is notified under the given subject.
    /// </summary>
    internal abstract class TaskProceduraSocietati(string procedura, string subiect) : TaskMain
    {
        protected override Task Run()
        {
            DataTable dtSocietati = _taskInfo.GetSocietatiTask();
            if (dtSocietati.Rows.Count == 0)
            {
                _log.Information("Nu exista societati selectate.");
                return Task.CompletedTask;
            }

            foreach (DataRow rowSocietate in dtSocietati.Rows)
            {
                if (_token.IsCancellationRequested)
                {
                    break;
                }
                string denSoc = rowSocietate.Field<string>("denumire").Trim();
                ILogger log = _log.ForContext("Societate", denSoc);
                try
                {
                    if (Utile.IsUpdatingOrNotUpdated(denSoc, log)) { continue; }

                    SqlParameter[] pars = [new("@id_task", _taskInfo.Id)];
                    Sql.ExecuteNonQuery($"[{denSoc.Replace("]", "]]")}].dbo.{procedura}", pars, CommandType.StoredProcedure);
                }
                catch (Exception ex)
                {
                    // A failing company is logged and notified, and the next one still runs.
                    log.Error(ex, "{V}", ex.Message);
                    Utile.Notificare(_taskInfo, subiect, ex.Message, TipLog.Error, denSoc, "", true);
                }
            }
            return Task.CompletedTask;
        }
    }
}
