/*
 * Downloads e-Factura messages from the ANAF SPV for accounting dossiers that have automatic
 * download enabled. Every five minutes it checks whether an e-Factura application id is
 * registered, and if so loads the matching dossiers. For each dossier it starts a loop that runs
 * until cancellation. Each pass of that loop lists messages for the main CIF, and for a distinct
 * VAT CIF, over a time window that starts at the stored last-download date. Messages the company
 * database does not yet hold are downloaded as zips and passed to a stored procedure, with an
 * optional copy saved to disk. Further pages are fetched recursively. The window end is saved as
 * the new last-download date only when no download failed, and the loop then waits the dossier's
 * interval.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;


namespace PelreRex
{
    internal class TaskDosareContabileEFactDesc : TaskMain
    {
        /// <summary>
        /// Each pass runs the selection and a five-minute delay together. The selection awaits
        /// per-dossier loops that end only on cancellation, so a pass that finds dossiers lasts
        /// until shutdown, while a pass that finds none repeats every five minutes.
        /// </summary>
        protected override async Task Run()
        {
            while (!_token.IsCancellationRequested)
            {
                await Task.WhenAll(
                    SelecteazaDosareContabile(),
                    Task.Delay(TimeSpan.FromMinutes(5), _token)
                );
            }
        }

        async Task SelecteazaDosareContabile()
        {
            try
            {
                // The pass goes on only if any of the application ids 1, 33, 62 or 201 is present
                // in nomtip0; a null or 0 result ends it without logging.
                string queryExists = @"IF EXISTS(SELECT 1 AS id_app FROM XECUTIVE.dbo.nomtip0 WHERE id_app IN (1,33,62,201))
                                                   SELECT 1 AS id_app
                                                ELSE
                                                    SELECT 0 AS id_app";
                decimal? efactExists = Sql.ExecuteScalar<decimal?>(queryExists);
                if (efactExists is null or 0)
                    return;

                _log.Information("Procesare dosare aferente e-Factura!");

                // Loads valid, active dossiers with automatic download whose e-Factura user holds
                // an SPV token, which the query decrypts. min_desc_efact is raised to at least 1
                // minute, and a missing download date falls back to 60 days ago.
                string sqlQuery = @"IF EXISTS(SELECT 1 FROM [XECUTIVE].dbo.dosare_contabile WITH (NOLOCK) WHERE valid = 1 AND activ = 1 AND desc_auto_efact = 1)
                                                    SELECT d.id, TRIM(s.denumire) AS societate, d.cif, d.cif_tva, d.e_fact_testare, IIF(d.min_desc_efact < 1, 1, d.min_desc_efact) AS min_desc_efact,
		                                                    CAST(DecryptByPassPhrase('PASSPHRASE_PLACEHOLDER', u.spv_token_efact) AS VARCHAR(4000)) AS spv_token_efact,
                                                            ISNULL(d.data_ult_desc_efact, DATEADD(DAY, -60, GETDATE())) AS data_ult_desc, 
		                                                    IIF(cif_tva = 0, NULL, ISNULL(data_ult_desc_efact_cui_tva, DATEADD(DAY, -60, GETDATE()))) AS data_ult_desc_cui_tva,
                                                            d.data_ult_desc_efact_modif
                                                        FROM [XECUTIVE].dbo.dosare_contabile d
	                                                    INNER JOIN [XECUTIVE].dbo.societati s WITH (NOLOCK) ON d.db_guid = s.db_guid AND s.updating = 0
	                                                    INNER JOIN [XECUTIVE].dbo.utilizatori u WITH (NOLOCK) ON d.utilizator_e_factura = u.nume AND u.spv_token_efact IS NOT NULL
	                                                    WHERE d.valid = 1 AND d.activ = 1 AND d.desc_auto_efact = 1";

                DataTable dtDosare = Sql.ExecuteQuery(sqlQuery);
                // When the IF EXISTS is false the batch returns no result set, so the column check
                // catches that case before any rows are read.
                if (dtDosare.Columns.Count > 0 && dtDosare.Rows.Count > 0)
                {
                    _log.Information("Au fost gasite {V} dosare aferente e-Factura!", dtDosare.Rows.Count);
                    List<Task> taskList = [];
                    foreach (DataRow row in dtDosare.Rows)
                    {
                        // Starts one long-running loop per dossier. The name, test flag, CIFs,
                        // token and interval are read only here, while the download dates are
                        // re-read on every iteration.
                        taskList.Add(Dosar_Contabil_EFact_Desc(row["id"].ToString()
                                                                , row["societate"].ToString()
                                                                , Convert.ToBoolean(row["e_fact_testare"])
                                                                , row["cif"].ToString()
                                                                , row["cif_tva"].ToString()
                                                                , row["spv_token_efact"].ToString()
                                                                , Convert.ToDouble(row["min_desc_efact"])
                                                    ));
                    }

                    await Task.WhenAll(taskList);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
            }
        }

        /// <summary>
        /// Runs until cancellation. Each iteration re-reads the dossier's dates and flags, so once
        /// the dossier no longer matches the filter the iteration does nothing. The wait between
        /// iterations happens at the end of DescarcaEFactura.
        /// </summary>
        protected async Task Dosar_Contabil_EFact_Desc(string id, string societate, bool e_fact_testare, string cif,
                                                                string cif_tva, string spv_token_efact, double min_desc_efact)
        {
            while (!_token.IsCancellationRequested)
            {
                try
                {
                    SqlParameter[] sqlParams = { new("@id", id) };
                    DataTable allRow = Sql.ExecuteQuery(@"SELECT ISNULL(d.data_ult_desc_efact, DATEADD(DAY, -60, GETDATE())) AS data_ult_desc, 
		                                                    IIF(cif_tva = 0, NULL, ISNULL(data_ult_desc_efact_cui_tva, DATEADD(DAY, -60, GETDATE()))) AS data_ult_desc_cui_tva,
                                                            d.data_ult_desc_efact_modif,
                                                            d.activ, d.desc_auto_efact
                                                        FROM [XECUTIVE].dbo.dosare_contabile d	                                                    
	                                                    WHERE d.id = @id AND d.activ = 1 AND d.desc_auto_efact = 1", sqlParams);
                    if (allRow.Rows.Count > 0)
                    {
                        DateTime data_ult_desc = Convert.ToDateTime(allRow.Rows[0]["data_ult_desc"]);
                        // Kept as an object because the query yields NULL when cif_tva is 0; it is
                        // converted only on the VAT path.
                        object data_ult_desc_cui_tva = allRow.Rows[0]["data_ult_desc_cui_tva"];
                        bool data_ult_desc_efact_modif = Convert.ToBoolean(allRow.Rows[0]["data_ult_desc_efact_modif"]);
                        List<Task> taskList = [];

                        taskList.Add(DescarcaEFactura(id, cif, false, societate, e_fact_testare, 1, false, spv_token_efact,
                                                data_ult_desc, data_ult_desc_cui_tva, data_ult_desc_efact_modif, min_desc_efact));

                        // The VAT CIF gets its own download only when it is set, is not '0' and
                        // differs from the main CIF. Both downloads run in parallel from the same
                        // stored dates.
                        if (cif_tva != "" && cif_tva != "0" && cif_tva != cif)
                            taskList.Add(DescarcaEFactura(id, cif_tva, true, societate, e_fact_testare, 1, false, spv_token_efact,
                                        data_ult_desc, data_ult_desc_cui_tva, data_ult_desc_efact_modif, min_desc_efact));

                        await Task.WhenAll(taskList);
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    _log.Error(ex, "{V}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Quotes a company name as a bracketed SQL identifier and doubles any ']': 'A]B' becomes
        /// '[A]]B]', and null gives '[]'.
        /// </summary>
        static string NumeBazaDate(string societate) => "[" + societate?.Replace("]", "]]") + "]";

        /// <summary>
        /// Handles one page of the SPV message list for one CIF. On the first call unixDtStart and
        /// unixDtEnd are zero and the window is computed here. Page calls receive the window
        /// unchanged, so all pages share it. areErori carries download failures from earlier pages
        /// to the final date update.
        /// </summary>
        async Task<string> DescarcaEFactura(string id_dosar, string cui, bool cui_tva, string societate, bool e_fact_testare, int pagina, bool areErori,
                                            string spv_token_efant, DateTime data_ult_desc_cui, object data_ult_desc_cui_tva,
                                            bool data_ult_desc_efact_modif, double min_desc_efact, long unixDtStart = 0, long unixDtEnd = 0)
        {
            try
            {
                DateTime? dt;
                DateTime dtAux = DateTime.Now;
                // The window ends five minutes before now.
                DateTime dtEnd = dtAux.AddMinutes(-5);

                // The start is the stored last-download date, clamped to no earlier than 60 days
                // ago. The date argument is then overwritten with dtEnd so that the final UPDATE
                // stores the window end.
                if (cui_tva)
                {
                    dt = Convert.ToDateTime(data_ult_desc_cui_tva);
                    dtAux = DateTime.Now.AddDays(-60);
                    if (dtAux > dt)
                    {
                        dtAux = DateTime.Now;
                        dt = dtAux.AddDays(-60);
                    }
                    data_ult_desc_cui_tva = dtEnd;
                }
                else
                {
                    dt = data_ult_desc_cui;
                    dtAux = DateTime.Now.AddDays(-60);
                    if (dtAux > dt)
                    {
                        dtAux = DateTime.Now;
                        dt = dtAux.AddDays(-60);
                    }
                    data_ult_desc_cui = dtEnd;
                }
                // The start also moves back five minutes. With a last download at 10:00 and now at
                // 12:00, the window runs from 09:55 to 11:55, so consecutive windows overlap by
                // five minutes.
                dtAux = Convert.ToDateTime(dt);
                dt = dtAux.AddMinutes(-5);
                if (unixDtStart == 0)
                {
                    unixDtStart = DateTimeToUnixTimeMilliSeconds(Convert.ToDateTime(dt));
                    unixDtEnd = DateTimeToUnixTimeMilliSeconds(dtEnd);
                }

                // The log shows both window ends in local time, converted back from the
                // millisecond values.
                _log.ForContext("Societate", societate).Information($"Descarcare mesaje aferente e-Factura pentru CUI {{cui}}, perioada {{unixDtStart}} - {{unixDtEnd}}, pagina {{pagina}}", cui
                                                                        , DateTimeOffset.FromUnixTimeMilliseconds(unixDtStart).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss:fff")
                                                                        , DateTimeOffset.FromUnixTimeMilliseconds(unixDtEnd).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss:fff")
                                                                        , pagina);
                // A window of 6000 ms or less sends no request; the method goes straight to the
                // delay at its end.
                if ((unixDtEnd - unixDtStart) > 6000)
                {

                    string urlToGo = "";

                    if (e_fact_testare)
                    {
                        // e_fact_testare picks the test or production host. The list endpoint
                        // takes the window in Unix milliseconds, the CIF and a page number that
                        // starts at 1.
                        urlToGo = "https://api.anaf.ro/test/FCTEL/rest/listaMesajePaginatieFactura?startTime=" + unixDtStart.ToString()
                                            + "&endTime=" + unixDtEnd.ToString() + "&cif=" + cui + "&pagina=" + pagina.ToString();
                    }
                    else
                    {
                        urlToGo = "https://api.anaf.ro/prod/FCTEL/rest/listaMesajePaginatieFactura?startTime=" + unixDtStart.ToString()
                                            + "&endTime=" + unixDtEnd.ToString() + "&cif=" + cui + "&pagina=" + pagina.ToString();
                    }

                    var (json, eroare) = await DescarcaMesajeToken(urlToGo, spv_token_efant);
                    // A transport or HTTP error, an empty body and an unauthorized reply all
                    // become exceptions. The outer catch logs them, and the last-download date
                    // does not move.
                    if (eroare != "")
                    {
                        throw new Exception(eroare);
                    }
                    else
                    {
                        if (string.IsNullOrWhiteSpace(json))
                        {
                            throw new Exception(@"A aparut o problema la citirea listei de facturi din Spațiu Privat Virtual al ANAF! Va rugam incercati mai tarziu!");
                        }
                        else
                        {
                            if (json.Contains("Utilizator neautorizat"))
                            {
                                throw new Exception(@"A aparut o problema la autentificarea in Spațiu Privat Virtual al ANAF! Utilizator neautorizat! Va rugam sa verificati ca certificatul are rolurile corecte.");
                            }
                            else
                            {
                                RaspunsPagini? raspunsPagini = null;
                                // An error payload is recognised by the text "eroare":"; for the
                                // VAT CIF even 'Nu exista mesaje' is thrown like any other error.
                                if (json.Contains("\"eroare\":\""))
                                {
                                    RaspunsEroare raspunsEroare = JsonSerializer.Deserialize<RaspunsEroare>(json);

                                    //daca returneaza datele daca mai sunt date de preluat din ANAF
                                    //primim succes = false si mesajul "Nu exista mesaje" => facem actualizarea cu data + 5min pentru ultima descarcare
                                    //daca nu primim succes = false si alte mesaje => generam eroare
                                    if (!cui_tva && json.Contains("Nu exista mesaje"))
                                    {
                                        // A pending modif flag is cleared instead of moving the
                                        // date. The date update itself only touches rows whose
                                        // flag is 0.
                                        if (data_ult_desc_efact_modif)
                                            Sql.ExecuteNonQuery($"UPDATE {NumeBazaDate(societate)}.[dbo].dosar_contabil SET data_ult_desc_efact_modif = 0");
                                        else
                                        {
                                            SqlParameter[] sqlParameters = [new SqlParameter("@dtEnd", dtEnd)];
                                            Sql.ExecuteNonQuery($"UPDATE {NumeBazaDate(societate)}.[dbo].dosar_contabil SET data_ult_desc_efact = @dtEnd WHERE data_ult_desc_efact_modif = 0", sqlParameters);
                                        }
                                    }
                                    else
                                        throw new Exception(raspunsEroare.eroare);
                                }
                                else
                                {
                                    raspunsPagini = JsonSerializer.Deserialize<RaspunsPagini>(json);

                                    // The procedure gets the whole page JSON and the CIF. It
                                    // returns the listed messages not yet stored, with the columns
                                    // id, id_solicitare, detalii, data_creare, tip and cif that
                                    // are read below.
                                    SqlParameter[] sqlParameters = [new SqlParameter("@json_mesaje", json), new SqlParameter("@cif", cui)];
                                    DataTable mesajeDT = Sql.ExecuteQuery($"{NumeBazaDate(societate)}.dbo.dosar_contabil_aduc_mesaje_nedescarcate", sqlParameters, CommandType.StoredProcedure);


                                    if (mesajeDT != null && mesajeDT.Rows.Count > 0)
                                    {
                                        _log.ForContext("Societate", societate).Information("S-au gasit {dtMesaje} mesaje noi pentru CUI {cui}. Se incepe descarcarea...", mesajeDT.Rows.Count, cui);
                                        string temp = Path.Combine(Path.GetTempPath(), @"$xsql//");
                                        Directory.CreateDirectory(temp + @"eFactura//");

                                        foreach (DataRow mesajRow in mesajeDT.Rows)
                                        {
                                            urlToGo = "";
                                            byte[] bytesZip = null;

                                            if (e_fact_testare)
                                            {
                                                urlToGo = @"https://api.anaf.ro/test/FCTEL/rest/descarcare?id=";
                                            }
                                            else
                                            {
                                                urlToGo = @"https://api.anaf.ro/prod/FCTEL/rest/descarcare?id=";
                                            }

                                            (bytesZip, eroare) = await DescarcaMesajToken(urlToGo + mesajRow["id"]?.ToString(), spv_token_efant);
                                            // A failed download is logged and sets areErori, and
                                            // the loop goes on with the next message. areErori is
                                            // passed to later pages and stops the last-download
                                            // date from advancing, so the same window is requested
                                            // again on the next pass.
                                            if (eroare != "")
                                            {
                                                areErori = true;
                                                SetStatus(eroare);
                                            }
                                            else
                                            {
                                                if (bytesZip is not null)
                                                {
                                                    using (var streamZip = new MemoryStream(bytesZip))
                                                    {
                                                        using (var arhZip = new ZipArchive(streamZip))
                                                        {
                                                            // Each archive is expected to hold
                                                            // '<id_solicitare>.xml' and
                                                            // 'semnatura_<id_solicitare>.xml'; both open entry
                                                            // streams are passed as parameter values to the
                                                            // archiving procedure.
                                                            ZipArchiveEntry xmlFileEntry = arhZip.GetEntry(mesajRow["id_solicitare"].ToString() + ".xml");
                                                            ZipArchiveEntry xmlFileSemnaturaEntry = arhZip.GetEntry("semnatura_" + mesajRow["id_solicitare"].ToString() + ".xml");

                                                            using (var xmlStream = xmlFileEntry.Open())
                                                            {
                                                                using (var xmlSemnaturaStream = xmlFileSemnaturaEntry.Open())
                                                                {
                                                                    SqlParameter[] sqlParams = [
                                                                            new SqlParameter("@id_anaf", mesajRow["id"]),
                                                                            new SqlParameter("@detalii", mesajRow["detalii"]),
                                                                            new SqlParameter("@data_creare", mesajRow["data_creare"]),
                                                                            new SqlParameter("@id_solicitare", mesajRow["id_solicitare"]),
                                                                            new SqlParameter("@tip", mesajRow["tip"]),
                                                                            new SqlParameter("@cif", mesajRow["cif"]),
                                                                            new SqlParameter("@cif_tva", cui_tva),
                                                                            new SqlParameter("@pdfByte", xmlStream),
                                                                            new SqlParameter("@pdfByteSemnatura", xmlSemnaturaStream),
                                                                            new SqlParameter("@user", "sa")
                                                                            ];
                                                                    // The procedure's first row, if there is one, gives
                                                                    // the storage location and credentials for a copy of
                                                                    // the zip.
                                                                    DataTable dtStorage = Sql.ExecuteQuery($@"{NumeBazaDate(societate)}.dbo.dosar_contabil_salvare_mesaj_anaf_in_arhiva_efact", sqlParams, CommandType.StoredProcedure);

                                                                    if (dtStorage.Rows.Count > 0)
                                                                    {
                                                                        DataRow row = dtStorage.Rows[0];
                                                                        string storageTip = row["storage_tip"].ToString();
                                                                        string storageUser = row["storage_user"].ToString();
                                                                        string storagePass = row["storage_pass"].ToString();
                                                                        string storage = row["storage"].ToString();

                                                                        // A copy is written only when the storage is a
                                                                        // rooted path; a failed write is logged but does not
                                                                        // set areErori.
                                                                        if (!string.IsNullOrWhiteSpace(storage) && Path.IsPathRooted(storage))
                                                                        {
                                                                            string fisierZip = storage + @"//MesajeANAF//eFactura//" + mesajRow["tip"]?.ToString() + " - " + mesajRow["id"]?.ToString() + ".zip";
                                                                            try
                                                                            {
                                                                                // MemoryStream.ToArray returns the whole archive,
                                                                                // whatever position the zip reader left the stream
                                                                                // at.
                                                                                await Utile.SalveazaFisier(storageUser, storagePass, fisierZip, streamZip.ToArray());
                                                                            }
                                                                            catch (Exception ex)
                                                                            {
                                                                                _log.ForContext("Societate", societate).Error(ex, "Eroare la salvarea fisierului: {fisierZip}"
                                                                                                , fisierZip);
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        _log.ForContext("Societate", societate).Information("S-a finalizat descarcarea mesajelor pentru CUI {cui}.", cui);

                                        if (Directory.Exists(Path.Combine(temp, "eFactura")))
                                        {
                                            Directory.Delete(Path.Combine(temp, "eFactura"), true);
                                        }
                                    }

                                    //preluam datele ramase din pagini
                                    raspunsPagini = JsonSerializer.Deserialize<RaspunsPagini>(json);
                                    // The next page is fetched with the same window and the
                                    // current areErori; the recursion stops once pagina reaches
                                    // numar_total_pagini.
                                    if (raspunsPagini.numar_total_pagini > 1 && pagina < raspunsPagini.numar_total_pagini)
                                    {
                                        pagina += 1;
                                        await DescarcaEFactura(id_dosar, cui, cui_tva, societate, e_fact_testare, pagina, areErori, spv_token_efant,
                                                                data_ult_desc_cui, data_ult_desc_cui_tva,
                                                                data_ult_desc_efact_modif, min_desc_efact,
                                                                unixDtStart, unixDtEnd);

                                        // Returning here skips the delay at the end of the method,
                                        // so a chain of page calls waits only once, in the call
                                        // for the last page.
                                        return "";
                                    }
                                    else
                                    {

                                        // On the last page, and only if no download failed, either
                                        // the pending modif flag is cleared or the window end is
                                        // written to the column for this kind of CIF.
                                        if (cui_tva)
                                        {
                                            //UPDATE
                                            if (!areErori)
                                            {
                                                if (data_ult_desc_efact_modif)
                                                    Sql.ExecuteQuery($"UPDATE {NumeBazaDate(societate)}.dbo.dosar_contabil SET data_ult_desc_efact_modif = 0");
                                                else
                                                {
                                                    SqlParameter[] sqlParamsUpdate =
                                                                    {
                                                        new("@ult_desc_efact", SqlDbType.DateTime, 0, ParameterDirection.Input, true, 0, 0, "", DataRowVersion.Default, data_ult_desc_cui_tva)
                                                    };
                                                    Sql.ExecuteQuery($"UPDATE {NumeBazaDate(societate)}.dbo.dosar_contabil SET data_ult_desc_efact_cui_tva = @ult_desc_efact WHERE data_ult_desc_efact_modif = 0", sqlParamsUpdate);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (!areErori)
                                            {
                                                if (data_ult_desc_efact_modif)
                                                    Sql.ExecuteQuery($"UPDATE {NumeBazaDate(societate)}.dbo.dosar_contabil SET data_ult_desc_efact_modif = 0");
                                                else
                                                {
                                                    //UPDATE
                                                    SqlParameter[] sqlParamsUpdate =
                                                                    {
                                                        new("@ult_desc_efact", SqlDbType.DateTime, 0, ParameterDirection.Input, true, 0, 0, "", DataRowVersion.Default, data_ult_desc_cui)
                                                    };
                                                    Sql.ExecuteQuery($"UPDATE {NumeBazaDate(societate)}.dbo.dosar_contabil SET data_ult_desc_efact = @ult_desc_efact WHERE data_ult_desc_efact_modif = 0", sqlParamsUpdate);
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { _log.Error(ex, "{V}", ex.Message); }

            // Reached after success or after a logged error, so the per-dossier loop repeats every
            // min_desc_efact minutes; when cancelled, this throws to the caller.
            await Task.Delay(TimeSpan.FromMinutes(min_desc_efact), _token);
            return "";
        }

        /// <summary>
        /// Both classes map the SPV JSON by exact property names, which the default case-sensitive
        /// JsonSerializer requires.
        /// </summary>
        public class RaspunsEroare
        {
            public string? titlu { get; set; }
            public string? eroare { get; set; }
        }


        public class RaspunsPagini
        {
            public int numar_inregistrari_in_pagina { get; set; }
            public int numar_total_inregistrari_per_pagina { get; set; }
            public int numar_total_inregistrari { get; set; }
            /// <summary>
            /// Only numar_total_pagini is read, to decide whether to fetch another page.
            /// </summary>
            public int numar_total_pagini { get; set; }
            public int index_pagina_curenta { get; set; }
        }


        /// <summary>
        /// On HTTP 200 returns the body with an empty error; otherwise returns an empty body and an
        /// error text. Exceptions are turned into error text, so callers check the second value
        /// instead of catching.
        /// </summary>
        public static async Task<(string, string)> DescarcaMesajeToken(string urlToGo, string token)
        {
            string textRasp = "";
            string eroare = "";
            try
            {
                var client = Program.HttpClientFactory.CreateClient("efact-desc");
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                string raspuns = "";
                HttpResponseMessage result = await client.GetAsync(urlToGo);
                raspuns = await result.Content.ReadAsStringAsync();
                if (result.StatusCode != HttpStatusCode.OK)
                {
                    eroare = "Raspuns site eronat (" + result.ReasonPhrase + ")";
                }
                else if (result.StatusCode == HttpStatusCode.OK && raspuns.Contains("Mentenanta sistem"))
                {
                    eroare = "Raspuns site eronat (Site ANAF in mentenanta)";
                }
                else
                {
                    textRasp = raspuns;
                }
            }
            catch (Exception exc)
            {
                eroare = "Eroare interogare server: " + Environment.NewLine + exc.Message + Environment.NewLine + "URL interogat: " + urlToGo;
            }
            return (textRasp, eroare);
        }

        /// <summary>
        /// Works like DescarcaMesajeToken but returns the raw response bytes, which are null
        /// whenever the error text is set.
        /// </summary>
        public static async Task<(byte[], string)> DescarcaMesajToken(string urlToGo, string token)
        {
            byte[]? pdfByte = null;
            string eroare = "";
            try
            {
                var client = Program.HttpClientFactory.CreateClient("efact-desc");
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                var result = await client.GetAsync(urlToGo);
                if (result.StatusCode != HttpStatusCode.OK)
                {
                    eroare = "Raspuns site eronat (" + result.ReasonPhrase + ")";
                }
                else
                {
                    pdfByte = await result.Content.ReadAsByteArrayAsync();
                }
            }
            catch (Exception exc)
            {
                eroare = "Eroare interogare server: " + Environment.NewLine + exc.Message + Environment.NewLine + "URL interogat: " + urlToGo;
            }
            return (pdfByte, eroare);
        }

        /// <summary>
        /// ToUniversalTime treats a DateTime of Unspecified kind, such as one read from SQL, as
        /// local time before the conversion.
        /// </summary>
        public static long DateTimeToUnixTimeMilliSeconds(DateTime dateTime)
        {
            DateTimeOffset utcDateTime = new(dateTime.ToUniversalTime());
            return utcDateTime.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// A null status is ignored; any other status is logged at Information level.
        /// </summary>
        void SetStatus(string? status)
        {
            if (status != null)
            {
                _log.Information("{V}", status);
            }
        }

    }
}
