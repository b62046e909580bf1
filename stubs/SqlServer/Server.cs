// Stand-in for SQL Server: listens on 127.0.0.1, keeps one SQLite file per database in the data folder,
// and the procedures and functions created in each (table __modules of that database).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed class Server : IDisposable
{
    public readonly string DataDir;
    public int Port { get; private set; }
    internal readonly X509Certificate2 Certificate;
    internal readonly ConcurrentDictionary<string, string> Databases = new(StringComparer.OrdinalIgnoreCase); // name → file
    internal readonly ConcurrentDictionary<string, Module> Modules = new(StringComparer.OrdinalIgnoreCase);    // "db|name"
    internal readonly ConcurrentDictionary<string, string> IdentityTypes = new(StringComparer.OrdinalIgnoreCase); // "db|table|column" → type
    internal readonly ConcurrentDictionary<string, byte[]> AppRoleCookies = new();
    internal readonly ConcurrentDictionary<int, bool> Killed = new(); // KILL spid: sessions to drop at their next request
    internal readonly object DdlLock = new();
    TcpListener _listener;
    readonly CancellationTokenSource _stop = new();
    int _spid = 50;
    public TextWriter Log = Console.Out;

    public Server(string dataDir)
    {
        DataDir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(DataDir);
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
        Certificate = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
        foreach (var f in Directory.GetFiles(DataDir, "*.db"))
            Databases[Path.GetFileNameWithoutExtension(f)] = f;
        // Only master, msdb and tempdb are created here, with no model database as SQL Server has.
        // This tempdb also keeps its file across restarts like any other database, whereas SQL
        // Server recreates tempdb empty at each start.
        foreach (var db in new[] { "master", "msdb", "tempdb" }) if (!Databases.ContainsKey(db)) CreateDatabase(db);
        foreach (var db in Databases.Keys) LoadCatalog(db);
        RunText(Session.BackupHistory, "msdb");
    }

    /// <summary>Starts listening on 127.0.0.1 (port 0: a free port, see Port).</summary>
    public void Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptLoop);
    }

    async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient c;
            try { c = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch { break; }
            c.NoDelay = true;
            var s = new Session(this, Interlocked.Increment(ref _spid));
            _ = Task.Run(() => s.Serve(c, _stop.Token));
        }
    }

    /// <summary>Runs a script file batch by batch (split on lines holding only GO), as a client batch would run.</summary>
    public bool RunScript(string path) => RunText(File.ReadAllText(path), Path.GetFileName(path));

    /// <summary>Runs T-SQL text (batches split on GO) in master; errors go to Log. False when a batch failed.</summary>
    public bool RunText(string text, string name = "batch")
    {
        using var s = new Session(this, 0) { Script = true };
        bool ok = true;
        var batches = System.Text.RegularExpressions.Regex.Split(text, @"^\s*GO\s*;?\s*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        foreach (var b in batches)
        {
            if (string.IsNullOrWhiteSpace(b)) continue;
            var w = new TdsWriter();
            w.OnError = e => { ok = false; Log.WriteLine($"{name}: Msg {e.Number}: {e.Message}\n  in: {b.Trim().Split('\n')[0].Trim()}"); };
            s.RunBatch(b, w);
        }
        return ok;
    }

    internal string FileOf(string db) => Path.Combine(DataDir, db.ToLowerInvariant().Replace('/', '_').Replace('\\', '_') + ".db");

    internal void CreateDatabase(string name)
    {
        lock (DdlLock)
        {
            if (Databases.ContainsKey(name)) throw new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.", 16);
            var file = FileOf(name);
            using (var c = new SqliteConnection("Data Source=" + file))
            {
                c.Open();
                using var cmd = c.CreateCommand();
                cmd.CommandText = "PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS __modules (name TEXT PRIMARY KEY COLLATE NOCASE, kind TEXT, definition TEXT);" +
                    "CREATE TABLE IF NOT EXISTS __identity (tbl TEXT COLLATE NOCASE, col TEXT COLLATE NOCASE, type TEXT, PRIMARY KEY (tbl, col));";
                cmd.ExecuteNonQuery();
            }
            SqliteConnection.ClearAllPools();
            Databases[name] = file;
            LoadCatalog(name);
        }
    }

    /// <summary>Catalog views each database gets (sys.x is read as sys_x); {0} is the database's name. Add one by adding a row.</summary>
    internal static readonly List<(string name, string select)> SystemViews =
    [
        ("sys_database_files", "SELECT 0 AS type, 1 AS file_id, '{0}' AS name, __dbfile('{0}') AS physical_name"),
        ("sys_tables", "SELECT name, 1 AS schema_id FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' AND name NOT LIKE '\\_\\_%' ESCAPE '\\'"),
    ];

    void LoadCatalog(string db)
    {
        using var c = new SqliteConnection("Data Source=" + Databases[db]);
        c.Open();
        using var cmd = c.CreateCommand();
        c.CreateFunction("__dbfile", (string n) => Databases.TryGetValue(n, out var f) ? f : null);
        foreach (var (name, select) in SystemViews)
        {
            // These views have far fewer columns than SQL Server's. Here sys.tables gives only the
            // name and a fixed schema_id of 1, and sys.database_files has a single data-file row
            // and no log-file row, where SQL Server also lists the log file as type 1.
            cmd.CommandText = $"CREATE VIEW IF NOT EXISTS \"{name}\" AS " + string.Format(select, db.Replace("'", "''"));
            cmd.ExecuteNonQuery();
        }
        cmd.CommandText = "SELECT definition FROM __modules";
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                try { var m = Module.Parse(Lexer.Lex(r.GetString(0)), db); Modules[db + "|" + m.Name] = m; }
                catch (Exception e) { Log.WriteLine($"{db}: module not loaded: {e.Message}"); }
            }
        cmd.CommandText = "SELECT tbl, col, type FROM __identity";
        using (var r = cmd.ExecuteReader())
            while (r.Read()) IdentityTypes[db + "|" + r.GetString(0) + "|" + r.GetString(1)] = r.GetString(2);
    }

    internal Module FindModule(string db, string name) => Modules.TryGetValue(db + "|" + name, out var m) ? m : null;

    public void Dispose()
    {
        _stop.Cancel();
        _listener?.Stop();
    }
}
