/*
 * Replicates data between work points for each company assigned to a task, one company at a time.
 * Run waits on a semaphore shared by all instances, loads the task's companies and calls
 * ReplicareSocietate for each. Each company goes either through a stored procedure that produces a
 * backup file, which is gzip-compressed and queued as an email attachment, or through an online
 * stored procedure. Errors are logged and reported per company, so one failing company does not
 * stop the rest.
 */
using Microsoft.Data.SqlClient;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace PelreRex
{
    class TaskReplicare : TaskMain
    {
        protected async override Task Run()
        {
            try
            {
                // The semaphore is static with one slot, so only one replication task runs at a
                // time in the process. The release in finally also runs on the early return below.
                await _syncTransmisii.WaitAsync();
                DataTable tableSocietatiTask = _taskInfo.GetSocietatiTask();
                if (tableSocietatiTask.Rows.Count == 0)
                {
                    _log.Information("Nu exista societati selectate pentru transmisii sau societatile selectate nu sunt valide.");
                    return;
                }

                foreach (DataRow row in tableSocietatiTask.Rows)
                {
                    await ReplicareSocietate(row);
                }
            }
            finally
            {
                _syncTransmisii.Release();
            }
        }

        private async Task ReplicareSocietate(DataRow rowSocietate)
        {
            string societate = "";
            try
            {
                // Checked once per company before any work, so a cancellation stops the loop
                // between companies, not in the middle of one.
                if (_token.IsCancellationRequested)
                {
                    return;
                }

                societate = rowSocietate.Field<string>("denumire").Trim().ToUpper();
                // Doubling "]" lets the name sit inside [ ] as a database identifier: a company
                // "A]B" becomes [A]]B].
                string bazaDate = societate.Replace("]", "]]");
                ILogger log = _log.ForContext("Societate", societate);

                // When this check returns true, the company is skipped without error or
                // notification.
                if (Utile.IsUpdatingOrNotUpdated(societate, log))
                {
                    return;
                }

                // The email route applies only to sending tasks (Type "TRI") with email
                // replication enabled. Every other case, including receiving, goes through the
                // online procedure.
                bool replicarePrinEmail = _taskInfo.ReplicareEmail && _taskInfo.Type == "TRI";
                if (replicarePrinEmail)
                {
                    string cmdEmailSediu = $@"SELECT email_sediu = c.email
                                            FROM [{bazaDate}].dbo.plucru p
                                            INNER JOIN [{bazaDate}].dbo.date_soc s ON p.id = s.id_pct
                                            CROSS APPLY (SELECT email FROM [{bazaDate}].dbo.plucru WHERE id = 1) c
                                            WHERE p.replicare_email = 1 AND ISNULL(c.email, '') != ''";
                    // The query returns the email of the work point with id 1. A null or blank
                    // result throws, and the catch below turns that into a notification for this
                    // company.
                    string emailSediu = Sql.ExecuteScalar<string>(cmdEmailSediu, null, CommandType.Text, null, -1);
                    if (String.IsNullOrWhiteSpace(emailSediu))
                    {
                        throw new Exception("Adresa de email pentru Sediu nu este completata.");
                    }

                    SqlParameter[] sqlParameters = new SqlParameter[] { new SqlParameter("@punct_lucru_destinatie", 1) };
                    log.Information("Replicare prin email {denSocietate}...", societate);
                    DataTable tableReplicareEmail = Sql.ExecuteQuery($"[{bazaDate}].dbo.Tasks_Replicare_Email", sqlParameters, commandType: CommandType.StoredProcedure);
                    log.Information("Sfarsit replicare prin email {denSocietate}", societate);

                    // Reads the first row without checking the row count, so the procedure must
                    // return at least one row.
                    string fisierBak = tableReplicareEmail.Rows[0]["fisier_bak"].ToString().Trim();
                    // The archive goes next to the backup and is named from cod_soc, pl_soc and
                    // the current year and month. A second run in the same month deletes and
                    // recreates the same file.
                    string fisierZip = Path.Combine(Path.GetDirectoryName(fisierBak), $"replik_{tableReplicareEmail.Rows[0]["cod_soc"]}_{tableReplicareEmail.Rows[0]["pl_soc"]}_1_{DateTime.Now.ToString("yyyy_MM")}.tra");
                    if (File.Exists(fisierZip))
                    {
                        File.Delete(fisierZip);
                    }

                    using (FileStream fsIn = File.OpenRead(fisierBak))
                    using (FileStream fsOut = File.Create(fisierZip))
                    using (GZipStream gzip = new GZipStream(fsOut, CompressionMode.Compress))
                    {
                        await fsIn.CopyToAsync(gzip);
                    }
                    // Runs after the using blocks have closed both streams and flushed the gzip
                    // data, so the backup file is no longer open when it is deleted.
                    File.Delete(fisierBak);

                    MailServerInfo mailServerInfo = MailServerInfo.Create(societate);
                    Utile.InregistrareEmail(_taskInfo, "Replicare date intre puncte de lucru", mailServerInfo.Cont, emailSediu, "", "", tableReplicareEmail.Rows[0]["mesaj_email"].ToString().Trim(), new List<(string Filename, byte[] Continut, string Filepath)>(1) { (Path.GetFileName(fisierZip), null, fisierZip) }, "", null, 0, log);
                }
                else
                {
                    // @trimitere is true for sending tasks and false otherwise, which lets the
                    // same procedure handle both directions.
                    SqlParameter[] sqlParameters = new SqlParameter[] { new SqlParameter("@trimitere", _taskInfo.Type == "TRI") };
                    log.Information("Replicare online {denSocietate}...", societate);
                    Sql.ExecuteQuery($"[{bazaDate}].dbo.Tasks_Replicare_Online", sqlParameters, commandType: CommandType.StoredProcedure);
                    log.Information("Sfarsit replicare online {denSocietate}", societate);
                }
                log.Information("Au fost {_taskProp.Type} date pt. societatea {denSocietate}", _taskInfo.Type == "TRI" ? "trimise" : "primite", societate);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
                // societate is still empty if the failure happens before the name is read, so the
                // notification then carries no company name.
                Utile.Notificare(_taskInfo, "Eroare replicare date intre puncte de lucru", ex.Message, TipLog.Error, societate, "", true);
            }
        }

        /// <summary>
        /// Shared by every TaskReplicare instance, and initialised with one free slot out of a
        /// maximum of one.
        /// </summary>
        private readonly static SemaphoreSlim _syncTransmisii = new SemaphoreSlim(1, 1);
    }
}
