/*
 * Asks an update server which patches exist for the installed version and license code, logs them,
 * and passes the raw JSON response to a stored procedure. Run clears last_run_date of the 'PAT'
 * tasks row and makes one request at start. It then calls VerificaPatch every
 * TaskManager.IntervalWorkerPermanent. A new request is made when that row's date has been reset
 * or an hour has passed since the last attempt. Only a fully successful GetPatchVersion stamps
 * last_run_date, and ExecutaAcum reads that date back.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace PelreRex
{
    internal class TaskDescarcarePatch : TaskMain
    {
        /// <summary>
        /// Set after the no-license message is logged, so the message appears once for each period
        /// without a license; cleared as soon as a license code is read again.
        /// </summary>
        bool _mesajLicenteNeactivate;
        /// <summary>
        /// Stopwatch timestamp of the last attempt; VerificaPatch compares the time elapsed since
        /// it against one hour.
        /// </summary>
        long _startingTimeStamp = 0;
        /// <summary>
        /// True while a reset row has already been handled, so a failed attempt on that row is not
        /// repeated every interval but waits for the hourly retry; cleared once the row is no
        /// longer reset.
        /// </summary>
        bool _resetTratat;

        protected override async Task Run()
        {
            Sql.ExecuteNonQuery($@"UPDATE xecutive.dbo.tasks SET last_run_date = NULL WHERE type = 'PAT'"); //fortam o rulare la primul run
            // If this first call fails, last_run_date stays NULL, so the first VerificaPatch sees
            // a reset row with _resetTratat false and tries again right away.
            await GetPatchVersion();
            _startingTimeStamp = Stopwatch.GetTimestamp();

            while (!_token.IsCancellationRequested)
            {
                // WhenAll waits for both tasks, so each cycle lasts at least the interval even
                // when the check is quick, and a slow check pushes back the next one.
                await Task.WhenAll(
                    VerificaPatch(),
                    Task.Delay(TaskManager.IntervalWorkerPermanent, _token)
                    );

            }
        }

        async Task VerificaPatch()
        {
            try
            {
                // Runs once when the tasks row was reset (null or 1900-01-01 last_run_date) or one
                // hour has passed since the last attempt. The timestamp is reset even when
                // GetPatchVersion failed, because it logs its own errors instead of throwing.
                bool executaAcum = ExecutaAcum();
                if (!executaAcum)
                    _resetTratat = false;
                if ((executaAcum && !_resetTratat) || Stopwatch.GetElapsedTime(_startingTimeStamp).TotalHours >= 1)
                {
                    await GetPatchVersion();
                    _startingTimeStamp = Stopwatch.GetTimestamp();
                    _resetTratat = executaAcum;
                }

            }
            catch (Exception ex) { _log.Error(ex, "{V}", ex.Message); }
        }

        static bool ExecutaAcum()
        {
            // Yields 1 only when the 'PAT' row has a NULL or 1900-01-01 date; with no matching row
            // the scalar is null, hence false.
            int? nr = Sql.ExecuteScalar<int?>($"SELECT 1 FROM xecutive.dbo.tasks WHERE type = 'PAT' AND NULLIF(last_run_date, '1900-01-01') IS NULL");
            if (nr == null)
                return false;

            return true;
        }

        async Task GetPatchVersion()
        {
            try
            {
                string codact = Sql.ExecuteScalar<string>($@"SELECT cod FROM xecutive.dbo.codact");
                // With no license code there is nothing to ask for; the method returns without
                // touching last_run_date.
                if (string.IsNullOrWhiteSpace(codact))
                {
                    if (!_mesajLicenteNeactivate)
                    {
                        _log.Information($"Nu exista licente activate");
                        _mesajLicenteNeactivate = true;
                    }
                    return;
                }
                _mesajLicenteNeactivate = false;
                _log.Information("Verific existenta patch-urilor noi");

                var client = Program.HttpClientFactory.CreateClient("patch");

                byte[] bytes = Encoding.UTF8.GetBytes("PATCH_USER:PATCH_PASSWORD");

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(bytes));

                // The request path carries the installed version number and the license code.
                int versiune = Utile.GetVersiune("xecutive");

                HttpResponseMessage resp = await client.GetAsync($"https://updates.example:44301/patch/ver/{versiune}/{codact}");
                string textRasp = await resp.Content.ReadAsStringAsync();

                // An error response becomes an exception. Its message is the server's 'detail'
                // text, cut to start at 'Message: ' when present, or else the raw JSON. The catch
                // below logs it and last_run_date is left unchanged. A failed status with an empty
                // body goes on to the parse below, which throws on empty text.
                if (!resp.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(textRasp))
                {
                    var respDoc = JsonDocument.Parse(textRasp);
                    if (respDoc.RootElement.TryGetProperty("detail", out var detaliiMesaj))
                    {
                        string mesaj = detaliiMesaj.GetString();
                        int pozMesaj = mesaj?.IndexOf("Message: ") ?? -1;
                        if (pozMesaj >= 0)
                            mesaj = mesaj.Substring(pozMesaj);
                        throw new Exception(mesaj);
                    }
                    else
                        throw new Exception(respDoc.RootElement.GetRawText());
                }

                var radacinaRaspuns = JsonDocument.Parse(textRasp).RootElement;
                if (radacinaRaspuns.TryGetProperty("Patch", out JsonElement patchuri))
                {
                    StringBuilder listaPatchuri = new();
                    listaPatchuri.AppendLine("Am descarcat noutatile pentru patch-urile:");
                    foreach (JsonElement patch in patchuri.EnumerateArray())
                    {
                        int patchVersiune = patch.GetProperty("Versiune").GetInt32();
                        string patchData = patch.GetProperty("Data_publicare").GetDateTime().ToString("dd.MM.yyyy HH:mm.ss");

                        // Versiune packs year, version and patch into decimal groups of three
                        // digits. For 25012003: year 25, anVersiunePatch 25012, version 25012 -
                        // 25000 = 12, patch 25012003 - 25012000 = 3, logged as 25.12.3.
                        int anPatch = patchVersiune / 1000000;
                        int anVersiunePatch = patchVersiune / 1000;
                        int versiunePatch = anVersiunePatch - (anPatch * 1000);
                        int patchPatch = patchVersiune - (anVersiunePatch * 1000);

                        listaPatchuri.AppendLine($"{anPatch}.{versiunePatch}.{patchPatch} ({patchData})");

                    }
                    // TrimEnd drops the line break left by the last AppendLine.
                    _log.Information("{mesaj}", listaPatchuri.ToString().TrimEnd(['\r', '\n']));
                }

                // The whole response text is stored even when it has no 'Patch' array;
                // last_run_date is stamped only after the procedure succeeds.
                SqlParameter[] sqlParams = [new SqlParameter("@patchContent", textRasp)];
                Sql.ExecuteNonQuery($"xecutive.dbo.Tasks_Patch_AddInfo", sqlParams, CommandType.StoredProcedure);
                Sql.ExecuteNonQuery($"UPDATE xecutive.dbo.tasks SET last_run_date = GETDATE() WHERE type = 'PAT'");
            }
            catch (Exception ex) { _log.Error(ex, "{V}", ex.Message); }
        }

    }
}
