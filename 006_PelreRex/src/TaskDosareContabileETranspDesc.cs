/*
 * If the application-id check passes, loads active accounting files flagged for automatic
 * e-Transport download and starts one loop per file. Each loop runs until cancellation. Each
 * iteration re-reads the file's interval and day count, asks the listing endpoint for that many
 * days of messages through TaskDosareContabileEFactDesc.DescarcaMesajeToken, and passes the JSON
 * to a company procedure. That procedure returns the messages not yet stored; each one is saved to
 * the archive, and then the loop waits the file's interval in minutes. The loops stay open, so a
 * pass with files lasts until cancellation, and the five-minute repeat only applies while no file
 * qualifies.
 */
using Microsoft.Data.SqlClient;
using System.Data;

namespace PelreRex
{
    internal class TaskDosareContabileETranspDesc : TaskMain
    {
        /// <summary>
        /// The per-file loops run concurrently and write into rows of the same DataTable, so those
        /// writes are serialised here.
        /// </summary>
        private readonly Lock sync_dosareTable = new();

        protected override async Task Run()
        {
            while (!_token.IsCancellationRequested)
            {
                await Task.WhenAll(SelecteazaDosareContabile(),
                                   Task.Delay(TimeSpan.FromMinutes(5), _token));
            }
        }

        private async Task SelecteazaDosareContabile()
        {
            try
            {
                decimal? checkApp = Sql.ExecuteScalar<decimal?>(@"IF EXISTS(SELECT 1 AS id_app FROM XECUTIVE.dbo.nomtip0 WHERE id_app IN (1,33,62,201))
                                                                                   SELECT 1 AS id_app
                                                                                ELSE
                                                                                    SELECT 0 AS id_app");
                if (checkApp == null || checkApp == (decimal)0)
                    return;

                _log.Information("Procesare dosare aferente e-Transport!");
                // min_desc_etransp is raised to at least 1. nr_zile is 1 if the last download was
                // today, otherwise it is the number of days since it. With no previous download it
                // uses 180 days back plus one, giving 179, which DescarcaETransport caps to 60.
                DataTable dosareTable = Sql.ExecuteQuery(@"IF EXISTS(SELECT 1 FROM [XECUTIVE].dbo.dosare_contabile WITH (NOLOCK) WHERE valid = 1 AND activ = 1 AND desc_auto_etransp = 1)
                                                    SELECT d.id, TRIM(s.denumire) AS societate, d.cif, d.cif_tva, d.e_transp_testare, 
                                                            IIF(d.min_desc_etransp < 1, 1, d.min_desc_etransp) AS min_desc_etransp,
		                                                    CAST(DecryptByPassPhrase('PASSPHRASE_PLACEHOLDER', u.spv_token_etransp) AS VARCHAR(4000)) AS spv_token_etransp,        
		                                                    IIF(d.ult_desc_etransp IS NOT NULL AND d.ult_desc_etransp = CAST(GETDATE() AS DATE), 1, DATEDIFF(DAY, ISNULL(d.ult_desc_etransp, DATEADD(DAY, -180, GETDATE()) + 1), GETDATE())) AS nr_zile
                                                        FROM [XECUTIVE].dbo.dosare_contabile d
	                                                    INNER JOIN [XECUTIVE].dbo.societati s ON d.db_guid = s.db_guid AND s.updating = 0
	                                                    INNER JOIN [XECUTIVE].dbo.utilizatori u ON d.utilizator_e_transport = u.nume AND u.spv_token_etransp IS NOT NULL
	                                                    WHERE d.valid = 1 AND d.activ = 1 AND d.desc_auto_etransp = 1");

                if (dosareTable != null && dosareTable.Columns.Count > 0 && dosareTable.Rows.Count > 0)
                {
                    _log.Information("Au fost gasite {dosareTable} dosare aferente e-Transport!", dosareTable.Rows.Count);
                    // These are computed columns, so the filled table marks them read-only. They
                    // are unlocked so each loop can overwrite them with refreshed values.
                    dosareTable.Columns["min_desc_etransp"].ReadOnly = false;   // ca sa pot actualiza ul
                    dosareTable.Columns["nr_zile"].ReadOnly = false;   // ca sa pot actualiza ul
                    List<Task> taskuriDosare = [];
                    foreach (DataRow row in dosareTable.Rows)
                    {
                        taskuriDosare.Add(Dosar_Contabil_ETransp_Desc(row));
                    }
                    // Completes only after every per-file loop has ended, which happens on
                    // cancellation.
                    await Task.WhenAll(taskuriDosare);
                }
            }
            catch (Exception exception)
            {
                _log.Error(exception, "{V}", exception.Message);
            }
        }

        /// <summary>
        /// Settings are re-read from the central table on every iteration, so changes to the
        /// interval or the last-download date take effect without a restart. Cancellation surfaces
        /// as OperationCanceledException from the delay in DescarcaETransport; it is swallowed
        /// here, and the loop condition then ends the loop.
        /// </summary>
        protected async Task Dosar_Contabil_ETransp_Desc(DataRow rowDosar)
        {
            while (!_token.IsCancellationRequested)
            {
                try
                {
                    SqlParameter[] arrParams =
                    [
                        new SqlParameter("@id", rowDosar["id"])
                    ];
                    DataTable dataTable = Sql.ExecuteQuery(@"SELECT IIF(d.min_desc_etransp < 1, 1, d.min_desc_etransp) AS min_desc_etransp,
		                                                    IIF(d.ult_desc_etransp IS NOT NULL AND d.ult_desc_etransp = CAST(GETDATE() AS DATE), 1, DATEDIFF(DAY, ISNULL(d.ult_desc_etransp, DATEADD(DAY, -180, GETDATE()) + 1), GETDATE())) AS nr_zile
                                                        FROM [XECUTIVE].dbo.dosare_contabile d	                                                    
	                                                    WHERE d.id = @id AND d.valid = 1 AND d.activ = 1 AND d.desc_auto_etransp = 1", arrParams);
                    if (dataTable.Rows.Count > 0)
                    {
                        using (sync_dosareTable.EnterScope())
                        {
                            rowDosar["min_desc_etransp"] = dataTable.Rows[0]["min_desc_etransp"];
                            rowDosar["nr_zile"] = dataTable.Rows[0]["nr_zile"];
                        }
                        await DescarcaETransport(rowDosar, rowDosar["id"].ToString(), rowDosar["cif"].ToString(), rowDosar["societate"].ToString().Trim(), Convert.ToBoolean(rowDosar["e_transp_testare"]));
                    }
                }
                catch (OperationCanceledException)
                {
                    //normal on shutdown
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "{V}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Errors from the listing or from saving are logged, not thrown. The wait at the end runs
        /// after every attempt, so a failing file is retried only after its interval.
        /// </summary>
        private async Task<string> DescarcaETransport(DataRow rowDosar, string id_dosar, string cui, string societate, bool e_transp_testare)
        {
            string result = "";
            _log.ForContext(propertyName: "Societate", societate).Information("Descarcare mesaje aferente e-Transport pentru CUI {cui}!", cui);

            try
            {
                var tokenANAF = rowDosar["spv_token_etransp"].ToString();

                int nrZile = Convert.ToInt32(rowDosar["nr_zile"]);   //90 zilele maxime dar fac max 60
                // Example: a file never downloaded has nr_zile 179, which becomes 60 here.
                nrZile = Math.Min(60, nrZile);

                if (nrZile == 0)
                    nrZile = 1;

                string url = "";
                if (e_transp_testare)
                    url = "https://api.anaf.ro/test/ETRANSPORT/ws/v1/lista/";  // test
                else
                    url = "https://api.anaf.ro/prod/ETRANSPORT/ws/v1/lista/";  //productie

                // The day count and the CUI are appended as path segments, for example
                // lista/3/<cui> for three days.
                url = url + nrZile.ToString() + "/" + cui;

                (string raspunsJson, string eroare) = await TaskDosareContabileEFactDesc.DescarcaMesajeToken(url, tokenANAF);

                // The thrown errors below are all caught by this method's own handler, so they
                // only produce a log entry.
                if (eroare != "")
                {
                    throw new Exception(eroare);
                }

                if (string.IsNullOrWhiteSpace(raspunsJson))
                {
                    throw new Exception("A aparut o problema la citirea listei de facturi din Spațiu Privat Virtual al ANAF! Va rugam incercati mai tarziu!");
                }
                else if (raspunsJson.Contains("Utilizator neautorizat"))
                {
                    throw new Exception("A aparut o problema la autentificarea in Spațiu Privat Virtual al ANAF! Utilizator neautorizat! Va rugam sa verificati ca certificatul are rolurile corecte.");
                }
                else if (raspunsJson.Contains("\"errorMessage\":\""))
                {
                    var jsonERR = System.Text.Json.JsonSerializer.Deserialize<TaskDosareContabileEFactDesc.RaspunsEroare>(raspunsJson);

                    // An error reply saying there are no new messages is not treated as a failure.
                    // It stamps the last-download date in the central table, so the next nr_zile
                    // computes to 1.
                    if (raspunsJson.Contains("Nu exista mesaje")) //nu exista mesaje noi
                    {
                        SqlParameter[] arrParams =
                        [
                            new SqlParameter("@id", id_dosar)
                        ];
                        Sql.ExecuteQuery(@"UPDATE XECUTIVE.dbo.dosare_contabile SET ult_desc_etransp = GETDATE() WHERE id = @id", arrParams);
                    }
                    else
                        throw new Exception(raspunsJson);
                }
                else
                {
                    SqlParameter[] arrParams1 =
                    [
                        new SqlParameter("@json_mesaje", raspunsJson),
                        new SqlParameter("@cif", cui)
                    ];
                    // The procedure receives the whole JSON list and the CUI, and returns only the
                    // messages not yet stored for this company.
                    DataTable dtMesaje = Sql.ExecuteQuery("[" + societate.Replace("]", "]]") + "].dbo.dosar_contabil_aduc_mesaje_nedescarcate_etransp", arrParams1, CommandType.StoredProcedure);

                    if (dtMesaje != null && dtMesaje.Rows.Count > 0)
                    {
                        _log.ForContext(propertyName: "Societate", societate).Information("S-au gasit {dtMesaje} mesaje noi pentru CUI {cui}. Se incepe descarcarea...", dtMesaje.Rows.Count, cui);
                        foreach (DataRow mesaj in dtMesaje.Rows)
                            try
                            {
                                // Each message is saved without PDF content and with an empty
                                // error. A failure on one message is logged and the loop moves on
                                // to the next.
                                SqlParameter[] arrParams2 =
                                [
                                    new SqlParameter("@id_anaf", mesaj["id"]),
                                    new SqlParameter("@detalii", mesaj["detalii"]),
                                    new SqlParameter("@data_creare", mesaj["data_creare"]),
                                    new SqlParameter("@id_solicitare", mesaj["id_solicitare"]),
                                    new SqlParameter("@tip", mesaj["tip"]),
                                    new SqlParameter("@cif", mesaj["cif"]),
                                    new SqlParameter("@cif_tva", false),
                                    new SqlParameter("@pdfByte", DBNull.Value),
                                    new SqlParameter("@pdfByteSemnatura", DBNull.Value),
                                    new SqlParameter("@user", "sa"),
                                    new SqlParameter("@erori", "")
                                ];

                                DataTable dt = Sql.ExecuteQuery("[" + societate.Replace("]", "]]") + "].dbo.dosar_contabil_salvare_mesaj_anaf_in_arhiva_etransp", arrParams2, CommandType.StoredProcedure);
                            }
                            catch (Exception exMesaj)
                            {
                                _log.ForContext(propertyName: "Societate", societate).Error(exMesaj, "{V}", exMesaj.Message);
                            }
                    }

                    // Runs after a successful listing even when no new messages were returned.
                    Sql.ExecuteQuery(@"UPDATE [" + societate.Replace("]", "]]") + "].dbo.dosar_contabil SET ult_desc_etransp = GETDATE()");
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
            }

            // Convert.ToInt16 reads the interval refreshed at the start of the iteration. The
            // query keeps it at 1 or more, so the wait lasts at least a minute.
            await Task.Delay(TimeSpan.FromMinutes(Convert.ToInt16(rowDosar["min_desc_etransp"])), _token);

            return result;
        }
    }
}
