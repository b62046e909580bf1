/*
 * Carries out queued file operations on a disk archive kept under the folder of the xecutive
 * database's data file. Each queued row asks to write a stored blob to disk and clear it in the
 * database (W), delete a file (D), or rename a company's folder (R). A row is attempted up to
 * three times, with each failure logged and notified. The row is then deleted from the queue,
 * whatever the outcome. Run sets the base folder once before the polling loop starts, and every
 * pass depends on it.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.IO;
using System.Threading.Tasks;

namespace PelreRex
{
    internal class TaskOperatiiArhiva : TaskMain
    {
        private string _dirXecutive;

        protected override async Task Run()
        {
            // In sys.database_files type 0 marks data (rows) files, so the archive root is the
            // folder holding the xecutive data file.
            _dirXecutive = Path.GetDirectoryName(Sql.ExecuteScalar<string>("SELECT physical_name FROM xecutive.sys.database_files WHERE type = 0"));

            while (!_token.IsCancellationRequested)
            {
                // A pass and the worker interval run together, so passes start at that interval or
                // back-to-back when a pass takes longer.
                await Task.WhenAll(ProceseazaOperatii(), Task.Delay(TaskManager.IntervalWorkerPermanent, _token));
            }
        }

        private async Task ProceseazaOperatii()
        {
            try
            {
                // At most 1000 queued operations are handled per pass; the rest wait for later
                // passes.
                DataTable dtTaskuri = Sql.ExecuteQuery("SELECT TOP (1000) id, operatie, den_soc, id_arh, tip_leg, den_soc_noua FROM xecutive.dbo.tasks_arhiva");

                foreach (DataRow rTask in dtTaskuri.Rows)
                {
                    if (_token.IsCancellationRequested) { return; }

#pragma warning disable CA1031 // Nu prinde tipuri de exceptii generale
                    string denSoc = rTask["den_soc"].ToString().Trim();
                    Serilog.ILogger log = _log.ForContext("Societate", denSoc);

                    int nrIncercari = 0;
                    // nrIncercari grows only in the catch block, and a successful switch leaves
                    // through the break after it, so an operation runs once on success and at most
                    // three times on failure.
                    while (nrIncercari < 3)
                    {
                        try
                        {
                            switch (rTask["operatie"].ToString())
                            {
                                case "W":
                                    long idArh = (long)rTask["id_arh"];

                                    string tipLeg = rTask["tip_leg"].ToString().Trim().ToUpper();
                                    if (string.IsNullOrEmpty(tipLeg)) { tipLeg = "ARHIVA"; }

                                    // Example: company ACME, empty tip_leg and id_arh 42 give
                                    // <data folder>/XARHIVA/ACME/ARHIVA/x42.
                                    string caleFis = Path.Combine(_dirXecutive, "XARHIVA", denSoc, tipLeg, $"x{idArh}");
                                    DataTable dtArh = Sql.ExecuteQuery(@$"SELECT bin, tip_leg, al_leg, pl_leg, id_leg, denumire, extensie, tip_doc, data_doc, descriere, sursa
                                                                          FROM [{denSoc.Replace("]", "]]")}].[dbo].[arhiva] WHERE id = @id", [new SqlParameter("@id", idArh)]);
                                    // A missing row or an already cleared blob makes the write a
                                    // no-op, so replaying a W operation does nothing more.
                                    if (dtArh.Rows.Count > 0 && dtArh.Rows[0]["bin"] != DBNull.Value)
                                    {
                                        DataRow rArh = dtArh.Rows[0];

                                        Directory.CreateDirectory(Path.GetDirectoryName(caleFis));
                                        await File.WriteAllBytesAsync(caleFis, (byte[])rArh["bin"]);

                                        // The blob is cleared only after the file is confirmed on
                                        // disk, so a failed write leaves the data in the database.
                                        if (!File.Exists(caleFis)) { throw new Exception($"Fisierul {caleFis} nu fost gasit pe disc"); }

                                        Sql.ExecuteNonQuery($"UPDATE [{denSoc.Replace("]", "]]")}].[dbo].[arhiva] SET bin = NULL WHERE id = @id", [new SqlParameter("@id", idArh)]);
                                        log.Information("A fost creat fisierul '{caleFis}' ({tip_leg}, {al_leg}, {pl_leg}, {id_leg}, {denumire}, {extensie}, {tip_doc}, {data_doc}, {descriere}, {sursa})",
                                                            caleFis, rArh["tip_leg"], rArh["al_leg"], rArh["pl_leg"], rArh["id_leg"], rArh["denumire"],
                                                            rArh["extensie"], rArh["tip_doc"], rArh["data_doc"], rArh["descriere"], rArh["sursa"]);
                                    }
                                    break;

                                case "D":
                                    long idArh2 = (long)rTask["id_arh"];

                                    string tipLeg2 = rTask["tip_leg"].ToString().Trim().ToUpper();
                                    if (string.IsNullOrEmpty(tipLeg2)) { tipLeg2 = "ARHIVA"; }

                                    string caleFis2 = Path.Combine(_dirXecutive, "XARHIVA", denSoc, tipLeg2, $"x{idArh2}");
                                    // File.Delete does not throw when the file itself is missing,
                                    // so a repeated D operation only logs again.
                                    File.Delete(caleFis2);
                                    log.Information("A fost sters fisierul '{caleFis}'", caleFis2);
                                    break;

                                case "R":
                                    string denSocNoua = rTask["den_soc_noua"].ToString().Trim().ToUpper();

                                    string caleArhVeche = Path.Combine(_dirXecutive, "XARHIVA", denSoc);
                                    // A missing old folder skips the rename; Directory.Move throws
                                    // if the target folder already exists, which counts as a
                                    // failed attempt.
                                    if (Directory.Exists(caleArhVeche))
                                    {
                                        string caleArhNoua = Path.Combine(_dirXecutive, "XARHIVA", denSocNoua);
                                        Directory.Move(caleArhVeche, caleArhNoua);
                                        log.Information("A fost redenumit directorul '{caleArhVeche}' > '{caleArhNoua}'", caleArhVeche, caleArhNoua);
                                    }
                                    break;
                            }
                            break;
                        }
                        catch (Exception E)
                        {
                            string err = $"Eroare aparuta la operatiile efectuate asupra arhivei de pe disc ({++nrIncercari})";
                            _log.Error(E, "{V1}: {V2}", err, E.Message);
                            // A notification is sent for each failed attempt, numbered 1 to 3 in
                            // its message.
                            Utile.Notificare(_taskInfo, err, E.Message, TipLog.Error, denSoc, "", true);
                        }
                    }

                    // Unknown operation codes match no case and are deleted here as well.
                    Sql.ExecuteNonQuery($"DELETE FROM xecutive.dbo.tasks_arhiva WHERE id = @id", [new SqlParameter("@id", rTask["id"])]);
#pragma warning restore CA1031 // Nu prinde tipuri de exceptii generale
                }
            }
            catch (Exception E)
            {
                // Failures outside the per-row handling, such as the batch query or a queue
                // delete, end this pass; the next pass reads the queue again.
                _log.Error(E, "{V}", E.Message);
            }
        }
    }
}
