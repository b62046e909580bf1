/*
 * Every ten minutes, if the application-id check passes, renews e-Factura access tokens that are
 * near the end of their window and then uploads pending e-Factura requests for each active
 * accounting file flagged for automatic sending. Pending requests are read from each company's own
 * database. Invoice-type rows get their XML from a stored procedure and go to the upload or B2C
 * endpoint. Buyer-message rows go out as the RASP standard. Each upload goes through
 * MyWebRequestFacturaTokenAsync, and the returned upload index or error text is written back
 * through dosar_contabil_actualizez_solicitare_efact. Tokens are refreshed before the uploads, so
 * the uploads read the refreshed tokens.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Text.Json;

namespace PelreRex
{
    internal class TaskDosareContabileEFactTrim : TaskMain
    {
        /// <summary>
        /// Waiting on both tasks means a pass starts no sooner than ten minutes after the previous
        /// one started, or later if the upload work runs longer. Once the token is cancelled,
        /// Task.Delay throws, and that exception propagates out of Run.
        /// </summary>
        protected override async Task Run()
        {
            while (!_token.IsCancellationRequested)
            {
                await Task.WhenAll(TrimitereDosareContabileAsync(),
                                   Task.Delay(TimeSpan.FromMinutes(10), _token));
            }
        }

        private async Task TrimitereDosareContabileAsync()
        {
            try
            {
                // The query returns 1 or 0. A null or zero result skips the whole pass, including
                // the token refresh.
                decimal? checkApp = Sql.ExecuteScalar<decimal?>(@"IF EXISTS(SELECT 1 AS id_app FROM XECUTIVE.dbo.nomtip0 WHERE id_app IN (1,33,62,201))
                                                                               SELECT 1 AS id_app
                                                                            ELSE
                                                                                SELECT 0 AS id_app");
                if (checkApp == null || checkApp == (decimal)0)
                    return;

                #region refresh token

                // 129600 minutes is 90 days, so a user qualifies only during the last 7 days
                // before the stored token date plus 90 days. Once a refresh stores a new date, the
                // user drops out of this window.
                DataTable dtUtilizatoriRefresh = Sql.ExecuteQuery(@"SELECT id, nume, spv_token_refresh_efact = CAST(DecryptByPassPhrase('PASSPHRASE_PLACEHOLDER', spv_token_refresh_efact) AS VARCHAR(4000)) 
                                                                    FROM xecutive..utilizatori
                                                                    WHERE spv_token_efact IS NOT NULL AND GETDATE() BETWEEN DATEADD(DAY, -7, DATEADD(MINUTE, 129600, spv_token_date_efact)) AND DATEADD(MINUTE, 129600, spv_token_date_efact)");

                // Refreshes run one at a time. RefreshToken_eFactura catches its own exceptions,
                // so one failed user does not stop the rest or the uploads.
                foreach (DataRow row in dtUtilizatoriRefresh.Rows)
                {
                    await RefreshToken_eFactura(row);
                }
                #endregion

                // The inner joins drop files whose company is marked as updating and files whose
                // e-Factura user has no stored token. The access token is decrypted here and
                // reused for every request of the file.
                DataTable dtDosare = Sql.ExecuteQuery(@"IF EXISTS(SELECT 1 FROM [XECUTIVE].dbo.dosare_contabile WITH (NOLOCK) WHERE valid = 1 AND activ = 1 AND trim_auto_efact = 1/* AND detrimis_efact = 1*/)
                                                                SELECT d.id AS id_dosar, TRIM(s.denumire) AS societate, d.cif, d.e_fact_testare, 
		                                                                CAST(DecryptByPassPhrase('PASSPHRASE_PLACEHOLDER', u.spv_token_efact) AS VARCHAR(4000)) AS spv_token_efact        
                                                                    FROM [XECUTIVE].dbo.dosare_contabile d
	                                                                INNER JOIN [XECUTIVE].dbo.societati s WITH (NOLOCK) ON d.db_guid = s.db_guid AND s.updating = 0
	                                                                INNER JOIN [XECUTIVE].dbo.utilizatori u WITH (NOLOCK) ON d.utilizator_e_factura = u.nume AND u.spv_token_efact IS NOT NULL
	                                                                WHERE d.valid = 1 AND d.activ = 1 AND d.trim_auto_efact = 1/* AND d.detrimis_efact = 1*/");
                foreach (DataRow row in dtDosare.Rows)
                {
                    string societate = row["societate"].ToString();
                    var log = _log.ForContext("Societate", societate);

                    // The company name is used as the database name, with ] doubled so it stays a
                    // valid bracketed identifier. Only requests without an upload index and with
                    // no error, or with one of the listed transient errors, are retried. The
                    // scheduled automatic-send time must also have passed.
                    DataTable dosareSolicitari = Sql.ExecuteQuery($"SELECT s.id, s.tip, s.tip_tabel, s.anluna, s.pl_tabel, s.id_tabel, s.detalii, s.param1 " +
                                                                  $"FROM [{societate.Replace("]", "]]")}].[dbo].dosar_contabil_solicitari_view s " +
                                                                  $"WHERE s.tip_spv = 'F' AND s.id_solicitare IS NULL AND (s.erori = '' OR s.erori LIKE '%bad request%' OR s.erori LIKE '%internal server error%' OR s.erori LIKE '%connected host has failed to respond%') AND s.data_trim_auto_efact < GETDATE() ");
                    
                    log.Information("Au fost gasite {dosareSolicitari} solicitari e-Factura pentru societatea {societate}. Se incepe trimiterea...", dosareSolicitari.Rows.Count, societate);
                    foreach (DataRow dr in dosareSolicitari.Rows)
                    {
                        // On cancellation this returns from the whole pass, not just from this
                        // company's loop.
                        if (_token.IsCancellationRequested)
                            return;

                        try
                        {
                            string eroare = "";
                            string idSolicitare = "";

                            string fisierXML = "";
                            string cif = row["cif"].ToString();

                            // Defaults to the file's tax code. For invoice rows it is replaced
                            // when the stored procedure returns a cod_fisc column.
                            string codFisc = cif;
                            // Invoice-type tables are handled here. Any other row is handled only
                            // if its tip is one of the two buyer-message texts; otherwise both
                            // results stay empty and nothing is written back.
                            if (dr["tip_tabel"].ToString().Trim() is "cli" or "fur" or "bonfisc_facturi" or "factimob")
                            {
                                SqlParameter[] arrParamsgc =
                                [
                                    new SqlParameter("@id_solicitare", dr["id"]),
                                    new SqlParameter("@tip_tabel", dr["tip_tabel"].ToString().Trim()),
                                    new SqlParameter("@anluna", dr["anluna"]),
                                    new SqlParameter("@pl_doc", dr["pl_tabel"]),
                                    new SqlParameter("@id_doc", dr["id_tabel"]),
                                    new SqlParameter("@trim_auto", true)
                                ];
                                bool persfiz = false;
                                string tipEfact = "UBL";
                                bool partenerExtern = false;

                                try
                                {
                                    // The procedure's result columns vary. With cod_fisc present,
                                    // the XML comes from xmldoc; otherwise it comes from the first
                                    // column. With no rows, fisierXML stays empty and is still
                                    // uploaded.
                                    DataTable dt = Sql.ExecuteQuery("[" + societate.Replace("]", "]]") + "].[dbo].dosar_contabil_generez_efactura", arrParamsgc, CommandType.StoredProcedure);

                                    if (dt.Rows.Count > 0)
                                    {
                                        if (dt.Columns.Contains("este_CN"))
                                            tipEfact = Convert.ToBoolean(dt.Rows[0]["este_CN"]) == true ? "CN" : "UBL";
                                        if (dt.Columns.Contains("persfiz"))
                                            persfiz = Convert.ToBoolean(dt.Rows[0]["persfiz"]);
                                        if (dt.Columns.Contains("partener_extern"))
                                            partenerExtern = Convert.ToBoolean(dt.Rows[0]["partener_extern"]);
                                        if (dt.Columns.Contains("cod_fisc"))
                                        {
                                            fisierXML = dt.Rows[0]["xmldoc"].ToString();
                                            codFisc = dt.Rows[0]["cod_fisc"].ToString();
                                        }
                                        else
                                        {
                                            fisierXML = dt.Rows[0][columnIndex: 0].ToString();
                                        }
                                    }
                                }
                                catch (SqlException se1)
                                {
                                    // A SQL error skips the upload. The message is then stored as
                                    // the row's error below, and because it matches none of the
                                    // retry patterns, the row is not picked up again.
                                    eroare = se1.Message;
                                }

                                string autofactura = "";
                                // Rows from the fur table are sent with the autofactura flag.
                                if (dr["tip_tabel"].ToString().Trim() == "fur")
                                    autofactura = "&autofactura=DA";

                                string @extern = "";
                                if (partenerExtern)
                                    @extern = "&extern=DA";

                                if (eroare == "")
                                {
                                    string urlToGo = "";
                                    // The test flag chooses the test or prod path, and persfiz
                                    // chooses uploadb2c over upload. Example: prod, non-persfiz, a
                                    // CN document with an external partner gives
                                    // prod/FCTEL/rest/upload?standard=CN&cif=<codFisc>&extern=DA.
                                    if (Convert.ToBoolean(row["e_fact_testare"]))       // e factura de testat
                                    {
                                        if (!persfiz)
                                            urlToGo = "https://api.anaf.ro/test/FCTEL/rest/upload?standard=" + tipEfact + "&cif=" + codFisc + @extern + autofactura;
                                        else
                                            urlToGo = "https://api.anaf.ro/test/FCTEL/rest/uploadb2c?standard=" + tipEfact + "&cif=" + codFisc + @extern + autofactura;
                                    }
                                    else
                                    {
                                        if (!persfiz)
                                            urlToGo = "https://api.anaf.ro/prod/FCTEL/rest/upload?standard=" + tipEfact + "&cif=" + codFisc + @extern + autofactura;
                                        else
                                            urlToGo = "https://api.anaf.ro/prod/FCTEL/rest/uploadb2c?standard=" + tipEfact + "&cif=" + codFisc + @extern + autofactura;
                                    }

                                    (idSolicitare, eroare) = await MyWebRequestFacturaTokenAsync(urlToGo, row["spv_token_efact"].ToString(), fisierXML);

                                }
                            }
                            else if (dr["tip"].ToString().Trim() == "MESAJ CUMPARATOR TRANSMIS" || dr["tip"].ToString().Trim().ToUpper() == "MESAJ TRANSMIS DE CUMPARATOR")
                            {
                                // For buyer messages, param1 holds the upload index of the
                                // original invoice and detalii holds the message text. The
                                // procedure returns the XML to send.
                                SqlParameter[] arrayParams =
                                [
                                    new SqlParameter("@id_solicitare", dr["param1"].ToString().Trim()),
                                    new SqlParameter("@mesaj", dr["detalii"])
                                ];
                                fisierXML = Sql.ExecuteScalar<string>("[" + societate.Replace("]", "]]") + "].[dbo].EDI_ExportMesajFactura_ANAF", arrayParams, CommandType.StoredProcedure);

                                string adr = "";
                                if (Convert.ToBoolean(row["e_fact_testare"]))
                                {
                                    // Messages use the file's own cif, not a code returned by a
                                    // procedure.
                                    adr = "https://api.anaf.ro/test/FCTEL/rest/upload?standard=RASP&cif=" + cif;
                                }
                                else
                                {
                                    adr = "https://api.anaf.ro/prod/FCTEL/rest/upload?standard=RASP&cif=" + cif;
                                }

                                (idSolicitare, eroare) = await MyWebRequestFacturaTokenAsync(adr, row["spv_token_efact"].ToString(), fisierXML);
                            }

                            // A returned upload index marks the request as sent. Otherwise, a
                            // non-empty error is stored so the row is retried only if it matches a
                            // transient pattern. If both are empty, nothing is written and the row
                            // stays pending.
                            if (idSolicitare != "")
                            {
                                SqlParameter[] arrParams =
                                    [
                                         new SqlParameter("@id", dr["id"]),
                                         new SqlParameter("@id_solicitare", idSolicitare),
                                    ];
                                Sql.ExecuteQuery("[" + societate.Replace("]", "]]") + "].[dbo].dosar_contabil_actualizez_solicitare_efact", arrParams, CommandType.StoredProcedure);

                                log.ForContext("Societate", societate).Information("Solicitare trimisa cu succes {tip}, Societatea {societate}, Detalii document: {detalii}, Id solicitare: {idSolicitare}", dr["tip"], societate, dr["detalii"], idSolicitare);
                            }
                            else if (eroare != "")
                            {
                                SqlParameter[] arrParams =
                                    [
                                         new SqlParameter("@id", dr["id"]),
                                         new SqlParameter("@erori", eroare)
                                    ];

                                log.ForContext("Societate", societate).Information("Eroare trimitere solicitare {tip}, Societatea {societate}, Detalii document: {detalii}, Detalii eroare: {eroare}", dr["tip"], societate, dr["detalii"], eroare);

                                Sql.ExecuteQuery("[" + societate.Replace("]", "]]") + "].[dbo].dosar_contabil_actualizez_solicitare_efact", arrParams, CommandType.StoredProcedure);

                                // This text comes from MyWebRequestFacturaTokenAsync on a non-200
                                // reply whose reason phrase is Forbidden. All requests of a
                                // company share one token, so the remaining requests of this
                                // company are skipped and the next company continues.
                                if (eroare.Contains("Raspuns site eronat (Forbidden)"))
                                {
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Catching per request keeps one failing row from stopping the rest of
                            // the company's rows.
                            log.Error(ex, "{V}", ex.Message);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                _log.Error(exception, "{V}", exception.Message);
            }
        }

        /// <summary>
        /// Posts a refresh_token grant. If the reply contains an access_token, it stores the new
        /// access and refresh tokens encrypted and sets the token date to now. A reply without
        /// access_token is dropped without logging.
        /// </summary>
        private async Task RefreshToken_eFactura(DataRow row)
        {
            try
            {
                string url = "https://logincert.anaf.ro/anaf-oauth2/v1/token";
                string clientId = "YOUR_CLIENT_ID";
                string clientSecret = "YOUR_CLIENT_SECRET";
                var client = Program.HttpClientFactory.CreateClient("efact-trim");

                string token = row["spv_token_refresh_efact"].ToString();
                using FormUrlEncodedContent requestBody = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = token,
                    ["client_id"] = clientId,
                    ["client_secret"] = clientSecret
                });

                using HttpResponseMessage response = await client.PostAsync(url, requestBody);
                string jsonResult = await response.Content.ReadAsStringAsync();

                // A plain text check guards the parse. If refresh_token is missing, GetProperty
                // throws and the catch below logs it.
                if (jsonResult.Contains("access_token"))
                {
                    using JsonDocument responseJson = JsonDocument.Parse(jsonResult);
                    var accessToken = responseJson.RootElement.GetProperty("access_token").ToString();
                    var refreshToken = responseJson.RootElement.GetProperty("refresh_token").ToString();

                    SqlParameter[] arrParams =
                        [
                         new SqlParameter("@id_user", row["id"]),
                            new SqlParameter("@token", accessToken),
                            new SqlParameter("@spv_token_date", DateTime.Now),
                            new SqlParameter("@refreshToken", refreshToken)
                            ];
                    Sql.ExecuteNonQuery("UPDATE xecutive..utilizatori SET spv_token_efact = EncryptByPassPhrase('PASSPHRASE_PLACEHOLDER', @token), \r\n                                                                                spv_token_date_efact = @spv_token_date,\r\n                                                                                spv_token_refresh_efact = EncryptByPassPhrase('PASSPHRASE_PLACEHOLDER', @refreshToken)\r\n                                                WHERE id = @id_user", arrParams);

                    _log.Information("A fost reinoit automat tokenul e-Factura pentru utilizatorul {nume}, data obtinere  {spv_token_date_efact}", row["nume"].ToString(), DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
            }
        }

        /// <summary>
        /// Returns (upload index, error text). On success only the first is set, and on failure
        /// only the second. Both stay empty when the reply is 200 with an empty body.
        /// </summary>
        public async static Task<(string, string)> MyWebRequestFacturaTokenAsync(string urlToGo, string token, string xml)
        {
            string eroare = "";
            string idSolicitare = "";

            try
            {
                var client = Program.HttpClientFactory.CreateClient("efact-trim");
                // The bearer token is set on the client's default headers, so it applies to every
                // request made with this client instance.
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                using StringContent httpContent = new StringContent(xml);
                using HttpResponseMessage response = await client.PostAsync(urlToGo, httpContent);

                string raspuns = "";

                raspuns = await response.Content.ReadAsStringAsync();

                // The error text embeds the reason phrase. For example, a 403 with reason phrase
                // Forbidden yields the exact text the caller checks before its break.
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    eroare = "Raspuns site eronat (" + response.ReasonPhrase + ")";
                    return (idSolicitare, eroare);
                }

                idSolicitare = "";

                // A 200 reply can still be a maintenance page. It is reported as an error without
                // being parsed as XML.
                if (raspuns.Contains("Mentenanta sistem"))
                {
                    eroare = "Raspuns site eronat (Site ANAF in mentenanta)";
                    return (idSolicitare, eroare);
                }

                // The reply is parsed as XML into a DataSet, and index_incarcare is looked for as
                // a column of the first table. A body that is not XML makes ReadXml throw, and the
                // catch below turns that into an error.
                StringReader theReader = new StringReader(raspuns);
                DataSet theDataSet = new DataSet();
                theDataSet.ReadXml(theReader);
                if (theDataSet.Tables.Count > 0 && theDataSet.Tables[0].Columns.Contains("index_incarcare")) //a mers totul, solicitarea a fost inserata
                    idSolicitare = theDataSet.Tables[0].Rows[0]["index_incarcare"].ToString();

                // If no index was found, the whole reply body becomes the error text stored on the
                // request.
                if (idSolicitare == "")
                    eroare = raspuns;
            }
            catch (Exception ex)
            {
                // The error includes the URL, so the stored error shows which endpoint and
                // parameters failed.
                eroare = "Eroare interogare server: " + Environment.NewLine + ex.Message + Environment.NewLine + "URL interogat: " + urlToGo;
            }

            return (idSolicitare, eroare);
        }
    }
}
