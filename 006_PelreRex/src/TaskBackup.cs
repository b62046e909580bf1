/*
 * Backs up SQL Server databases for one scheduled task and keeps only a set number of old backups.
 * Run reads the task's settings and the list of companies (database names), checks that it can
 * write to the destination, then opens an FTP connection if the destination is an ftp or ftps URI.
 * SalvareSocietati then handles each company in turn: it names the file, runs BACKUP DATABASE,
 * optionally zips the company's XARHIVA folder, copies or uploads the files when the destination
 * is not a local folder, and prunes old backups. All methods share state set once by Run: the
 * destination URI, the credentials, the flags and the FTP client. Because of this, Run must set
 * them before any helper is called.
 */
using Microsoft.Data.SqlClient;
using FluentFTP;
using FluentFTP.Logging;
using Serilog.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PelreRex
{
	/// <summary>
	/// Run fills every private field below before SalvareSocietati runs, and the helpers read them
	/// without checking them.
	/// </summary>
	internal class TaskBackup : TaskMain
	{
		private string _user = string.Empty;
		private string _parola = string.Empty;
		private string _domeniu = Environment.UserDomainName;
		private Uri _uriDirectorSalvari;
		private bool _salvareDiferentiala;
		private int _numarMaximDeSalvari;
		private DataTable _tableSocietati;
		/// <summary>
		/// True only for a file URI that Utile.PathIsNetworkPath reports as a network path. Such a
		/// destination, like every FTP destination, gets its backups written to the temp folder
		/// first and then copied there.
		/// </summary>
		private bool _isNetworkPath;
		/// <summary>
		/// Names (without directory) of the .bak and .zip files made in this run, listed in the
		/// final notification.
		/// </summary>
		private List<string>? _fisiereCreate;
		private bool _salvareXARHIVA;
		/// <summary>
		/// Opened once in Run, reused for every upload, listing and delete, and disposed in Run's
		/// finally block.
		/// </summary>
		private AsyncFtpClient? _ftp;

		protected override async Task Run()
		{
			try
			{
				var tableSetariTask = Sql.ExecuteQuery(@"SELECT dir_salvari, nr_salvari, salvare_dif, login, parola, mail_cli, replicare_email FROM xecutive.dbo.tasks WHERE id = @id",
					[new SqlParameter("@id", _taskInfo.Id)]);

				// The replicare_email column decides here whether every company plus the XECUTIVE
				// database is backed up, or only the companies linked to this task.
				var toateSocietatiSelectate = (bool)tableSetariTask.Rows[0]["replicare_email"];
				if (toateSocietatiSelectate)
				{
					_log.Information("Salvez toate bazele de date");
					// The UNION adds the xecutive database itself to the list, and the result is
					// sorted by name.
					_tableSocietati = Sql.ExecuteQuery(@"SELECT TRIM(denumire) AS denumire FROM xecutive.dbo.societati UNION ALL SELECT 'XECUTIVE' ORDER BY denumire");
				}
				else
				{
					_log.Information("Salvez bazele de date selectate in task");
					// DB_ID(denumire) IS NOT NULL drops selected companies that have no database
					// on this server.
					_tableSocietati = Sql.ExecuteQuery(@"SELECT denumire 
                                                        FROM xecutive.dbo.tasks_societati_view 
                                                        WHERE id_task = @id_task AND DB_ID(denumire) IS NOT NULL",
						[new SqlParameter("@id_task", _taskInfo.Id)]);
				}
				_log.Information("Am gasit {count} societati pentru salvare", _tableSocietati.Rows.Count);

				if (_tableSocietati.Rows.Count == 0)
				{
					// With nothing to back up, the run ends before the access check, the FTP
					// connection, the notification and the shutdown.
					return;
				}

				var locatieSalvari = tableSetariTask.Rows[0].Field<string>("dir_salvari").Trim();

				if (!Uri.TryCreate(locatieSalvari, UriKind.Absolute, out _uriDirectorSalvari)) throw new Exception("Uri invalid: " + locatieSalvari);
				_user = tableSetariTask.Rows[0].Field<string>("login");
				_parola = tableSetariTask.Rows[0].Field<string>("parola");

				var userDomain = _user.Split('\\');
				if (userDomain.Length == 2)
				{
					_domeniu = userDomain[0];
					_user = userDomain[1];
				}

				//verificare acces destinatie
				var access = await VerificareAccesDestinatie(_uriDirectorSalvari, _user, _domeniu, _parola);
				if (!access)
				{
					throw new Exception($"Acces nereusit la '{_uriDirectorSalvari}'");
				}

				_salvareDiferentiala = tableSetariTask.Rows[0].Field<bool>("salvare_dif");
				_numarMaximDeSalvari = tableSetariTask.Rows[0].Field<int>("nr_salvari");
				_salvareXARHIVA = tableSetariTask.Rows[0].Field<bool>("mail_cli");

				// A destination with any other scheme leaves both _isNetworkPath and _ftp unset,
				// so later steps neither copy nor prune.
				if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFile) _isNetworkPath = Utile.PathIsNetworkPath(locatieSalvari);
				else if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFtp || _uriDirectorSalvari.Scheme == Uri.UriSchemeFtps)
				{
					_ftp = new AsyncFtpClient(host: _uriDirectorSalvari.Host, user: _user, pass: _parola, port: _uriDirectorSalvari.Port);
					_ftp.Config.EncryptionMode = _uriDirectorSalvari.Scheme == Uri.UriSchemeFtps ? FtpEncryptionMode.Explicit : FtpEncryptionMode.Auto;
					_ftp.Config.ValidateAnyCertificate = false;
					_ftp.Config.SslProtocols = SslProtocols.None;
					_ftp.Logger = new FtpLogAdapter(new Serilog.Extensions.Logging.SerilogLoggerFactory(_log).CreateLogger("FTP"));
					await _ftp.AutoConnect();
					// Later uploads and deletes pass bare file names, so they work relative to
					// this working directory.
					await _ftp.SetWorkingDirectory(_uriDirectorSalvari.LocalPath);
				}

				_fisiereCreate = new List<string>();
				await SalvareSocietati();
				if (_fisiereCreate.Count > 0)
				{
					var sb = new StringBuilder();
					sb.AppendLine("Am creat fisierele:");
					foreach (var item in _fisiereCreate)
					{
						sb.AppendLine(item);
					}
					Utile.Notificare(_taskInfo, "Salvari baze de date", sb.ToString(), TipLog.Info, "", "", true);
				}

				//oprire pc
				if (_taskInfo.InchideCalc) System.Diagnostics.Process.Start("shutdown", "/s /t 15");
			}
			catch (Exception e)
			{
				// The error notification goes out, and then the exception is rethrown so the
				// caller still sees the failure.
				Utile.Notificare(_taskInfo, "Eroare salvari baze de date", e.Message, TipLog.Error, "", "", true);
				throw;
			}
			finally
			{
				_ftp?.Dispose();
			}
		}

		private async Task SalvareSocietati()
		{
			foreach (DataRow rowSocietate in _tableSocietati.Rows)
			{
				// Names are trimmed and upper-cased, so the file names and the prune regex use the
				// upper-case form.
				var societate = rowSocietate["denumire"].ToString().Trim().ToUpper();
				var log = _log.ForContext("Societate", societate);

				// Each company has its own try block: a failure is logged and the loop goes on to
				// the next company.
				try
				{
					//verificare anulare task
					if (_token.IsCancellationRequested) return;

					//verificare exitenta tabele necesare pentru update
					if (Utile.IsUpdatingOrNotUpdated(societate, log)) continue;

					var denumireFisierBakCuExt = CreareDenumireFisierSalvareCuExt(societate);
					var caleSiDenumireFisierBak = await BackupSocietate(societate, denumireFisierBakCuExt);
					// A local non-network destination already holds the file, because
					// BackupSocietate wrote it there directly.
					if (_uriDirectorSalvari.Scheme != Uri.UriSchemeFile || _isNetworkPath)
					{
						await CopiereFisier(caleSiDenumireFisierBak, denumireFisierBakCuExt);
					}
					_fisiereCreate.Add(denumireFisierBakCuExt);

					if (_salvareXARHIVA)
					{
						var denumireFisierZipCuExt = Path.ChangeExtension(denumireFisierBakCuExt, ".zip");
						var caleSiDenumireFisierZip = await CreareZipXArhiva(societate, denumireFisierZipCuExt!);
						if (_uriDirectorSalvari.Scheme != Uri.UriSchemeFile || _isNetworkPath)
						{
							await CopiereFisier(caleSiDenumireFisierZip, denumireFisierZipCuExt!);
						}
						_fisiereCreate.Add(denumireFisierZipCuExt);
					}


					// A limit of zero or less turns pruning off.
					if (_numarMaximDeSalvari > 0)
					{
						await StergereSalvariVechiAsync(societate);
					}

					log.Information("Am finalizat salvarea {denumireFisierBakCuExt}", denumireFisierBakCuExt);
					Utile.AddOperare("PelreRex", "Salvare baze de date", $"S-a salvat baza de date {societate} in fisierul {denumireFisierBakCuExt} din locatia {_uriDirectorSalvari.ToString()}", societate);
				}
				catch (Exception e)
				{
					log.Error(e, "Eroare la salvarea societatii [{denumire}]", rowSocietate["denumire"]);
				}
			}
		}

		private string? CreareDenumireFisierSalvareCuExt(string denSocietate)
		{
			// The stamp has minute resolution. Two runs within the same minute produce the same
			// name, and WITH INIT in BackupSocietate overwrites the earlier file.
			var data = $"{DateTime.Now.ToString("yyyy_MM_dd_HHmm")}";

			// A differential file takes the name of the latest full backup, for example
			// X_backup_stamp1 gives X_backup_stamp1_dif_stamp2.bak. Pruning relies on this to find
			// the differentials of a full backup.
			if (_salvareDiferentiala)
			{
				// Type 'D' in msdb backupset marks full database backups. Only full backups named
				// by this code, with the 'NexusTasks Full Backup-' prefix, are taken into account.
				var sqlDenumireSalvare = @"SELECT TOP 1 a.name 
                                    FROM msdb.dbo.backupset a
                                    WHERE a.type = 'D' AND a.name LIKE 'NexusTasks Full Backup-%' AND a.database_name = @datatabase_name
                                    ORDER BY a.backup_set_id DESC";

				string? denFullBackup = Sql.ExecuteScalar<string>(sqlDenumireSalvare, [new SqlParameter("@datatabase_name", denSocietate)]);
				if (denFullBackup == null)
				{
					_log.Information("Creez un full backup al societatii [{denSocietate}] pentru salvarea diferentiala", denSocietate);
					// A full backup is made instead. The flag is a field, so BackupSocietate sees
					// the change, and so do all companies after this one in the same run.
					_salvareDiferentiala = false;
					return $"{denSocietate}_backup_{data}.bak";
				}

				denFullBackup = denFullBackup.Replace("NexusTasks Full Backup-", "");
				return $"{denFullBackup}_dif_{data}.bak";
			}

			return $"{denSocietate}_backup_{data}.bak";
		}

		private async Task<string> BackupSocietate(string denumireSocietate, string denumireFisierSalvareCuExt)
		{
			var sqlScript = new StringBuilder();

			string caleSiDenumireFisierSalvare;
			//salvare in locatia directa
			if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFile && !_isNetworkPath)
			{
				caleSiDenumireFisierSalvare = Path.Combine(_uriDirectorSalvari.LocalPath, denumireFisierSalvareCuExt);
			}
			else
			{
				// Remote or network destinations are staged in the temp folder. CopiereFisier
				// moves the file on and deletes it afterwards.
				caleSiDenumireFisierSalvare = Path.Combine(Path.GetTempPath(), Path.GetFileName(denumireFisierSalvareCuExt!));
			}

			// Single quotes are doubled and the database name's ']' is doubled, so the values stay
			// valid inside the T-SQL literal and the bracketed identifier.
			var numeSalvare = Path.GetFileNameWithoutExtension(denumireFisierSalvareCuExt).Replace("'", "''");

			// FORMAT and INIT start a new media set and overwrite any file already at that path.
			sqlScript.Append($"BACKUP DATABASE [{denumireSocietate.Replace("]", "]]")}] TO DISK=N'{caleSiDenumireFisierSalvare.Replace("'", "''")}' WITH FORMAT, INIT, SKIP");

			if (_salvareDiferentiala)
			{
				sqlScript.Append($", DIFFERENTIAL, NAME=N'NexusTasks Differential Backup-{numeSalvare}'");
			}
			else
			{
				sqlScript.Append($", NAME=N'NexusTasks Full Backup-{numeSalvare}'");
			}

			_log.Information("Incep salvarea {salvareDiferentiala} pt. baza de date [{denumireSocietate}] -> '{fisierSalvare}'", _salvareDiferentiala ? "diferentiala" : "completa", denumireSocietate, caleSiDenumireFisierSalvare);
			await Sql.ExecuteNonQueryAsync(sqlScript.ToString());
			_log.Information("Am finalizat salvarea {salvareDiferentiala} pt. baza de date [{denumireSocietate}] -> '{fisierSalvare}'", _salvareDiferentiala ? "diferentiala" : "completa", denumireSocietate, caleSiDenumireFisierSalvare);

			return caleSiDenumireFisierSalvare;
		}

		private async Task<string> CreareZipXArhiva(string denumireSocietate, string denumireFisierSalvareCuExt)
		{
			// Type 0 picks the xecutive database's data file. XARHIVA\<company> is looked for next
			// to it.
			var path = Sql.ExecuteScalar<string>("SELECT physical_name FROM xecutive.sys.database_files WHERE type = 0");
			var dir = Path.GetDirectoryName(path);

			var dirXArhiva = Path.Combine(dir, "XARHIVA", denumireSocietate);

			string caleSiDenumireFisierSalvare;

			//salvar in locatia directa
			if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFile && !_isNetworkPath)
			{
				caleSiDenumireFisierSalvare = Path.Combine(_uriDirectorSalvari.LocalPath, denumireFisierSalvareCuExt);
			}
			else
			{
				caleSiDenumireFisierSalvare = Path.Combine(Path.GetTempPath(), Path.GetFileName(denumireFisierSalvareCuExt!));
			}

			// When the folder is missing, no zip is made but the path is still returned.
			// CopiereFisier then returns early, because the file does not exist.
			if (Directory.Exists(dirXArhiva))
			{
				_log.Information("Incep sa creez fisierul '{fisierSalvare}'", caleSiDenumireFisierSalvare);
				await ZipFile.CreateFromDirectoryAsync(dirXArhiva, caleSiDenumireFisierSalvare);
				_log.Information("Am finalizat crearea fisierului '{fisierSalvare}'", caleSiDenumireFisierSalvare);
			}

			return caleSiDenumireFisierSalvare;
		}

		private async Task CopiereFisier(string caleSiDenumireFisierSalvare, string denumireFisierSalvare)
		{
			try
			{
				// The early return still runs the finally block below.
				if (!File.Exists(caleSiDenumireFisierSalvare)) return;
				if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFile)
				{
					// OriginalString keeps the destination exactly as configured, such as a UNC
					// path, when the target file path is built.
					var caleDestinatieDenumireFisier = Path.Combine(_uriDirectorSalvari.OriginalString, denumireFisierSalvare);

					_log.Information("Incep copierea '{caleSiDenumireFisierSalvare}' in '{caleDestinatieDenumireFisier}'", caleSiDenumireFisierSalvare, caleDestinatieDenumireFisier);
					if (_isNetworkPath)
					{
						// The network share is reached inside Impersonate.RunAsync with the task's
						// login, domain and password.
						await Impersonate.RunAsync(_user, _domeniu, _parola, () =>
						{
							Directory.CreateDirectory(_uriDirectorSalvari.LocalPath);
							File.Copy(caleSiDenumireFisierSalvare, caleDestinatieDenumireFisier, true);
							return Task.CompletedTask;
						});
					}
					else
					{
						Directory.CreateDirectory(_uriDirectorSalvari.LocalPath);
						File.Copy(caleSiDenumireFisierSalvare, caleDestinatieDenumireFisier, true);
					}
					_log.Information("Am finalizat copierea '{caleSiDenumireFisierSalvare}' in '{caleDestinatieDenumireFisier}'", caleSiDenumireFisierSalvare, caleDestinatieDenumireFisier);
				}
				else if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFtp || _uriDirectorSalvari.Scheme == Uri.UriSchemeFtps)
				{
					_log.Information("Incep uploadul fisierului '{caleSiDenumireFisierSalvare}' la '{_uriDirectorSalvari}/{denumireFisierSalvare}'", caleSiDenumireFisierSalvare, _uriDirectorSalvari, denumireFisierSalvare);
					await _ftp.UploadFile(caleSiDenumireFisierSalvare, denumireFisierSalvare);
					_log.Information("Am finalizat uploadul fisierului '{caleSiDenumireFisierSalvare}' la '{_uriDirectorSalvari}/{denumireFisierSalvare}'", caleSiDenumireFisierSalvare, _uriDirectorSalvari, denumireFisierSalvare);
				}
			}
			catch (Exception e)
			{
				_log.Error(e, "Copierea/uploadul s-a terminat cu erori: {e}", e.Message);
				throw;
			}
			finally
			{
				// The staged temp file is removed whether the copy succeeded or failed. Local
				// direct destinations are never deleted here.
				if (_uriDirectorSalvari.Scheme != Uri.UriSchemeFile || _isNetworkPath)
				{
					_log.Information("Sterg fisierul temporar '{caleSiDenumireFisierSalvare}'", caleSiDenumireFisierSalvare);
					File.Delete(caleSiDenumireFisierSalvare);
					_log.Information("Am sters cu succes fisierul temporar '{caleSiDenumireFisierSalvare}'", caleSiDenumireFisierSalvare);
				}
			}

		}

		private async Task StergereSalvariVechiAsync(string denumireSocietate)
		{
			_log.Information("Incep stergerea salvarilor vechi");
			//incarc toate fisierele
			string[] toateFisierele = null;
			// Only file names are collected, so they can be matched against the name patterns
			// below.
			if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFile)
			{
				if (_isNetworkPath)
				{
					await Impersonate.RunAsync(_user, _domeniu, _parola, () =>
					{
						toateFisierele = Directory.GetFiles(_uriDirectorSalvari.LocalPath).Select(i => Path.GetFileName(i)).ToArray();
						return Task.CompletedTask;
					});
				}
				else
				{
					toateFisierele = Directory.GetFiles(_uriDirectorSalvari.LocalPath).Select(i => Path.GetFileName(i)).ToArray();
				}
			}
			else if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFtp || _uriDirectorSalvari.Scheme == Uri.UriSchemeFtps)
			{
				var items = await _ftp.GetListing();
				toateFisierele = items.Select(x => x.Name).ToArray();
			}

			// Null when the scheme is neither file nor FTP, so nothing is pruned.
			if (toateFisierele == null) return;

			//verificare nr max de salvari full
			var regex = new Regex(@$"^{denumireSocietate.Replace("(", "\\(").Replace(")", "\\)")}_backup_\d{{4}}_\d{{2}}_\d{{2}}_\d{{4}}\.bak$");
			// The stamp has a fixed width, so sorting by name puts the oldest backup first.
			var salvariFull = toateFisierele.Where(i => regex.IsMatch(i)).OrderBy(i => i).ToArray();

			var nrFullBackupuri = salvariFull.Length;
			// Example: with 5 full backups and a limit of 3, the loop runs for i=0 and i=1
			// (procesate 5 and 4) and stops when procesate reaches 3, so the two oldest are
			// removed.
			if (nrFullBackupuri <= _numarMaximDeSalvari)
			{
				return;
			}

			//stergere full backup vechi si backupurile difernetiale aferente acestuia
			for (int i = 0, procesate = nrFullBackupuri; i < nrFullBackupuri && procesate > _numarMaximDeSalvari; i++, procesate--)
			{
				if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFile)
				{
					var fisierDeSters = Path.Combine(_uriDirectorSalvari.LocalPath, salvariFull.ElementAt(i));

					_log.Information("Sterg salvarea veche '{fisierDeSters}'", fisierDeSters);
					if (_isNetworkPath)
					{
						await Impersonate.RunAsync(_user, _domeniu, _parola, () =>
						{
							File.Delete(fisierDeSters);
							// The zip with the same base name, made when XARHIVA saving is on, is
							// deleted together with the .bak.
							File.Delete(Path.ChangeExtension(fisierDeSters, ".zip"));
							return Task.CompletedTask;
						});
					}
					else
					{
						File.Delete(fisierDeSters);
						File.Delete(Path.ChangeExtension(fisierDeSters, ".zip"));
					}
				}
				else if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFtp || _uriDirectorSalvari.Scheme == Uri.UriSchemeFtps)
				{
					_log.Information("Sterg salvarea veche '{_uriDirectorSalvari}/{salvariFull}'", _uriDirectorSalvari, salvariFull.ElementAt(i));
					await _ftp.DeleteFile(salvariFull.ElementAt(i));
				}

				// Differentials carry their full backup's base name followed by _dif_, so this
				// pattern finds the ones that depend on the full backup just deleted.
				regex = new Regex(@$"^{Path.GetFileNameWithoutExtension(salvariFull.ElementAt(i)).Replace("(", "\\(").Replace(")", "\\)")}_dif_\d{{4}}_\d{{2}}_\d{{2}}_\d{{4}}\.bak$");
				// The listing taken before any deletion is searched, so the files deleted above
				// are not listed again.
				var salvariDiferentialeDerivate = toateFisierele.Where(i => regex.IsMatch(i));
				foreach (var fisier in salvariDiferentialeDerivate)
				{
					if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFile)
					{
						var caleFisier = Path.Combine(_uriDirectorSalvari.LocalPath, fisier);
						_log.Information("Sterg salvarea veche '{fisier}'", fisier);
						if (_isNetworkPath)
						{
							await Impersonate.RunAsync(_user, _domeniu, _parola, () =>
							{
								File.Delete(caleFisier);
								File.Delete(Path.ChangeExtension(caleFisier, ".zip"));
								return Task.CompletedTask;
							});
						}
						else
						{
							File.Delete(caleFisier);
							File.Delete(Path.ChangeExtension(caleFisier, ".zip"));
						}
					}
					else if (_uriDirectorSalvari.Scheme == Uri.UriSchemeFtp || _uriDirectorSalvari.Scheme == Uri.UriSchemeFtps)
					{
						_log.Information("Sterg salvarea veche '{_ftp.Host}/{fisier}'", _ftp.Host, fisier);
						await _ftp.DeleteFile(fisier);
						File.Delete(Path.ChangeExtension(fisier, ".zip"));
					}
				}
			}
		}

		/// <summary>
		/// Returns false, after logging, when creating the folder or writing or deleting the test
		/// file throws. A local non-network folder is not tested and returns true.
		/// </summary>
		private async Task<bool> VerificareAccesDestinatie(Uri uriDest, string user, string domeniu, string parola)
		{
			try
			{
				_log.Information("Verific accesul la '{uriDest}'", uriDest);
				if (uriDest.Scheme == Uri.UriSchemeFile && Utile.PathIsNetworkPath(uriDest.OriginalString))
				{
					await Impersonate.RunAsync(user, domeniu, parola, () =>
					{
						Directory.CreateDirectory(uriDest.LocalPath);
						// An empty temp file is copied to the share and deleted again, which
						// proves the login can write there.
						string existing = Path.GetTempFileName();
						//verificare permisiune ecriere
						var destFileName = Path.Combine(uriDest.OriginalString, Path.GetFileName(existing));
						File.Copy(existing, destFileName);
						File.Delete(destFileName);
						File.Delete(existing);
						return Task.CompletedTask;
					});
				}
				else if (uriDest.Scheme == Uri.UriSchemeFtp || uriDest.Scheme == Uri.UriSchemeFtps)
				{
					// This is a separate short-lived client. The client kept in _ftp is created
					// later, and only after this check passes.
					using (var ftp = new AsyncFtpClient(host: uriDest.Host, user: user, pass: parola, port: uriDest.Port))
					{
						ftp.Config.EncryptionMode = uriDest.Scheme == Uri.UriSchemeFtps ? FtpEncryptionMode.Explicit : FtpEncryptionMode.Auto;
						ftp.Config.ValidateAnyCertificate = false;
						ftp.Config.SslProtocols = SslProtocols.None;
						ftp.Logger = new FtpLogAdapter(new Serilog.Extensions.Logging.SerilogLoggerFactory(_log).CreateLogger("FTP"));
						await ftp.AutoConnect();
						var fisSrcTest = Path.GetTempFileName();
						// An absolute remote path is built from the destination's local path, so
						// the test upload does not depend on the working directory.
						var fisDstTest = $"{Path.TrimEndingDirectorySeparator(_uriDirectorSalvari.LocalPath)}/{Path.GetFileName(fisSrcTest)}";
						await ftp.UploadFile(fisSrcTest, fisDstTest);
						await ftp.DeleteFile(fisDstTest);
						// The local temp file is deleted only after the upload and the remote
						// delete succeed.
						File.Delete(fisSrcTest);
					}
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex, "Verificare accesului la '{uriDest}' s-a terminat cu erori: {e}", uriDest, ex.Message);
				return false;
			}

			// true cand nu s-au publicat exceptii 
			return true;
		}
	}
}
