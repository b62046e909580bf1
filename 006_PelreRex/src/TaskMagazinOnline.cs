/*
 * Reads each selected company's active online shops from its bk_eMag table and exchanges order and
 * stock files with their servers. Rows are split by address scheme and ftp_tip into FTP, HTTP and
 * file groups, and each group becomes a set of ServerInfo entries. For FTP, incoming order files
 * are imported first through stored procedures, and then new export data is produced per server.
 * Companies are handled one after another. The _tableMagazine field holds the current company's
 * shops so the import step can map a server back to a shop id and name.
 */
using FluentFTP;
using FluentFTP.Logging;
using Serilog.Extensions.Logging;
using System.Data;
using System.Security.Authentication;
using System.Xml.Linq;

namespace PelreRex
{
    internal class TaskMagazinOnline : TaskMain
    {
        /// <summary>
        /// Replaced for every company in ProcesareSocietateAsync and read later by
        /// ImportComenziFTPAsync, so it always describes the company being processed.
        /// </summary>
        private DataTable _tableMagazine;
        protected override async Task Run()
        {
            // Companies are awaited one at a time, so no two companies share _tableMagazine at
            // once.
            DataTable tableTasks = _taskInfo.GetSocietatiTask();
            if (tableTasks.Rows.Count == 0)
            {
                _log.Information("Nu exista societati selectate.");
                return;
            }
            foreach (DataRow rowTask in tableTasks.Rows)
            {
                await ProcesareSocietateAsync(rowTask);
            }
        }

        private async Task ProcesareSocietateAsync(DataRow rowSocietate)
        {
            // Trimmed and upper-cased because the name is used as the database name in every query
            // for this company.
            var denSocietate = rowSocietate["denumire"].ToString().Trim().ToUpper();
            try
            {
                // A true result skips the company without touching its database.
                if (Utile.IsUpdatingOrNotUpdated(denSocietate, _log))
                {
                    return;
                }

                // Doubling any ']' keeps the company name inside the bracketed database
                // identifier. Only rows with tip 1 to 5 that are valid and not cancelled are
                // loaded.
                _tableMagazine = Sql.ExecuteQuery($"SELECT id, tip, ftp_tip, ftp_adresa, ftp_utilizator, ftp_parola, cod_client_emag, denumire FROM [{denSocietate.Replace("]", "]]")}].dbo.bk_eMag WHERE valid = 1 AND anulat = 0 AND tip IN (1,2,3,4,5)");
                _log.Information("Am gasit {count} magazine in societatea {denSocietate}", _tableMagazine.Rows.Count, denSocietate);

                // ftp_tip 1 rows always go to FTP, whatever their address. Other rows go here when
                // the trimmed address starts with "ftp", which also matches "ftps". Rows with
                // ftp_tip 2 are left out here and in the two groups below. A DBNull ftp_tip makes
                // the byte cast throw, and the catch below ends this company.
                var magazineFTP = _tableMagazine.AsEnumerable().Where(r => (byte)r["ftp_tip"] == 1 || ((byte)r["ftp_tip"] != 2 && r["ftp_adresa"].ToString().Trim().StartsWith("ftp")));
                if (magazineFTP.Any())
                {
                    await MagazineFTPAsync(denSocietate, magazineFTP);
                }
                // This filter does not trim the address. An ftp_tip 1 row with an http address
                // therefore lands in both the FTP and HTTP groups.
                var magazineHTTP = _tableMagazine.AsEnumerable().Where(r => (byte)r["ftp_tip"] != 2 && r["ftp_adresa"].ToString().StartsWith("http"));
                if (magazineHTTP.Any())
                {
                    MagazineHTTP(denSocietate, magazineHTTP);
                }
                var magazineFILE = _tableMagazine.AsEnumerable().Where(r => (byte)r["ftp_tip"] != 2 && r["ftp_adresa"].ToString().StartsWith("file"));
                if (magazineFILE.Any())
                {
                    MagazineFILE(denSocietate, magazineFILE);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
            }
        }

        /// <summary>
        /// Both steps below enumerate enumFtp, and the LINQ query is evaluated again each time it
        /// is enumerated.
        /// </summary>
        private async Task MagazineFTPAsync(string denSocietate, IEnumerable<DataRow> magazineFTP)
        {
            try
            {
                if (_token.IsCancellationRequested)
                {
                    return;
                }

                // Without a client code no Nexus path can be built, so all FTP work for the
                // company is skipped without logging.
                var codClient = Sql.ExecuteScalar<string>("SELECT cod FROM xecutive.dbo.codact");
                if (string.IsNullOrWhiteSpace(codClient))
                {
                    return;
                }
                var enumFtp = magazineFTP.Select(r => new
                {
                    tip = r.Field<byte>("tip"),
                    ftp_tip = r.Field<byte>("ftp_tip"),
                    id_magazin = r.Field<decimal>("id"),
                    server = r.Field<string>("ftp_adresa").Trim(),
                    ssl = r.Field<string>("ftp_adresa").Trim().StartsWith("ftps"),
                    user = r.Field<string>("ftp_utilizator").Trim(),
                    parola = r.Field<string>("ftp_parola").Trim()
                }).Select(r => new ServerInfo()
                {
                    Server = r.ftp_tip == 1 ? $@"{Program.Config["url-ftp-nexus"]}/{codClient}/{r.id_magazin.ToString().Trim()}" : r.server,
                    Ssl = r.ssl,
                    User = r.ftp_tip == 1 ? @"FTP_USER_PLACEHOLDER" : r.user,
                    Parola = r.ftp_tip == 1 ? @"FTP_PASSWORD_PLACEHOLDER" : r.parola,
                    IsNexus = r.ftp_tip == 1,
                    FtpTip = r.ftp_tip,
                    Tip = r.tip
                }).Distinct();

                // Import comes first, so a response file from the previous transfer is processed
                // before the export step checks for the completion marker.
                await ImportComenziFTPAsync(denSocietate, enumFtp);
                await ExportFisiereFTPAsync(denSocietate, enumFtp);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
            }
        }

        private void MagazineHTTP(string denSocietate, IEnumerable<DataRow> magazineHTTP)
        {
            try
            {
                if (_token.IsCancellationRequested)
                {
                    return;
                }
                // Only address, SSL flag and credentials are carried over, so Tip and FtpTip keep
                // their defaults for HTTP entries.
                var enumHttp = magazineHTTP.Select(r => new ServerInfo()
                {
                    Server = r.Field<string>("ftp_adresa").Trim(),
                    Ssl = r.Field<string>("ftp_adresa").StartsWith("https"),
                    User = r.Field<string>("ftp_utilizator").Trim(),
                    Parola = r.Field<string>("ftp_parola").Trim()
                }).Distinct();
                ExportFisiereHTTP(denSocietate, enumHttp);
                ImportComenziHTTP(denSocietate, enumHttp);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
            }
        }

        private void MagazineFILE(string denSocietate, IEnumerable<DataRow> magazineFILE)
        {
            try
            {
                if (_token.IsCancellationRequested)
                {
                    return;
                }
                // Only the directory address is kept for file-based shops.
                var enumFTP = magazineFILE.Select(r => new
                {
                    server = r.Field<string>("ftp_adresa").Trim()
                }).Select(r => new ServerInfo()
                {
                    Server = r.server
                }).Distinct();
                ImportComenziFILE(denSocietate, enumFTP);
                ExportFisiereFILE(denSocietate, enumFTP);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
            }
        }

        private async Task ExportFisiereFTPAsync(string denSocietate, IEnumerable<ServerInfo> enumServers)
        {
            try
            {
                if (_token.IsCancellationRequested)
                {
                    return;
                }
                foreach (var serverInfo in enumServers)
                {
                    try
                    {
                        // Tip 5 shops skip the listing check and are always exported.
                        if (serverInfo.Tip != 5)
                        {
                            var ftpFiles = await ListFilesFTPAsync(serverInfo);
                            // A null listing means the server could not be read. The marker file
                            // means the last transfer is still pending. In both cases the server
                            // is skipped, which keeps a second export from being stacked on an
                            // unfinished one.
                            if (ftpFiles == null || (ftpFiles.Any() && ftpFiles.AsEnumerable().Any(file => file == "nexus_transfer_emag_complet.xml")))
                            {
                                _log.Information("[{serverInfo.Server}]: tranzactia precedenta nu a fost inca finalizata.", serverInfo.Server);
                                continue;
                            }
                        }
                        var storedProc = "Tasks_EmagExport";
                        // ftp_tip 3 shops use a different export procedure. Every other type uses
                        // Tasks_EmagExport.
                        if (serverInfo.FtpTip == 3)
                        {
                            storedProc = "Tasks_EmagExport2";
                        }
                        var parameters = new[] {
                            new Microsoft.Data.SqlClient.SqlParameter("@server", serverInfo.Server),
                            new Microsoft.Data.SqlClient.SqlParameter("@ssl", serverInfo.Ssl),
                            new Microsoft.Data.SqlClient.SqlParameter("@user", serverInfo.User),
                            new Microsoft.Data.SqlClient.SqlParameter("@parola", serverInfo.Parola),
                            new Microsoft.Data.SqlClient.SqlParameter("@nexus", serverInfo.IsNexus)
                        };
                        // The procedure gets the connection details as parameters and produces the
                        // export itself, so no file is uploaded from here.
                        Sql.ExecuteNonQuery($"[{denSocietate.Replace("]", "]]")}].[dbo].[{storedProc}]", parameters, CommandType.StoredProcedure);
                        _log.Information("[{serverInfo.Server}]: s-au trimis date pentru magazin(e) online nexus din societatea {denSocietate}", serverInfo.Server, denSocietate);
                    }
                    catch (Exception ex)
                    {
                        // The inner catch logs the failure and moves on to the next server.
                        _log.Error(ex, "{V}", ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
            }
        }

        private async Task ImportComenziFTPAsync(string denSocietate, IEnumerable<ServerInfo> enumServers)
        {
            try
            {
                // Tip 5 shops have no order import.
                foreach (var serverInfo in enumServers.Where(r => r.Tip != 5))
                {
                    var denMagazin = "";
                    try
                    {
                        // A null listing means connection or listing failed, and the server is
                        // skipped.
                        var ftpFiles = await ListFilesFTPAsync(serverInfo);
                        _log.Information("[{serverInfo.Server}]: prelucrare import", serverInfo.Server);
                        if (ftpFiles == null)
                        {
                            continue;
                        }
                        // Each site_comcli_*.xml order is paired with the nexus_r_comcli_*.xml
                        // response that has the same suffix. Only orders without a response are
                        // kept. Example: site_comcli_100.xml, site_comcli_101.xml and
                        // nexus_r_comcli_100.xml leave only site_comcli_101.xml.
                        var enumFisiereComenzi = ftpFiles.Where(file => file.StartsWith("site_comcli_") && file.EndsWith(".xml")).GroupJoin(
                        ftpFiles.Where(file => file.StartsWith("nexus_r_comcli_") && file.EndsWith(".xml")),
                        cmd => cmd.Replace("site_", ""),
                        rsp => rsp.Replace("nexus_r_", ""),
                        (x, y) => new { cmd = x, rsp = y.FirstOrDefault() }).Where(file => file.rsp == null).Select(f => f.cmd);
                        var idMagazin = (decimal)0;
                        if (serverInfo.IsNexus)
                        {
                            idMagazin = Convert.ToDecimal(Path.GetFileName(serverInfo.Server));
                        }
                        else
                        {
                            // Other shops are found by matching the trimmed address against
                            // non-Nexus rows of the current company.
                            DataRow drMagazin = _tableMagazine.AsEnumerable().FirstOrDefault(r => (byte)r["ftp_tip"] != 1 && r["ftp_adresa"].ToString().Trim() == serverInfo.Server.Trim());
                            if (drMagazin != null)
                            {
                                idMagazin = (decimal)drMagazin["id"];
                            }
                            else
                            {
                                _log.Information("[{serverInfo.Server}]: magazin negasit in tabela bk_eMag", serverInfo.Server);
                                // This return leaves the whole method, so any servers later in the
                                // list are not processed in this run.
                                return;
                            }
                        }
                        // First throws if no row has this id, and the inner catch logs it for this
                        // server.
                        denMagazin = _tableMagazine.AsEnumerable().First(x => (decimal)x["id"] == idMagazin)["denumire"].ToString();
                        var log = _log.ForContext("Magazin", denMagazin);
                        log.Information("[{serverInfo.Server}]: au fost gasite {enumFisiereComenzi.Count()} fisiere cu comenzi pentru import", serverInfo.Server, enumFisiereComenzi.Count());
                        foreach (var fisierComanda in enumFisiereComenzi)
                        {
                            log.Information("Download fisier {fisierComanda}", fisierComanda);
                            // The result is null when the download failed, and it is passed on as
                            // is.
                            var continutFisier = await DownloadFileFTPAsync(serverInfo, fisierComanda, log);
                            InsertComanda(denSocietate, fisierComanda, continutFisier, idMagazin, denMagazin, log);
                        }
                        // This response file acknowledges the last export. If its stare is
                        // "eroare", a notification is sent. Otherwise Tasks_EmagMarkExportOk marks
                        // the shop's export as done.
                        var fisier = ftpFiles.AsEnumerable().FirstOrDefault(file => file == @"site_r_transfer_emag.xml");
                        if (!string.IsNullOrWhiteSpace(fisier))
                        {
                            var continutFisier = await DownloadFileFTPAsync(serverInfo, "site_r_transfer_emag.xml", log);
                            // Parsing a null or malformed download throws, and the inner catch
                            // handles it.
                            var xdoc = XDocument.Parse(continutFisier);
                            if (xdoc.Element("raspuns").Element("stare").Value == "eroare")
                            { 
                                Utile.Notificare(_taskInfo, $"Eroare transmisie Emag Nexus [{denSocietate}] ({denMagazin})", xdoc.Element("raspuns").Element("mesaj").Value, TipLog.Error, denSocietate, denMagazin, true);
                                continue;
                            }
                            var parameters = new[]
                            {
                                new Microsoft.Data.SqlClient.SqlParameter("@id_emag", idMagazin)
                            };
                            Sql.ExecuteNonQuery($"[{denSocietate.Replace("]", "]]")}].[dbo].[Tasks_EmagMarkExportOk]", parameters, CommandType.StoredProcedure);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "{V}", ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
            }
        }

        private void ExportFisiereHTTP(string denSocietate, IEnumerable<ServerInfo> enumServers)
        {
        }

        private void ExportFisiereFILE(string denSocietate, IEnumerable<ServerInfo> enumDirs)
        {
        }

        private void ImportComenziHTTP(string denSocietate, IEnumerable<ServerInfo> enumServers)
        {
        }

        private void ImportComenziFILE(string denSocietate, IEnumerable<ServerInfo> enumDirs)
        {
        }

        /// <summary>
        /// Returns only the entry names in the directory given by the URI path, or null after
        /// logging any error. Callers read null as "skip this server".
        /// </summary>
        private async Task<string[]> ListFilesFTPAsync(ServerInfo serverInfo)
        {
            try
            {
                var uriFtp = new Uri(serverInfo.Server);
                using var ftp = new AsyncFtpClient(uriFtp.Host, serverInfo.User, serverInfo.Parola, uriFtp.Port);
                // ftps addresses get explicit TLS, and every other scheme uses auto detection.
                ftp.Config.EncryptionMode = uriFtp.Scheme == Uri.UriSchemeFtps ? FtpEncryptionMode.Explicit : FtpEncryptionMode.Auto;
                ftp.Config.ValidateAnyCertificate = false;
                ftp.Config.SslProtocols = SslProtocols.None;
                ftp.Logger = new FtpLogAdapter(new SerilogLoggerFactory(_log).CreateLogger("FTP"));
                await ftp.AutoConnect();
                var ftpFilesInfo = await ftp.GetListing(uriFtp.LocalPath);
                return ftpFilesInfo.Select(x => x.Name).ToArray();
            }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
            }

            return null;
        }

        private async Task<string> DownloadFileFTPAsync(ServerInfo serverInfo, string fileName, Serilog.ILogger log)
        {
            string fileContent = null;
            try
            {
                // The file name is resolved against the server address. A trailing slash is added
                // so the last segment (for example the shop id) is extended instead of replaced.
                var serverBase = serverInfo.Server.EndsWith("/") ? serverInfo.Server : serverInfo.Server + "/";
                var uriDownload = new Uri(new Uri(serverBase), fileName);
                log.Information("Download fisier {uriDownload.AbsoluteUri}", uriDownload.AbsoluteUri);

                using var ftp = new AsyncFtpClient(uriDownload.Host, serverInfo.User, serverInfo.Parola, uriDownload.Port);
                ftp.Config.EncryptionMode = uriDownload.Scheme == Uri.UriSchemeFtps ? FtpEncryptionMode.Explicit : FtpEncryptionMode.Auto;
                ftp.Config.ValidateAnyCertificate = false;
                ftp.Config.SslProtocols = SslProtocols.None;
                ftp.Logger = new FtpLogAdapter(new SerilogLoggerFactory(_log).CreateLogger("FTP"));
                await ftp.AutoConnect();
                // The cancellation token is passed so a stop request can interrupt the transfer.
                byte[] fileBytes = await ftp.DownloadBytes(uriDownload.LocalPath, _token);
                // Bytes are decoded as UTF-8. On any failure the method returns null.
                fileContent = System.Text.Encoding.UTF8.GetString(fileBytes);
            }
            catch (Exception ex)
            {
                log.Error(ex, "{V}", ex.Message);
            }
            return fileContent;
        }

        /// <summary>
        /// The whole file text goes to Tasks_EmagImport in the company database. Errors are logged
        /// and not rethrown, so the next order file is still imported.
        /// </summary>
        private void InsertComanda(string denSocietate, string numeFisier, string continutFisier, decimal idMagazin, string denMagazin, Serilog.ILogger log)
        {
            try
            {
                log.Information("Initializare import comanda {numeFisier}", numeFisier);

                var parameters = new[] {
                    new Microsoft.Data.SqlClient.SqlParameter("@idMagazin", idMagazin),
                    new Microsoft.Data.SqlClient.SqlParameter("@numeFisier", numeFisier),
                    new Microsoft.Data.SqlClient.SqlParameter("@continutFisier", continutFisier)
                };
                log.Information("Initializare import comanda {numeFisier}", numeFisier);

                Sql.ExecuteNonQuery($"[{denSocietate.Replace("]", "]]")}].[dbo].[Tasks_EmagImport]", parameters, CommandType.StoredProcedure);

                log.Information("Finalizare import comanda {numeFisier}", numeFisier);
            }
            catch (Exception ex)
            {
                log.Error(ex, "{V}", ex.Message);
            }
        }
    }
}
