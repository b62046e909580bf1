/*
 * Periodically takes queued report requests from a central view, generates each report and either
 * sends it to a printer service or gathers it into one email per group. Run repeats passes until
 * cancellation. Each pass reads the whole queue, splits it by id_grup, and walks each group's rows
 * in id order. Every row calls RapGen.Genereaza and feeds a few shared, group-level variables:
 * recipients, message text, attachment lists and the checksum. After a group's rows are handled,
 * one email and optionally one WhatsApp message are recorded for the whole group. Handled queue
 * rows are deleted in a finally block as each one finishes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Rapoarte.RapService;
using Microsoft.Data.SqlClient;
using Serilog;

namespace PelreRex
{
    /// <summary>
    /// Background task that runs on the TaskMain loop. It uses the inherited cancellation token,
    /// logger and task info.
    /// </summary>
    internal class TaskErpReports : TaskMain
    {
        /// <summary>
        /// Each pass runs alongside a delay, and Task.WhenAll waits for both. For example, with an
        /// interval of 60 s, a 10 s pass is followed by the next one after 60 s, and a 90 s pass is
        /// followed immediately by the next. If cancellation arrives during the delay, the awaited
        /// Task.WhenAll ends as cancelled.
        /// </summary>
        protected override async Task Run()
        {
            while (!_token.IsCancellationRequested)
            {
                await Task.WhenAll(
                    GenereazaRapoarte(),
                    Task.Delay(TaskManager.IntervalWorkerPermanent, _token)
                );
            }
        }

        /// <summary>
        /// Handles one full pass over the queue. The outer catch only logs, so an exception
        /// abandons the rest of this pass, and Run simply starts another pass later.
        /// </summary>
        private async Task GenereazaRapoarte()
        {
            try
            {
                // Ordering by id_grup and then id keeps each group's rows together and makes the
                // first row of a group its lowest id.
                DataTable tbErpReports = Sql.ExecuteQuery("SELECT * FROM [xecutive].[dbo].[tasks_erpreports_view] ORDER BY id_grup, id");
                if (tbErpReports.Rows.Count == 0)
                    return;

                // Distinct keeps the order in which groups first appear, so groups are handled in
                // the order the view returned them.
                foreach (Guid guidGrup in tbErpReports.AsEnumerable().Select(r => (Guid)r["id_grup"]).Distinct())
                {
                    if (_token.IsCancellationRequested)
                        return;

                    // Reused for every SQL call in the group: the journal update, the error
                    // update, the delete and the message inserts.
                    SqlParameter[] parametri = null;

                    //init email
                    List<(string denumireFisier, byte[] fisier, string cale)> listaAtasamente = [];
                    // Collects names listed in each row's 'atasamente' column. They are joined
                    // with commas when the email is recorded.
                    List<string> rapAtasamente = [];
                    // Recipients, message text, company and WhatsApp settings come only from the
                    // group's first row. The same columns on later rows are ignored; only the
                    // subject is combined from all rows.
                    DataRow fistRow = tbErpReports.AsEnumerable().Where(r => (Guid)r["id_grup"] == guidGrup).First();
                    string email = fistRow["email"].ToString().Trim();
                    string emailCc = fistRow["emailcc"].ToString().Trim();
                    string emailBcc = fistRow["emailbcc"].ToString().Trim();
                    string txt_mail = fistRow["txt_mail"].ToString().Trim();
                    string subiect = fistRow["subiect"].ToString().Trim();
                    string societate = fistRow["denumire_soc"].ToString().Trim().ToUpper();
                    string wappNr = fistRow["wapp_nr"].ToString().Trim();
                    string wappUsr = fistRow["wapp_usr"].ToString().Trim();
                    string wappExp = fistRow["wapp_exp"].ToString().Trim();
                    ILogger log = _log.ForContext("Societate", societate);

                    // numai daca se grupeaza rapoartele in acelasi email si numai daca sunt mai multe.
                    // se grupeaza dupa id-ul de grup
                    // inainte de a genera rapoartele, sa verificam daca exita mai multe randuri in erpreports cu acelasi id_grup
                    var erpReportsGrup = tbErpReports.AsEnumerable().Where(r => (Guid)r["id_grup"] == guidGrup).OrderBy(r => (long)r["id"]).ToImmutableArray();
                    // Distinct subjects are joined and cut to 255 characters. For example, rows
                    // with subjects "A", "B", "A" give "A; B".
                    if (erpReportsGrup.Length > 1)
                    {
                        var subiecte = erpReportsGrup.Select(x => x["subiect"].ToString().Trim()).Distinct();
                        subiect = new string(string.Join("; ", subiecte).Take(255).ToArray());
                    }

                    // Fallback subject used when no row has a subject.
                    if (string.IsNullOrWhiteSpace(subiect))
                        subiect = "Raport generat pentru societatea " + societate;

                    // Declared per group but overwritten by each row that gets far enough. The
                    // email therefore carries the checksum of the last such row.
                    long checksum = 0;

                    foreach (DataRow rowErpReports in erpReportsGrup)
                    {
                        if (_token.IsCancellationRequested)
                            return;

                        // Maps every column of the row to its value, used only for the log entry
                        // below.
                        var dictionary = tbErpReports.Columns
                            .OfType<DataColumn>()
                            .ToDictionary(
                                c => c.ColumnName,       // nume coloana
                                c => rowErpReports[c.ColumnName] // valoarea din DataRow
                            );
                        string jsonErpReports = JsonSerializer.Serialize(dictionary).Replace(@"\u003C", "<").Replace(@"\u003E", ">");
                        log.Information("Erpreports: {jLog}", jsonErpReports);

                        // Defaults are set before the try so the catch and finally can read them
                        // even if a cast fails early. Leaving the id at 0 means the finally block
                        // deletes nothing.
                        long idTaskErpReports = 0;
                        decimal idRaport = default;
                        decimal? idRaportSup = 0;
                        string denumireRaport = "";
                        string utilizator = rowErpReports["user_cr"].ToString().Trim();
                        string sursa = "";
                        decimal? id_leg = null;
                        var logUtilizator = log.ForContext("Utilizator", utilizator);

                        try
                        {
                            // Direct casts throw on DBNull or on a different column type. The
                            // exception lands in the catch for this row, and the loop moves on.
                            idTaskErpReports = (long)rowErpReports["id"];
                            idRaport = (decimal)rowErpReports["id_rap"];
                            // The 'as' casts turn DBNull into null instead of throwing.
                            idRaportSup = rowErpReports["id_rap_sup"] as decimal?;
                            denumireRaport = rowErpReports["denumire_rap"].ToString().Trim();
                            sursa = rowErpReports["sursa"].ToString().Trim();
                            string keyvals = rowErpReports["keyvals"].ToString().Trim();

                            string arh_tip_leg = rowErpReports["tip_leg"].ToString().Trim();
                            string arh_al_leg = rowErpReports["al_leg"].ToString();
                            short? arh_pl_leg = rowErpReports["pl_leg"] as short?;
                            id_leg = rowErpReports["id_leg"] as decimal?;

                            bool cont_client = (bool)rowErpReports["cont_client"];

                            string sParams = rowErpReports["sesiune"].ToString().Trim();
                            string setari_xml = rowErpReports["parametrii"].ToString().Trim();
                            checksum = (long)rowErpReports["checksum"];

                            object id_print = rowErpReports["id_print"];
                            object nr_copii = rowErpReports["nr_copii"];
                            bool ret_rap_gol = (bool)rowErpReports["trimite_rap_gol"];

                            // An empty format defaults to PDF. The format passed on keeps any
                            // "-DATA" suffix, but the file extension drops it. For example,
                            // "XLSX-DATA" is sent as the format and the file gets ".xlsx".
                            string extensie = rowErpReports["format"].ToString().Trim().ToUpper();
                            if (string.IsNullOrEmpty(extensie)) extensie = "PDF";
                            string extensieFisier = extensie.Replace("-DATA", "").ToLower();

                            // Skips the report while the company is updating or not updated; the
                            // id is cleared so the finally block keeps the queue row for a later
                            // pass.
                            if (Utile.IsUpdatingOrNotUpdated(societate, logUtilizator))
                            {
                                idTaskErpReports = 0;
                                continue;
                            }

                            // anluna si lunalax va prelua anul si luna lucru la care se adauga parametrii keyvals
                            DateTime dtAcum = DateTime.Now;
                            // Defaults to the current year and a two-digit month. For example,
                            // March gives an="2024"-style year and luna "03".
                            string an = (dtAcum.Year).ToString();
                            string luna = (dtAcum.Month).ToString("D2");
                            if (!string.IsNullOrWhiteSpace(sParams))
                            {
                                // The session XML must have a root element, otherwise
                                // Element("root") is null and the row fails into the catch.
                                var xml = System.Xml.Linq.XDocument.Parse(sParams);
                                string anluna = xml.Element("root").Element("anluna")?.Value;
                                if (!string.IsNullOrWhiteSpace(anluna))
                                {
                                    // anluna is read as YYYYMM. For example, "202403" gives an
                                    // "2024" and luna "03". A value shorter than six characters
                                    // throws.
                                    an = anluna.Substring(0, 4);
                                    luna = anluna.Substring(4, 2);
                                }
                                xml.Element("root").Add(new System.Xml.Linq.XElement("keyvals", keyvals));
                                sParams = xml.ToString();
                            }

                            // pentru cazul cand outputul este doar xml-data, se va genera rapoartele si se va respectat extensia specificata
                            byte[] bytes = null; string email_rap = ""; string email_cc = ""; string email_bcc = "";
                            // Archiving is requested whenever a source is given. The row id and
                            // checksum travel with the request.
                            RapPrm dateApel = new RapPrm { den_soc = societate, user = utilizator, id_rap = idRaport, id_rap_sup = idRaportSup, an = an, luna = luna, keyvals = keyvals, format = extensie, ret_rap_gol = ret_rap_gol, setari_xml = setari_xml, id_tasks_erpreports = idTaskErpReports, arh_salvare = !string.IsNullOrWhiteSpace(sursa), arh_tip_leg = arh_tip_leg, arh_al_leg = arh_al_leg, arh_pl_leg = arh_pl_leg, arh_id_leg = id_leg, arh_sursa = sursa, checksum = checksum };
                            (bytes, email_rap, email_cc, email_bcc) = await RapGen.Genereaza(dateApel, logUtilizator, _ambient: Sql.Server);

                            // Reports with this source update the company's accounting journal
                            // through a stored procedure. This happens before the empty-output
                            // check, so it runs even when nothing will be sent.
                            if (sursa == "proc_dosar_contabil")
                            {
                                parametri =                                [
                                    new SqlParameter("@id_jurnal", id_leg),
                                ];
                                // The company name becomes the database name, with ']' doubled so
                                // it stays inside the brackets. For example, A]B becomes [A]]B].
                                Sql.ExecuteNonQuery($"[{societate.Replace("]", "]]")}].[dbo].[dosar_contabil_actualizeaza_jurnal_raport_auto]", parametri, CommandType.StoredProcedure);
                            }

                            logUtilizator.Information("Adrese email din raport: email={emailRap}; cc={emailCcRap}; bcc={emailBccRap}", email_rap, email_cc, email_bcc);

                            // Null and empty output are reported differently, but both skip the
                            // row. The continue still passes through finally, so the queue row is
                            // deleted.
                            if (bytes == null || bytes.Length == 0)
                            {
                                string msg = "";
                                if (bytes == null)
                                    msg = $"Raportul este null {denumireRaport}({idRaport},{idRaportSup}), keyvals:{keyvals}";
                                else if (bytes.Length == 0)
                                    msg = $"Raportul nu contine inregistrari si nu va fi trimis {denumireRaport}({idRaport},{idRaportSup}), keyvals:{keyvals}";

                                logUtilizator.Information("{V}", msg);
                                Utile.Notificare(_taskInfo, _taskInfo.Name, msg, TipLog.Error, "");

                                continue;
                            }

                            // Replaces the placeholder in the shared message text with a
                            // 64-character hex code made of two GUIDs without dashes. Because
                            // txt_mail is shared across the group, only the first such row finds
                            // the placeholder.
                            if (cont_client)
                            {
                                string codAutentificare = Guid.NewGuid().ToString().Replace("-", "") + Guid.NewGuid().ToString().Replace("-", "");
                                txt_mail = txt_mail.Replace("%cod-raport%", codAutentificare);
                            }


                            // atasamente
                            if (email == "*")
                            {
                                // With "*" as the group recipient, the first row reaching this
                                // point takes the report's own addresses. Since email is
                                // overwritten, later rows in the group reuse those addresses.
                                email = email_rap;
                                emailCc = email_cc;
                                emailBcc = email_bcc;
                            }
                            // The report is attached only for a real recipient: not blank, not "*"
                            // and not starting with '#'. Otherwise it can still be printed, but it
                            // is not emailed.
                            if (!string.IsNullOrWhiteSpace(email) && email != "*" && email[0] != '#')
                                listaAtasamente.Add((denumireRaport + "." + extensieFisier, bytes, null));

                            // Names are split on commas only, so spaces around individual names
                            // are kept.
                            if (rowErpReports["atasamente"].ToString() != "")
                                rapAtasamente.AddRange(rowErpReports["atasamente"].ToString().Trim().Split(','));

                            // retiparire
                            if (id_print != DBNull.Value)
                            {
                                // A non-null id_print sends the report to a printer. The printer's
                                // settings are read from the company database.
                                SqlParameter[] paramsPrint = [new SqlParameter("@id_print", id_print)];
                                var dt = Sql.ExecuteQuery($"SELECT * FROM [{societate.Replace("]", "]]")}].[dbo].ecr_disp_print WHERE id = @id_print", paramsPrint);
                                if (dt.Rows.Count == 0)
                                    logUtilizator.Information("Nu exista imprimanta cu id-ul {id_print} in ecr_disp_print", id_print);
                                // nr_disp selects the config key holding the device service URL.
                                // For example, 2 reads url-serviciu-device2, and a missing key
                                // throws into the catch.
                                int nr_disp = Convert.ToInt32(dt.Rows[0]["nr_disp"]);
                                string urlDispozitive = Program.Config[$"url-serviciu-device{nr_disp}"]?.Trim();
                                if (string.IsNullOrWhiteSpace(urlDispozitive))
                                    throw new Exception($"Lipseste 'url-serviciu-device{nr_disp}' in fisierul ini");

                                logUtilizator.Information("Tiparesc la imprimanta '{id}-{den}' prin NexusDeviceService (url-serviciu-device{nr_disp}={urlDispozitive})",
                                    id_print,
                                    dt.Rows[0]["denumire"].ToString().Trim(),
                                    nr_disp,
                                    urlDispozitive
                                );

                                // Logs every printer column as JSON for tracing the request.
                                var resultList = dt.Rows.OfType<DataRow>().Select(row => dt.Columns.OfType<DataColumn>().ToDictionary(col => col.ColumnName, c => row[c])).ToList();
                                logUtilizator.Information("Parametri pentru NexusDeviceService: {V}", JsonSerializer.Serialize(resultList));

                                var optiuniImprimare = dt.Rows[0];
                                // Each printer setting is sent as a form field named after its
                                // column.
                                using var multipartContent = new MultipartFormDataContent
                                {
                                    { new StringContent(optiuniImprimare["id"].ToString()), "id" },
                                    { new StringContent(optiuniImprimare["nr_disp"].ToString()), "nr_disp" },
                                    { new StringContent(optiuniImprimare["denumire"].ToString()), "denumire" },
                                    { new StringContent(optiuniImprimare["limbaj"].ToString()), "limbaj" },
                                    { new StringContent(optiuniImprimare["driver"].ToString()), "driver" },
                                    { new StringContent(optiuniImprimare["conn_ip_port"].ToString()), "conn_ip_port" },
                                    { new StringContent(optiuniImprimare["com_port"].ToString()), "com_port" },
                                    { new StringContent(optiuniImprimare["com_baud"].ToString()), "com_baud" },
                                    { new StringContent(optiuniImprimare["com_databit"].ToString()), "com_databit" },
                                    { new StringContent(optiuniImprimare["com_stopbit"].ToString()), "com_stopbit" },
                                    { new StringContent(optiuniImprimare["com_parity"].ToString()), "com_parity" },
                                    { new StringContent(optiuniImprimare["com_protocol"].ToString()), "com_protocol" },
                                    { new StringContent(optiuniImprimare["com_terminator"].ToString()), "com_terminator" },
                                };

                                // The report bytes are always sent as a PDF file part named after
                                // the report, whatever format was requested.
                                using var stream = new MemoryStream(bytes);
                                using var streamContent = new StreamContent(stream);
                                streamContent.Headers.Add("Content-Type", "application/pdf");
                                multipartContent.Add(streamContent, "file", denumireRaport + ".pdf");

                                // Uses the named "device" client. It sets Basic credentials on the
                                // client's default headers, Base64-encoding the fixed user:key
                                // string as the scheme requires.
                                var httpClient = Program.HttpClientFactory.CreateClient("device");
                                byte[] plainTextBytes = Encoding.UTF8.GetBytes("pos:<DEVICE_SERVICE_KEY>");
                                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(plainTextBytes));
                                // Posts to the service's /prn endpoint. A non-success status
                                // throws with the response body, which the catch logs and reports.
                                var response = await httpClient.PostAsync(new Uri(urlDispozitive + "/prn"), multipartContent, _token);
                                if (!response.IsSuccessStatusCode)
                                {
                                    var resp = await response.Content.ReadAsStringAsync();
                                    throw new Exception("Eroare NexusDeviceService: " + resp);
                                }
                                logUtilizator.Information("Am tiparit raportul {denumireRaport} ({idRaport}, {idRaportSup}), keyvals:{keyvals}", denumireRaport, idRaport, idRaportSup, keyvals);
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing row is logged and reported with the full exception text.
                            // The group then continues with its next row, and no retry follows
                            // because finally still deletes the row.
                            logUtilizator.Error(ex, "{V}", ex.Message);
                            Utile.Notificare(_taskInfo, _taskInfo.Name, ex.ToString(), TipLog.Error, societate);

                            // Also records the error on the accounting journal. This only happens
                            // if sursa had already been read when the failure occurred.
                            if (sursa == "proc_dosar_contabil")
                            {
                                parametri =                        [
                                    new SqlParameter("@id_jurnal", id_leg),
                                    new SqlParameter("@eroare", ex.ToString()),
                                ];
                                Sql.ExecuteNonQuery($"[{societate.Replace("]", "]]")}].[dbo].[dosar_contabil_actualizeaza_jurnal_raport_auto]", parametri, CommandType.StoredProcedure);
                            }
                            continue;
                        }
                        finally
                        {
                            // Every queue row whose id is still set is deleted, whether it succeeded,
                            // was skipped or failed, so a failed report is not retried.
                            if (idTaskErpReports != 0)
                            {
                                // Runs after the try completes, after either continue, and after
                                // the catch.
                                logUtilizator.Information("Stergere inregistrare din erpreports pentru raportul {denumireRaport}({idRaport},{idRaportSup})", denumireRaport, idRaport, idRaportSup);
                                parametri =                                [
                                    new SqlParameter("@id", idTaskErpReports),
                                ];
                                Sql.ExecuteNonQuery(@"DELETE FROM xecutive.dbo.tasks_erpreports WHERE id = @id",
                                    parametri,
                                    CommandType.Text);
                            }
                        }
                    }

                    // grupare email fiecare societate
                    if (listaAtasamente.Count > 0 || rapAtasamente.Count > 0)
                    {
                        // One email per group, sent if any report was attached or any named
                        // attachments were listed. It uses the group-level recipients, subject and
                        // text, and the last row's checksum.
                        log.Information("Inregistrez email-uri pentru destinatarii '{email}'", email);
                        // The sending account is chosen per company.
                        var mailServerInfo = MailServerInfo.Create(societate);
                        Utile.InregistrareEmail(_taskInfo, subiect, mailServerInfo.Cont, email, emailCc, emailBcc, txt_mail, listaAtasamente, string.Join(",", rapAtasamente), societate, checksum, log);

                        // WhatsApp is recorded only when actual report files exist and a number is
                        // set. The email text is used as the message.
                        if (listaAtasamente.Count > 0 && !string.IsNullOrWhiteSpace(wappNr))
                        {
                            //text message
                            log.Information("Inregistrare mesaj WhatsApp pentru destinatar '{wappNr}'", wappNr);
                            parametri = [
                                new SqlParameter("@wapp_usr", wappUsr),
                                new SqlParameter("@wapp_exp", wappExp),
                                new SqlParameter("@wapp_nr", wappNr),
                                new SqlParameter("@wapp_mesaj", txt_mail),
                            ];
                            // The insert and SCOPE_IDENTITY run in one batch, so the returned id
                            // is the new message row's id.
                            decimal textMessageId = Sql.ExecuteScalar<decimal>(@"INSERT INTO xecutive.dbo.mesaje (tip, expeditor, destinatar, [user], mesaj)
     VALUES ('WAP', @wapp_exp, @wapp_nr, @wapp_usr, @wapp_mesaj);
SELECT id = SCOPE_IDENTITY();",
                                    parametri);

                            // Each emailed report file is also stored against the WhatsApp
                            // message. A null content is written as DBNull.
                            foreach (var atasament in listaAtasamente)
                            {
                                parametri = [
                                    new SqlParameter("@id_mesaj", textMessageId),
                                    new SqlParameter("@denumire", atasament.denumireFisier),
                                    new SqlParameter("@continut", atasament.fisier ?? (object)DBNull.Value),
                                ];
                                Sql.ExecuteNonQuery(@"INSERT INTO xecutive.dbo.mesaje_atasamente (id_mesaj, denumire, continut) 
    VALUES(@id_mesaj, @denumire, @continut);",
                                    parametri);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached on any failure outside a row's own try, such as the queue query or a
                // group's header casts. The remaining groups wait for the next pass.
                _log.Error(ex, "{V}", ex.Message);
            }
        }
    }
}
