/*
 * Runs a loop that, on each cycle, reads queued messages from a SQL view and delivers each
 * attachment to a destination chosen by the prefix of the row's server column: a local or network
 * folder (file), FTP/FTPS, SFTP, or an HTTP POST. Rows addressed to "@nexus" are first rewritten
 * in memory as FTP rows. The FTP, SFTP and HTTP paths then build connection keys from the rows,
 * and for each key they re-select the matching rows and send them in id order. Attachment bytes
 * are read for each row from mesaje, or from a file path when the blob is null. Before upload, the
 * bytes can be re-encoded by file_encoding or, for image names with a "max:"/"size:" subject,
 * passed to PrelucareImagine. The shared _mesajeIncercate set records which rows were tried, and
 * MesajeUPL's finally block uses it to decide which rows to delete.
 */
using Cronos;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Logging;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.SqlClient;
using MimeKit;
using Renci.SshNet;
using Serilog.Extensions.Logging;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelreRex;

partial class TaskMesajeUpload : TaskMain
{
    // The rows of this cycle that were sent or tried; when the task is stopped, the others stay
    // queued for its next start.
    private readonly HashSet<DataRow> _mesajeIncercate = [];

    /// <summary>
    /// Each cycle takes at least IntervalWorkerPermanent, because WhenAll waits for both the upload
    /// pass and the delay; a pass that runs longer is followed at once by the next one. When _token
    /// is cancelled, the delay task ends as cancelled and awaiting WhenAll throws once MesajeUPL
    /// has finished.
    /// </summary>
    protected override async Task Run()
    {
        while (!_token.IsCancellationRequested)
        {
            await Task.WhenAll(MesajeUPL(), Task.Delay(TaskManager.IntervalWorkerPermanent, _token));
        }
    }

    private async Task MesajeUPL()
    {
        DataTable? tableMesaje = null;
        try
        {
            // When this scalar comes back null, the method returns before anything is read, so the
            // finally block finds tableMesaje null and deletes nothing this cycle.
            string? codAct = Sql.ExecuteScalar<string>("SELECT cod FROM [xecutive].[dbo].[codact]");
            if (codAct == null)
            {
                return;
            }

            // The whole queue of the view is loaded in one table; every transport below filters
            // this same table in memory.
            tableMesaje = Sql.ExecuteQuery("SELECT * FROM [xecutive].[dbo].[tasks_mesaje_upload_view]");
            if (tableMesaje.Rows.Count == 0)
            {
                return;
            }

            //   Nexus FTP
            foreach (DataRow item in (from r in tableMesaje.AsEnumerable()
                                      where r.Field<string>("server")!.Trim().StartsWith("@nexus")
                                      select r).ToList())
            {
                // Rows whose server starts with "@nexus" are rewritten in memory to the FTP
                // host of url-ftp-nexus (PelreRex.ini), with the folder built from codAct and
                // destinatar; every '#' becomes a space and the result is trimmed. For codAct "A1" and destinatar "#X", the folder
                // part becomes "A1/X". This must run before the Select calls so that these rows
                // are grouped with the other "ftp" servers.
                item["server"] = Program.Config["url-ftp-nexus"] + "/" + codAct + "/" + item["destinatar"].ToString()!.Replace('#', ' ').Trim();
                // Nexus rows share this fixed user, so their FTP group keys differ only by the
                // folder part of the rewritten server.
                item["user"] = "ftpuser";
                item["parola"] = "<FTP_PASSWORD>";
            }

            // The four transports run one after another on the same DataTable, and each one
            // writes only its own rows' "eroare" column. The prefixes "ftp", "sftp", "http" and
            // "file" do not overlap, so no row is sent twice.
            await SelectMesajeFILE(tableMesaje);
            // SelectMesajeFTP also picks up "ftps" addresses, because "ftps" starts with "ftp";
            // "sftp" does not, so those rows wait for the next call.
            await SelectMesajeFTP(tableMesaje);
            await SelectMesajeSFTP(tableMesaje);
            await SelectMesajeHTTP(tableMesaje);
        }
        catch (Exception ex)
        {
            // A throw that escapes a transport lands here, and the transports after it are skipped
            // this cycle; the finally block still runs its deletion.
            _log.Error(ex, "{V}", ex.Message);
        }
        finally
        {
            // The finally block runs even when a delivery failed or threw, so every row that was
            // read is deleted from mesaje, except the rows not yet tried when the task is stopped;
            // a failure leaves only the "eroare" value in the logged JSON, never a retry.
            if (tableMesaje != null && tableMesaje.Rows.Count > 0)
            {
                // Marks the in-memory edits (rewritten server, user, eroare) as accepted; the rows
                // keep these values, and the JSON below logs them.
                tableMesaje.AcceptChanges();
                // sterg mesajele care au fost inserate in baza de date pentru upload
                foreach (DataRow rowMesaj in tableMesaje.Rows)
                {
                    // On cancellation, a row that was never tried is neither deleted nor logged,
                    // so it stays in mesaje for the next start.
                    if (_token.IsCancellationRequested && !_mesajeIncercate.Contains(rowMesaj))
                    {
                        continue;
                    }
                    // Each row is deleted by its own id, one command per row.
                    SqlParameter[] sqlParams1 = [new SqlParameter("@id", rowMesaj["id"])];
                    Sql.ExecuteNonQuery("DELETE FROM xecutive.dbo.mesaje WHERE id = @id", sqlParams1);

                    var rowData = rowMesaj.Table.Columns.Cast<DataColumn>()
                        .Where(c => c.ColumnName != "parola" && c.DataType != typeof(byte[]) && !string.IsNullOrWhiteSpace(rowMesaj[c].ToString())) // Column name, Value
                        .ToDictionary(c => c.ColumnName, c => rowMesaj[c]);

                    // Serialize to JSON
                    _log.Information("Am sters mesajul {M}", JsonSerializer.Serialize(rowData));
                }
                // The set is emptied after each pass, so the next cycle starts from no tried rows.
                _mesajeIncercate.Clear();
            }
        }
    }

    /// <summary>
    /// Every row whose server starts with "ftp" must have non-null server, user and parola and a
    /// readable ssl value; otherwise the Trim or Field call throws out to MesajeUPL's catch.
    /// </summary>
    private async Task SelectMesajeFTP(DataTable tableMesaje)
    {
        // MesajeFTP runs once for each element that Distinct keeps, and it re-selects every row
        // that matches that element's fields.
        IEnumerable<ServerInfo> distinctServers = (from rowMesaj in tableMesaje.AsEnumerable()
                                                   where rowMesaj.Field<string>("server")!.Trim().StartsWith("ftp")
                                                   select new ServerInfo
                                                   {
                                                       // Server is trimmed here and again in MesajeFTP's
                                                       // filter, so rows that differ only by surrounding
                                                       // spaces match the same key.
                                                       Server = rowMesaj.Field<string>("server")!.Trim(),
                                                       Ssl = rowMesaj.Field<bool>("ssl"),
                                                       User = rowMesaj.Field<string>("user")!.Trim(),
                                                       Parola = rowMesaj.Field<string>("parola")!.Trim(),
                                                       IsNexus = rowMesaj.Field<string>("destinatar")!.Trim().StartsWith("#"),
                                                   }).Distinct();

        foreach (ServerInfo serverFtp in distinctServers)
        {
            await MesajeFTP(serverFtp, tableMesaje);
        }
    }

    /// <summary>
    /// Every "sftp" row must have non-null user, parola and cale_cheie_privata, because each one is
    /// trimmed; an empty string means that authentication method is not used.
    /// </summary>
    private async Task SelectMesajeSFTP(DataTable tableMesaje)
    {
        IEnumerable<ServerInfo> distinctServers = (from rowMesaj in tableMesaje.AsEnumerable()
                                                   where rowMesaj.Field<string>("server")!.Trim().StartsWith("sftp")
                                                   select new ServerInfo
                                                   {
                                                       Server = rowMesaj.Field<string>("server")!.Trim(),
                                                       User = rowMesaj.Field<string>("user")!.Trim(),
                                                       Parola = rowMesaj.Field<string>("parola")!.Trim(),
                                                       CaleCheiePrivata = rowMesaj.Field<string>("cale_cheie_privata")!.Trim(),
                                                   }).Distinct();

        // Each key is sent in turn over its own connection; a failure inside MesajeSFTP is caught
        // there and does not stop the next key.
        foreach (ServerInfo serverSftp in distinctServers)
        {
            await MesajeSFTP(serverSftp, tableMesaje);
        }
    }

    /// <summary>
    /// Here the "http" prefix is tested on the untrimmed server, so a value with a leading space is
    /// not picked by this selector. An "https" address also counts as Ssl even when the ssl column
    /// is false.
    /// </summary>
    private async Task SelectMesajeHTTP(DataTable tableMesaje)
    {
        IEnumerable<ServerInfo> distinctServers = (from rowMesaj in tableMesaje.AsEnumerable()
                                                   where rowMesaj.Field<string>("server")!.StartsWith("http")
                                                   select new ServerInfo
                                                   {
                                                       // Server is trimmed for the key, and MesajeHTTP
                                                       // compares it with the trimmed server of each row.
                                                       Server = rowMesaj.Field<string>("server")!.Trim(),
                                                       Ssl = rowMesaj.Field<bool>("ssl") || rowMesaj.Field<string>("server")!.StartsWith("https"),
                                                       User = rowMesaj.Field<string>("user")!.Trim(),
                                                       Parola = rowMesaj.Field<string>("parola")!.Trim()
                                                   }).Distinct();

        foreach (ServerInfo serverHttp in distinctServers)
        {
            await MesajeHTTP(serverHttp, tableMesaje);
        }
    }

    /// <summary>
    /// Selecteaza mesajele care au ca destinatie "file"
    /// </summary>
    private async Task SelectMesajeFILE(DataTable tableMesaje)
    {
        // trimite fisierul pe disc
        var rowsMesaje = from rowMesaj in tableMesaje.AsEnumerable()
                         where rowMesaj.Field<string>("server")!.StartsWith("file")
                         select rowMesaj;

        // FILE rows are written one at a time in table order, not ordered by id, and each one
        // handles its own errors.
        foreach (DataRow rowMesaj in rowsMesaje)
        {
            await MesajeFILE(rowMesaj);
        }
    }

    /// <summary>
    /// Transmite fisierele pe baza destinatarului si a serverului
    /// </summary>
    private async Task MesajeFTP(ServerInfo serverInfo, DataTable tableMesaje)
    {
        // The query is lazy: Any and the foreach each run it again over the table.
        IEnumerable<DataRow> grupMesaje;
        try
        {
            // For "ftps" addresses the ssl column is ignored, since the scheme already asks for
            // encryption; for "ftp" it must equal the key's Ssl.
            grupMesaje = from row in tableMesaje.AsEnumerable()
                         where
                                row.Field<string>("server")!.Trim() == serverInfo.Server
                                && (row.Field<string>("server")!.Trim().StartsWith("ftps") || row.Field<bool>("ssl") == serverInfo.Ssl)
                                && row.Field<string>("user")!.Trim() == serverInfo.User
                                && row.Field<string>("parola")!.Trim() == serverInfo.Parola
                         orderby row.Field<decimal>("id")
                         select row;

            // An empty group returns before any connection is opened.
            if (!grupMesaje.Any())
            {
                return;
            }

            var uriFtp = new Uri(serverInfo.Server);
            // The client is disposed when the method returns, after the whole group has been sent
            // over this one connection.
            using var ftpClient = new AsyncFtpClient(uriFtp.Host, serverInfo.User, serverInfo.Parola, uriFtp.Port);

            // With Auto, FluentFTP tries an encrypted connection and falls back to plain FTP if
            // the server refuses it; an ftps address must be encrypted.
            ftpClient.Config.EncryptionMode = uriFtp.Scheme == Uri.UriSchemeFtps ? FtpEncryptionMode.Explicit : FtpEncryptionMode.Auto;
            ftpClient.Config.ValidateAnyCertificate = false;
            // SslProtocols.None leaves the choice of TLS version to the operating system.
            ftpClient.Config.SslProtocols = SslProtocols.None;

            // FluentFTP's own log lines go to the same Serilog logger under the category "FTP".
            var serilogLogger = new SerilogLoggerFactory(_log).CreateLogger("FTP");
            ftpClient.Logger = new FtpLogAdapter(serilogLogger);

            _log.Information("Conectare la: {host}", uriFtp.Host);
            // AutoConnect tries connection settings until one works, so a server that refuses
            // encryption can still be reached in Auto mode.
            await ftpClient.AutoConnect();
            await ftpClient.SetWorkingDirectory(uriFtp.LocalPath);
            _log.Information("Director de lucru: {path}", await ftpClient.GetWorkingDirectory());

            // The name is declared outside the loop, so the per-row catch reports the current
            // row's name, including any rename done for an image.
            string numeAtasament = "";
            string caleAtasament = "";
            foreach (DataRow rowMesaj in grupMesaje)
            {
                // When cancellation stops the loop, the rows not yet sent stay queued: the finally
                // block in MesajeUPL deletes only the rows that were tried.
                if (_token.IsCancellationRequested)
                {
                    break;
                }
                // The row is marked as tried before its data is read, so it is deleted at the end
                // of the cycle even when a later step throws.
                _mesajeIncercate.Add(rowMesaj);

                SqlParameter[] sqlParams = [new SqlParameter("@id", rowMesaj["id"])];
                // The attachment is read per row from mesaje, not from the view; if the id is
                // gone, Rows[0] throws and ends the whole group.
                DataTable? tabResult = Sql.ExecuteQuery("SELECT numeAtasament, caleAtasament, subiect, atasament, file_encoding FROM xecutive.dbo.mesaje WHERE id = @id", sqlParams);

                byte[]? bytesAtasament;
                numeAtasament = tabResult.Rows[0]["numeAtasament"].ToString()!.Trim();
                caleAtasament = tabResult.Rows[0]["caleAtasament"].ToString()!.Trim();
                string subiect = tabResult.Rows[0]["subiect"].ToString()!.Trim();
                bytesAtasament = tabResult.Rows[0]["atasament"] as byte[];
                var fileEncoding = tabResult.Rows[0]["file_encoding"].ToString()!.Trim();

                // The file named by caleAtasament is used only when the blob is null and the file
                // exists.
                if (bytesAtasament == null && !string.IsNullOrWhiteSpace(caleAtasament) && File.Exists(caleAtasament))
                {
                    bytesAtasament = File.ReadAllBytes(caleAtasament);
                }

                if (bytesAtasament == null)
                {
                    // This throw is outside the per-row try, so it reaches the outer catch. The
                    // rest of this server's rows are not sent this cycle, and unless the task is
                    // stopped they are still deleted in MesajeUPL.
                    throw new ArgumentNullException("bytesAtasament", $"Valoare neasteptata; numeAtasament={numeAtasament}, caleAtasament={caleAtasament}, subiect={subiect}, file_encoding={fileEncoding}");
                }

                // A set file_encoding takes precedence: such a file is re-encoded and never
                // resized, even if it is an image.
                if (!string.IsNullOrWhiteSpace(fileEncoding))
                {
                    bytesAtasament = Utile.ConvertEncodingTo(fileEncoding, bytesAtasament);
                }
                else if (!string.IsNullOrWhiteSpace(subiect) && RegexImagini().IsMatch(numeAtasament) && RegexSizeImagini().IsMatch(subiect))
                {
                    // daca imaginea e mai mare decet size specificat atunci se va micsora
                    string extensieIn = Path.GetExtension(numeAtasament);
                    string extensieOut = extensieIn;

                    // PrelucareImagine catches its own errors and returns null, which is why the
                    // result is checked again below.
                    bytesAtasament = PrelucareImagine(bytesAtasament, numeAtasament, subiect, extensieIn, out extensieOut);

                    if (bytesAtasament == null)
                    {
                        throw new Exception("Atasament gasit dar imaginea " + numeAtasament + extensieIn + " este nula");
                    }

                    // PrelucareImagine sets extensieOut to extensieIn, so "poza.JPG" stays
                    // "poza.JPG".
                    numeAtasament = Path.GetFileNameWithoutExtension(numeAtasament) + extensieOut;
                }


                try
                {
                    _log.Information("Incarcare fisier '{numeAtasament}' -> '{uriFtp.AbsoluteUri}'", numeAtasament, uriFtp.AbsoluteUri);

                    // The bytes go to a file with this name in the working directory set above.
                    await ftpClient.UploadBytes(bytesAtasament, numeAtasament);

                    _log.Information("Incarcare completa '{numeAtasament}' -> '{uriFtp.AbsoluteUri}' OK", numeAtasament, uriFtp.AbsoluteUri);
                }
                catch (Exception ex)
                {
                    // The inner exception's message is appended right after the outer one, with no
                    // separator.
                    string message = $"Incarcare esuata '{numeAtasament}' -> {serverInfo.Server}{Environment.NewLine}: ";
                    message += ex.Message;

                    if (ex.InnerException != null)
                    {
                        message += ex.InnerException.Message;
                    }

                    _log.Error(ex, "{V}", message);

                    Utile.Notificare(_taskInfo, "Eroare la incarcarea prin FTP", message, TipLog.Error, "", "", true);
                    // After a failed upload the row keeps its error text, and the loop goes on
                    // with the next row on the same connection.
                    rowMesaj["eroare"] = message;
                    continue;
                }
            }
        }
        catch (Exception ex)
        {
            // Connection, directory and data-read failures end here; the group's rows that were
            // not reached are not sent this cycle.
            _log.Error(ex, "Eroare la upload-ul prin FTP");
            Utile.Notificare(_taskInfo, "Eroare la upload-ul prin FTP", ex.Message, TipLog.Error, "", "", true);
        }
    }

    private async Task MesajeSFTP(ServerInfo serverInfo, DataTable tableMesaje)
    {
        IEnumerable<DataRow> grupMesaje;
        try
        {
            // As in the FTP selector, user, password and key path are trimmed before they are
            // compared with their group key.
            grupMesaje = from r in tableMesaje.AsEnumerable()
                         where r.Field<string>("server")!.Trim() == serverInfo.Server
                                && r.Field<string>("user")!.Trim() == serverInfo.User
                                && r.Field<string>("parola")!.Trim() == serverInfo.Parola
                                && r.Field<string>("cale_cheie_privata")!.Trim() == serverInfo.CaleCheiePrivata
                         orderby r.Field<decimal>("id")
                         select r;

            if (!grupMesaje.Any())
            {
                return;
            }

            var authMethods = new List<AuthenticationMethod>();

            // A non-empty parola gives password authentication and, below, is also used as the key
            // file's passphrase.
            if (!string.IsNullOrWhiteSpace(serverInfo.Parola))
            {
                authMethods.Add(new PasswordAuthenticationMethod(serverInfo.User, serverInfo.Parola));
            }

            if (!string.IsNullOrWhiteSpace(serverInfo.CaleCheiePrivata))
            {
                // A key path that does not exist throws before any connection is made, so the
                // whole group fails.
                if (!Path.Exists(serverInfo.CaleCheiePrivata))
                {
                    throw new Exception("Fisierul pentru cheia privata '" + serverInfo.CaleCheiePrivata + "' nu exista");
                }

                PrivateKeyFile pkf;
                // Without a password the key file is opened without a passphrase.
                if (string.IsNullOrWhiteSpace(serverInfo.Parola))
                {
                    pkf = new PrivateKeyFile(serverInfo.CaleCheiePrivata);
                }
                else
                {
                    pkf = new PrivateKeyFile(serverInfo.CaleCheiePrivata, serverInfo.Parola);
                }

                authMethods.Add(new PrivateKeyAuthenticationMethod(serverInfo.User, pkf));
            }

            var uri = new Uri(serverInfo.Server);
            int port = uri.Port == -1 ? 22 : uri.Port;
            var connectionInfo = new ConnectionInfo(uri.Host, port, serverInfo.User, [.. authMethods]);

            using var sftp = new SftpClient(connectionInfo);
            _log.Information("Conectare la: {host}", uri.Host);
            // The token is passed to the connect, so a stop during connection throws to the outer
            // catch.
            await sftp.ConnectAsync(_token);
            await sftp.ChangeDirectoryAsync("/");
            await sftp.ChangeDirectoryAsync(uri.AbsolutePath.TrimStart('/'));
            _log.Information("Director de lucru: {path}", sftp.WorkingDirectory);

            string numeAtasament = "";
            string caleAtasament = "";
            foreach (DataRow rowMesaj in grupMesaje)
            {
                if (_token.IsCancellationRequested)
                {
                    break;
                }
                // As in MesajeFTP, the row counts as tried before its data is read.
                _mesajeIncercate.Add(rowMesaj);

                SqlParameter[] sqlParams = [new SqlParameter("@id", rowMesaj["id"])];
                // The result table is disposed at the end of each iteration.
                using var tabResult = Sql.ExecuteQuery("SELECT numeAtasament, caleAtasament, subiect, atasament, file_encoding FROM xecutive.dbo.mesaje WHERE id = @id", sqlParams);

                DataRow row = tabResult.Rows[0];

                byte[]? bytesAtasament = tabResult.Rows[0]["atasament"] as byte[];
                numeAtasament = row["numeAtasament"].ToString()!.Trim();
                caleAtasament = row["caleAtasament"].ToString()!.Trim();
                var fileEncoding = row["file_encoding"].ToString()!.Trim();
                string subiect = tabResult.Rows[0]["subiect"].ToString()!.Trim();

                if (bytesAtasament == null && !string.IsNullOrWhiteSpace(caleAtasament) && File.Exists(caleAtasament))
                {
                    bytesAtasament = File.ReadAllBytes(caleAtasament);
                }

                if (bytesAtasament == null)
                {
                    // As in MesajeFTP, this throw skips the rest of the group through the outer
                    // catch.
                    throw new ArgumentNullException("bytesAtasament", $"Valoare null neasteptata; numeAtasament={numeAtasament}, caleAtasament={caleAtasament}, subiect={subiect}, file_encoding={fileEncoding}");
                }

                if (!string.IsNullOrWhiteSpace(fileEncoding))
                {
                    bytesAtasament = Utile.ConvertEncodingTo(fileEncoding, bytesAtasament);
                }
                else if (!string.IsNullOrWhiteSpace(subiect) && RegexImagini().IsMatch(numeAtasament) && RegexSizeImagini().IsMatch(subiect))
                {
                    // daca imaginea e mai mare decet size specificat atunci se va micsora
                    string extensieIn = Path.GetExtension(numeAtasament);
                    string extensieOut = extensieIn;

                    bytesAtasament = PrelucareImagine(bytesAtasament, numeAtasament, subiect, extensieIn, out extensieOut);

                    if (bytesAtasament == null)
                    {
                        throw new Exception("Atasament gasit dar imaginea " + numeAtasament + extensieIn + " este null");
                    }

                    numeAtasament = Path.GetFileNameWithoutExtension(numeAtasament) + extensieOut;
                }

                try
                {
                    _log.Information("Incarcare fisier '{numeAtasament}' -> '{Server}'", numeAtasament, serverInfo.Server);

                    using var ms = new MemoryStream(bytesAtasament);

                    // The stream is uploaded under the name, relative to the working directory
                    // reached above.
                    await sftp.UploadFileAsync(ms, numeAtasament);

                    _log.Information("Incarcare completa '{numeAtasament}' -> '{Server}' OK", numeAtasament, serverInfo.Server);
                }
                catch (Exception e)
                {
                    string message = $"Incarcare esuata '{numeAtasament}' -> '{serverInfo.Server}': ";
                    _log.Error(e, message);
                    Utile.Notificare(_taskInfo, "Upload SFTP esuat", message + Environment.NewLine + e.Message, TipLog.Error, "", "", true);
                    // eroare gets only the prefix with the file and server; the exception text
                    // goes to the notification.
                    rowMesaj["eroare"] = message;
                    continue;
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Eroare la incarcarea prin SFTP");
            Utile.Notificare(_taskInfo, "Eroare la incarcarea prin SFTP", ex.Message, TipLog.Error, "", "", true);
        }
    }

    private async Task MesajeHTTP(ServerInfo serverInfo, DataTable tableMesaje)
    {
        try
        {
            // A stop before the group starts returns at once, so none of its rows is marked as
            // tried.
            if (_token.IsCancellationRequested)
            {
                return;
            }

            // No Any check is needed: an empty group simply runs the loop zero times and sends
            // nothing.
            var grupMesaje = from row in tableMesaje.AsEnumerable()
                             where
                                    row.Field<string>("server")!.Trim() == serverInfo.Server
                                    && (row.Field<string>("server")!.Trim().StartsWith("https") || row.Field<bool>("ssl") == serverInfo.Ssl)
                                    && row.Field<string>("user")!.Trim() == serverInfo.User
                                    && row.Field<string>("parola")!.Trim() == serverInfo.Parola
                             orderby row.Field<decimal>("id")
                             select row;

            // The try is inside the loop, so one failed POST is recorded and the next row is still
            // sent.
            foreach (DataRow rowMesaj in grupMesaje)
            {
                try
                {
                    if (_token.IsCancellationRequested)
                    {
                        break;
                    }
                    _mesajeIncercate.Add(rowMesaj);
                    SqlParameter[] sqlParams = [new SqlParameter("@id", rowMesaj["id"])];
                    // Only atasament from this result is used. Unlike the other transports, there
                    // is no file fallback, encoding change or resize here.
                    DataTable? tabResult = Sql.ExecuteQuery(@"SELECT numeAtasament, caleAtasament, subiect, citit, atasament 
                                                                                FROM xecutive.dbo.mesaje 
                                                                                WHERE id = @id",
                                                             sqlParams);

                    byte[]? bytesAtasament = tabResult.Rows[0]["atasament"] as byte[];

                    string urlFisier = $"{serverInfo.Server}/{rowMesaj["numeAtasament"]}";

                    HttpClient client = Program.HttpClientFactory.CreateClient("mesaje-upload");
                    byte[] authorizationBytes = System.Text.Encoding.UTF8.GetBytes(serverInfo.User + ":" + serverInfo.Parola);
                    // Basic authentication carries "user:parola" as UTF-8 bytes in Base64, set on
                    // the named client's default headers.
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authorizationBytes));
                    // A null blob makes ByteArrayContent throw ArgumentNullException, which the
                    // per-row catch records.
                    var resp = await client.PostAsync(urlFisier, new ByteArrayContent(bytesAtasament!));
                    // A non-success status throws, so the catch below logs, notifies and marks it
                    // in "eroare".
                    resp.EnsureSuccessStatusCode();
                    _log.Information("A fost creat fisierul: {uri}", urlFisier);
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "{V}", ex.Message);

                    Utile.Notificare(_taskInfo, "Upload neefectuat", ex.Message, TipLog.Error, "", "", true);
                    // The exception message, including a status failure from
                    // EnsureSuccessStatusCode, is stored in the row's eroare.
                    rowMesaj["eroare"] = ex.Message;
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "{V}", ex.Message);
        }
    }

    private async Task MesajeFILE(DataRow rowMesaj)
    {
        try
        {
            // The stop check comes before the row is marked, so a row skipped here stays in
            // mesaje.
            if (_token.IsCancellationRequested)
            {
                return;
            }
            _mesajeIncercate.Add(rowMesaj);

            string rawServer = rowMesaj.Field<string>("server")!.Trim();
            if (!Uri.TryCreate(rawServer, UriKind.Absolute, out Uri? uri))
            {
                throw new Exception("Cale invalida: " + rawServer);
            }

            string cale = uri.LocalPath;
            string numeAtasament = rowMesaj.Field<string>("numeAtasament")!.Trim();
            // The target path is built here from the view's trimmed name and is not rebuilt after
            // the reassignments below.
            string caleSiFisier = Path.Combine(cale, numeAtasament);
            string user = rowMesaj.Field<string>("user")!.Trim();
            string parola = rowMesaj.Field<string>("parola")!.Trim();

            SqlParameter[] sqlParams = [new SqlParameter("@id", rowMesaj["id"])];
            DataTable? tabResult = Sql.ExecuteQuery("SELECT numeAtasament, caleAtasament, subiect, atasament, file_encoding FROM xecutive.dbo.mesaje WHERE id = @id", sqlParams);
            byte[]? bytesAtasament = tabResult.Rows[0]["atasament"] as byte[];

            // The direct cast requires a non-null numeAtasament in mesaje; a DBNull throws and the
            // catch records it.
            numeAtasament = (string)tabResult.Rows[0]["numeAtasament"];

            string? caleAtasament = tabResult.Rows[0]["caleAtasament"].ToString()!.Trim();
            var fileEncoding = tabResult.Rows[0]["file_encoding"].ToString()!.Trim();
            string subiect = tabResult.Rows[0]["subiect"].ToString()!.Trim();

            // The file named by caleAtasament is read only when the blob is null and the file
            // exists.
            if (bytesAtasament == null && !string.IsNullOrWhiteSpace(caleAtasament) && File.Exists(caleAtasament))
            {
                bytesAtasament = File.ReadAllBytes(caleAtasament);
            }

            if (bytesAtasament == null)
            {
                throw new ArgumentNullException("bytesAtasament", $"Valoare null neasteptata; numeAtasament={numeAtasament}, caleAtasament={caleAtasament}, subiect={subiect}, file_encoding={fileEncoding}");
            }

            if (!string.IsNullOrWhiteSpace(fileEncoding))
            {
                bytesAtasament = Utile.ConvertEncodingTo(fileEncoding, bytesAtasament);
            }
            else if (!string.IsNullOrWhiteSpace(subiect) && RegexImagini().IsMatch(numeAtasament) && RegexSizeImagini().IsMatch(subiect))
            {
                // daca imaginea e mai mare decet size specificat atunci se va micsora
                string extensieIn = Path.GetExtension(numeAtasament);
                string extensieOut = extensieIn;
                bytesAtasament = PrelucareImagine(bytesAtasament, numeAtasament, subiect, extensieIn, out extensieOut);

                if (bytesAtasament == null)
                {
                    throw new Exception("Atasament gasit dar imaginea " + numeAtasament + extensieIn + " este nula");
                }

                numeAtasament = Path.GetFileNameWithoutExtension(numeAtasament) + extensieOut;
            }

            // For a network folder, the write is done through Impersonate with the row's
            // credentials; a local folder is written by the current account.
            if (Utile.PathIsNetworkPath(cale))
            {
                string domeniu = System.Environment.UserDomainName;
                // A user of the form "DOM\name" supplies its own domain; otherwise the current
                // user's domain is used.
                string[] userDomeniu = user.Split('\\');
                if (userDomeniu.Length == 2)
                {
                    domeniu = userDomeniu[0];
                    user = userDomeniu[1];
                }
                // Both the directory creation and the write happen inside the callback given to
                // Impersonate.RunAsync.
                await Impersonate.RunAsync(user, domeniu, parola, () =>
                {
                    Directory.CreateDirectory(cale);
                    File.WriteAllBytes(caleSiFisier, bytesAtasament);
                    return Task.CompletedTask;
                });
            }
            else
            {
                // CreateDirectory does nothing for an existing folder, and WriteAllBytes replaces
                // an existing file of the same name.
                Directory.CreateDirectory(cale);
                File.WriteAllBytes(caleSiFisier, bytesAtasament);
            }

            _log.Information("A fost creat fisierul: {caleSiFisier}", caleSiFisier);

        }
        catch (Exception ex)
        {
            // The server column is logged with the error, so the failed target folder is visible
            // in the log.
            _log.Error(ex, "Cale: {V1}{V2}{V3}", rowMesaj["server"], Environment.NewLine, ex.Message);

            Utile.Notificare(_taskInfo, "Upload neefectuat", $"Cale: {rowMesaj["server"]}{Environment.NewLine}{ex.Message}", TipLog.Error, "", "", true);
            rowMesaj["eroare"] = ex.Message;
        }
    }

    /// <summary>
    /// Called only when the subject matched RegexSizeImagini, such as "max:500" or "size:800x600".
    /// It returns the processed bytes, or null on any error.
    /// </summary>
    private byte[]? PrelucareImagine(byte[] imagine, string numeFisier, string tipPrelucrare, string extensieIn, out string extensieOut)
    {
        extensieOut = extensieIn;
        byte[]? result;
        try
        {
            string sizeAsString = "";
            // Any subject that does not start with "max" is treated as a "size:" prefix; the
            // prefix check ignores case, like the regex.
            if (tipPrelucrare.StartsWith("max", StringComparison.OrdinalIgnoreCase))
            {
                // The prefix is removed without regard to case, so "MAX:500" becomes "500".
                sizeAsString = tipPrelucrare.Replace("max:", "", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                sizeAsString = tipPrelucrare.Replace("size:", "", StringComparison.OrdinalIgnoreCase);
            }

            // Lowering the case lets "800X600" split like "800x600", which the regex accepts
            // because (?i) also covers the x.
            string[] size = sizeAsString.ToLower().Split('x');

            // A value that is not a number throws from Convert and goes to the catch, giving a
            // null result.
            int sizeX = Convert.ToInt32(size[0]);

            int sizeY = sizeX;
            if (size.Length == 2)
            {
                sizeY = Convert.ToInt32(size[1]);
            }

            // Only the larger side is passed on: "size:800x600" gives sizeX 800, sizeY 600 and
            // maxSize 800, while "max:500" gives 500.
            int maxSize = sizeX > sizeY ? sizeX : sizeY;

            _log.Information("Prelucrare imagine: {numeFisier} {tipPrelucrare}", numeFisier, tipPrelucrare);

            // The extension is passed as bare upper case: ".jpg" becomes "JPG".
            extensieIn = extensieIn.Trim().ToUpper().Replace(".", "");
            result = Utile.TranformImage(imagine, extensieIn, maxSize);
        }
        catch (Exception ex)
        {
            // Errors are logged and notified here rather than thrown, and the callers treat the
            // null result as a failure.
            result = null;
            string message = $"Eroare prelucrare imagine: {numeFisier} {tipPrelucrare}\n";
            _log.Error(ex, "{V}", message + ex.Message);

            Utile.Notificare(_taskInfo, "Upload neefectuat", message + ex.Message, TipLog.Error, "", "", true);
        }

        return result;
    }


    /// <summary>
    /// Matches names ending in one of these extensions, ignoring case through (?i), so "a.PNG"
    /// matches; ".tif" does not, only ".tiff".
    /// </summary>
    [GeneratedRegex(@"\.(?i)(jpg|jpeg|gif|png|bmp|tiff)$")]
    private static partial Regex RegexImagini();

    /// <summary>
    /// Needs the whole subject to be one "max:" or "size:" prefix followed by a number and an
    /// optional "xN", ignoring case under the ro-RO culture; "size:800x600" matches, "size: 800"
    /// does not.
    /// </summary>
    [GeneratedRegex(@"^(?i)((max|size):){1}\d+([x]\d+)?$", RegexOptions.None, "ro-RO")]
    private static partial Regex RegexSizeImagini();
}
