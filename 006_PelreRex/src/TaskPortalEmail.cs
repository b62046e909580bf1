/*
 * Answers e-mailed requests for ERP documents, one company at a time. Run reads the companies
 * whose version matches the current one. For each company it switches a connection to the database
 * named after the company and reads its active portal mailboxes. Each mailbox's portal code picks
 * a handler, which polls the mailbox over POP3 and, for every message, passes the sender to a
 * stored procedure. The handler may then render a PDF report, records a reply e-mail through
 * Utile.InregistrareEmail and marks the message for deletion. The per-company connection is shared
 * by all of that company's handlers, and cancellation is checked only between companies and
 * between mailboxes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Pop3;
using Microsoft.Data.SqlClient;
using MimeKit;
using Rapoarte.RapService;
using Serilog;

namespace PelreRex
{
    /// <summary>
    /// Scheduled task built on TaskMain; the base class supplies Sql, _log, _token and _taskInfo,
    /// which every method here uses.
    /// </summary>
    internal class TaskPortalEmail : TaskMain
    {
        /// <summary>
        /// Entry point: loads the company list on the default connection, then processes companies
        /// one after another.
        /// </summary>
        protected override async Task Run()
        {
            // Only companies whose versiune equals the single value returned by fVersiune are
            // selected, so companies on any other version are left out of this run.
            var societati = Sql.ExecuteQuery("SELECT denumire, versiune FROM xecutive.dbo.societati WHERE versiune = (SELECT versiune FROM xecutive.dbo.fVersiune())");

            // Each company is awaited before the next starts, so mailboxes are never polled in
            // parallel.
            foreach (System.Data.DataRow rowSocietate in societati.Rows)
            {
                await ProcesareSocietateAsync(rowSocietate);
            }
        }

        /// <summary>
        /// Handles one company: it checks the skip conditions, opens a dedicated connection, reads
        /// the active mailboxes and dispatches each one to its handler. Any exception not caught by
        /// a handler, such as a bad mailbox row, is logged by the catch at the end and ends the
        /// whole company, not just the mailbox.
        /// </summary>
        private async Task ProcesareSocietateAsync(System.Data.DataRow rowSocietate)
        {
            var denSocietate = rowSocietate["denumire"].ToString()!.Trim();
            var log = _log.ForContext("Societate", denSocietate);

            try
            {
                // Cancellation is honoured here and before each mailbox, but not inside a handler,
                // so a mailbox already being polled runs to completion.
                if (_token.IsCancellationRequested) return;
                // When this helper returns true, the company is skipped without opening a
                // connection.
                if (Utile.IsUpdatingOrNotUpdated(denSocietate, log)) return;

                // A separate connection is opened per company because ChangeDatabase switches it
                // to the company's own database. Every stored procedure below runs on it, and its
                // Database property later names the company for reports and notifications.
                using var loopConnection = new SqlConnection(Sql.ConnectionString);
                loopConnection.Open();
                loopConnection.ChangeDatabase(denSocietate);

                // The query runs on the company connection, so dbo.emailportallist resolves in the
                // company's database, not on the default connection.
                var portalEmailListTable = Sql.ExecuteQuery("SELECT cod, email, pass, pop_server, pop_port, pop_ssl " + "FROM dbo.emailportallist " + "WHERE activ = 1", null, System.Data.CommandType.Text, loopConnection);
                log.Information("Au fost gasite {portalEmailListTable.Rows.Count} inregistrari in emailportallist pt. societatea {denSocietate}", portalEmailListTable.Rows.Count, denSocietate);

                foreach (System.Data.DataRow rowPoprtalEmail in portalEmailListTable.Rows)
                {
                    if (_token.IsCancellationRequested) return;

                    // A mailbox is used only if e-mail, password and server are non-blank and the
                    // port is positive. A NULL pop_port makes Convert.ToInt32 throw
                    // InvalidCastException, which reaches the company-level catch and abandons the
                    // remaining mailboxes.
                    if (!string.IsNullOrWhiteSpace(rowPoprtalEmail["email"].ToString())
                        && !string.IsNullOrWhiteSpace(rowPoprtalEmail["pass"].ToString())
                        && !string.IsNullOrWhiteSpace(rowPoprtalEmail["pop_server"].ToString())
                        && Convert.ToInt32(rowPoprtalEmail["pop_port"]) > 0)
                    {
                        var codPortal = rowPoprtalEmail["cod"].ToString()!.Trim();
                        var emailDeInterogat = rowPoprtalEmail["email"].ToString()!.Trim();
                        var passEmail = rowPoprtalEmail["pass"].ToString()!.Trim();
                        var mailServer = rowPoprtalEmail["pop_server"].ToString()!.Trim();
                        var popPort = Convert.ToInt32(rowPoprtalEmail["pop_port"]);
                        var popSsl = Convert.ToBoolean(rowPoprtalEmail["pop_ssl"]);

                        // The code must match a case exactly after trimming; a code not listed
                        // here is skipped silently.
                        switch (codPortal)
                        {
                            case "FluturasiSalarii":
                                log.Information("Initializare procesareFluturasiSalarii");
                                await procesareFluturasiSalariiAsync(loopConnection, codPortal, emailDeInterogat, passEmail, mailServer, popPort, popSsl);
                                break;
                            case "ServiceCRM":
                                log.Information("Initializare procesareServiceCRM");
                                await procesareServiceCRMAsync(loopConnection, codPortal, emailDeInterogat, passEmail, mailServer, popPort, popSsl);
                                break;
                            case "FisaClient":
                                log.Information("Initializare procesareFisaClient");
                                await procesareFisaClientAsync(loopConnection, codPortal, emailDeInterogat, passEmail, mailServer, popPort, popSsl);
                                break;
                            case "FisaFurnizor":
                                log.Information("Initializare procesareFisaFurnizor");
                                await procesareFisaFurnizorAsync(loopConnection, codPortal, emailDeInterogat, passEmail, mailServer, popPort, popSsl);
                                break;
                            case "DesRapSal":
                                log.Information("Initializare procesareRapoarteSolicitate");
                                await procesareRapoarteSolicitateAsync(loopConnection, codPortal, emailDeInterogat, passEmail, mailServer, popPort, popSsl);
                                break;
                        }
                    }
                }
            }
            catch (Exception E) { log.Error(E, "{V}", E.Message); }
        }

        /// <summary>
        /// Polls a payslip mailbox. For each message it asks emailportal_fluturasi about the sender
        /// and, when no error code comes back, renders a PDF for that employee and month. It then
        /// records the reply and marks the message deleted. All failures are caught here, so one
        /// bad mailbox does not stop the others of the same company.
        /// </summary>
        private async Task procesareFluturasiSalariiAsync(SqlConnection loopConnection, string codPortal, string emailDeInterogat, string passEmail, string mailServer, int popPort, bool popSsl)
        {
            try
            {
                using (var client = new Pop3Client())
                {
                    // Connect, authenticate and count must happen in this order; the POP3 session
                    // only allows message access after authentication.
                    await client.ConnectAsync(mailServer, popPort, popSsl);
                    await client.AuthenticateAsync(emailDeInterogat, passEmail);
                    var messageCount = await client.GetMessageCountAsync();

                    // Message indices are zero-based. A deleted message is only marked in POP3, so
                    // the indices of later messages stay valid for the rest of the loop.
                    for (var i = 0; i < messageCount; i++)
                    {
                        var mail = await client.GetMessageAsync(i);

                        var parameters = new[]
                        {
                            new SqlParameter("@codEmailPortalList", codPortal),
                            new SqlParameter("@emailSalariat", mail.From.Mailboxes.First().Address)
                        };
                        // The procedure receives the portal code and the first From address. If a
                        // message has no From mailbox, First() throws and the catch below ends the
                        // rest of this mailbox.
                        var dtRaspuns = Sql.ExecuteQuery("emailportal_fluturasi", parameters, System.Data.CommandType.StoredProcedure, loopConnection);
                        // The first row of the result is read without a check, so an empty result
                        // throws IndexOutOfRangeException and ends the pass over this mailbox.
                        var emailRaspuns = dtRaspuns.Rows[0]["raspuns"].ToString()!.Trim();
                        var cod_err = Convert.ToInt32(dtRaspuns.Rows[0]["cod_err"]);
                        var pl_pers = Convert.ToInt32(dtRaspuns.Rows[0]["pl_pers"]);
                        var id_pers = Convert.ToInt32(dtRaspuns.Rows[0]["id_pers"]);
                        var anluna = dtRaspuns.Rows[0]["anluna"].ToString()!.Trim();
                        var chenzina = Convert.ToInt32(dtRaspuns.Rows[0]["chenzina"]);
                        var id_rap = (decimal)dtRaspuns.Rows[0]["id_rap"];
                        // id_rap_sup may be NULL and is read as decimal?, while id_rap is cast
                        // directly and must be a non-null decimal column.
                        var id_rap_sup = dtRaspuns.Rows[0].Field<decimal?>("id_rap_sup");

                        var denumireAtasament = "Fluturasi salarii.pdf";
                        byte[] atasament = null!;
                        // A positive cod_err means no report: the attachment name is blanked, the
                        // attachment stays null and only the reply text goes out.
                        if (cod_err > 0)
                        {
                            denumireAtasament = "";
                            _log.Information("emailRaspuns={emailRaspuns}", emailRaspuns);
                        }
                        else
                        {
                            // anluna is expected as "YYYYMM": the first four characters give the
                            // year and the next two the month. A value shorter than six characters
                            // throws ArgumentOutOfRangeException.
                            var an = anluna[..4];
                            var luna = anluna.Substring(4, 2);
                            var rapPrm = new RapPrm
                            {
                                den_soc = loopConnection.Database,
                                user = "sa",
                                id_rap = id_rap,
                                id_rap_sup = id_rap_sup,
                                an = an,
                                luna = luna,
                                keyvals = $"pct_lcr={pl_pers},id={id_pers}",
                                format = "pdf",
                                ret_rap_gol = false
                            };
                            (atasament, _, _, _) = await RapGen.Genereaza(rapPrm, _log, Sql.Server);
                        }

                        // The reply is recorded from the polled account to the sender. The single
                        // attachment entry is always present, even in the error case where its
                        // name is empty and its bytes are null.
                        Utile.InregistrareEmail(_taskInfo, "Fluturasi salarii - EmailPortal.NexusERP", emailDeInterogat,
                            mail.From.Mailboxes.First().Address, "", "", emailRaspuns, new List<(string fileName, byte[] bytes, string cale)> { new(denumireAtasament, atasament, null!) }, "", null, 0L, _log);

                        // The message is marked deleted only after its reply has been recorded, so
                        // a message that fails earlier in the loop is not marked.
                        await client.DeleteMessageAsync(i);
                    }
                    // DisconnectAsync(true) sends QUIT, and per POP3 it is at QUIT that messages
                    // marked with DELE are actually removed.
                    await client.DisconnectAsync(true);
                }
            }
            catch (Exception E)
            {
                // Errors are both logged and sent as a notification tagged with the company
                // database name.
                _log.Error(E, "{V}", E.Message);
                Utile.Notificare(_taskInfo, "Eroare Portal e-mail Fluturasi salarii", E.Message, TipLog.Error, loopConnection.Database, "", true);
            }
        }

        /// <summary>
        /// Polls the CRM service mailbox and forwards each message body to emailportal_service_CRM
        /// with a ticket id parsed from the subject. It records the procedure's reply text with no
        /// attachment and then marks the message deleted.
        /// </summary>
        private async Task procesareServiceCRMAsync(SqlConnection loopConnection, string codPortal, string emailDeInterogat, string passEmail, string mailServer, int popPort, bool popSsl)
        {
            try
            {
                using (var client = new Pop3Client())
                {
                    await client.ConnectAsync(mailServer, popPort, popSsl);
                    await client.AuthenticateAsync(emailDeInterogat, passEmail);
                    var messageCount = await client.GetMessageCountAsync();

                    for (var i = 0; i < messageCount; i++)
                    {
                        var mail = await client.GetMessageAsync(i);

                        // The id is whatever follows the first four characters of the subject. For
                        // example, "ABC 42" gives "42", which parses to 42. A subject of three
                        // characters yields an empty string, and a null subject yields null; both
                        // fail TryParse and leave idSesizare at 0.
                        int.TryParse(mail.Subject?[Math.Min(4, mail.Subject.Length)..], out var idSesizare);
                        // The body sent is the plain-text part with trailing whitespace removed;
                        // if there is none, the HTML body is used, and if that is also missing, an
                        // empty string.
                        var parameters = new[]
                        {
                            new SqlParameter("@emailSalariat", mail.From.Mailboxes.First().Address),
                            new SqlParameter("@idSesizare", idSesizare),
                            new SqlParameter("@emailText", mail.GetTextBody(MimeKit.Text.TextFormat.Plain)?.TrimEnd() ?? mail.HtmlBody ?? "")
                        };
                        var dtRaspuns = Sql.ExecuteQuery("emailportal_service_CRM", parameters, System.Data.CommandType.StoredProcedure, loopConnection);
                        var emailRaspuns = dtRaspuns.Rows[0]["raspuns"].ToString()!.Trim();
                        var cod_err = Convert.ToInt32(dtRaspuns.Rows[0]["cod_err"]);
                        dtRaspuns = null;

                        if (cod_err > 0)
                        {
                            _log.Information("emailRaspuns={emailRaspuns}", emailRaspuns);
                        }
                        // The attachment list is null because this portal only sends the
                        // procedure's text reply.
                        Utile.InregistrareEmail(_taskInfo, "Service CRM - EmailPortal.NexusERP", emailDeInterogat,
                            mail.From.Mailboxes.First().Address, "", "", emailRaspuns, null, "", null, 0L, _log);

                        await client.DeleteMessageAsync(i);
                    }
                    await client.DisconnectAsync(true);
                }
            }
            catch (Exception E)
            {
                _log.Error(E, "{V}", E.Message);
                Utile.Notificare(_taskInfo, "Eroare Server CRM", E.Message, TipLog.Error, loopConnection.Database, "", true);
            }
        }

        /// <summary>
        /// Same flow as the payslip handler, but it uses emailportal_fisa_client and the partner
        /// columns pl_part and id_part. The sender's address identifies the partner.
        /// </summary>
        private async Task procesareFisaClientAsync(SqlConnection loopConnection, string codPortal, string emailDeInterogat, string passEmail, string mailServer, int popPort, bool popSsl)
        {
            try
            {
                using (var client = new Pop3Client())
                {
                    await client.ConnectAsync(mailServer, popPort, popSsl);
                    await client.AuthenticateAsync(emailDeInterogat, passEmail);
                    var messageCount = await client.GetMessageCountAsync();

                    for (var i = 0; i < messageCount; i++)
                    {
                        var mail = await client.GetMessageAsync(i);

                        var parameters = new[]
                        {
                            new SqlParameter("@codEmailPortalList", codPortal),
                            new SqlParameter("@emailPartener", mail.From.Mailboxes.First().Address)
                        };
                        var dtRaspuns = Sql.ExecuteQuery("emailportal_fisa_client", parameters, System.Data.CommandType.StoredProcedure, loopConnection);
                        var emailRaspuns = dtRaspuns.Rows[0]["raspuns"].ToString()!.Trim();
                        var cod_err = Convert.ToInt32(dtRaspuns.Rows[0]["cod_err"]);
                        var pl_part = Convert.ToInt32(dtRaspuns.Rows[0]["pl_part"]);
                        var id_part = Convert.ToInt32(dtRaspuns.Rows[0]["id_part"]);
                        var anluna = dtRaspuns.Rows[0]["anluna"].ToString()!.Trim();
                        var id_rap = (decimal)dtRaspuns.Rows[0]["id_rap"];
                        var id_rap_sup = dtRaspuns.Rows[0].Field<decimal?>("id_rap_sup");

                        var denumireAtasament = "Fisa Client.pdf";
                        byte[] atasament = null!;
                        if (cod_err > 0)
                        {
                            denumireAtasament = "";
                            _log.Information("emailRaspuns={emailRaspuns}", emailRaspuns);
                        }
                        else
                        {
                            var an = anluna[..4];
                            var luna = anluna.Substring(4, 2);
                            // The partner's pl_part and id_part fill the pct_lcr and id keys, the
                            // same keys that the payslip handler fills with employee values.
                            var rapPrm = new RapPrm
                            {
                                den_soc = loopConnection.Database,
                                user = "sa",
                                id_rap = id_rap,
                                id_rap_sup = id_rap_sup,
                                an = an,
                                luna = luna,
                                keyvals = $"pct_lcr={pl_part},id={id_part}",
                                format = "pdf",
                                ret_rap_gol = false
                            };
                            (atasament, _, _, _) = await RapGen.Genereaza(rapPrm, _log, Sql.Server);
                        }

                        Utile.InregistrareEmail(_taskInfo, "Fisa Client - EmailPortal.NexusERP", emailDeInterogat,
                            mail.From.Mailboxes.First().Address, "", "", emailRaspuns, new List<(string fileName, byte[] bytes, string cale)> { new(denumireAtasament, atasament, null!) }, "", null, 0L, _log);

                        await client.DeleteMessageAsync(i);
                    }
                    await client.DisconnectAsync(true);
                }
            }
            catch (Exception E)
            {
                _log.Error(E, "{V}", E.Message);
                Utile.Notificare(_taskInfo, "Eroare Portal e-mail Fisa client", E.Message, TipLog.Error, loopConnection.Database, "", true);
            }
        }

        /// <summary>
        /// Supplier statement handler; identical to the client statement flow except for the
        /// procedure name, the attachment name and an extra log line before rendering.
        /// </summary>
        private async Task procesareFisaFurnizorAsync(SqlConnection loopConnection, string codPortal, string emailDeInterogat, string passEmail, string mailServer, int popPort, bool popSsl)
        {
            try
            {
                using (var client = new Pop3Client())
                {
                    await client.ConnectAsync(mailServer, popPort, popSsl);
                    await client.AuthenticateAsync(emailDeInterogat, passEmail);
                    var messageCount = await client.GetMessageCountAsync();

                    for (var i = 0; i < messageCount; i++)
                    {
                        var mail = await client.GetMessageAsync(i);

                        var parameters = new[]
                        {
                            new SqlParameter("@codEmailPortalList", codPortal),
                            new SqlParameter("@emailPartener", mail.From.Mailboxes.First().Address)
                        };
                        var dtRaspuns = Sql.ExecuteQuery("emailportal_fisa_furnizor", parameters, System.Data.CommandType.StoredProcedure, loopConnection);
                        var emailRaspuns = dtRaspuns.Rows[0]["raspuns"].ToString()!.Trim();
                        var cod_err = Convert.ToInt32(dtRaspuns.Rows[0]["cod_err"]);
                        var pl_part = Convert.ToInt32(dtRaspuns.Rows[0]["pl_part"]);
                        var id_part = Convert.ToInt32(dtRaspuns.Rows[0]["id_part"]);
                        var anluna = dtRaspuns.Rows[0]["anluna"].ToString()!.Trim();
                        var id_rap = (decimal)dtRaspuns.Rows[0]["id_rap"];
                        var id_rap_sup = dtRaspuns.Rows[0].Field<decimal?>("id_rap_sup");

                        var denumireAtasament = "Fisa Furnizor.pdf";
                        byte[] atasament = null!;
                        if (cod_err > 0)
                        {
                            denumireAtasament = "";
                            _log.Information("emailRaspuns={emailRaspuns}", emailRaspuns);
                        }
                        else
                        {
                            _log.Information("Initializare creare raport Fisa Furnizor");
                            var an = anluna[..4];
                            var luna = anluna.Substring(4, 2);
                            var rapPrm = new RapPrm
                            {
                                den_soc = loopConnection.Database,
                                user = "sa",
                                id_rap = id_rap,
                                id_rap_sup = id_rap_sup,
                                an = an,
                                luna = luna,
                                keyvals = $"pct_lcr={pl_part},id={id_part}",
                                format = "pdf",
                                ret_rap_gol = false
                            };
                            (atasament, _, _, _) = await RapGen.Genereaza(rapPrm, _log, Sql.Server);
                        }

                        Utile.InregistrareEmail(_taskInfo, "Fisa Furnizor - EmailPortal.NexusERP", emailDeInterogat,
                            mail.From.Mailboxes.First().Address, "", "", emailRaspuns, new List<(string fileName, byte[] bytes, string cale)> { new(denumireAtasament, atasament, null!) }, "", null, 0L, _log);

                        await client.DeleteMessageAsync(i);
                    }
                    await client.DisconnectAsync(true);
                }
            }
            catch (Exception E)
            {
                _log.Error(E, "{V}", E.Message);
                Utile.Notificare(_taskInfo, "Eroare Portal e-mail Fisa furnizor", E.Message, TipLog.Error, loopConnection.Database, "", true);
            }
        }

        /// <summary>
        /// Handles requests for several reports at once. The procedure returns two result sets: the
        /// first is a status row with the person's identifiers, and the second lists the reports.
        /// One reply with one PDF is recorded per listed report, with year and month taken from the
        /// current clock.
        /// </summary>
        private async Task procesareRapoarteSolicitateAsync(SqlConnection loopConnection, string codPortal, string contDeInterogat,
            string parolaContDeInterogat, string mailServer, int popPort, bool popSsl)
        {
            byte[] atasament = null!;

            try
            {
                using (var client = new Pop3Client())
                {
                    await client.ConnectAsync(mailServer, popPort, popSsl);
                    await client.AuthenticateAsync(contDeInterogat, parolaContDeInterogat);

                    var messageCount = await client.GetMessageCountAsync();

                    // With no messages it returns before the loop and skips DisconnectAsync; the
                    // using block still disposes the client.
                    if (messageCount == 0) return;

                    for (var i = 0; i < messageCount; i++)
                    {
                        var mail = await client.GetMessageAsync(i);
                        DataSet ds = null!;
                        // The command is built by hand and filled into a DataSet because the
                        // procedure's two result sets are both needed, and Sql.ExecuteQuery
                        // returns a single table.
                        using (var cmd = loopConnection.CreateCommand())
                        {
                            // In ADO.NET a CommandTimeout of 0 means the command waits with no
                            // time limit.
                            cmd.CommandTimeout = 0;
                            cmd.CommandType = System.Data.CommandType.StoredProcedure;
                            cmd.CommandText = "emailportal_rapoarte_salariati";
                            cmd.Parameters.AddWithValue("@codEmailPortalList", codPortal);
                            cmd.Parameters.AddWithValue("@emailPersoanaDesemnata", mail.From.Mailboxes.First().Address);
                            // The trimmed subject is passed to the procedure, which decides from
                            // it which reports are requested; a null subject becomes an empty
                            // string.
                            cmd.Parameters.AddWithValue("@emailSubiect", mail.Subject?.Trim() ?? "");

                            using (var da = new SqlDataAdapter(cmd))
                            {
                                ds = new DataSet();
                                da.Fill(ds);
                            }
                        }

                        if (ds != null)
                        {
                            // These are direct unboxing casts, so the columns must come back as
                            // tinyint, smallint and decimal. Any other SQL type throws
                            // InvalidCastException, which is caught below and ends this mailbox.
                            var cod_err = (byte)ds.Tables[0].Rows[0]["cod_err"];
                            var emailRaspuns = ds.Tables[0].Rows[0]["raspuns"].ToString()!.Trim();
                            var pl_pers = (short)ds.Tables[0].Rows[0]["pl_pers"];
                            var id_pers = (decimal)ds.Tables[0].Rows[0]["id_pers"];
                            // Unlike the other handlers, the report period comes from the local
                            // clock, not from the procedure. For example, a run during March uses
                            // luna "03".
                            var dataCurenta = DateTime.Now;
                            var anC = dataCurenta.ToString("yyyy");
                            var lunaC = dataCurenta.ToString("MM");

                            // A reply is recorded for each row of the second result set. If that
                            // set is empty, no reply is recorded, but the message is still marked
                            // deleted.
                            foreach (System.Data.DataRow rowRapsol in ds.Tables[1].Rows)
                            {
                                var id_rap = (decimal)rowRapsol["id_rap"];
                                var id_rap_sup = rowRapsol.Field<decimal?>("id_rap_sup");
                                var denumireAtasament = rowRapsol["denumire_rap"].ToString()!.Trim() + ".pdf";
                                atasament = null!;
                                // The error code comes from the status row, so when it is positive
                                // every listed report produces a reply with an empty attachment
                                // name and no PDF.
                                if (cod_err > 0)
                                {
                                    denumireAtasament = "";
                                    _log.Information("cont={contDeInterogat}, raspuns={emailRaspuns}", contDeInterogat, emailRaspuns);
                                }
                                else
                                {
                                    var rapPrm = new RapPrm
                                    {
                                        den_soc = loopConnection.Database,
                                        user = "sa",
                                        id_rap = id_rap,
                                        id_rap_sup = id_rap_sup,
                                        an = anC,
                                        luna = lunaC,
                                        keyvals = $"pct_lcr={pl_pers},id={id_pers}",
                                        format = "pdf",
                                        ret_rap_gol = false
                                    };
                                    (atasament, _, _, _) = await RapGen.Genereaza(rapPrm, _log, Sql.Server);
                                }

                                // Here the sender's own address is passed as both addresses, where
                                // the other handlers pass the polled account as the first one.
                                Utile.InregistrareEmail(_taskInfo, "EmailPortal NexusERP", mail.From.Mailboxes.First().Address,
                                    mail.From.Mailboxes.First().Address, "", "", emailRaspuns, new List<(string fileName, byte[] bytes, string cale)> { new(denumireAtasament, atasament, null!) }, "", null, 0L, _log);
                            }

                            // The message is marked deleted once, after all of its report rows
                            // have been handled.
                            await client.DeleteMessageAsync(i);
                        }

                    }
                    await client.DisconnectAsync(true);
                }
            }
            catch (Exception E)
            {
                _log.Error(E, "{V}", E.Message);
                // Failures are notified under a generic title that does not name the portal code.
                Utile.Notificare(_taskInfo, "Eroare Portal Email", E.Message, TipLog.Error, loopConnection.Database, "", true);
            }
        }
    }
}
