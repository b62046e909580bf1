/*
 * Runs a periodic collection pass until the task's token is cancelled. Each pass asks the
 * [xecutive] procedure Tasks_colectare_nc_get which companies are queued. It then runs each
 * company's own Tasks_Colectare_NC procedure, inline for a single company and through
 * Parallel.ForEachAsync for several. Every company handled by ProceseazaSocietate ends by clearing
 * its data_start in [xecutive].[dbo].[tasks_colectare_nc], whatever the outcome.
 */
using Microsoft.Data.SqlClient;
using System.Data;

namespace PelreRex
{
    internal class TaskColectareNoteContabile : TaskMain
    {
        protected override async Task Run()
        {
            while (!_token.IsCancellationRequested)
            {
                // The pass waits for both the collection and the interval delay. A short pass
                // still waits out IntervalWorkerPermanent, while a pass longer than the interval
                // starts the next one right away. Cancelling during the delay ends this await with
                // a TaskCanceledException that leaves Run.
                await Task.WhenAll(ColectareNoteContabile(), Task.Delay(TaskManager.IntervalWorkerPermanent, _token));
            }
        }

        private async Task ColectareNoteContabile()
        {
            try
            {
                #region Verificam coada si actualizam structura pt colectare
                // Size -1 makes @mesaj a varchar(max) output parameter. Its value can only be read
                // after the procedure has run.
                SqlParameter[] parameters = [new("@mesaj", SqlDbType.VarChar, -1, ParameterDirection.Output, false, 0, 0, null, DataRowVersion.Default, "")];
                DataTable dtColectareSocietati = Sql.ExecuteQuery($"[xecutive].[dbo].[Tasks_colectare_nc_get]", parameters, CommandType.StoredProcedure);
                string mesajOut = parameters[0].Value.ToString();
                // A non-empty message from the procedure is only logged; the returned rows still
                // drive the pass.
                if (mesajOut != "")
                {
                    _log.Information("Rezultat Tasks_colectare_nc_get: {V}", mesajOut);
                }

                // No queued companies ends the pass here, which also guarantees that societati[0]
                // exists further down.
                if (dtColectareSocietati.Rows.Count == 0)
                    return;
                #endregion

                // Distinct on the anonymous type compares both id_soc and the trimmed name, so
                // duplicate rows for one company run it only once.
                var societati = dtColectareSocietati.AsEnumerable().Select(r => new
                {
                    id_soc = Convert.ToInt32(r["id_soc"]),
                    den_soc = r["den_societate"].ToString().Trim()
                }).Distinct().ToArray();

                string joinSocs = string.Join(", ", societati.Select(x => x.den_soc));

                _log.Information("Start colectare societati: {V}...", joinSocs);

                if (societati.Length > 1)
                {
                    // Companies run concurrently with the default degree of parallelism. The body
                    // is synchronous, so each worker stays busy for the whole stored procedure
                    // call.
                    await Parallel.ForEachAsync(societati, (soc, _token) =>
                    {
                        ProceseazaSocietate(soc.id_soc, soc.den_soc);

                        return ValueTask.CompletedTask;
                    });
                }
                else
                    ProceseazaSocietate(societati[0].id_soc, societati[0].den_soc);

                _log.Information("Sfarsit colectare societati: {V}", joinSocs);
            }
            catch (AggregateException ex)
            {
                // Errors that escape as an AggregateException are logged one entry per inner
                // exception. Per-company errors are already caught inside ProceseazaSocietate.
                foreach (var innerEx in ex.InnerExceptions)
                {
                    _log.Error(innerEx, "{V}", innerEx.Message);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
            }
        }

        private void ProceseazaSocietate(int idSoc, string denSoc)
        {
            // Every entry written through this logger carries a Societate property with the
            // company name.
            ILogger log = _log.ForContext("Societate", denSoc);

            try
            {
                if (_token.IsCancellationRequested)
                    return;

                // The company is skipped when Utile.IsUpdatingOrNotUpdated returns true, and the
                // finally below still clears its data_start.
                if (Utile.IsUpdatingOrNotUpdated(denSoc, log))
                    return;

                log.Information("Start colectare societate [{denSoc}]...", denSoc);

                // The procedure runs in the company's own database, named by den_soc, and receives
                // the company id as @id_soc.
                Sql.ExecuteNonQuery($"[{denSoc}].dbo.Tasks_Colectare_NC", new SqlParameter[] { new SqlParameter("@id_soc", idSoc) }, CommandType.StoredProcedure);

                log.Information("Sfarsit colectare societate [{denSoc}]", denSoc);
            }
            catch (SqlException ex)
            {
                string eroare = ex.Message;
                // Keeps only the text after the first "Message: " marker, so "A. Message: B"
                // becomes "B". The test is > 0, so a message that starts with the marker is logged
                // whole.
                int indexMsg = eroare.IndexOf("Message: ");
                if (indexMsg > 0)
                {
                    int indexPlus = "Message: ".Length;
                    eroare = eroare.Substring(indexMsg + indexPlus);
                }

                log.Error(ex, "([{denSoc}]) Eroare colectare: {str}", denSoc, eroare);
            }
            catch (Exception ex)
            {
                log.Error(ex, "([{denSoc}]) Eroare colectare: {str}", denSoc, ex.Message);
            }
            finally
            {
                // Runs on every path, including cancellation, the skip and errors, so this id_soc
                // never keeps a data_start value after its turn.
                Sql.ExecuteNonQuery($"UPDATE [xecutive].[dbo].[tasks_colectare_nc] SET data_start = NULL WHERE id_soc = {idSoc} AND data_start IS NOT NULL", null, CommandType.Text);
            }
        }
    }
}
