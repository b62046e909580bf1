/*
 * Sends payment proposals for each company selected on the task to a bank payments API, then
 * records the returned signing link in that company's database. Run first requires selected
 * companies, an activated licence code and a licence holder for this task, and builds a client
 * code from them. Per company, a stored procedure yields one JSON payload per row; each payload is
 * posted, and on success the session URL goes to a second procedure whose optional message is
 * logged.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace PelreRex
{
    internal class TaskPlati : TaskMain
    {
        protected override async Task Run()
        {
            var societati = _taskInfo.GetSocietatiTask();

            if (societati.Rows.Count == 0) { _log.Information("Nu au fost selectate societăți"); return; }

            var codLicenta = Sql.ExecuteScalar<string>("SELECT cod FROM xecutive.dbo.codact WHERE id = 1");
            if (string.IsNullOrWhiteSpace(codLicenta)) { _log.Information("Nu exista licente activate"); return; }

            var parameters = new[] { new SqlParameter("@id", _taskInfo.Id) };
            var licenta = Sql.ExecuteScalar<string>("SELECT cod_licenta FROM xecutive.dbo.tasks WHERE id = @id", parameters);
            if (string.IsNullOrWhiteSpace(licenta)) { _log.Information("Nu există detinator de licență pentru acest task"); return; }

            // Joins the first five and next three characters of the activated code with the first
            // five characters of the task's licence, e.g. "ABCDEFGHXY" and "12345678" give
            // "ABCDE-FGH-12345". Either code being shorter throws here, outside the per-company
            // try, so Run ends before any company is handled.
            var codClient = $"{codLicenta[..5]}-{codLicenta.Substring(5, 3)}-{licenta[..5]}";

            foreach (System.Data.DataRow soc in societati.Rows)
            {
                var denSocietate = soc["denumire"].ToString()!.Trim();
                var logSoc = _log.ForContext("Societate", denSocietate);

                // An exception anywhere below abandons the remaining rows of this company only;
                // the loop then continues with the next company.
                try
                {
                    var parameters1 = new[] { new SqlParameter("@cod_client", codClient) };
                    // Doubling ] keeps the company name a single bracketed database identifier,
                    // e.g. A]B becomes [A]]B]. The procedure runs in that database and returns one
                    // row per proposal.
                    var table = Sql.ExecuteQuery($"[{denSocietate.Replace("]", "]]")}].dbo.Tasks_Generare_Propuneri_Plata", parameters1, System.Data.CommandType.StoredProcedure);
                    var http = Program.HttpClientFactory.CreateClient("plati");

                    foreach (System.Data.DataRow rowProp in table.Rows)
                    {
                        using var content = new StringContent(rowProp["JSONResult"].ToString()!.Trim(), Encoding.UTF8, "application/json");
                        using var response = await http.PostAsync("https://banks.api.pionier.ro/payments", content);

                        var responseString = await response.Content.ReadAsStringAsync();

                        // The body is parsed before the status check because the error message is
                        // read from it too. A non-JSON body throws into the company-level catch.
                        using var jsonDocument = JsonDocument.Parse(responseString);

                        if (!response.IsSuccessStatusCode)
                        {
                            var errorMessage = jsonDocument.RootElement.GetProperty("message").GetString();
                            logSoc.Error("Eroare la transmiterea propunerii de plată: {mesaj}", errorMessage);
                            continue;
                        }
                        logSoc.Information("Propunere de plată generată cu succes pentru {doc}", rowProp["document"].ToString()!.Trim());

                        var linkToSign = jsonDocument.RootElement.GetProperty("session_url").GetString();
                        // An empty session URL counts as a failed handover even when the HTTP
                        // status succeeded, so nothing is recorded for that row.
                        if (linkToSign == "")
                        {
                            logSoc.Error("A aparut o problemă la transmiterea propunerii de plată către bancă");
                            continue;
                        }

                        var parameters2 = new[]
                        {
                            new SqlParameter("@al_doc",    rowProp["anluna"]),
                            new SqlParameter("@pl_doc",  rowProp["pct_lcr"]),
                            new SqlParameter("@id_doc",  rowProp["id"]),
                            new SqlParameter("@link",           linkToSign)
                        };
                        // Stores the signing link against the proposal's keys; any non-blank text
                        // returned is logged as an operator notice.
                        var msgAvert = Sql.ExecuteScalar<string>($"[{denSocietate.Replace("]", "]]")}].dbo.propuneri_plata_notificare_operator", parameters2, System.Data.CommandType.StoredProcedure);
                        if (!string.IsNullOrWhiteSpace(msgAvert))
                        {
                            logSoc.Information("Notificare operator: {msgAvert}", msgAvert);
                        }
                    }
                }
                catch (Exception E)
                {
                    logSoc.Error(E, "Eroare la generarea propunerilor de plata: {E}", E.Message);
                }
            }
        }
    }
}
