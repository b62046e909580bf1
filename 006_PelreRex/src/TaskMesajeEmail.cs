/*
 * Polls a database view of queued e-mail messages on a repeating interval and sends them over SMTP
 * with MailKit. Rows are grouped by their server settings (host, port, SSL, auth, user, password),
 * and each group runs concurrently on its own SmtpClient. Within a group, messages go out in id
 * order over one connection that is opened and authenticated on first use and closed with QUIT at
 * the end. Each message is rebuilt from a fresh read of its row, sent, counted in a statistics
 * table and then deleted from the queue. A failure goes instead to an error handler that logs the
 * failure, saves it and sends a notification.
 */
using MailKit;
using MailKit.Net.Smtp;
using Microsoft.Data.SqlClient;
using MimeKit;
using System.Data;
using System.IO;
using System.Security.Authentication;
using System.Text;

namespace PelreRex;

internal class TaskMesajeEmail : TaskMain
{
    /// <summary>
    /// Footer added to the body unless fara_txtfin is set. {0} receives the row's data_cr as
    /// day.month.year hour:minute. The leading blank lines separate it from the body once its line
    /// breaks become &lt;br&gt;.
    /// </summary>
    private const string _mesajAnexaNexus =
@"

ATENŢIE:
Informaţiile din cadrul acestui mesaj electronic sunt private şi confidenţiale, fiind adresate doar
destinatarului. 

Dacă primiti acest mesaj din greşeală, sunteţi notificat prin prezenta că orice divulgare, reproducere, 
distribuţie sau utilizare al acestui mesaj sunt strict interzise. Va rugăm să informaţi expeditorul prin 
transmiterea unui răspuns şi să ştergeţi mesajul fără să-l copiaţi sau să-l deschideţi.

<small>Acest mesaj a fost creat automat de Nexus ERP</a> la data {0:dd.MM.yyyy HH:mm}.</small>";

    /// <summary>
    /// Footer used instead of the one above when Utile.IsSenior() returns true. It has the same
    /// placeholder and layout.
    /// </summary>
    private const string _mesajAnexaSenior =
@"

ATENŢIE: 
Informaţiile din cadrul acestui mesaj electronic sunt private şi confidenţiale, fiind adresate doar 
destinatarului. 

Dacă primiti acest mesaj din greşeală, sunteţi notificat prin prezenta că orice divulgare, reproducere, 
distribuţie sau utilizare al acestui mesaj sunt strict interzise. Va rugăm să informaţi expeditorul prin 
transmiterea unui răspuns şi să ştergeţi mesajul fără să-l copiaţi sau să-l deschideţi.

<small>Acest mesaj a fost creat automat de la data {0:dd.MM.yyyy HH:mm}.</small>";

    /// <summary>
    /// A pass and the delay run together, so a new pass starts at most once per
    /// IntervalWorkerPermanent. A pass that takes longer than the interval delays the next pass
    /// rather than overlapping it. Cancelling the token makes Task.Delay throw
    /// TaskCanceledException, which WhenAll rethrows, ending the loop.
    /// </summary>
    protected override async Task Run()
    {
        while (!_token.IsCancellationRequested)
            await Task.WhenAll(MesajeEmail(), Task.Delay(TaskManager.IntervalWorkerPermanent, _token));
    }

    private async Task MesajeEmail()
    {
        try
        {
            // Only the routing columns are read here. Full rows, with body and attachment columns,
            // are fetched one at a time in SendEmailsForServer.
            var dtMesaje = Sql.ExecuteQuery(@"SELECT id, server, port, ssl, auth, [user], parola, nr_destinatari FROM xecutive.dbo.tasks_mesaje_email_view ORDER BY id");
            if (dtMesaje.Rows.Count == 0)
                return;

            // Projects each row to its server settings with the text values trimmed. The query
            // stays lazy until Distinct is enumerated.
            IEnumerable<ServerInfo> serverInfos =
                from r in dtMesaje.AsEnumerable()
                select new ServerInfo()
                {
                    Server = r.Field<string>("server").Trim(),
                    Port = r.Field<int>("port"),
                    Ssl = r.Field<bool>("ssl"),
                    Auth = r.Field<bool>("auth"),
                    User = r.Field<string>("user").Trim(),
                    Parola = r.Field<string>("parola").Trim(),
                };
            // Collapses repeated settings using ServerInfo's equality. Each remaining item becomes
            // one SMTP session, and SendEmailsForServer re-filters the rows field by field to find
            // that session's messages.
            serverInfos = serverInfos.Distinct();

            var emailTasks = new List<Task>();
            foreach (var serverInfo in serverInfos)
            {
                // Sessions start without being awaited, so different servers send in parallel.
                // Each session owns its own client and only reads dtMesaje.
                var emailTask = SendEmailsForServer(serverInfo, dtMesaje);
                emailTasks.Add(emailTask);
            }
            // Each session catches its own errors, so the catch below handles failures of the
            // first query and of the grouping.
            await Task.WhenAll(emailTasks);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "{V}", ex.Message);
        }
    }

    /// <summary>
    /// Sends every queued message that matches one server configuration over a single SmtpClient.
    /// The MemoryStream receives MailKit's protocol log for the whole session. Because of
    /// leaveOpen, disposing the logger does not close the stream, which stays under this method's
    /// using block.
    /// </summary>
    private async Task SendEmailsForServer(ServerInfo serverInfo, DataTable dtMesaje)
    {
        if (_token.IsCancellationRequested)
            return;

        // Create a memory stream to store the protocol log
        using (var mem = new MemoryStream())
        using (var logger = new ProtocolLogger(mem, leaveOpen: true))
        using (var client = new SmtpClient(logger))
        {
            // Asks for the full message to be returned in delivery status notifications when the
            // server supports DSN.
            client.DeliveryStatusNotificationType = DeliveryStatusNotificationType.Full;
            client.SslProtocols = SslProtocols.None; // Allow protocol negotiation based on server capabilities
            try
            {
                // Order by id and filter emails by server details
                IEnumerable<DataRow> dtMesajeEmailGrupati =
                    from r in dtMesaje.AsEnumerable()
                    where r.Field<string>("server").Trim() == serverInfo.Server &&
                          r.Field<int>("port") == serverInfo.Port &&
                          r.Field<bool>("ssl") == serverInfo.Ssl &&
                          r.Field<bool>("auth") == serverInfo.Auth &&
                          r.Field<string>("user").Trim() == serverInfo.User &&
                          r.Field<string>("parola").Trim() == serverInfo.Parola
                    orderby r.Field<decimal>("id")
                    select r;

                // The filter above trims values the same way as the projection in MesajeEmail, so
                // each row matches its own group. Cancellation is checked between messages, so a
                // send already in progress is allowed to complete.
                foreach (DataRow rowMesaj in dtMesajeEmailGrupati)
                {
                    if (_token.IsCancellationRequested)
                        break;

                    SqlParameter[] cmdParams = { new SqlParameter("@id", rowMesaj["id"]) };
                    // Re-reading by id gets all columns. A message deleted since the first query
                    // returns no rows and is skipped.
                    var tableMesaj = Sql.ExecuteQuery(@"SELECT * FROM xecutive.dbo.tasks_mesaje_email_view WHERE id = @id", cmdParams);
                    if (tableMesaj.Rows.Count == 0)
                        continue;

                    DataRow dr = tableMesaj.Rows[0];
                    try
                    {
                        // Connection and login happen on the first message and are then reused. If
                        // a failure leaves the client disconnected, the next message reconnects.
                        if (!client.IsConnected)
                        {
                            _log.Information("Conectare la serverul '{serverInfo.Server}:{serverInfo.Port}'",
                                serverInfo.Server, serverInfo.Port);
                            // With SSL, port 465 uses implicit TLS (SslOnConnect) and any other
                            // port uses STARTTLS. Without SSL, Auto leaves the choice to MailKit.
                            await client.ConnectAsync(serverInfo.Server, serverInfo.Port,
                                serverInfo.Ssl
                                    ? (serverInfo.Port == 465 ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.StartTls)
                                    : MailKit.Security.SecureSocketOptions.Auto);
                        }
                        if (serverInfo.Auth)
                        {
                            if (!client.IsAuthenticated)
                            {
                                _log.Information("Logare in contul '{serverInfo.User}'", serverInfo.User);
                                await client.AuthenticateAsync(serverInfo.User, serverInfo.Parola);
                            }
                        }

                        // CreareMesaj can throw, for example on an unparseable address, a missing
                        // file or an unnamed attachment. The exception reaches the per-message
                        // catch, so only this message fails.
                        using (MimeMessage message = CreareMesaj(dr))
                        {
                            List<string> mesajLogL =
                            [
                                "Subject=" + message.Subject,
                                "To=" + message.To?.ToString(),
                                "From=" + message.From?.ToString(),
                                "CC=" + message.Cc?.ToString(),
                                "Bcc=" + message.Bcc?.ToString(),
                                "Server=" + serverInfo.Server,
                                "Port=" + serverInfo.Port.ToString(),
                                "User=" + serverInfo.User,
                                "#Attachments=" + message.Attachments.Count().ToString(),
                            ];
                            // Attachment names are taken from the Content-Disposition filenames
                            // that BodyBuilder set.
                            if (message.Attachments.Any())
                                mesajLogL.Add("Attachments=" + string.Join(", ",
                                    [.. message.Attachments.Select(r => r.ContentDisposition.FileName)]));
                            var mesajLog = string.Join("; ", mesajLogL);

                            // The audit entry is written before sending, so it exists even when
                            // SendAsync fails.
                            Utile.AddOperare("Trimitere emailuri", "Trimitere email: ", mesajLog);
                            _log.Information("Trimit emailul: {m}", mesajLog);
                            await client.SendAsync(message);
                            _log.Information("Am trimis cu succes emailul: {m}", mesajLog);

                            // Salvez numarul de destinatari
                            cmdParams =
                            [
                                new SqlParameter("@data", DateTime.Now),
                                new SqlParameter("@nr_destinatari", rowMesaj["nr_destinatari"])
                            ];
                            // Statistics errors are logged and swallowed so they cannot stop the
                            // delete below. Without this, the outer catch would run and the sent
                            // message would stay queued.
                            try
                            {
                                // Records one row per sent message with its recipient count, then
                                // prunes rows whose DATEDIFF in hours exceeds 1. DATEDIFF counts
                                // hour boundaries crossed, so a row stamped 10:59 is pruned from
                                // 12:00 on.
                                Sql.ExecuteNonQuery(@"INSERT INTO xecutive.dbo.tasks_emailuri_trimise (data, nr_destinatari) VALUES (@data, @nr_destinatari)", cmdParams);
                                // Stergerea mesajelor mai vechi de 2 ore
                                Sql.ExecuteNonQuery(@"DELETE FROM xecutive.dbo.tasks_emailuri_trimise WHERE DATEDIFF(hour, data, GETDATE()) > 1");
                            }
                            catch (Exception exStat)
                            {
                                _log.Error(exStat, "{V}", exStat.Message);
                            }

                            cmdParams = [ new SqlParameter("@id_mesaj", dr["id"]) ];
                            // Removing the queue row is the last step, after a successful send. If
                            // this delete throws, the error handler runs and the row remains.
                            Sql.ExecuteNonQuery(@"DELETE FROM xecutive.dbo.mesaje WHERE id = @id_mesaj", cmdParams);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The protocol log stream is passed along so the failure report can
                        // include the SMTP dialogue so far.
                        TratareEroareEmail(ex, dr, serverInfo, client, mem);
                    }
                }
            }
            catch (Exception ex)
            {
                // Handles errors outside the per-message try, such as the re-read query at the top
                // of the loop. Such an error ends the whole session.
                _log.Error(ex, "{V}", ex.Message);
            }
            finally
            {
                // Also runs after errors or cancellation, so the connection is closed before the
                // client is disposed.
                if (client is { IsConnected: true })
                    await client.DisconnectAsync(quit: true); // quit: true tells the client to send QUIT to the server before actually closing the connection.
            }
        }
    }

    /// <summary>
    /// Builds a MimeMessage from a full queue row: an HTML body with an optional footer, the
    /// addresses, custom headers and attachments. Attachments come from three sources: the row's
    /// own blob column, its file path column and the mesaje_atasamente table. Any parse, file or
    /// validation error propagates to the caller.
    /// </summary>
    private MimeMessage CreareMesaj(DataRow dr)
    {
        var message = new MimeMessage();

        // The direct cast requires the id column to come back as decimal.
        decimal idMesaj = (decimal)dr["id"];
        // DBNull.ToString() returns an empty string, so null text columns become "" and are
        // skipped by the IsNullOrWhiteSpace checks below.
        var expeditor = dr["expeditor"].ToString().Trim();
        var destinatar = dr["destinatar"].ToString().Trim();
        var cc = dr["cc"].ToString().Trim();
        var bcc = dr["bcc"].ToString().Trim();
        var subiect = dr["subiect"].ToString().Trim();
        var mesaj = dr["mesaj"].ToString().Trim();
        string headers = dr["headers"].ToString().Trim();
        // Unlike the text columns, these two conversions throw on a null value.
        var data_cr = Convert.ToDateTime(dr["data_cr"]);
        var fara_txtfin = Convert.ToBoolean(dr["fara_txtfin"]);
        var den_expeditor = dr["den_expeditor"].ToString().Trim();

        string mesajAnexa = "";
        if (!fara_txtfin)
        {
            // The footer is formatted with the creation date and wrapped in a paragraph, with its
            // line breaks turned into <br> so they render in HTML.
            mesajAnexa = Utile.IsSenior() ? string.Format(_mesajAnexaSenior, data_cr) : string.Format(_mesajAnexaNexus, data_cr);
            mesajAnexa = "<p>" + mesajAnexa.Replace(Environment.NewLine, "<br>") + "</p>";
        }

        StringBuilder mesajSb = new StringBuilder(mesaj);
        // A body containing both </body> and </html> is treated as a full document, and the footer
        // goes before every </body>. Any other body is treated as plain text: with
        // Environment.NewLine as \r\n, "Hi\r\nBye" becomes <html><body>Hi<br>Bye, then the footer,
        // then </body></html>.
        if (mesaj.Contains("</body>") && mesaj.Contains("</html>"))
        {
            mesajSb.Replace("</body>", mesajAnexa + "</body>");
        }
        else
        {
            mesajSb.Replace(Environment.NewLine, "<br>");
            mesajSb.Insert(0, "<html><body>");
            mesajSb.Append(mesajAnexa);
            mesajSb.Append("</body></html>");
        }

        // Only an HTML body is set; no plain-text alternative is built.
        var builder = new BodyBuilder();
        builder.HtmlBody = mesajSb.ToString();

        if (!string.IsNullOrWhiteSpace(subiect))
            message.Subject = subiect;

        if (!string.IsNullOrWhiteSpace(expeditor))
        {
            // Parse throws on an unparseable address. A non-empty den_expeditor replaces any
            // display name given in the address text.
            var from = MailboxAddress.Parse(expeditor);
            if (!string.IsNullOrWhiteSpace(den_expeditor))
                from.Name = den_expeditor;
            message.From.Add(from);
        }

        if (!string.IsNullOrWhiteSpace(destinatar))
        {
            // Recipients may be separated by commas or semicolons, and empty parts are dropped.
            // Distinct runs before Trim, so it removes only parts that are identical including
            // spaces. For example, "a@x,a@x" adds a@x once.
            foreach (var email in destinatar.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries).Distinct())
                message.To.Add(MailboxAddress.Parse(email.Trim()));
        }

        // Cc and Bcc follow the same splitting rules as To.
        if (!string.IsNullOrWhiteSpace(cc))
        {
            foreach (var email in cc.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries).Distinct())
                message.Cc.Add(MailboxAddress.Parse(email.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(bcc))
        {
            foreach (var email in bcc.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries).Distinct())
                message.Bcc.Add(MailboxAddress.Parse(email.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(headers))
        {
            // Each header line is expected as "Name: value". A line without ':' makes headear[1]
            // throw. A value containing ':' is kept whole; only the first colon separates name and
            // value.
            foreach (var header in headers.Split([Environment.NewLine], StringSplitOptions.RemoveEmptyEntries))
            {
                var headear = header.Split([':'], 2, StringSplitOptions.RemoveEmptyEntries);
                var numeHeader = headear[0].Trim();
                var valoareHeader = headear[1].Trim().Replace(Environment.NewLine, "");
                // Assigning through the indexer replaces an existing header with that name rather
                // than adding a second copy.
                message.Headers[numeHeader] = valoareHeader;
            }
        }

        // The single attachment stored in the message row's own columns, named by numeAtasament.
        if (dr["atasament"] != DBNull.Value)
        {
            string numeAtasament = dr["numeAtasament"].ToString().Trim();
            var fisier = (byte[])dr["atasament"];
            var file_encoding = dr["file_encoding"].ToString().Trim();
            // When file_encoding is set, the bytes are converted by Utile.ConvertEncodingTo and
            // attached as text/plain. Otherwise MimeKit infers the content type from the
            // attachment name.
            if (!string.IsNullOrWhiteSpace(file_encoding))
            {
                fisier = Utile.ConvertEncodingTo(file_encoding, fisier);
                builder.Attachments.Add(numeAtasament, fisier, new ContentType("text", "plain"));
            }
            else
            {
                builder.Attachments.Add(numeAtasament, fisier);
            }
        }

        var caleAtasament = dr["caleAtasament"].ToString().Trim();
        // A path in the row is read whole into memory and attached under numeAtasament, not the
        // file's own name, with the same encoding rule. A missing file throws. One row can supply
        // both this file and the blob above.
        if (!string.IsNullOrWhiteSpace(caleAtasament))
        {
            string numeAtasament = dr["numeAtasament"].ToString().Trim();
            var fisier = File.ReadAllBytes(caleAtasament);
            var file_encoding = dr["file_encoding"].ToString().Trim();
            if (!string.IsNullOrWhiteSpace(file_encoding))
            {
                fisier = Utile.ConvertEncodingTo(file_encoding, fisier);
                builder.Attachments.Add(numeAtasament, fisier, new ContentType("text", "plain"));
            }
            else
            {
                builder.Attachments.Add(numeAtasament, fisier);
            }
        }

        // Procesarea atasamentelor multiple
        SqlParameter[] cmdParams = [ new SqlParameter("@id_mesaj", idMesaj) ];
        // Extra attachments come from mesaje_atasamente. Rows with neither content nor a non-empty
        // path are excluded by the SQL filter.
        DataTable dt = Sql.ExecuteQuery(@"SELECT * FROM xecutive.dbo.mesaje_atasamente WHERE id_mesaj = @id_mesaj AND (continut IS NOT NULL OR cale != '')", cmdParams);
        foreach (DataRow row in dt.Rows)
        {
            string denumire = row["denumire"].ToString().Trim();
            // An unnamed attachment aborts the whole message, because the exception reaches the
            // sender's per-message catch.
            if (string.IsNullOrWhiteSpace(denumire))
                throw new Exception("Denumirea atasamentului este vida.");

            // A row with both content and a path adds two attachments: the blob under denumire and
            // the file under its own file name.
            if (row["continut"] != DBNull.Value)
            {
                var continut = (byte[])row["continut"];
                builder.Attachments.Add(denumire, continut);
            }

            caleAtasament = row["cale"].ToString().Trim();
            if (!string.IsNullOrWhiteSpace(caleAtasament))
            {
                using (var stream = File.OpenRead(caleAtasament))
                    builder.Attachments.Add(Path.GetFileName(caleAtasament), stream);
            }
        }

        // Forces RFC 2047 encoded-words for every Content-Disposition parameter, such as a
        // non-ASCII filename, rather than RFC 2231 parameter encoding.
        foreach (MimeEntity attachment in builder.Attachments)
        {
            foreach (var parameter in attachment.ContentDisposition.Parameters)
            {
                parameter.EncodingMethod = ParameterEncodingMethod.Rfc2047;
            }
        }

        // Combines the HTML body and any attachments into the message body, as a multipart body
        // when there are attachments.
        message.Body = builder.ToMessageBody();

        return message;
    }

    /// <summary>
    /// Builds a plain-text failure report from the queue row, the server settings and the
    /// exception. It then logs the report, saves it against the message id and sends a
    /// notification. It does not delete the queue row.
    /// </summary>
    private void TratareEroareEmail(Exception ex, DataRow dr, ServerInfo serverInfo, SmtpClient client, MemoryStream mem)
    {
        decimal idMesaj = (decimal)dr["id"];
        var expeditor = dr["expeditor"].ToString().Trim();
        var destinatar = dr["destinatar"].ToString().Trim();
        var cc = dr["cc"].ToString().Trim();
        var bcc = dr["bcc"].ToString().Trim();
        var subiect = dr["subiect"].ToString().Trim();

        StringBuilder sb = new StringBuilder();
        // Important: dump exception details
        sb.AppendLine("Eroare trimitere email: " + ex.GetType().Name);
        // For SMTP command rejections, the server's status code is included.
        if (ex is SmtpCommandException sce)
            sb.AppendLine("StatusCode=" + sce.StatusCode.ToString());
        sb.AppendLine("Message=" + ex.Message);
        if (ex.InnerException != null)
            sb.Append("InnerException=" + ex.InnerException.Message);
        sb.AppendLine("Server=" + serverInfo.Server);
        sb.AppendLine("Port=" + serverInfo.Port.ToString());
        sb.AppendLine("User=" + serverInfo.User);
        sb.AppendLine("From=" + expeditor);
        sb.AppendLine("To=" + destinatar);
        sb.AppendLine("CC=" + cc);
        sb.AppendLine("Bcc=" + bcc);
        sb.AppendLine("Subject=" + subiect);
        sb.AppendLine("ProtocolLogLen=" + mem.Length.ToString());
        // Decodes up to the first 2048 bytes of the session's protocol log as UTF-8. GetBuffer can
        // be larger than Length, so the count is bounded by Length. Because the log covers the
        // whole session, a later failure shows the start of the dialogue rather than its latest
        // lines.
        if (mem.Length > 0 && mem.GetBuffer() != null)
        {
            // grab up to 2KB of whatever was logged so far
            var logged = Encoding.UTF8.GetString(mem.GetBuffer(), 0, (int)Math.Min(2048, mem.Length));
            sb.AppendLine(logged);
        }

        var mesaj = sb.ToString();
        _log.Information("{V}", mesaj);

        // Salvez log in baza de date
        Utile.SalveazaMesajEroare(idMesaj, mesaj);

        // The notification is told whether the client was both connected and authenticated at the
        // moment of failure.
        var isConnected = client is { IsConnected: true, IsAuthenticated: true };
        Utile.Notificare(_taskInfo, "E-mail netrimis", mesaj, TipLog.Error, isConnected: isConnected);
    }
}
