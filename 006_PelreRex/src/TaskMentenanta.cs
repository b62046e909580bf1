/*
 * Runs database upkeep for the selected companies and can also archive the shared operation log
 * first. The archive step streams old log_operare rows into an Excel workbook in a temp file, with
 * one sheet per month. It stores the workbook in the arhiva table of the configured company and
 * then deletes the exported id range. After that, each company database gets a reindex through a
 * stored procedure, one company at a time. Everything runs synchronously, and Run returns an
 * already completed task.
 */
using System.Data;
using LargeXlsx;
using Microsoft.Data.SqlClient;

namespace PelreRex
{
    internal class TaskMentenanta : TaskMain
    {
        protected override Task Run()
        {
            // The archive runs only when it is enabled and a target company id is set, and it
            // happens before any company is reindexed.
            if (_taskInfo.MentenantaBd && _taskInfo.IdLeg.HasValue)
            {
                ArhivareLogOperari();
            }
            var tableTasks = _taskInfo.GetSocietatiTask();
            if (tableTasks.Rows.Count == 0)
            {
                _log.Information("Nu exista societati selectate pt. acest task sau acestea nu sunt valide.");
                return Task.CompletedTask;
            }
            foreach (DataRow rowTask in tableTasks.Rows)
            {
                MentenantaSocietate(rowTask);
            }
            return Task.CompletedTask;
        }

        private void ArhivareLogOperari()
        {
            try
            {
                var parameters = new[] {
                    new SqlParameter("@id", _taskInfo.IdLeg)
                };
                // DB_ID filters out companies whose database does not exist, so a missing database
                // ends up in the exception below.
                var societateLog = Sql.ExecuteScalar<string>("SELECT TRIM(denumire) AS denumire FROM xecutive.dbo.societati WHERE id = @id AND DB_ID(denumire) IS NOT NULL", parameters);
                if (String.IsNullOrWhiteSpace(societateLog))
                {
                    throw new Exception($"Societatea pt. salvarea log-ului de operare nu este specificata");
                }
                _log.Information("Initializare arhivare log_operare in [{societateLog}]", societateLog);

                // The extension is appended to the generated temp name, and the workbook is
                // written at that new path.
                var pathLogOperare = Path.GetTempFileName() + ".xlsx";
                var sheetName1 = "";
                var sheetName2 = "";
                long rowId1 = 0;
                long rowId2 = 0;
                // nrRecord counts all rows, nrRowsPerSheet counts data rows on the current sheet,
                // and nrRows counts data rows in the current month across its split sheets.
                long nrRecord = 0;
                var nrRowsPerSheet = 0;
                var nrRows = 0;
                // Excel's per-sheet row limit. With the header included, one sheet holds at most
                // 1048575 data rows.
                var maxNrRowsPerSheet = 1048576;
                using (var logFile = new FileStream(pathLogOperare, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    using (var xlsx = new XlsxWriter(logFile, XlsxCompressionLevel.None, true))
                    {
                        using (var connection = new Microsoft.Data.SqlClient.SqlConnection(Sql.ConnectionString))
                        {
                            connection.Open();
                            parameters = new[] {
                                new SqlParameter("@nr_zile", _taskInfo.NrZile)
                            };
                            // With @nr_zile 0 every row is exported. Otherwise only rows older
                            // than that many days are exported. Ordering by id makes the first and
                            // last ids bound the exported range.
                            using (var reader = Sql.GetDataReader(connection, "SELECT * FROM [xecutive].[dbo].[log_operare] WHERE @nr_zile = 0 OR DATEDIFF(day, data, GETDATE()) > @nr_zile ORDER BY id", parameters))
                            {
                                var columns = reader.GetColumnSchema();
                                while (reader.Read())
                                {
                                    // The sheet name is the row's month in yyyy.MM form.
                                    var tableName = reader.GetDateTime("data").ToString("yyyy.MM");
                                    var thisRowId = reader.GetInt64("id");
                                    // The first row fixes the archive's start month and the lowest
                                    // id to delete.
                                    if (nrRecord == 0)
                                    {
                                        sheetName1 = tableName;
                                        rowId1 = thisRowId;
                                    }
                                    rowId2 = thisRowId;
                                    // A new sheet starts when the month changes or when the
                                    // current sheet has reached 1048575 data rows.
                                    if (tableName != sheetName2 || nrRowsPerSheet >= maxNrRowsPerSheet - 1)
                                    {
                                        if (nrRowsPerSheet > 0)
                                        {
                                            // The count adds one for the header row.
                                            _log.Information("S-a creat foaia de lucru {al2} cu {nrRowsPerSheet} linii", sheetName2, nrRowsPerSheet + 1);
                                        }
                                        // The plain month is saved before any suffix is added, so
                                        // later rows of the same month still compare equal.
                                        sheetName2 = tableName;
                                        if (nrRowsPerSheet >= maxNrRowsPerSheet - 1)
                                        {
                                            // Split sheets of one month are numbered from 2. At
                                            // the first split nrRows is 1048575, 1048575/1048576
                                            // is 0, and 0+2 gives "(2)". At the next split nrRows
                                            // is 2097150, and it gives "(3)".
                                            tableName = tableName + "(" + ((nrRows / maxNrRowsPerSheet) + 2) + ")";
                                        }
                                        else
                                        {
                                            nrRows = 0;
                                        }
                                        nrRowsPerSheet = 0;
                                        xlsx.BeginWorksheet(tableName);
                                        xlsx.BeginRow();
                                        // The header and data loops both write every column except
                                        // the last one, so the columns stay aligned.
                                        for (var col = 0; col < columns.Count - 1; col++)
                                        {
                                            xlsx.Write(columns[col].ColumnName);
                                        }
                                    }
                                    xlsx.BeginRow();
                                    for (var col = 0; col < columns.Count - 1; col++)
                                    {
                                        xlsx.Write(reader[columns[col].ColumnName].ToString());
                                    }
                                    nrRecord++;
                                    nrRowsPerSheet++;
                                    nrRows++;
                                }
                            }
                        }
                    }
                }
                // rowId1 stays 0 when no row was read, so nothing is archived or deleted then.
                if (File.Exists(pathLogOperare) && rowId1 > 0)
                {
                    using (var logFile = File.OpenRead(pathLogOperare))
                    {
                        // The archive name spans the first and last month exported.
                        var denFisArhiva = $@"log_operare_{sheetName1}-{sheetName2}";
                        parameters = new[] {
                            new SqlParameter("@tip_leg", "arhiva"),
                            new SqlParameter("@denumire", denFisArhiva),
                            new SqlParameter("@extensie", "xlsx"),
                            new SqlParameter("@tip_doc", "Loguri de operare"),
                            new SqlParameter("@descriere", $@"Salvare a logurilor de operare mai vechi de {_taskInfo.NrZile} zile, efectuata de PelreRex"),
                            new SqlParameter("@bin", logFile),
                            new SqlParameter("@sursa", "PelreRex")
                        };
                        Sql.ExecuteNonQuery($@"INSERT INTO [{societateLog.Replace("]", "]]")}].[dbo].[arhiva] (tip_leg, denumire, extensie, tip_doc, data_doc, descriere, bin, sursa)
                                    VALUES (@tip_leg, @denumire, @extensie, @tip_doc, GETDATE(), @descriere, @bin, @sursa)", parameters);
                        _log.Information("S-a arhivat fisierul {denFisArhiva}.xlsx", denFisArhiva);

                        parameters = new[] {
                            new SqlParameter("@min", rowId1),
                            new SqlParameter("@max", rowId2)
                        };
                        // Rows are deleted only after the archive insert has succeeded, since a
                        // failed insert jumps to the catch.
                        Sql.ExecuteNonQuery("DELETE FROM [xecutive].[dbo].[log_operare] WHERE id BETWEEN @min AND @max", parameters);
                        _log.Information("S-au sters inregistrarile din logul de operare cu id-urile cuprinse in intervalul [{id1}, {id2}]", rowId1, rowId2);
                    }
                }
                // Any exception earlier in the try goes straight to the catch, so this delete runs
                // only when the method gets this far.
                File.Delete(pathLogOperare);

                _log.Information("Sfarsit arhivare log_operare in [{societateLog}]", societateLog);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
            }
        }

        private void MentenantaSocietate(DataRow rowSocietate)
        {
            var denSocietate = rowSocietate["denumire"].ToString().Trim().ToUpper();
            var log = _log.ForContext("Societate", denSocietate);
            try
            {
                // Returns taken here still run the finally block, so "Finalizare" is logged even
                // for skipped companies.
                if (_token.IsCancellationRequested)
                {
                    return;
                }

                if (Utile.IsUpdatingOrNotUpdated(denSocietate, log))
                {
                    return;
                }
                log.Information("Initializare mentenanta societate {denSocietate}", denSocietate);
                var parameters = new[]
                {
                    new SqlParameter("@bazadedate", denSocietate),
                    new SqlParameter("@operatie", "reindex")
                };
                // The central procedure gets the database name and the operation, and this task
                // always asks for "reindex".
                Sql.ExecuteNonQuery("xecutive.dbo.Mentenanta_bazedate", parameters, CommandType.StoredProcedure);
            }
            catch (Exception ex)
            {
                log.Error(ex, "{V}", ex.Message);
                // Errors are logged and also sent as a notification carrying the company name, and
                // then the next company continues.
                Utile.Notificare(_taskInfo, $"Eroare Task mentenanta", ex.Message, TipLog.Error, denSocietate, "", true);
            }
            finally
            {
                log.Information("Finalizare mentenanta societate {denSocietate}", denSocietate);
            }
        }
    }
}
