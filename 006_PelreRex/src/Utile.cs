using Microsoft.Data.SqlClient;
using SkiaSharp;
using System.Data;
using System.Text;

namespace PelreRex
{
    /// <summary>
    /// Helpers shared by the tasks, on the xecutive tables (societati, setari, mesaje,
    /// mesaje_atasamente, log_operare) and the setari of each company database.
    /// </summary>
    public static class Utile
    {
        static Utile()
        {
            // The code pages named in file_encoding (e.g. windows-1250) come from this provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// True, with a log line, while the database is being updated or is at another version than
        /// xecutive (fVersiune). A database with no row in societati (XECUTIVE itself) is not
        /// checked.
        /// </summary>
        public static bool IsUpdatingOrNotUpdated(string db, ILogger log)
        {
            var dt = Sql.ExecuteQuery(@"SELECT updating, versiune, versiune_xecutive = (SELECT versiune FROM xecutive.dbo.fVersiune())
                                          FROM xecutive.dbo.societati WHERE denumire = @denumire",
                [new SqlParameter("@denumire", db.Trim())]);
            if (dt.Rows.Count == 0)
            {
                return false;
            }
            if (Convert.ToBoolean(dt.Rows[0]["updating"]))
            {
                log.Information("Baza de date {db} este in curs de actualizare", db);
                return true;
            }
            if (Convert.ToInt32(dt.Rows[0]["versiune"]) != Convert.ToInt32(dt.Rows[0]["versiune_xecutive"]))
            {
                log.Information("Baza de date {db} nu este actualizata (versiunea {versiune}, versiunea curenta {versiuneXecutive})", db, dt.Rows[0]["versiune"], dt.Rows[0]["versiune_xecutive"]);
                return true;
            }
            return false;
        }

        public static int GetVersiune(string db)
        {
            return Sql.ExecuteScalar<int>($"SELECT versiune FROM [{db.Trim().Replace("]", "]]")}].dbo.fVersiune()");
        }

        /// <summary>
        /// A setting of the company for all users (setari, usr_id = 0), or valoareImplicita when it is
        /// missing or not a number.
        /// </summary>
        public static int GetSocAllUsrSet(string soc, string par, int valoareImplicita)
        {
            var set = Sql.ExecuteScalar<string>($"SELECT [set] FROM [{soc.Trim().Replace("]", "]]")}].dbo.setari WHERE par = @par AND usr_id = 0", [new SqlParameter("@par", par)]);
            return int.TryParse(set?.Trim(), out var valoare) ? valoare : valoareImplicita;
        }

        /// <summary>
        /// The e-mail footer without the Nexus ERP name is used when XECUTIVE has Senior = 1.
        /// </summary>
        public static bool IsSenior()
        {
            return GetSocAllUsrSet("XECUTIVE", "Senior", 0) == 1;
        }

        /// <summary>
        /// Records an operation in xecutive.dbo.log_operare.
        /// </summary>
        public static void AddOperare(string modul, string operatie, string detalii, string societate = "")
        {
            Sql.ExecuteNonQuery(@"INSERT INTO xecutive.dbo.log_operare (data, modul, operatie, detalii, societate) VALUES (GETDATE(), @modul, @operatie, @detalii, @societate)",
                [
                    new SqlParameter("@modul", modul),
                    new SqlParameter("@operatie", operatie),
                    new SqlParameter("@detalii", detalii),
                    new SqlParameter("@societate", societate ?? ""),
                ]);
        }

        /// <summary>
        /// Mails a notification from the company's account to itself (MailServerInfo.Cont). Info
        /// notices of a task with nivel_log Normal are not sent. isConnected false means the mail
        /// server itself failed, so no mail is queued that would fail the same way. Errors here are
        /// logged, never thrown, since callers notify from their catch blocks.
        /// </summary>
        public static void Notificare(TaskInfo taskInfo, string titlu, string mesaj, TipLog tipLog, string societate = "", string denMagazin = "", bool trimiteEmail = true, bool isConnected = true)
        {
            if (!trimiteEmail || !isConnected || (tipLog == TipLog.Info && taskInfo.NivelLog == TipLog.Normal))
            {
                return;
            }
            var log = Log.ForContext("Task", $"{taskInfo.Type} {taskInfo.Name}").ForContext("Societate", societate);
            try
            {
                var mailServerInfo = MailServerInfo.Create(societate);
                if (string.IsNullOrWhiteSpace(mailServerInfo.Cont))
                {
                    return;
                }
                string subiect = $"PelreRex {(tipLog == TipLog.Error ? "eroare" : "info")}: {titlu}";
                if (!string.IsNullOrWhiteSpace(societate)) subiect += $" [{societate}]";
                if (!string.IsNullOrWhiteSpace(denMagazin)) subiect += $" ({denMagazin})";
                InregistrareEmail(taskInfo, subiect, mailServerInfo.Cont, mailServerInfo.Cont, "", "", mesaj, null, "", societate, 0, log);
            }
            catch (Exception ex)
            {
                log.Error(ex, "Notificarea '{titlu}' nu a putut fi inregistrata: {V}", titlu, ex.Message);
            }
        }

        /// <summary>
        /// Queues an e-mail in xecutive.dbo.mesaje (tip EML) with the company's mail server, for
        /// TaskMesajeEmail to send. Each attachment is (name, content, path): one with no content
        /// is read from its path when sent. rapAtasamente is a comma-separated list of file paths
        /// attached as well. The message and its attachments are written in one transaction, so
        /// the message is never seen without them.
        /// </summary>
        public static void InregistrareEmail(TaskInfo taskInfo, string subiect, string expeditor, string destinatar, string cc, string bcc, string mesaj,
            List<(string, byte[], string)> atasamente, string rapAtasamente, string societate, long checksum, ILogger log)
        {
            var mailServerInfo = MailServerInfo.Create(societate);
            var fisiere = (atasamente ?? []).Where(a => a.Item2 != null || !string.IsNullOrWhiteSpace(a.Item3)).ToList();
            fisiere.AddRange((rapAtasamente ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(cale => (Path.GetFileName(cale), (byte[])null, cale)));

            List<SqlParameter> parametri =
            [
                new SqlParameter("@expeditor", expeditor ?? ""),
                new SqlParameter("@destinatar", destinatar ?? ""),
                new SqlParameter("@cc", cc ?? ""),
                new SqlParameter("@bcc", bcc ?? ""),
                new SqlParameter("@subiect", subiect ?? ""),
                new SqlParameter("@mesaj", mesaj ?? ""),
                new SqlParameter("@server", mailServerInfo.Server),
                new SqlParameter("@port", mailServerInfo.Port),
                new SqlParameter("@ssl", mailServerInfo.Ssl),
                new SqlParameter("@auth", mailServerInfo.Auth),
                new SqlParameter("@user", mailServerInfo.User),
                new SqlParameter("@parola", mailServerInfo.Parola),
                new SqlParameter("@societate", societate ?? ""),
                new SqlParameter("@checksum", checksum),
            ];
            var sql = new StringBuilder(@"SET XACT_ABORT ON;
BEGIN TRAN;
INSERT INTO xecutive.dbo.mesaje (tip, expeditor, destinatar, cc, bcc, subiect, mesaj, server, port, ssl, auth, [user], parola, societate, checksum, data_cr)
     VALUES ('EML', @expeditor, @destinatar, @cc, @bcc, @subiect, @mesaj, @server, @port, @ssl, @auth, @user, @parola, @societate, @checksum, GETDATE());
DECLARE @id_mesaj NUMERIC(18, 0) = SCOPE_IDENTITY();
");
            for (var i = 0; i < fisiere.Count; i++)
            {
                sql.AppendLine($"INSERT INTO xecutive.dbo.mesaje_atasamente (id_mesaj, denumire, continut, cale) VALUES (@id_mesaj, @denumire{i}, @continut{i}, @cale{i});");
                parametri.Add(new SqlParameter($"@denumire{i}", fisiere[i].Item1 ?? ""));
                parametri.Add(new SqlParameter($"@continut{i}", SqlDbType.VarBinary, -1) { Value = (object)fisiere[i].Item2 ?? DBNull.Value });
                parametri.Add(new SqlParameter($"@cale{i}", fisiere[i].Item3 ?? ""));
            }
            sql.Append("COMMIT;\nSELECT @id_mesaj;");
            decimal idMesaj = Sql.ExecuteScalar<decimal>(sql.ToString(), [.. parametri]);
            log.Information("Am inregistrat email-ul {idMesaj} '{subiect}' pentru '{destinatar}' cu {nrAtasamente} atasamente", idMesaj, subiect, destinatar, fisiere.Count);
        }

        /// <summary>
        /// Keeps the reason a message was not sent on its row in mesaje.
        /// </summary>
        public static void SalveazaMesajEroare(decimal idMesaj, string mesaj)
        {
            Sql.ExecuteNonQuery("UPDATE xecutive.dbo.mesaje SET eroare = @eroare WHERE id = @id", [new SqlParameter("@eroare", mesaj), new SqlParameter("@id", idMesaj)]);
        }

        /// <summary>
        /// Re-encodes text content (UTF-8, or the encoding of its byte order mark) into the named
        /// encoding or code page, e.g. "windows-1250" or "1250".
        /// </summary>
        public static byte[] ConvertEncodingTo(string encoding, byte[] continut)
        {
            var destinatie = int.TryParse(encoding, out var codePage) ? Encoding.GetEncoding(codePage) : Encoding.GetEncoding(encoding);
            using var reader = new StreamReader(new MemoryStream(continut), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return destinatie.GetBytes(reader.ReadToEnd());
        }

        /// <summary>
        /// A UNC path (\\server\share) or, on Windows, a path on a mapped network drive.
        /// </summary>
        public static bool PathIsNetworkPath(string cale)
        {
            if (Uri.TryCreate(cale, UriKind.Absolute, out var uri) && uri.IsUnc)
            {
                return true;
            }
            var radacina = Path.GetPathRoot(cale);
            return OperatingSystem.IsWindows() && !string.IsNullOrEmpty(radacina) && new DriveInfo(radacina).DriveType == DriveType.Network;
        }

        /// <summary>
        /// Writes the file, creating its folder; on a network path with a user given, as that user
        /// (DOMAIN\user or user).
        /// </summary>
        public static async Task SalveazaFisier(string user, string parola, string cale, byte[] continut)
        {
            void Scrie()
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cale));
                File.WriteAllBytes(cale, continut);
            }

            if (PathIsNetworkPath(cale) && !string.IsNullOrWhiteSpace(user))
            {
                string domeniu = Environment.UserDomainName;
                string[] userDomeniu = user.Split('\\');
                if (userDomeniu.Length == 2)
                {
                    domeniu = userDomeniu[0];
                    user = userDomeniu[1];
                }
                await Impersonate.RunAsync(user, domeniu, parola, () =>
                {
                    Scrie();
                    return Task.CompletedTask;
                });
            }
            else
            {
                Scrie();
            }
        }

        /// <summary>
        /// Shrinks an image whose larger side exceeds maxSize to that size, keeping its proportions
        /// and its format (extensie as JPG, PNG...); a smaller image comes back unchanged. Null
        /// when the format cannot be written (GIF, BMP).
        /// </summary>
        public static byte[] TranformImage(byte[] imagine, string extensie, int maxSize)
        {
            using var bitmap = SKBitmap.Decode(imagine) ?? throw new Exception("Imaginea nu poate fi citita");
            int laturaMare = Math.Max(bitmap.Width, bitmap.Height);
            if (laturaMare <= maxSize)
            {
                return imagine;
            }
            var format = extensie == "JPG" ? SKEncodedImageFormat.Jpeg : Enum.Parse<SKEncodedImageFormat>(extensie, ignoreCase: true);
            var info = new SKImageInfo(Math.Max(1, bitmap.Width * maxSize / laturaMare), Math.Max(1, bitmap.Height * maxSize / laturaMare));
            using var redusa = bitmap.Resize(info, new SKSamplingOptions(SKCubicResampler.Mitchell));
            using var data = redusa.Encode(format, 90);
            return data?.ToArray();
        }
    }
}
