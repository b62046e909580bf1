/*
 * Polls the ANAF e-Transport service about once a minute. First it renews user tokens that are
 * close to expiry. Then, for each active accounting file with automatic e-Transport sending, it
 * works through that company's pending requests. A request that already has an upload index and a
 * UIT but is not yet processed gets a status query, and the JSON reply is archived. Any other
 * request is turned into XML by a company stored procedure, chosen from the request type and the
 * table type, then uploaded, and the returned index and UIT are saved. Errors are written back to
 * the request, and a Forbidden reply stops that company's remaining requests until the next pass.
 */
using Serilog;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Text.Json;
using System.IO;
using System.Text;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Net;

namespace PelreRex
{
    /// <summary>
    /// Background task whose Run loop, inherited from TaskMain, drives the token refresh and the
    /// sending of e-Transport requests for every qualifying company.
    /// </summary>
    internal class TaskDosareContabileETranspTrim : TaskMain
    {
        /// <summary>
        /// Each pass awaits both the work and a one-minute delay, so the next pass starts one
        /// minute after this one began, or when the work ends if that takes longer. A cancelled
        /// token makes the delay throw, and that exception leaves Run through Task.WhenAll.
        /// </summary>
        protected override async Task Run()
        {
            while (!_token.IsCancellationRequested)
            {
                await Task.WhenAll(
                    TrimitereDosareContabileETransport(),
                    Task.Delay(TimeSpan.FromMinutes(1), _token)
                );
            }
        }

        /// <summary>
        /// Runs one complete pass. All token refreshes finish before the company list is read, and
        /// each company's requests are handled one at a time. Failures are logged, never rethrown.
        /// </summary>
        private async Task TrimitereDosareContabileETransport() 
        {
            try
            {
                // These working variables live for the whole pass and are shared by every company
                // and request. tempInsert holds the current request's error text, where an empty
                // string means no error so far.
                string nume_proc = "";
                string urlToGo = "";
                string raspunsSite = "";
                string tempInsert = "";

                // The query yields 1 when nomtip0 holds any of the app ids 1, 33, 62 or 201, and 0
                // otherwise. A null or 0 result skips the whole pass, including token refresh.
                var exist_apps = Sql.ExecuteScalar<decimal?>(@"IF EXISTS(SELECT 1 AS id_app FROM XECUTIVE.dbo.nomtip0 WHERE id_app IN (1,33,62,201))
                                                                               SELECT 1 AS id_app
                                                                            ELSE
                                                                                SELECT 0 AS id_app");
                if (exist_apps == null || exist_apps == 0)
                    return;

                // Selects users whose token date plus 129600 minutes (90 days) is at most seven
                // days away. If a token was obtained on day 0, the user is picked on every pass
                // from day 83 to day 90. The refresh token is decrypted with the same passphrase
                // used to store it.
                var dtUserToken = Sql.ExecuteQuery(@"SELECT id, nume, spv_token_refresh_etransp = CAST(DecryptByPassPhrase('PASSPHRASE_PLACEHOLDER', spv_token_refresh_etransp) AS VARCHAR(4000)) 
                                                    FROM xecutive..utilizatori
                                                    WHERE spv_token_etransp IS NOT NULL AND GETDATE() BETWEEN DATEADD(DAY, -7, DATEADD(MINUTE, 129600, spv_token_date_etransp)) AND DATEADD(MINUTE, 129600, spv_token_date_etransp)");

                // Refreshing first matters, because the company query below decrypts
                // spv_token_etransp after the refresh has stored the new access token. Requests in
                // this same pass therefore use the renewed token.
                foreach (DataRow dr in dtUserToken.Rows)
                {
                    await RefreshToken_eTransport(dr);
                }

                // Returns one row per active accounting file with automatic sending on. The file
                // is joined to a company that is not updating and to the user named in
                // utilizator_e_transport who has a token. The trimmed company name is then used as
                // the database name in every per-company call below.
                var dtDosareContabile = Sql.ExecuteQuery(@"IF EXISTS(SELECT 1 FROM [XECUTIVE].dbo.dosare_contabile WITH (NOLOCK) WHERE valid = 1 AND activ = 1 AND trim_auto_etransp = 1/* AND detrimis_etran = 1*/)
                                                SELECT d.id AS id_dosar, TRIM(s.denumire) AS societate, d.cif, d.e_transp_testare, 
		                                                    CAST(DecryptByPassPhrase('PASSPHRASE_PLACEHOLDER', u.spv_token_etransp) AS VARCHAR(4000)) AS spv_token_etransp        
                                                        FROM [XECUTIVE].dbo.dosare_contabile d
	                                                    INNER JOIN [XECUTIVE].dbo.societati s WITH (NOLOCK) ON d.db_guid = s.db_guid AND s.updating = 0
	                                                    INNER JOIN [XECUTIVE].dbo.utilizatori u WITH (NOLOCK) ON d.utilizator_e_transport = u.nume AND u.spv_token_etransp IS NOT NULL
	                                                    WHERE d.valid = 1 AND d.activ = 1 AND d.trim_auto_etransp = 1/* AND d.detrimis_etran = 1*/");

                foreach (DataRow dr in dtDosareContabile.Rows)
                {
                    var societate = dr["societate"].ToString();
                    // Doubling each closing bracket lets the name sit inside [ ] as a quoted
                    // identifier. For example, A]B becomes [A]]B].
                    var societateSql = societate.Replace("]", "]]");
                    // This local logger shadows the field so every entry for the company carries
                    // the Societate property. The outer catch deliberately uses this._log.
                    var _log = this._log.ForContext("Societate", societate);

                    // Procesam fiecare solicitare 
                    var dtSolicitari = Sql.ExecuteQuery($@"SELECT s.id, s.tip_doc AS tip, s.tip_tabel, s.anluna, s.pl_tabel, s.id_tabel, s.detalii, s.post_avarie, s.id_solicitare, s.cod_uit, s.procesat " +
                                                                                $"FROM [{societateSql}].[dbo].dosar_contabil_solicitari_view s " +
                                                                                $"WHERE s.tip_spv = 'T' AND ((s.id_solicitare IS NULL AND (s.erori = '' OR s.erori LIKE '%bad request%' OR s.erori LIKE '%internal server error%' OR s.erori LIKE '%connected host has failed to respond%')) OR (s.procesat = 0 AND s.cod_uit != '')) " + 
                                                                                $"AND s.data_trim_auto_etransp < GETDATE()");

                    // The request query above keeps only rows of spv type T whose
                    // data_trim_auto_etransp has passed. A row qualifies in one of two ways.
                    // Either it has no upload index and its error is empty or looks transient (bad
                    // request, internal server error, host failing to respond). Or it has a UIT
                    // and procesat is 0.
                    _log.Information("Au fost gasite {dosareSolicitari} solicitari e-Transport pentru societatea {societate}. Se incepe trimiterea...", dtSolicitari.Rows.Count, societate);
                    
                    foreach (DataRow drSol in dtSolicitari.Rows)
                    {
                        // Cancellation is checked before each request. It returns from the whole
                        // method, so later companies in this pass are not reached either.
                        if (_token.IsCancellationRequested)
                            return;

                        // Each request has its own try block, so an exception in one request is
                        // logged and the loop moves on to the next. The row is left as it was, so
                        // it can be selected again on a later pass.
                        try
                        {
                            // Clearing the error here stops text from the previous request from
                            // being mistaken for this one's failure.
                            tempInsert = "";

                            #region Verifica status solicitare
                            // This status branch matches the second clause of the request query:
                            // an upload index exists, the UIT is not empty and the row is not
                            // processed. Rows from the first clause have no index and go to the
                            // create branch.
                            if (drSol["id_solicitare"] != DBNull.Value && drSol["cod_uit"].ToString() != "" && !Convert.ToBoolean(drSol["procesat"]))
                            {
                                // Daca exista id_solicitare, deci a fost creat raspunsul si UIT, interogam serverul ANAF sa ne dea mesajul (daca s-a validat sau nu)

                                if (Convert.ToBoolean(dr["e_transp_testare"]))
                                    urlToGo = "https://api.anaf.ro/test/ETRANSPORT/ws/v1/stareMesaj/";
                                else
                                    urlToGo = "https://api.anaf.ro/prod/ETRANSPORT/ws/v1/stareMesaj/";

                                // The upload index becomes the last path segment of the status
                                // endpoint. The test or production base is chosen by the file's
                                // e_transp_testare flag.
                                urlToGo += drSol["id_solicitare"].ToString();

                                // This is a blocking GET. It returns the body only on a clean 200
                                // reply; otherwise the body is empty and the reason comes back in
                                // tempInsert.
                                raspunsSite = MyWebRequestStareToken(urlToGo, dr["spv_token_etransp"].ToString(), out tempInsert);

                                var stareStr = "";
                                var dateResponse = "";

                                // On an error the reply is not parsed. The error text is stored on
                                // the request through the update procedure with only @id and
                                // @erori, and the loop goes on to the next request.
                                if (tempInsert != "")
                                {
                                    var sqlParamsUpdSolicitareMesaj = new SqlParameter[] {
                                        new SqlParameter("@id", drSol["id"]),
                                        new SqlParameter("@erori", tempInsert) };

                                    _log.Information("Eroare trimitere solicitare {tip}, Societatea {societate}, Detalii document: {detalii}, Detalii eroare: {eroare}", drSol["tip"], societate, drSol["detalii"], tempInsert);

                                    Sql.ExecuteQuery("[" + societateSql + "].[dbo].dosar_contabil_actualizez_solicitare_etransp", sqlParamsUpdSolicitareMesaj, CommandType.StoredProcedure);

                                    // Daca ANAF nu raspunde pana la pasul acesta, sigur are probleme si este posibil sa fim blocati
                                    // Oprim trimiterea solicitarilor pentru aceasta societate pana la urmatoarea rulare
                                    if (tempInsert.Contains("Raspuns site eronat (Forbidden)"))
                                    {
                                        // break leaves only this company's request loop, so the
                                        // next company is still processed in this pass.
                                        break;
                                    }
                                    continue;
                                }

                                // System.Text.Json matches property names case-sensitively by
                                // default, so only the keys stare, dateResponse and Errors are
                                // filled. Errors stays null when the reply has no such key.
                                var raspunsStare = JsonSerializer.Deserialize<RaspunsStare>(raspunsSite);

                                dateResponse = raspunsStare.dateResponse;


                                // A plain text search decides the branch. When errorMessage
                                // appears anywhere in the body, the first error's message is
                                // stored as the state in place of stare.
                                if (raspunsSite.Contains("errorMessage"))
                                {
                                    stareStr = raspunsStare.Errors[0].errorMessage;
                                }
                                else
                                {
                                    stareStr = raspunsStare.stare;
                                }

                                _log.Information("Solicitare trimisa cu succes {tip}, Societatea {societate}, Detalii document: {detalii}, Id solicitare: {id_solicitare}, Stare: {detalii}", drSol["tip"], societate, drSol["detalii"], drSol["id_solicitare"], stareStr);

                                // This block turns the raw reply into bytes for the archive.
                                // StreamWriter writes the UTF-8 byte order mark before the text,
                                // because the stream is at position 0 and Encoding.UTF8 has a
                                // preamble. The array therefore starts with those three bytes.
                                byte[]? bytesRaspuns = null;
                                var encoding = Encoding.UTF8;
                                using (MemoryStream ms = new MemoryStream(encoding.GetByteCount(raspunsSite)))
                                {
                                    using (StreamWriter sw = new StreamWriter(ms, encoding, 1024, true))
                                    {
                                        sw.Write(raspunsSite);
                                        sw.Flush();
                                        ms.Position = 0;
                                        bytesRaspuns = ms.ToArray();
                                    }
                                }

                                // Salvam raspunsul in arhiva solicitari
                                var sqlParamsArhivaSolicitari = new SqlParameter[] {
                                    new SqlParameter("@id_anaf", drSol["anluna"]),
                                    new SqlParameter("@detalii", stareStr),
                                    new SqlParameter("@data_creare", dateResponse),
                                    new SqlParameter("@id_solicitare", drSol["id_solicitare"]),
                                    new SqlParameter("@tip", "VERIFICARE STARE"),
                                    new SqlParameter("@pdfByte", bytesRaspuns),
                                    new SqlParameter("@user", "sa"),
                                };

                                // Archives the state text, the reply date and the raw reply bytes
                                // in the company database. The request index is passed, and the
                                // entry is tagged VERIFICARE STARE with user sa.
                                Sql.ExecuteQuery("[" + societateSql + "].[dbo].dosar_contabil_salvare_mesaj_anaf_in_arhiva_etransp", sqlParamsArhivaSolicitari, CommandType.StoredProcedure);
                            }
                            #endregion Verifica status solicitare

                            #region Creaza solicitare a) Notificare sau b) Stergere

                            else
                            {
                                // This is the CIF from the accounting file. Notification and
                                // confirmation procedures can replace it further down.
                                var cif = dr["cif"].ToString();

                                // Cream o lista cu parametri de start pentru toate procedurile stocate de mai jos
                                List<SqlParameter> listParamsProcSale = new List<SqlParameter>(3)
                                {
                                    new SqlParameter("@anluna", drSol["anluna"]),
                                    new SqlParameter("@pl_doc", drSol["pl_tabel"]),
                                    new SqlParameter("@id_doc", drSol["id_tabel"]),
                                };

                                // The request type picks the procedure family and any extra
                                // parameters, and tip_table picks the document kind. Every
                                // procedure receives the three base parameters @anluna, @pl_doc
                                // and @id_doc.
                                switch (drSol["tip"].ToString())
                                {
                                    case "Notificare":
                                    // Notificare and Corectie share the Notif procedures and are
                                    // the only types that add @post_avarie.
                                    case "Corectie":
                                        {
                                            // Avem nevoie si de stare
                                            listParamsProcSale.Add(new SqlParameter("@post_avarie", drSol["post_avarie"]));

                                            switch (drSol["tip_tabel"].ToString())
                                            {
                                                case "cli": nume_proc = "EDI_ExportFacturaEtransportNotifXml_ANAF"; break;
                                                case "avmarfa": nume_proc = "EDI_ExportAvmarfaEtransportNotifXml_ANAF"; break;
                                                case "avmarfaterti": nume_proc = "EDI_ExportAvmarfaTertiEtransportNotifXml_ANAF"; break;
                                                case "ntc": nume_proc = "EDI_ExportNTCEtransportNotifXml_ANAF"; break;
                                                case "ntg": nume_proc = "EDI_ExportNTGEtransportNotifXml_ANAF"; break;
                                                case "comenzifurnizori": nume_proc = "EDI_ExportComandaFurnizorEtransportNotifXml_ANAF"; break;
                                                case "fur": nume_proc = "EDI_ExportFacturaFurnizorEtransportNotifXml_ANAF"; break;
                                            }
                                        }
                                        break;

                                    // Stergere uses only the three base parameters.
                                    case "Stergere":
                                        {

                                            switch (drSol["tip_tabel"].ToString())
                                            {
                                                case "cli": nume_proc = "EDI_ExportFacturaEtransportStergXml_ANAF"; break;
                                                case "avmarfa": nume_proc = "EDI_ExportAvmarfaEtransportStergXml_ANAF"; break;
                                                case "avmarfaterti": nume_proc = "EDI_ExportAvmarfaTertiEtransportStergXml_ANAF"; break;
                                                case "ntc": nume_proc = "EDI_ExportNTCEtransportStergXml_ANAF"; break;
                                                case "ntg": nume_proc = "EDI_ExportNTGEtransportStergXml_ANAF"; break;
                                                case "comenzifurnizori": nume_proc = "EDI_ExportComandaFurnizorEtransportStergXml_ANAF"; break;
                                                case "fur": nume_proc = "EDI_ExportFacturaFurnizorEtransportStergXml_ANAF"; break;
                                            }


                                        }
                                        break;

                                    case "Mesaj confirmare":
                                    case "Mesaj confirmare partiala":
                                    // The three confirmation types use the same Confirm procedures
                                    // and differ only in @tipConfirmare: 10 for full confirmation,
                                    // 20 for partial and 30 for rejection.
                                    case "Mesaj infirmare":
                                        {
                                            if (drSol["tip"].ToString() == "Mesaj confirmare")
                                            {
                                                listParamsProcSale.Add(new SqlParameter("@tipConfirmare", 10));
                                            }
                                            else if (drSol["tip"].ToString() == "Mesaj confirmare partiala")
                                                listParamsProcSale.Add(new SqlParameter("@tipConfirmare", 20));
                                            else if (drSol["tip"].ToString() == "Mesaj infirmare")
                                                listParamsProcSale.Add(new SqlParameter("@tipConfirmare", 30));

                                            var sirDetalii = drSol["detalii"].ToString();
                                            // Cuts the details at the reference marker. For
                                            // example, "Marfa receptionata, Referinta: 55" becomes
                                            // "Marfa receptionata". If the marker is missing,
                                            // IndexOf returns -1, Remove throws, and the
                                            // per-request catch logs the error and skips the row.
                                            sirDetalii = sirDetalii.Remove(sirDetalii.IndexOf(", Referinta:"));
                                            listParamsProcSale.Add(new SqlParameter("@observatii", sirDetalii));


                                            switch (drSol["tip_tabel"].ToString())
                                            {
                                                case "cli": nume_proc = "EDI_ExportFacturaEtransportConfirmXml_ANAF"; break;
                                                case "avmarfa": nume_proc = "EDI_ExportAvmarfaEtransportConfirmXml_ANAF"; break;
                                                case "avmarfaterti": nume_proc = "EDI_ExportAvmarfaTertiEtransportConfirmXml_ANAF"; break;
                                                case "ntc": nume_proc = "EDI_ExportNTCEtransportConfirmXml_ANAF"; break;
                                                case "ntg": nume_proc = "EDI_ExportNTGEtransportConfirmXml_ANAF"; break;
                                                case "comenzifurnizori": nume_proc = "EDI_ExportComandaFurnizorEtransportConfirmXml_ANAF"; break;
                                                case "fur": nume_proc = "EDI_ExportFacturaFurnizorEtransportConfirmXml_ANAF"; break;
                                            }
                                        }
                                        break;
                                }

                                var xmlDoc = "";
                                var idSolicitare = "";
                                var uit = "";

                                // Runs the chosen export procedure in the company database. If the
                                // result has no rows, Rows[0] below throws, and the per-request
                                // catch handles it.
                                var exportXmlMesaj = Sql.ExecuteQuery("[" + societateSql + "].[dbo]." + nume_proc, listParamsProcSale.ToArray(), CommandType.StoredProcedure);

                                // For Stergere, the first column of the first row is taken as the
                                // body to upload. No erori column is checked.
                                if (drSol["tip"].ToString() == "Stergere") // Stergerea returneaza un simplu mesaj de eroare
                                    xmlDoc = exportXmlMesaj.Rows[0][0].ToString().Trim();
                                else
                                {
                                    // For the other types, a non-empty erori column becomes the
                                    // request's error. xmlDoc then stays empty, and the upload is
                                    // skipped.
                                    if (exportXmlMesaj.Rows[0]["erori"].ToString().Trim() != "")
                                    {
                                        tempInsert = exportXmlMesaj.Rows[0]["erori"].ToString().Trim();
                                    }
                                    else
                                    {
                                        // In orice alt caz (Notificare xml, mesaj de confirmare), procedurile stocate returneaza cif-ul, xmlul (sau raspunsul pentru confirmare) 
                                        xmlDoc = exportXmlMesaj.Rows[0]["xmldoc"].ToString().Trim();

                                        // Din nu stiu ce motiv mai returneaza un cif in coloana cif
                                        if (exportXmlMesaj.Columns.Contains("cif"))
                                            cif = exportXmlMesaj.Rows[0]["cif"].ToString().Trim();
                                    }
                                }

                                // Daca nu s-a intors nici o eroare, mergem pe varianta sa cream o solicitare de preluare mesaje
                                if (tempInsert == "")
                                {
                                    // The upload URL is built from the CIF, which may have come
                                    // from the procedure, followed by a fixed final segment 2.
                                    if (Convert.ToBoolean(dr["e_transp_testare"]))
                                        urlToGo = "https://api.anaf.ro/test/ETRANSPORT/ws/v1/upload/ETRANSP/" + cif + "/2";
                                    else
                                        urlToGo = "https://api.anaf.ro/prod/ETRANSPORT/ws/v1/upload/ETRANSP/" + cif + "/2";

                                    // Creare notificare SPV
                                    (idSolicitare, uit, tempInsert) = await MyWebRequestTransportTokenAsync(urlToGo,
                                                                                        dr["spv_token_etransp"].ToString(),
                                                                                        xmlDoc);
                                }

                                // A non-empty upload index means success. The index, the request
                                // type and the UIT are saved so that a later pass selects the row
                                // for a status check.
                                if (idSolicitare != null && idSolicitare != "")
                                {
                                    var sqlParamsUpdSolicitare = new SqlParameter[] {
                                    new SqlParameter("@id", drSol["id"]),
                                    new SqlParameter("@id_solicitare", idSolicitare),
                                    new SqlParameter("@tip", drSol["tip"]),
                                    new SqlParameter("@UIT", uit) };

                                    Sql.ExecuteQuery("[" + societateSql + "].[dbo].dosar_contabil_actualizez_solicitare_etransp", sqlParamsUpdSolicitare, CommandType.StoredProcedure);

                                    _log.Information("Solicitare trimisa cu succes {tip}, Societatea {societate}, Detalii document: {detalii}, Id solicitare: {idSolicitare}, UIT: {UIT}", drSol["tip"], societate, drSol["detalii"], idSolicitare, uit);
                                }
                                else
                                {
                                    // This covers an error from the export procedure and a failed
                                    // upload alike. Both are stored and logged the same way, and a
                                    // Forbidden reply again stops this company's batch.
                                    if (tempInsert != "")
                                    {
                                        var sqlParamsUpdSolicitare = new SqlParameter[] {
                                            new SqlParameter("@id", drSol["id"]),
                                            new SqlParameter("@erori", tempInsert) };

                                        _log.Information("Eroare trimitere solicitare {tip}, Societatea {societate}, Detalii document: {detalii}, Detalii eroare: {eroare}", drSol["tip"], societate, drSol["detalii"], tempInsert);

                                        Sql.ExecuteQuery("[" + societateSql + "].[dbo].dosar_contabil_actualizez_solicitare_etransp", sqlParamsUpdSolicitare, CommandType.StoredProcedure);

                                        // Daca ANAF nu raspunde pana la pasul acesta, sigur are probleme si este posibil sa fim blocati
                                        // Oprim trimiterea solicitarilor pentru aceasta societate pana la urmatoarea rulare
                                        if (tempInsert.Contains("Raspuns site eronat (Forbidden)"))
                                        {
                                            break;
                                        }

                                    }
                                }
                            }
                            #endregion Creaza solicitare a) Notificare sau b) Stergere
                        }
                        catch (Exception ex)
                        {
                            // The exception is logged with the company context, and nothing is
                            // written to the request row.
                            _log.Error(ex, "{V}", ex.Message);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the per-request blocks, such as a failing
                // company query. The rest of the pass is abandoned until the next minute.
                this._log.Error(ex, "{V}", ex.Message);
            }

        }

        /// <summary>
        /// Exchanges a user's refresh token for a new token pair at the OAuth endpoint. The new
        /// tokens are stored encrypted, with the current time. Failures are logged per user, so the
        /// remaining users are still refreshed.
        /// </summary>
        private async Task RefreshToken_eTransport(DataRow row)
        {
            try
            {
                var tokenUrl = "https://logincert.anaf.ro/anaf-oauth2/v1/token";
                var clientId = "CLIENT_ID_PLACEHOLDER";
                var clientSecret = "CLIENT_SECRET_PLACEHOLDER";

                // Uses the named client etransp-trim from the shared factory; the same name is
                // used for uploads.
                var httpClient = Program.HttpClientFactory.CreateClient("etransp-trim");

                var refreshToken = row["spv_token_refresh_etransp"].ToString();

                using var formContent = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = refreshToken,
                    ["client_id"] = clientId,
                    ["client_secret"] = clientSecret
                });

                // Use the new HTTP client
                var response = await httpClient.PostAsync(tokenUrl, formContent);
                var responseContent = await response.Content.ReadAsStringAsync();

                // A reply without access_token is ignored without a log entry. The user's token
                // date does not change, so the refresh is tried again on every pass until the
                // window ends.
                if (responseContent.Contains("access_token"))
                {
                    var result = JsonDocument.Parse(responseContent);
                    var newAccessToken = result.RootElement.GetProperty("access_token").ToString();
                    // GetProperty throws if the reply has no refresh_token. The catch below logs
                    // that, and nothing is stored.
                    var newRefreshToken = result.RootElement.GetProperty("refresh_token").ToString();

                    var sqlParams = new SqlParameter[] { new SqlParameter("@id_user", row["id"]),
                                                         new SqlParameter("@token", newAccessToken),
                                                         new SqlParameter("@spv_token_date", DateTime.Now),
                                                         new SqlParameter("@refreshToken", newRefreshToken) };


                    // Setting the token date to now restarts the 129600-minute window. That takes
                    // the user out of the refresh query until seven days before the new expiry.
                    // The passphrase matches the one used by the decrypting queries.
                    Sql.ExecuteNonQuery(@"UPDATE [XECUTIVE].dbo.utilizatori SET spv_token_etransp = EncryptByPassPhrase('PASSPHRASE_PLACEHOLDER', @token), 
                                                                                spv_token_date_etransp = @spv_token_date,
                                                                                spv_token_refresh_etransp = EncryptByPassPhrase('PASSPHRASE_PLACEHOLDER', @refreshToken)
                                                WHERE id = @id_user", sqlParams, CommandType.Text);

                    // Logs the user's name and the time the token was obtained.
                    _log.Information("A fost reinoit automat tokenul e-Transport pentru utilizatorul {nume}, data obtinere {spv_token_date_efact}", row["nume"].ToString(), DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
            }
        }

        /// <summary>
        /// Trimite notificare pe serverul ANAF, folosind tokenul utilizatorului
        /// </summary>
        /// <param name="urlToGo">URL-ul de trimis</param>
        /// <param name="token">Tokenul pentru autentificarea catre server</param>
        /// <param name="xml">Xml ce trebuie trimis</param>
        /// <returns>ID-ul solicitarii, UIT-ul si descrierea erorii (empty in caz de succes).</returns>
        public async static Task<(string idSolicitare, string uit, string eroare)> MyWebRequestTransportTokenAsync(string urlToGo, string token, string xml)
        {
            // On success, the index and the UIT are filled and the error is empty. On failure only
            // the error text is filled. A 200 reply without Errors but with an empty
            // index_incarcare keeps its UIT and returns the raw body as the error.
            string eroare = "";
            string idSolicitare = "";
            string UIT = "";

            try
            {
                var httpClient = Program.HttpClientFactory.CreateClient("etransp-trim");
                // The header is set on the client instance the factory has just created for this
                // call.
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                // The XML is sent as a UTF-8 body with content type application/xml.
                using var httpContent = new StringContent(xml, Encoding.UTF8, "application/xml");

                using var response = await httpClient.PostAsync(urlToGo, httpContent);

                string raspunsSite = "";
                raspunsSite = await response.Content.ReadAsStringAsync();
                // Success needs both status 200 and the absence of the text Errors anywhere in the
                // body.
                if (response.StatusCode == HttpStatusCode.OK && !raspunsSite.Contains("Errors"))
                {
                    idSolicitare = "";

                    var result = JsonDocument.Parse(raspunsSite);
                    // A missing index_incarcare or UIT key makes GetProperty throw, and the catch
                    // turns that into the server-query error text.
                    idSolicitare = result.RootElement.GetProperty("index_incarcare").ToString();
                    UIT = result.RootElement.GetProperty("UIT").ToString();

                    if (idSolicitare == "")
                        eroare = raspunsSite;
                }
                else
                {
                    // Erorile sunt returnate in format JSON
                    if (raspunsSite.Contains("Errors"))
                    {
                        // The Errors value is written out as text and parsed again, then each
                        // element's errorMessage is joined with a comma and a space. For example,
                        // [{"errorMessage":"A"},{"errorMessage":"B"}] gives "Eroare: A, B". If
                        // Errors is not an array, EnumerateArray throws.
                        var parsedDoc = JsonDocument.Parse(raspunsSite);
                        var rootElement = parsedDoc.RootElement;
                        var erroriString = rootElement.GetProperty("Errors").ToString();

                        var parsedErori = JsonDocument.Parse(erroriString);
                        rootElement = parsedErori.RootElement;
                        var erroriList = rootElement.EnumerateArray().Select(x => x.GetProperty("errorMessage").ToString()).ToList();
                        var erroriConcatenate = String.Join(", ", erroriList);
                        eroare = "Eroare: " + erroriConcatenate;
                    }
                    else
                        eroare = "Raspuns site eronat (" + response.ReasonPhrase + ")";
                }
            }
            catch (Exception ex)
            {
                // Network, TLS and JSON failures all end up here, and the error text carries the
                // exception message and the URL on separate lines.
                eroare = "Eroare interogare server: " + Environment.NewLine + ex.Message + Environment.NewLine + "URL interogat: " + urlToGo;
            }

            return (idSolicitare, UIT, eroare);
        }

        /// <summary>
        /// Performs a blocking status GET with its own handler, limited to TLS 1.2 or 1.3 and with
        /// no proxy. It returns the body only for a 200 reply without the maintenance text;
        /// otherwise it returns an empty string and sets eroare.
        /// </summary>
        public static string MyWebRequestStareToken(string urlToGo, string token, out string eroare)
        {
            string raspunsSite = "";
            eroare = "";
            try
            {
                using var httpClientHandler = new HttpClientHandler();
                httpClientHandler.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
                httpClientHandler.UseProxy = false;

                using var httpClient = new HttpClient(httpClientHandler);

                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                string responseFromServer = "";

                HttpResponseMessage? response = null;


                // GetAwaiter().GetResult() blocks the calling thread and rethrows the original
                // exception rather than an AggregateException, so the catch sees the real message.
                response = httpClient.GetAsync(urlToGo).GetAwaiter().GetResult();
                responseFromServer = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    // Any non-200 reply reports its reason phrase, so a 403 produces the Forbidden
                    // text that the caller checks.
                    eroare = "Raspuns site eronat (" + response.ReasonPhrase + ")";
                }
                else if (response.StatusCode == HttpStatusCode.OK && responseFromServer.Contains("Mentenanta sistem"))
                {
                    // A 200 reply announcing maintenance is treated as an error. Its text has no
                    // Forbidden in it, so the caller stores it and moves on to the next request.
                    eroare = "Raspuns site eronat (Lucrare de mentenanta)";
                }
                else
                {
                    // Daca avem un status 200 cu erori ...
                    raspunsSite = responseFromServer;
                }
            }
            catch (Exception ex)
            {
                eroare = "Eroare interogare server: " + Environment.NewLine + ex.Message + Environment.NewLine + "URL interogat: " + urlToGo;
            }
            return raspunsSite;
        }

        public class RaspunsStare
        {
            public string stare { get; set; } = string.Empty;
            public string dateResponse { get; set; } = string.Empty;
            /// <summary>
            /// Stays null when the reply has no Errors key. The caller reads Errors[0] only when
            /// the body contains errorMessage.
            /// </summary>
            public Errori[] Errors { get; set; }
        }

        /// <summary>
        /// One element of the Errors array; only errorMessage is read.
        /// </summary>
        public class Errori
        {
            public string errorMessage { get; set; } = string.Empty;
        }
    }
}
