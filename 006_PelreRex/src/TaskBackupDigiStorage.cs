/*
 * Backs up SQL Server databases, compresses and encrypts each one, and uploads it to a cloud
 * storage account over its HTTP API. Run checks that a license code is present and reads the task
 * row for credentials, zip password and retention count. It then logs in, picks a storage place
 * and builds a temporary folder. Each database then passes through CreareBak, CreareZip,
 * CriptareZip and Upload in that order, and each intermediate file is deleted once the next one
 * exists. Upload trims old copies to fit the retention count and the free space, and restores them
 * from trash if the upload fails.
 */
using Microsoft.Data.SqlClient;
using Serilog;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelreRex;

/// <summary>
/// Runs as a TaskMain task; the base class supplies _taskInfo, _log and _token, and calls Run.
/// </summary>
internal class TaskBackupDigiStorage: TaskMain
{
    /// <summary>
    /// A failure in one database is logged, notified and emailed, and the loop moves on to the
    /// next. A failure outside the loop is notified and rethrown. The temporary folder is removed
    /// in every case.
    /// </summary>
    protected override async Task Run()
    {
        string? tmpDir = null;
        try
        {
            // With no code in row 1 of codact the task stops before touching the network or disk.
            string? cod = Sql.ExecuteScalar<string>(@"SELECT cod FROM xecutive.dbo.codact WHERE id = 1");
            if (string.IsNullOrWhiteSpace(cod))
            {
                _log.Information("Nu exista licente activate");
                return;
            }

            SqlParameter[] parameters = new SqlParameter[] {
                new SqlParameter("@id", _taskInfo.Id),
            };
            DataTable dtTask = Sql.ExecuteQuery(@"SELECT login, parola, parola_zip, nr_salvari, replicare_email FROM xecutive.dbo.tasks WHERE id = @id", parameters);

            // The replicare_email column picks the mode: true backs up every company plus the
            // XECUTIVE database; false uses only the companies chosen for this task.
            bool toateSocietatile = dtTask.Rows[0].Field<bool>("replicare_email");
            DataTable tbSocietati = new DataTable("societati");
            if (toateSocietatile)
            {
                _log.Information("Salvez toate bazele de date");
                // The literal 'XECUTIVE' is added so the shared database is saved alongside the
                // company databases, sorted in with them by name.
                tbSocietati = Sql.ExecuteQuery(@"
SELECT TRIM(denumire) AS denumire FROM xecutive.dbo.societati
UNION ALL
SELECT 'XECUTIVE'
ORDER BY denumire
");
            }
            else
            {
                _log.Information("Salvez bazele de date selectate in task");
                tbSocietati = _taskInfo.GetSocietatiTask();
            }
            if (tbSocietati.Rows.Count == 0)
            {
                _log.Information("Nu exista societati selectate/valide pt. acest task");
                return;
            }

            string email = dtTask.Rows[0].Field<string>("login")!.Trim();
            string password = dtTask.Rows[0].Field<string>("parola")!.Trim();
            string parolaZip = dtTask.Rows[0].Field<string>("parola_zip")!.Trim();
            // A nr_salvari of 0 or less turns off count-based pruning in Upload.
            int nrSalvari = dtTask.Rows[0].Field<int>("nr_salvari");

            HttpClient http = Program.HttpClientFactory.CreateClient("digi");
            http.BaseAddress = new Uri("https://storage.rcs-rds.ro/");
            // Without an infinite timeout, the default HttpClient timeout could abort long uploads
            // of large backup files.
            http.Timeout = Timeout.InfiniteTimeSpan;

            //Login
            http.DefaultRequestHeaders.Add("X-Koofr-Password", password);
            http.DefaultRequestHeaders.Add("X-Koofr-Email", email);
            using HttpResponseMessage response = await http.GetAsync("token");
            response.EnsureSuccessStatusCode();
            // The login response carries the session token in a header rather than the body, and
            // First throws if the header is absent.
            string token = response.Headers.GetValues("x-koofr-token").First();

            // Clearing the headers drops the email and password, so later requests carry only the
            // token.
            http.DefaultRequestHeaders.Clear();
            http.DefaultRequestHeaders.Add("Authorization", $"Token {token}");
            using HttpResponseMessage mountsResp = await http.GetAsync("api/v2.1/places");
            mountsResp.EnsureSuccessStatusCode();
            string mountsStr = await mountsResp.Content.ReadAsStringAsync();
            JsonElement mountsJson = JsonDocument.Parse(mountsStr).RootElement;
            // Only the first entry of "places" is used; its id becomes the mount id for every
            // later call.
            JsonElement mount = mountsJson.GetProperty("places").EnumerateArray().First();
            string mountId = mount.GetProperty("id").GetString()!;

            tmpDir = MakeTempFolder();
            _log.Information("Creez directorul temporar: '{tmpDir}'", tmpDir);

            // dirXec is the folder of the XECUTIVE primary data file (type 0); CreareZip looks for
            // the XARHIVA archive folders under it.
            string dirXec = Path.GetDirectoryName(Sql.ExecuteScalar<string>("SELECT physical_name FROM xecutive.sys.database_files WHERE type = 0"))!;
            foreach (DataRow dr in tbSocietati.Rows)
            {
                string societate = dr["denumire"].ToString()!.Trim();
                ILogger log = _log.ForContext("Societate", societate);
                try
                {
                    // Cancellation leaves the whole Run; the finally block still deletes the
                    // temporary folder.
                    if (_token.IsCancellationRequested)
                    {
                        return;
                    }
                    if (Utile.IsUpdatingOrNotUpdated(societate, log))
                    {
                        continue;
                    }

                    // The order matters: each step reads the previous file, and that file is
                    // deleted only after the step succeeds, so the temporary folder holds at most
                    // two files of one database at a time.
                    string fisBak = await CreareBak(societate, tmpDir, log);
                    string fisZip = await CreareZip(societate, fisBak, dirXec, log);
                    File.Delete(fisBak);
                    string fisCript = await CriptareZip(societate, fisZip, parolaZip, log);
                    File.Delete(fisZip);

                    await Upload(societate, http, mountId, fisCript, nrSalvari, log);
                    File.Delete(fisCript);
                }
                catch (Exception ex)
                {
                    // Catching here keeps one bad database from stopping the others; a
                    // notification and an email to the XECUTIVE mail account record the failure.
                    log.Error(ex, "Salvarea pe Nexus Cloud a bazei '{soc}' s-a terminat cu erori: ", societate, ex.Message);
                    Utile.Notificare(_taskInfo, $"Eroare la uploadul bazei '{societate}' pe Nexus Cloud", ex.Message, TipLog.Error, "", "", true);

                    //trimit mail, ca sa se stie ca e ceva nasol
                    MailServerInfo msi = MailServerInfo.Create("XECUTIVE");
                    Utile.InregistrareEmail(_taskInfo, $"Eroare la salvarea societatii '{societate}' pe Nexus Cloud.", msi.Cont, msi.Cont, "", "", ex.Message, null, null, "", 0, log);
                }
            }
            _log.Information("Salvarea bazelor de date pe cloud s-a efectuat cu succes");
        }
        catch (Exception e1)
        {
            Utile.Notificare(_taskInfo, "Eroare la salvarile pe Nexus Cloud", e1.Message, TipLog.Error, "", "", true);
            throw;
        }
        finally
        {
            if (Directory.Exists(tmpDir))
            {
                _log.Information("Sterg directorul '{tmpDir}'", tmpDir);
                Directory.Delete(tmpDir, true);
            }
        }
    }

    /// <summary>
    /// Prunes the remote folder of database soc, frees space, uploads fisCript with progress
    /// logging, and on failure puts back the files it deleted before throwing.
    /// </summary>
    private async Task Upload(string soc, HttpClient http, string mountId, string fisCript, int nrMaxSalvari, ILogger log)
    {
        string socEscaped = Uri.EscapeDataString(soc);
        using (HttpResponseMessage createDirResp = await http.PostAsync($"api/v2.1/mounts/{mountId}/files/folder?path=/", JsonContent.Create(new { name = soc })))
        {
            // A success status or 409 Conflict lets the upload go ahead; any other status throws
            // with the response body as the message.
            if (!createDirResp.IsSuccessStatusCode && createDirResp.StatusCode != HttpStatusCode.Conflict)
            {
                string error = await createDirResp.Content.ReadAsStringAsync();
                throw new Exception(error);
            }
        }

        // Every remote path removed in this call is kept here, so that a failed upload can
        // undelete them.
        List<string> fisiereSterse = new List<string>();
        using (HttpResponseMessage filesResp = await http.GetAsync($"api/v2.1/mounts/{mountId}/files/list?path=/{socEscaped}"))
        {
            filesResp.EnsureSuccessStatusCode();
            string filesStr = await filesResp.Content.ReadAsStringAsync();
            JsonElement filesJson = JsonDocument.Parse(filesStr).RootElement;
            JsonElement filesArray = filesJson.GetProperty("files");

            // Only entries of type "file" count, sorted newest first by their "modified" value.
            JsonElement[] fisiere = filesArray
                .EnumerateArray()
                .Where(x => x.GetProperty("type").GetString() == "file")
                .OrderByDescending(x => x.GetProperty("modified").GetInt64())
                .ToArray();

            if (nrMaxSalvari > 0 && fisiere.Length >= nrMaxSalvari)
            {
                // Leaves room for the new upload. For example, with nrMaxSalvari 5 and 7 stored
                // files, skip is 4, so the 3 oldest are deleted and 4 remain, giving 5 after the
                // upload. With nrMaxSalvari 1, skip is 0 and every file is deleted.
                int skip = Math.Min(fisiere.Length, nrMaxSalvari) - 1;
                if (fisiere.Length >= nrMaxSalvari)
                {
                    log.Information("Numarul de fisiere salvate ({nrSalvari}) >= Numarul maxim de salvari ({nrMaxSalvari})", fisiere.Length, nrMaxSalvari);
                }
                foreach (string fisier in fisiere.Skip(skip).Select(x => x.GetProperty("name").GetString()!))
                {
                    log.Information("Sterg fisierul '{file}'", fisier);
                    using HttpResponseMessage deleteResp = await http.DeleteAsync($"api/v2.1/mounts/{mountId}/files/remove?path=/{socEscaped}/{Uri.EscapeDataString(fisier)}");
                    deleteResp.EnsureSuccessStatusCode();
                    fisiereSterse.Add($"/{soc}/{fisier}");
                }
            }
        }

        int spatiuLiber;
        long dimensiuneFisier;
        while (true)
        {
            using (HttpResponseMessage mountResp = await http.GetAsync($"api/v2.1/mounts/{mountId}"))
            {
                mountResp.EnsureSuccessStatusCode();
                string mountsStr = await mountResp.Content.ReadAsStringAsync();
                JsonElement mountJson = JsonDocument.Parse(mountsStr).RootElement;
                // The space values are taken from the mount as whole numbers and compared with the
                // file size in MB.
                spatiuLiber = mountJson.GetProperty("spaceTotal").GetInt32() - mountJson.GetProperty("spaceUsed").GetInt32();
            }
            // Integer division rounds down, so a 1.9 MB file counts as 1 MB; the upload starts
            // only when this is strictly below the free space.
            dimensiuneFisier = new FileInfo(fisCript).Length / 1024 / 1024;
            if (dimensiuneFisier < spatiuLiber)
            {
                break;
            }
            log.Information("Dimensiunea fisierului '{fisCript}' ({dimensiuneFisier}MB) >= Spatiu liber ({spatiuLiber}MB)", fisCript, dimensiuneFisier, spatiuLiber);
            using (HttpResponseMessage filesResp = await http.GetAsync($"api/v2.1/mounts/{mountId}/files/list?path=/{socEscaped}"))
            {
                filesResp.EnsureSuccessStatusCode();
                string filesStr = await filesResp.Content.ReadAsStringAsync();
                JsonElement filesJson = JsonDocument.Parse(filesStr).RootElement;
                JsonElement filesArray = filesJson.GetProperty("files");

                //sterg cel mai vechi fisier
                string? fisier = filesArray
                    .EnumerateArray()
                    .Where(x => x.GetProperty("type").GetString() == "file")
                    .OrderBy(x => x.GetProperty("modified").GetInt64())
                    .Select(x => x.GetProperty("name").GetString())
                    .FirstOrDefault();
                // When no file is left to delete and space is still short, the upload is abandoned
                // with an error naming both sizes.
                if (string.IsNullOrEmpty(fisier))
                {
                    throw new Exception($"Spatiul liber ({spatiuLiber}MB) este insuficient pentru uploadul fisierului '{fisCript}' ({dimensiuneFisier}MB)");
                }

                log.Information("Sterg fisierul cel mai vechi: '{file}'", fisier);
                using HttpResponseMessage deleteResp = await http.DeleteAsync($"api/v2.1/mounts/{mountId}/files/remove?path=/{socEscaped}/{Uri.EscapeDataString(fisier)}");
                deleteResp.EnsureSuccessStatusCode();

                // Files removed here also go into fisiereSterse, so they can be restored along
                // with the retention deletions.
                fisiereSterse.Add($"/{soc}/{fisier}");
            }
        }
        log.Information("Dimensiunea fisierului '{fisCript}' ({dimensiuneFisier}MB) < Spatiu liber ({spatiuLiber}MB)", fisCript, dimensiuneFisier, spatiuLiber);
        log.Information("Incep upload-ul fisierului '{fisCript}'", fisCript);
        using FileStream fs = File.OpenRead(fisCript);
        using StreamContent sc = new StreamContent(fs);
        sc.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        string fisierEscaped = Uri.EscapeDataString(Path.GetFileName(fisCript));
        using Task<HttpResponseMessage> upload = http.PostAsync($"content/api/v2.1/mounts/{mountId}/files/put?path=/{socEscaped}&filename={fisierEscaped}&overwrite=true", sc, _token);
        int pproc = 0;
        while (!upload.IsCompleted)
        {
            // For example, at position 52,428,800 of 104,857,600 bytes this gives 50, and a line
            // is logged only when the whole percentage changes.
            int proc = (int)Math.Round(100.0 * ((double)fs.Position / fs.Length));
            if (proc != pproc)
            {
                pproc = proc;
                string mb = (fs.Position / 1024.0 / 1024.0).ToString("F2", CultureInfo.InvariantCulture);
                log.Information("Copiat {proc}% {mb}MB din '{fisCriptName}'", proc, mb, fisCript);
            }
            // Waits for whichever comes first, the upload or 3 seconds, so progress is logged at
            // most every 3 seconds and the loop ends as soon as the upload finishes.
            await Task.WhenAny(upload, Task.Delay(3000));
        }

        // If the upload finished between polls, the 100% line was never logged; it is written once
        // here when the whole stream was read.
        if (upload.IsCompletedSuccessfully && pproc != 100 && fs.Position == fs.Length)
        {
            string mb = (fs.Position / 1024.0 / 1024.0).ToString("F2", CultureInfo.InvariantCulture);
            log.Information("Copiat 100% {mb}MB din '{fisCriptName}'", mb, fisCript);
        }
        log.Information("Am finalizat upload-ul pentru '{fisCriptName}' cu statusul '{status}'", fisCript, upload.Status);

        // The || short-circuits, so Result is read only for an upload that completed successfully;
        // a faulted or cancelled task is handled by the branches below.
        if (!upload.IsCompletedSuccessfully || !upload.Result.IsSuccessStatusCode)
        {
            //ii refac fisierele pe care le-am sters
            if (fisiereSterse.Count > 0)
            {
                foreach (string path in fisiereSterse)
                {
                    log.Information("Refac fisierul '{path}'", path);
                    // Each deleted path is sent back with the mount id to the trash undelete call.
                    // An undelete failure is only logged, so the remaining files are still tried.
                    var body = new { files = new[] { new { mountId, path } } };
                    using HttpResponseMessage undeleteResp = await http.PostAsync("api/v2.1/trash/undelete", JsonContent.Create(body));
                    if (!undeleteResp.IsSuccessStatusCode)
                    {
                        log.Error("{V}", await undeleteResp.Content.ReadAsStringAsync());
                    }
                }
            }

            if (upload.IsFaulted)
            {
                throw new Exception($"Uploadul fisierului '{fisCript}' s-a terminat cu erori: {upload.Exception.Message}");
            }
            else if (upload.IsCanceled)
            {
                throw new Exception($"Uploadul fisierului '{fisCript}' a fost intrerupt. {upload.Exception?.Message}");
            }
            else
            {
                throw new Exception($"Uploadul fisierului '{fisCript}' s-a terminat cu erori: {(int)upload.Result.StatusCode} {await upload.Result.Content.ReadAsStringAsync()}");
            }
        }

        // The operation log and notification are written only after a successful status code.
        Utile.AddOperare("PelreRex", "Salvari pe Nexus Cloud", $"Fisierul '{fisCript}' a fost copiat pe Nexus Cloud", soc);
        Utile.Notificare(_taskInfo, "Salvari pe Nexus Cloud", $"Fisierul '{fisCript}' a fost copiat pe Nexus Cloud", TipLog.Info, "", "", true);
    }

    /// <summary>
    /// Writes a full backup of database soc to &lt;tmpDir&gt;/&lt;soc&gt;.bak and returns that
    /// path.
    /// </summary>
    private async Task<string> CreareBak(string soc, string tmpDir, ILogger log)
    {
        string fisBak = Path.Combine(tmpDir, soc + ".bak");

        log.Information("Creez backup pentru: [{soc}] -> '{fisBak}'", soc, fisBak);
        // Doubling ']' keeps a name that holds ']' inside the bracketed identifier; the file path
        // goes in as the @disk parameter instead.
        string socQuoted = soc.Replace("]", "]]");
        SqlParameter[] parameters = new SqlParameter[] { new SqlParameter("@disk", fisBak) };
        // COPY_ONLY keeps this backup out of the database's regular backup sequence. FORMAT and
        // INIT overwrite any existing media at the path.
        await Sql.ExecuteNonQueryAsync($"BACKUP DATABASE [{socQuoted}] TO DISK=@disk WITH COPY_ONLY, FORMAT, INIT, SKIP, NAME=N'PelreRex Full Backup Cloud-{DateTime.Now:yyyy-MM-dd HH:mm}'", parameters);

        return fisBak;
    }

    /// <summary>
    /// Builds a timestamped zip next to the .bak file, holding the backup and, for every database
    /// except XECUTIVE, the files of its XARHIVA/&lt;soc&gt; folder when that folder exists.
    /// </summary>
    private async Task<string> CreareZip(string soc, string fisBak, string dirXec, ILogger log)
    {
        string arhDir = Path.Combine(dirXec, "XARHIVA", soc);

        //arhiva
        string dirTmp = Path.GetDirectoryName(fisBak)!;
        string fisZip = Path.Combine(dirTmp, soc + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".zip");
        using FileStream zipStream = File.Open(fisZip, FileMode.Create);
        using ZipArchive arhivaZip = await ZipArchive.CreateAsync(zipStream, ZipArchiveMode.Create, false, null);
        log.Information("Arhivez backup-ul: '{V1}' -> '{V2}'", fisBak, fisZip);
        arhivaZip.CreateEntryFromFile(fisBak, Path.GetFileName(fisBak), CompressionLevel.Optimal);
        if (soc != "XECUTIVE" && Directory.Exists(arhDir))
        {
            log.Information("Arhivez directorul arhiva: '{dirArh}' -> '{fisZip}'", arhDir, fisZip);
            DirectoryInfo di = new DirectoryInfo(arhDir);
            foreach (FileInfo fi in di.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                // Paths are taken relative to XARHIVA, so entries keep the company folder as their
                // root: XARHIVA\ACME\sub\a.pdf becomes ACME\sub\a.pdf.
                string entryPath = Path.GetRelativePath(Path.Combine(arhDir, ".."), fi.FullName);
                arhivaZip.CreateEntryFromFile(fi.FullName, entryPath, CompressionLevel.Optimal);
            }
        }
        // The using declarations dispose the archive and stream when the method returns, so the
        // zip is complete before CriptareZip opens it.
        return fisZip;
    }

    /// <summary>
    /// Key (32 bytes) and IV (16 bytes) both come from PBKDF2-SHA256 over the same password and
    /// salt with 1 iteration. The same salt therefore always yields the same key and IV, which is
    /// what lets Decriptare rebuild them from the salt stored in the file.
    /// </summary>
    private static Aes GetAes(string password, byte[] salt)
    {
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 1, HashAlgorithmName.SHA256, 32);
        byte[] iv = Rfc2898DeriveBytes.Pbkdf2(password, salt, 1, HashAlgorithmName.SHA256, 16);

        Aes aes = Aes.Create();
        aes.KeySize = 256;
        aes.BlockSize = 128;
        aes.Padding = PaddingMode.PKCS7;
        aes.Mode = CipherMode.CBC;
        aes.Key = key;
        aes.IV = iv;
        return aes;
    }

    /// <summary>
    /// Output layout is a 32-byte random salt followed by the AES-256-CBC ciphertext of the zip
    /// with PKCS7 padding; Decriptare reads the same layout.
    /// </summary>
    private async Task<string> CriptareZip(string soc, string fisZip, string parola, ILogger log)
    {
        string fisCript = fisZip + ".cript";

        log.Information("Criptez: '{a}' -> '{b}'", fisZip, fisCript);
        const int BUFFER_SIZE = 4 * 1024 * 1024; // 4 MB
        using FileStream outputStream = new FileStream(fisCript, FileMode.Create, FileAccess.Write, FileShare.Read, BUFFER_SIZE, FileOptions.SequentialScan);
        // A fresh salt per file gives each backup its own key and IV even under the same zip
        // password.
        byte[] salt = RandomNumberGenerator.GetBytes(32);
        await outputStream.WriteAsync(salt, 0, salt.Length);

        using Aes aes = GetAes(parola, salt);
        using CryptoStream cryptoStream = new CryptoStream(outputStream, aes.CreateEncryptor(), CryptoStreamMode.Write);
        using FileStream inputStream = new FileStream(fisZip, FileMode.Open, FileAccess.Read, FileShare.Read, BUFFER_SIZE, FileOptions.SequentialScan);
        // Disposal runs in reverse declaration order: the crypto stream closes before the output
        // file, which writes the final padded block into it.
        await inputStream.CopyToAsync(cryptoStream, BUFFER_SIZE);

        return fisCript;
    }

    /// <summary>
    /// Reverses CriptareZip. It reads the 32-byte salt, rebuilds the AES settings with GetAes, and
    /// decrypts the rest into destinationPath.
    /// </summary>
    private void Decriptare(string password, string sourcePath, string destinationPath)
    {
        try
        {
            using FileStream sourceStream = new FileStream(sourcePath, FileMode.Open);
            byte[] salt = new byte[32];
            sourceStream.ReadExactly(salt);

            using Aes aes = GetAes(password, salt);
            using FileStream destinationStream = new FileStream(destinationPath, FileMode.Create);
            using CryptoStream cryptoStream = new CryptoStream(destinationStream, aes.CreateDecryptor(), CryptoStreamMode.Write);

            sourceStream.CopyTo(cryptoStream);
        }
        catch (CryptographicException ex)
        {
            // when the password is wrong, I get a CryptographicException saying that padding is invalid;
            if (ex.Message == "Padding is invalid and cannot be removed.")
            {
                // A wrong password shows up as a padding error on the final block, so that exact
                // message is turned into "Invalid password."; any other cryptographic error is
                // rethrown unchanged.
                throw new Exception("Invalid password.", ex);
            }

            throw;
        }
    }

    /// <summary>
    /// Picks the ready fixed drive with the most free space and creates a GUID-named folder at its
    /// root, so large backups land where there is most room.
    /// </summary>
    private string MakeTempFolder()
    {
        DriveInfo di = DriveInfo.GetDrives()
                    .Where(d => d.IsReady && d.DriveType == DriveType.Fixed && d.TotalFreeSpace > 0)
                    .OrderByDescending(d => d.TotalFreeSpace)
                    .FirstOrDefault();
        string dirTemp = Path.Combine(di.RootDirectory.FullName, Guid.NewGuid().ToString());
        Directory.CreateDirectory(dirTemp);
        return dirTemp;
    }
}
