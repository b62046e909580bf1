/*
 * Runs the backup and archive tasks through TaskMain.Run against FIRMA_BAK, a company database
 * holding two products, and checks the files, server backup history and log messages they leave.
 * The constructor recreates the database and empties the XARHIVA folder and the tasks_arhiva
 * queue. Task inserts each test's task row with its settings and records the id, so Dispose can
 * delete it together with the temporary folder. Backup files are opened with SQLite through
 * Produse, and folders are listed through Fisiere. The cloud and Windows-program tests check only
 * where those tasks stop.
 */
using System.Data;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Serilog.Events;
using Xunit;

namespace PelreRex.Tests;

/// <summary>
/// The backups and the archive folder through TaskMain.Run, on the company database FIRMA_BAK: BAK to a folder,
/// differential, to an FTP server (Debian's pyftpdlib); the cloud backup, which needs an activated licence (xecutive.dbo.codact,
/// not made here); ARH on the archive folder XARHIVA beside the xecutive data file; AOM, which needs the AOMEI program of Windows.
/// </summary>
[Collection("PelreRex")]
public class SalvariTests : IDisposable
{
    const string Soc = "FIRMA_BAK";
    readonly StandIn _standIn;
    /// <summary>
    /// A new temporary folder per test instance, used as the backup target and deleted in Dispose.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("pelrerex-salvari-").FullName;
    /// <summary>
    /// XARHIVA beside the server's data files, where the archive task keeps one folder per company.
    /// It is removed in the constructor so each test starts without it.
    /// </summary>
    readonly string _xarhiva;
    /// <summary>
    /// Ids of the task rows this instance inserted, deleted in Dispose.
    /// </summary>
    readonly List<int> _taskuri = [];

    public SalvariTests(StandIn standIn)
    {
        _standIn = standIn;
        _xarhiva = Path.Combine(standIn.Server.DataDir, "XARHIVA");
        if (Directory.Exists(_xarhiva)) Directory.Delete(_xarhiva, true);
        // Creates the database if missing and runs the company script. It then adds dbo.produse
        // with two rows, registers FIRMA_BAK in xecutive.dbo.societati only once, and empties the
        // archive queue.
        standIn.Exec($@"IF DB_ID('{Soc}') IS NULL CREATE DATABASE {Soc}
GO
USE {Soc}
GO
{StandIn.Societate()}
IF OBJECT_ID('dbo.produse') IS NULL CREATE TABLE dbo.produse (id INT PRIMARY KEY, denumire NVARCHAR(50))
GO
DELETE FROM dbo.produse
INSERT INTO dbo.produse VALUES (1, 'paine'), (2, 'lapte')
USE xecutive
IF NOT EXISTS (SELECT 1 FROM dbo.societati WHERE denumire = '{Soc}') INSERT INTO dbo.societati (denumire) VALUES ('{Soc}')
DELETE FROM dbo.tasks_arhiva");
        // Discards events queued by the setup or by earlier tests.
        while (standIn.Events.TryDequeue(out _)) { }
    }

    public void Dispose()
    {
        // For each recorded id, deletes the link rows before the task row.
        foreach (var id in _taskuri)
            Sql.ExecuteNonQuery("DELETE FROM xecutive.dbo.tasks_societati WHERE id_task = @id; DELETE FROM xecutive.dbo.tasks WHERE id = @id", [new SqlParameter("@id", id)]);
        Directory.Delete(_dir, true);
    }

    /// <summary>A task of FIRMA_BAK with these settings, handed over as the scheduler does.</summary>
    TaskInfo Task(string type, string name, Dictionary<string, object> setari)
    {
        // The dictionary keys become dbo.tasks column names in the SQL text, while the values go
        // in as parameters. A key that is not a column makes the insert fail. SCOPE_IDENTITY gives
        // the new id, which is linked to FIRMA_BAK by name.
        int id = Sql.ExecuteScalar<int>($@"INSERT INTO xecutive.dbo.tasks (name, type, {string.Join(", ", setari.Keys)}) VALUES (@name, @type, {string.Join(", ", setari.Keys.Select(k => "@" + k))});
DECLARE @id INT = SCOPE_IDENTITY();
INSERT INTO xecutive.dbo.tasks_societati (id_task, id_soc) SELECT @id, id FROM xecutive.dbo.societati WHERE denumire = @soc;
SELECT @id;", [new SqlParameter("@name", name), new SqlParameter("@type", type), new SqlParameter("@soc", Soc), .. setari.Select(s => new SqlParameter("@" + s.Key, s.Value))]);
        _taskuri.Add(id);
        // Returns the new id with a fresh Uid and the Normal log level.
        return new TaskInfo { Id = id, Uid = Guid.NewGuid(), Type = type, Name = name, NivelLog = TipLog.Normal, StartTime = DateTime.Now };
    }

    void Arhiva(string fisier, string continut)
    {
        // Writes a file at a path relative to XARHIVA, creating its folders first.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_xarhiva, fisier))!);
        File.WriteAllText(Path.Combine(_xarhiva, fisier), continut);
    }

    /// <summary>The products in a backup: a copy of the company database.</summary>
    static string Produse(string bak)
    {
        // Mode=ReadOnly leaves the backup untouched. Pooling=False means no pooled connection
        // keeps the file open after disposal, so Dispose can delete the folder.
        using var c = new SqliteConnection($"Data Source={bak};Mode=ReadOnly;Pooling=False");
        c.Open();
        using var cmd = c.CreateCommand();
        // Names in id order joined with commas, "paine,lapte" for the seeded rows.
        cmd.CommandText = "SELECT group_concat(denumire) FROM (SELECT denumire FROM produse ORDER BY id)";
        return (string)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// File names only, sorted ordinally, so they compare directly with the expected arrays.
    /// </summary>
    static string[] Fisiere(string dir) => [.. Directory.GetFiles(dir).Select(f => Path.GetFileName(f)!).Order(StringComparer.Ordinal)];

    [Fact]
    public async Task BackupToAFolderKeepsNrSalvariFullBackupsWithTheirDifferentialsAndZipsTheArchive()
    {
        // Three earlier full backups of FIRMA_BAK, each with a differential and the first also
        // with a zip, plus a backup of another company.
        string[] vechi = [$"{Soc}_backup_2024_01_01_2300.bak", $"{Soc}_backup_2024_01_01_2300.zip", $"{Soc}_backup_2024_01_01_2300_dif_2024_01_02_2300.bak",
            $"{Soc}_backup_2024_01_03_2300.bak", $"{Soc}_backup_2024_01_03_2300_dif_2024_01_04_2300.bak",
            $"{Soc}_backup_2024_01_05_2300.bak", $"{Soc}_backup_2024_01_05_2300_dif_2024_01_06_2300.bak", "ALTA_backup_2020_01_01_2300.bak"];
        foreach (var f in vechi) File.WriteAllText(Path.Combine(_dir, f), "vechi");
        Arhiva($"{Soc}/ARHIVA/x7", "document 7");

        // With nr_salvari 2, the new backup makes four full backups, so the two oldest are removed
        // along with the files named after them.
        await TaskMain.Run<TaskBackup>(Task("BAK", "Salvari locale", new() { ["dir_salvari"] = _dir, ["nr_salvari"] = 2, ["mail_cli"] = true }), default);

        // four full backups, two kept: the two oldest go with their differentials and zips; another company's stays
        var noua = Fisiere(_dir).Single(f => f.StartsWith($"{Soc}_backup_") && !f.StartsWith($"{Soc}_backup_2024") && f.EndsWith(".bak"));
        // The new name is the company, "_backup_" and a timestamp of year, month, day and four
        // digits of time.
        Assert.Matches(@$"^{Soc}_backup_\d{{4}}_\d{{2}}_\d{{2}}_\d{{4}}\.bak$", noua);
        // What remains: the other company's file, the newest earlier full backup with its
        // differential, and the new backup with its zip.
        Assert.Equal(new[] { "ALTA_backup_2020_01_01_2300.bak", vechi[5], vechi[6], noua, Path.ChangeExtension(noua, ".zip") }.Order(StringComparer.Ordinal), Fisiere(_dir));
        Assert.Equal("paine,lapte", Produse(Path.Combine(_dir, noua)));
        // The zip holds the company's archive folder with paths relative to it, so
        // XARHIVA/FIRMA_BAK/ARHIVA/x7 becomes the entry ARHIVA/x7.
        using (var zip = ZipFile.OpenRead(Path.Combine(_dir, Path.ChangeExtension(noua, ".zip"))))
            Assert.Equal("document 7", new StreamReader(zip.GetEntry("ARHIVA/x7")!.Open()).ReadToEnd());
        // recorded as the full backup a differential builds on
        Assert.Equal("D", Sql.ExecuteScalar<string>("SELECT type FROM msdb.dbo.backupset WHERE name = @n",
            [new SqlParameter("@n", "NexusTasks Full Backup-" + Path.GetFileNameWithoutExtension(noua))]));
    }

    [Fact]
    public async Task DifferentialBackupIsFullWhenNoFullOneIsRecordedThenBuildsOnIt()
    {
        // With no backup history for FIRMA_BAK, the first differential run has no base and makes a
        // full backup.
        Sql.ExecuteNonQuery("DELETE FROM msdb.dbo.backupset WHERE database_name = @db", [new SqlParameter("@db", Soc)]);
        var info = Task("BAK", "Salvari diferentiale", new() { ["dir_salvari"] = _dir, ["nr_salvari"] = 2, ["salvare_dif"] = true });

        await TaskMain.Run<TaskBackup>(info, default);
        var full = Assert.Single(Fisiere(_dir));
        Assert.Matches(@$"^{Soc}_backup_\d{{4}}_\d{{2}}_\d{{2}}_\d{{4}}\.bak$", full);

        // The second run of the same task builds on it, named after the full backup plus _dif_ and
        // a timestamp.
        await TaskMain.Run<TaskBackup>(info, default);
        var dif = Assert.Single(Fisiere(_dir), f => f != full);
        Assert.Matches(@$"^{Path.GetFileNameWithoutExtension(full)}_dif_\d{{4}}_\d{{2}}_\d{{2}}_\d{{4}}\.bak$", dif);
        Assert.Equal("paine,lapte", Produse(Path.Combine(_dir, dif)));
        var tipuri = Sql.ExecuteQuery("SELECT type, name FROM msdb.dbo.backupset WHERE database_name = @db ORDER BY backup_set_id", [new SqlParameter("@db", Soc)])
            .AsEnumerable().Select(r => (r.Field<string>("type"), r.Field<string>("name")));
        Assert.Equal([("D", "NexusTasks Full Backup-" + Path.GetFileNameWithoutExtension(full)), ("I", "NexusTasks Differential Backup-" + Path.GetFileNameWithoutExtension(dif))], tipuri);
    }

    [Fact]
    public async Task BackupToFtpUploadsItAndKeepsNrSalvari()
    {
        // The FTP root holds a salvari folder with one earlier backup in it.
        var radacina = Directory.CreateDirectory(Path.Combine(_dir, "ftp", "salvari")).Parent!.FullName;
        File.WriteAllText(Path.Combine(radacina, "salvari", $"{Soc}_backup_2024_01_01_2300.bak"), "vechi");
        int port;
        // Port 0 lets the system pick a free port, which is read back and released before the
        // server starts on it.
        using (var l = new TcpListener(IPAddress.Loopback, 0)) { l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; }
        // -w gives the login write access, so the task can upload and delete.
        using var ftp = Process.Start("/usr/bin/python3", ["-m", "pyftpdlib", "-i", "127.0.0.1", "-p", $"{port}", "-d", radacina, "-u", "pelrerex", "-P", "parola123", "-w"]);
        try
        {
            // Waits until the server accepts connections: up to 51 attempts 100 ms apart, and the
            // exception filter lets the last SocketException through.
            for (int i = 0; ; i++)
                try { using var c = new TcpClient("127.0.0.1", port); break; }
                catch (SocketException) when (i < 50) { await System.Threading.Tasks.Task.Delay(100); }

            // With nr_salvari 1, only the new upload may remain on the server.
            await TaskMain.Run<TaskBackup>(Task("BAK", "Salvari FTP", new()
            {
                ["dir_salvari"] = $"ftp://127.0.0.1:{port}/salvari/", ["nr_salvari"] = 1, ["login"] = "pelrerex", ["parola"] = "parola123",
            }), default);

            // uploaded from a temporary copy, which is removed; the older backup is deleted from the server
            var urcat = Assert.Single(Fisiere(Path.Combine(radacina, "salvari")));
            Assert.Matches(@$"^{Soc}_backup_\d{{4}}_\d{{2}}_\d{{2}}_\d{{4}}\.bak$", urcat);
            Assert.Equal("paine,lapte", Produse(Path.Combine(radacina, "salvari", urcat)));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), urcat)));
        }
        finally { ftp.Kill(); }
    }

    [Fact]
    public async Task CloudBackupStopsAtTheLicenceCheckWithoutAnActivatedLicence()
    {
        // Collects any web request made during the run; the list must stay empty.
        var cereri = StandIn.NoWeb();
        await TaskMain.Run<TaskBackupDigiStorage>(Task("BAK", "Salvari Nexus Cloud", new()
        {
            ["login"] = "firma@example.ro", ["parola"] = "parola-cont", ["parola_zip"] = "parola-zip", ["nr_salvari"] = 2, ["mail_usr"] = true,
        }), default);

        // The task stops after logging that no licence is activated, and it logs no error.
        Assert.Contains("Nu exista licente activate", _standIn.Messages("BAK Salvari Nexus Cloud"));
        Assert.Empty(cereri);
        Assert.Empty(_standIn.Messages("BAK Salvari Nexus Cloud", LogEventLevel.Error));
    }

    [Fact]
    public async Task CloudBackupEncryptionGivesTheZipBackOnlyWithParolaZip()
    {
        var zip = Path.Combine(_dir, $"{Soc}.zip");
        // The input is plain repeated text, not a real zip; only the round trip of its bytes is
        // checked.
        File.WriteAllText(zip, string.Concat(Enumerable.Repeat("paine,lapte;", 1000)));
        var job = new TaskBackupDigiStorage();
        // Both methods are private, so they are reached by reflection. CriptareZip is awaited as a
        // Task<string>, and its result is passed to Decriptare with the output path.
        var criptare = typeof(TaskBackupDigiStorage).GetMethod("CriptareZip", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var decriptare = typeof(TaskBackupDigiStorage).GetMethod("Decriptare", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var cript = await (Task<string>)criptare.Invoke(job, [Soc, zip, "parola-zip", Serilog.Log.Logger])!;

        var inapoi = Path.Combine(_dir, "inapoi.zip");
        decriptare.Invoke(job, ["parola-zip", cript, inapoi]);
        Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(inapoi));
        // another password does not
        var gresit = Path.Combine(_dir, "gresit.zip");
        // With another password, Decriptare may throw (surfacing wrapped through Invoke) or write
        // different bytes; either outcome passes.
        var eroare = Record.Exception(() => decriptare.Invoke(job, ["alta parola", cript, gresit]));
        Assert.True(eroare != null || !File.ReadAllBytes(gresit).AsSpan().SequenceEqual(File.ReadAllBytes(zip)));
    }

    [Fact]
    public async Task ArchiveWorkerWritesDeletesAndRenamesAsItsRowsAsk()
    {
        // Adds a row to the company's arhiva table and returns its identity. A null blob is sent
        // as DBNull through a VarBinary(max) parameter.
        long Document(string tipLeg, byte[] bin) => Sql.ExecuteScalar<long>($"INSERT INTO {Soc}.dbo.arhiva (tip_leg, denumire, bin) VALUES (@t, 'doc', @b); SELECT CAST(SCOPE_IDENTITY() AS BIGINT)",
            [new SqlParameter("@t", tipLeg), new SqlParameter("@b", System.Data.SqlDbType.VarBinary, -1) { Value = (object)bin ?? DBNull.Value }]);
        // Queues a tasks_arhiva row: W and D take a document id and link type, and R takes the old
        // and new company names.
        void Operatie(string op, string soc, long? idArh = null, string tipLeg = null, string socNoua = null) =>
            Sql.ExecuteNonQuery("INSERT INTO xecutive.dbo.tasks_arhiva (operatie, den_soc, id_arh, tip_leg, den_soc_noua) VALUES (@o, @s, @i, @t, @n)",
                [new SqlParameter("@o", op), new SqlParameter("@s", soc), new SqlParameter("@i", (object)idArh ?? DBNull.Value),
                 new SqlParameter("@t", (object)tipLeg ?? DBNull.Value), new SqlParameter("@n", (object)socNoua ?? DBNull.Value)]);

        long factura = Document("facturi", "factura 1"u8.ToArray()), contract = Document("", "contract"u8.ToArray()), gol = Document("facturi", null);
        // x99 is the file of id 99, which the D row asks to delete under FACTURI.
        Arhiva($"{Soc}/FACTURI/x99", "sters");
        // FIRMA_VECHE is renamed to an unused name. FIRMA_A is renamed onto firma_b, whose folder
        // FIRMA_B already exists.
        Arhiva("FIRMA_VECHE/ARHIVA/x1", "mutat");
        Arhiva("FIRMA_A/ARHIVA/x1", "a");
        Arhiva("FIRMA_B/ARHIVA/x1", "b");
        Operatie("W", Soc, factura, "facturi");
        Operatie("W", Soc, contract, "");
        Operatie("W", Soc, gol, "facturi");
        Operatie("D", Soc, 99, "facturi");
        Operatie("R", "FIRMA_VECHE", socNoua: "firma_noua");
        Operatie("R", "FIRMA_A", socNoua: "firma_b");

        using var stop = new CancellationTokenSource();
        // The worker runs until cancelled, so it is started here and awaited only after the queue
        // drains.
        var worker = TaskMain.Run<TaskOperatiiArhiva>(new TaskInfo { Type = "ARH", Name = "Fisiere arhiva", Uid = Guid.NewGuid(), NivelLog = TipLog.Info, StartTime = DateTime.Now }, stop.Token);
        // Polls up to 100 times, 100 ms apart, until the queue is empty, then cancels and waits
        // for the worker to end.
        for (int i = 0; i < 100 && Sql.ExecuteScalar<int>("SELECT COUNT(*) FROM xecutive.dbo.tasks_arhiva") > 0; i++) await System.Threading.Tasks.Task.Delay(100);
        stop.Cancel();
        await worker;

        // written under the link type (ARHIVA when empty) and the blob cleared; nothing for a row without one
        Assert.Equal("factura 1", File.ReadAllText(Path.Combine(_xarhiva, Soc, "FACTURI", $"x{factura}")));
        Assert.Equal("contract", File.ReadAllText(Path.Combine(_xarhiva, Soc, "ARHIVA", $"x{contract}")));
        Assert.False(File.Exists(Path.Combine(_xarhiva, Soc, "FACTURI", $"x{gol}")));
        // No arhiva row keeps a blob afterwards, the one that had none included.
        Assert.Equal(0, Sql.ExecuteScalar<int>($"SELECT COUNT(*) FROM {Soc}.dbo.arhiva WHERE bin IS NOT NULL"));
        // deleted; the company's folder renamed (upper case)
        Assert.False(File.Exists(Path.Combine(_xarhiva, Soc, "FACTURI", "x99")));
        Assert.Equal("mutat", File.ReadAllText(Path.Combine(_xarhiva, "FIRMA_NOUA", "ARHIVA", "x1")));
        Assert.False(Directory.Exists(Path.Combine(_xarhiva, "FIRMA_VECHE")));
        // a rename onto a folder that exists fails three times, leaves both, and is not tried again
        Assert.Equal(3, _standIn.Messages("ARH Fisiere arhiva", LogEventLevel.Error).Count(m => m.StartsWith("\"Eroare aparuta la operatiile efectuate asupra arhivei")));
        Assert.Equal("a", File.ReadAllText(Path.Combine(_xarhiva, "FIRMA_A", "ARHIVA", "x1")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(_xarhiva, "FIRMA_B", "ARHIVA", "x1")));
        // The queue ends empty, including the rename that failed.
        Assert.Equal(0, Sql.ExecuteScalar<int>("SELECT COUNT(*) FROM xecutive.dbo.tasks_arhiva"));
    }

    [Fact]
    public async Task AomeiBackupNeedsTheAomeiProgramOfWindows()
    {
        // C1,D0 goes in as the text setting. The run ends on the missing Windows program, and the
        // last assertion confirms no file was created in the backup folder.
        await TaskMain.Run<TaskBackupAomei>(Task("AOM", "Salvare partitii", new() { ["dir_salvari"] = _dir, ["nr_salvari"] = 2, ["text"] = "C1,D0" }), default);

        Assert.Contains(@"Task-ul s-a terminat cu eroare: ""Fisier negasit: C:\Program Files (x86)\AOMEI Backupper\AMBackup.exe""",
            _standIn.Messages("AOM Salvare partitii", LogEventLevel.Error));
        Assert.Empty(Directory.GetFileSystemEntries(_dir));
    }
}
