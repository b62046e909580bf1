/*
 * Runs a scheduled task that makes partition images with an external command-line backup tool and
 * stores them in a local folder, a network share or an FTP server. Run reads the task's settings
 * row, checks the target URI and the tool, opens the FTP session when needed, and then calls
 * AomeiBackupAsync once per selected partition. Each backup goes to a temporary folder first when
 * the target is FTP, and is then uploaded and pruned. All of this shares the fields set in Run, so
 * the helper methods only work after Run has filled them in.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Exceptions;
using FluentFTP.Logging;
using FluentFTP.Rules;
using Microsoft.Data.SqlClient;
using Serilog.Extensions.Logging;

namespace PelreRex
{
    /// <summary>
    /// A TaskMain subclass whose Run builds its state from the tasks table; any missing settings
    /// row or missing tool stops the task before any backup starts.
    /// </summary>
    class TaskBackupAomei : TaskMain
    {
        private Uri _uriDirectorSalvari;
        private int _numarMaximDeSalvari;
        private bool _isNetworkPath;
        /// <summary>
        /// Paths recorded for successful backups; Run recreates it on every run and reports it in
        /// one notification at the end.
        /// </summary>
        List<string> _fisiereCreate;
        /// <summary>
        /// Stays null for file targets, so the finally block in Run disposes it only when an FTP
        /// session was opened.
        /// </summary>
        private AsyncFtpClient _ftp;
        string _user = string.Empty;
        string _parola = string.Empty;
        /// <summary>
        /// Kept as "." unless the login has the form user@domain, and is passed on only to the
        /// impersonated deletions.
        /// </summary>
        string _domeniu = ".";
        string _text = string.Empty;
        protected async override System.Threading.Tasks.Task Run()
        {
            try
            {
                var arParametri = new SqlParameter[] { new SqlParameter("@id", _taskInfo.Id) };
                // Reads one settings row by task id; the column "text" holds the partition
                // selection parsed further down.
                var dt = Sql.ExecuteQuery(@"SELECT dir_salvari, nr_salvari, login, parola, text 
                                                                    FROM xecutive.dbo.tasks
                                                                    WHERE id = @id", arParametri);

                string dir = dt.Rows[0].Field<string>("dir_salvari").Trim();
                if (!Uri.TryCreate(dir, UriKind.Absolute, out _uriDirectorSalvari))
                    throw new Exception("Uri invalid: " + dir);

                if (!File.Exists(@"C:\Program Files (x86)\AOMEI Backupper\AMBackup.exe"))
                    throw new Exception(@"Fisier negasit: C:\Program Files (x86)\AOMEI Backupper\AMBackup.exe");

                _numarMaximDeSalvari = dt.Rows[0].Field<int>("nr_salvari");
                _user = dt.Rows[0].Field<string>("login");
                _parola = dt.Rows[0].Field<string>("parola");
                _text = dt.Rows[0].Field<string>("text");

                // For file targets, the folder is created up front. The network-path flag decides
                // later whether credentials go to the tool and whether deletions run impersonated.
                if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFile)
                {
                    var cale = _uriDirectorSalvari.LocalPath;
                    if (!Directory.Exists(cale))
                        Directory.CreateDirectory(cale);

                    _isNetworkPath = Utile.PathIsNetworkPath(dir);
                }

                // "backup@CORP" becomes user "backup" and domain "CORP"; both the tool arguments
                // and the impersonation use the shortened user.
                if (_user.Contains("@"))
                {
                    var partiUser = _user.Split('@');
                    _user = partiUser[0];
                    _domeniu = partiUser[1];
                }

                if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFtp)
                {
                    // The working directory is set to the URI path, so the uploads, listings and
                    // deletions below use names relative to it.
                    _ftp = new AsyncFtpClient(_uriDirectorSalvari.Host, _user, _parola, _uriDirectorSalvari.Port);
                    _ftp.Config.EncryptionMode = FtpEncryptionMode.Auto;
                    // With None the operating system picks the TLS version, while the Auto mode
                    // lets FluentFTP negotiate encryption during AutoConnect.
                    _ftp.Config.SslProtocols = SslProtocols.None;
                    var loggerFactory = new SerilogLoggerFactory(_log);
                    _ftp.Logger = new FtpLogAdapter(loggerFactory.CreateLogger("FTP"));
                    await _ftp.AutoConnect();
                    await _ftp.SetWorkingDirectory(_uriDirectorSalvari.LocalPath);
                }

                _fisiereCreate = new List<string>();

                // Entries are comma-separated, with the letter first and a flag second: "C1,D0,E1"
                // selects C and E.
                var arPartitii = _text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Where(p => p[1].ToString() == "1").Select(p => p[0].ToString());
                foreach (var partitie in arPartitii)
                {
                    // Cancellation is only checked between partitions; returning here skips the
                    // notification, but the finally block still disposes the FTP client.
                    if (_token.IsCancellationRequested)
                        return;

                    // Failures inside AomeiBackupAsync are caught and reported there, so one
                    // failing partition does not stop the rest.
                    await AomeiBackupAsync(partitie);
                }

                if (_fisiereCreate.Count > 0)
                {
                    var mesaj = new StringBuilder();
                    mesaj.AppendLine("Au fost create fisierele:");
                    foreach (var fisier in _fisiereCreate)
                    {
                        mesaj.AppendLine(fisier);
                    }
                    Utile.Notificare(_taskInfo, "Salvari baze de date", mesaj.ToString(), TipLog.Info);
                }

                _log.Information("Salvarea bazelor de date cu Aomei s-a terminat cu succes");
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                _ftp?.Dispose();
            }
        }

        /// <summary>
        /// Creates one partition image, moves it to the target and prunes older images. Errors are
        /// logged and sent as a notification instead of being thrown, and the finally block cleans
        /// up after every partition.
        /// </summary>
        private async Task AomeiBackupAsync(string partitie)
        {
            var directorSalvare = string.Empty;
            try
            {
                // The name is the partition letter plus a fixed-width timestamp, such as C_backup_
                // followed by yyyy_MM_dd_HHmm; StergereSalvariVechiAsync relies on this exact
                // pattern.
                var denumireFisierSalvareFaraExt = $@"{partitie}_backup_{DateTime.Now.ToString("yyyy_MM_dd_HHmm")}";

                var sbError = new StringBuilder();

                if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFtp)
                {
                    // For FTP the image is written locally first, in a new GUID-named folder on
                    // the fixed drive that has the most free space.
                    var discLiber = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed).OrderByDescending(d => d.AvailableFreeSpace).First();
                    directorSalvare = Path.Combine(discLiber.Name, Guid.NewGuid().ToString());
                    Directory.CreateDirectory(directorSalvare);
                }
                else
                {
                    directorSalvare = _uriDirectorSalvari.LocalPath;
                }
                // The trailing backslash is removed so the path built after the tool runs has
                // single separators.
                if (directorSalvare.EndsWith("\\"))
                    directorSalvare = directorSalvare.Substring(0, directorSalvare.Length - 1);

                var drive = partitie[0].ToString();
                string? stderr = null;

                _log.Information("Salvare {denumireFisierSalvareFaraExt}\\{denumireFisierSalvareFaraExt}.adi...", denumireFisierSalvareFaraExt, denumireFisierSalvareFaraExt);
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = @"C:\Program Files (x86)\AOMEI Backupper\AMBackup.exe";
                    foreach (var argument in new[] { "/b", "new", "/t", "part", "/s", drive, "/d", directorSalvare, "/n", denumireFisierSalvareFaraExt })
                        process.StartInfo.ArgumentList.Add(argument);

                    // Credentials are passed to the tool only for network shares where both the
                    // user and the password are non-blank.
                    if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFile && _isNetworkPath && !String.IsNullOrWhiteSpace(_user) && !String.IsNullOrWhiteSpace(_parola))
                    {
                        foreach (var argument in new[] { "/u", _user, "/p", _parola })
                            process.StartInfo.ArgumentList.Add(argument);
                    }
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    try
                    {
                        process.Start();
                        // Stderr is read concurrently with stdout, and both before waiting for
                        // exit, so the process cannot block on a full output pipe while nothing
                        // reads it.
                        var stderrTask = process.StandardError.ReadToEndAsync();
                        _log.Information("{V}", process.StandardOutput.ReadToEnd());
                        stderr = await stderrTask;
                        _log.Error("{V}", stderr);
                        process.WaitForExit();
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                // Any stderr text that is not the known Qt version warning counts as a failure.
                // The method returns before the upload, recording and pruning steps, and the
                // finally block still runs.
                if (!String.IsNullOrWhiteSpace(stderr) && !stderr.StartsWith("Qt: Untested Windows version"))
                    return;

                // The tool puts the image in a subfolder named after the backup:
                // <dir>\<name>\<name>.adi.
                var caleSiDenumireFisierSalvareCuExt = directorSalvare + @"\" + denumireFisierSalvareFaraExt + @"\" + denumireFisierSalvareFaraExt + ".adi";
                if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFtp)
                {
                    await CopiereFisierAsync(caleSiDenumireFisierSalvareCuExt, denumireFisierSalvareFaraExt);
                }
                _fisiereCreate.Add(Path.Combine(_uriDirectorSalvari.ToString(), caleSiDenumireFisierSalvareCuExt));

                // A limit of zero or less turns off pruning.
                if (_numarMaximDeSalvari > 0)
                {
                    await StergereSalvariVechiAsync(drive, denumireFisierSalvareFaraExt);
                }
                _log.Information("Finalizare salvare {denumireFisierSalvareFaraExt}", denumireFisierSalvareFaraExt);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
                Utile.Notificare(_taskInfo, "Eroare salvari baze de date", ex.Message, TipLog.Error);
            }
            finally
            {
                // Ends the first process named Backupper, if one is still running, before the next
                // partition starts.
                var backouppers = Process.GetProcessesByName("Backupper");
                if (backouppers != null)
                {
                    var processBackupper = backouppers.FirstOrDefault();
                    processBackupper?.Kill();
                }
                // The temporary GUID folder of an FTP target is removed whether the image was
                // uploaded or not.
                if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFtp && Directory.Exists(directorSalvare))
                    Directory.Delete(directorSalvare, true);
            }
        }

        /// <summary>
        /// Uploads the local image to &lt;name&gt;/&lt;name&gt;.adi under the FTP working
        /// directory. It overwrites an existing file, creates the remote folder and skips
        /// verification. For non-FTP targets it does nothing.
        /// </summary>
        private async Task CopiereFisierAsync(string caleSiDenumireFisierSalvareCuExt, string denumireFisierSalvareFaraExt)
        {
            if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFtp)
            {
                _log.Information("Copiere pe ftp: {caleSiDenumireFisierSalvareCuExt} -> {denumireFisierSalvareFaraExt}.adi", caleSiDenumireFisierSalvareCuExt, denumireFisierSalvareFaraExt);
                await _ftp.UploadFile(caleSiDenumireFisierSalvareCuExt, denumireFisierSalvareFaraExt + "/" + denumireFisierSalvareFaraExt + ".adi", FtpRemoteExists.Overwrite, createRemoteDir: true, verifyOptions: FtpVerify.None);
                _log.Information("A fost copiat pe ftp: {caleSiDenumireFisierSalvareCuExt} -> {denumireFisierSalvareFaraExt}.adi", caleSiDenumireFisierSalvareCuExt, denumireFisierSalvareFaraExt);
            }
        }
        /// <summary>
        /// Keeps only the newest _numarMaximDeSalvari backup folders of one partition letter at the
        /// target. Failures are logged only, so a failed prune does not undo or report the backup
        /// that was just made.
        /// </summary>
        private async Task StergereSalvariVechiAsync(string drive, string denumireFisierSalvareFaraExt)
        {
            try
            {
                string[]? directoareSalvari = null;
                if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFile)
                {
                    directoareSalvari = Directory.GetDirectories(_uriDirectorSalvari.LocalPath);
                }
                else if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFtp)
                {
                    // The FTP listing returns both files and folders of the working directory;
                    // only names are kept, and these are filtered by pattern below.
                    var arDirecoareSiFisiere = await _ftp.GetListing();
                    directoareSalvari = arDirecoareSiFisiere.Select(x => x.Name).ToArray();
                }
                // Names and the letter are lowercased, and the pattern is not anchored, so any
                // name that contains "c_backup_" followed by the timestamp shape matches for drive
                // C.
                var directoareSalvariPartitieSelectata = directoareSalvari.Where(i => Regex.IsMatch(i.ToLower(), $@"{drive.ToLower()}_backup_\d{{4}}_\d{{2}}_\d{{2}}_\d{{4}}")).ToArray();

                if (directoareSalvariPartitieSelectata.Count() > _numarMaximDeSalvari)
                {
                    // The fixed-width timestamp makes name order match time order. With a limit of
                    // 3 and 5 matches, the 2 oldest are deleted.
                    var directoareDeSters = directoareSalvariPartitieSelectata.OrderBy(d => d).Take(directoareSalvariPartitieSelectata.Count() - _numarMaximDeSalvari);
                    foreach (var backupDirDeSters in directoareDeSters)
                    {
                        if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFile)
                        {
                            var dirDeSters = Path.Combine(_uriDirectorSalvari.LocalPath, backupDirDeSters);
                            if (_isNetworkPath)
                            {
                                // Deletion on a network share runs under the user and domain
                                // parsed in Run, with the stored password.
                                await Impersonate.RunAsync(_user, _domeniu, _parola, () =>
                                {
                                    Directory.Delete(dirDeSters, true);
                                    return Task.CompletedTask;
                                });
                            }
                            else
                            {
                                Directory.Delete(dirDeSters, true);
                            }
                            _log.Information("S-a sters directorul: {dirDeSters}", dirDeSters);
                        }
                        else if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFtp)
                        {
                            await _ftp.DeleteDirectory(backupDirDeSters);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
            }
        }
    }
}
