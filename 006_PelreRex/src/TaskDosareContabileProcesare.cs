/*
 * Repeatedly finds companies whose accounting file is valid, active and marked for processing, and
 * runs each company's processing stored procedure on its own thread-pool task. It waits for all of
 * them before the next interval. Companies that Utile.IsUpdatingOrNotUpdated reports are skipped.
 * Each company's errors are logged with its name attached.
 */
using Serilog;
using System.Data;

namespace PelreRex
{
    internal class TaskDosareContabileProcesare : TaskMain
    {
        protected override async Task Run()
        {
            while (!_token.IsCancellationRequested)
            {
                // A new pass starts only after every company has finished and
                // TaskManager.IntervalWorkerPermanent has elapsed.
                await Task.WhenAll(
                    DosareContabileProcesare(),
                    Task.Delay(TaskManager.IntervalWorkerPermanent, _token)
                );
            }
        }

        private async Task DosareContabileProcesare()
        {

            try
            {
                DataTable dtSocietati = Sql.ExecuteQuery(@"SELECT TRIM(s.denumire) AS [societate] FROM [XECUTIVE].[dbo].[dosare_contabile] d INNER JOIN [XECUTIVE].[dbo].[societati] s WITH (NOLOCK) ON d.db_guid = s.db_guid AND d.valid = 1 AND d.activ = 1 AND d.deprocesat = 1");
                int societatiCount = dtSocietati.Rows.Count;

                if (societatiCount == 0)
                    return;

                // Cream un task pt fiecare societate 
                List<Task> taskList = new List<Task>(dtSocietati.Rows.Count);

                foreach (DataRow dr in dtSocietati.Rows)
                {
                    // The foreach variable is fresh on each iteration, so every task reads its own
                    // row.
                    taskList.Add(Task.Run(() =>
                    {
                        ProceseazaSocietate(dr["societate"].ToString());

                    }));
                }

                await Task.WhenAll(taskList);
            }
            catch (AggregateException ae)
            {
                foreach (var innerEx in ae.InnerExceptions)
                {
                    _log.Error(ae, "{V}", ae.Message);
                }
                return;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
            }

        }

        private void ProceseazaSocietate(string societate)
        {
            var _log = this._log.ForContext("Societate", societate);

            try
            {
                if (_token.IsCancellationRequested)
                    return;

                if (Utile.IsUpdatingOrNotUpdated(societate, _log))
                    return;

                // The company name is bracket-quoted with closing brackets doubled, and the
                // procedure runs in that company's database.
                Sql.ExecuteNonQuery("[" + societate.Replace("]", "]]") + "].dbo.Tasks_DosarContabil_procesare", commandType: CommandType.StoredProcedure);
            }
            catch (Microsoft.Data.SqlClient.SqlException ex)
            {
                var eroare = ex.Message;

                var mesajIndex = eroare.IndexOf("Message: ");
                // SQL errors keep only the text after the first "Message: " marker. For example,
                // "X Message: Lipsa date" becomes "Lipsa date". A marker at position 0 is left as
                // it is.
                if (mesajIndex > 0)
                {
                    var lungimeString = "Message: ".Length;
                    eroare = eroare.Substring(mesajIndex + lungimeString);
                }

                _log.Error(ex, "Eroare procesare: {str}", eroare);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Eroare procesare: {str}", ex.Message);
            }
        }
    }
}
