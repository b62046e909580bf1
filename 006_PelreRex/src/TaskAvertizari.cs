using Microsoft.Data.SqlClient;
using System.Data;
using System.Threading.Tasks;

namespace PelreRex
{
    /// <summary>
    /// Un  task trebuie sa detina si sa implementeze obligatoriu metoda Run()
    /// </summary>
    internal class TaskAvertizari : TaskMain
    {
        protected override Task Run()
        {
            //Avem de parcurs un datatable de societati, deoarece se selecteza din SQL societatile ce trebuiesc avertizate
            //Pentru fiecare societate aleasa se apeleaza procedura care genereaza mesajele
            DataTable dtSocietati = _taskInfo.GetSocietatiTask();
            if (dtSocietati.Rows.Count == 0)
            {
                _log.Information("Nu exista societati selectate.");
                return Task.CompletedTask;
            }

            // Every selected company is handled in turn.
            foreach (DataRow row in dtSocietati.Rows)
            {
                string denSoc = row.Field<string>("denumire").Trim();
                ILogger log = _log.ForContext("Societate", denSoc);
                // The call is skipped when the company's database is updating or not updated.
                if (Utile.IsUpdatingOrNotUpdated(denSoc, log)) { continue; }

                SqlParameter[] pars = [new("@id_task", _taskInfo.Id)];
                // The procedure is looked up in the company's own database, with any ']' in the name
                // doubled.
                Sql.ExecuteNonQuery($"[{denSoc.Replace("]", "]]")}].dbo.Tasks_GenereazaAvertizari", pars, CommandType.StoredProcedure);
            }

            return Task.CompletedTask;
        }
    }
}
