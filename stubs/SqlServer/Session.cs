// Stand-in for SQL Server: one client connection. PRELOGIN (+TLS), LOGIN7, SQL batches, RPC, transaction
// manager requests and attention, answered with TDS tokens.
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn;

sealed partial class Session : IDisposable
{
    public readonly Server Server;
    public readonly int Spid;
    public bool Script;
    public string Database = "master", LoginDatabase = "master";
    public long RowCount;
    public int TranCount, LastError;
    public bool NoCount;
    public SqlError CaughtError;          // ERROR_MESSAGE() and friends inside CATCH
    public byte[] AppRoleCookie;
    public string AppRoleName;            // USER_NAME() while the application role is set
    readonly SqliteConnection _conn;
    readonly List<string> _attached = [];     // attached databases, least recently used first
    Stream _net;
    int _packetSize = 4096;
    long _tranId;
    volatile bool _attention;
    Task<TdsMessage> _pending;

    public Session(Server server, int spid)
    {
        Server = server; Spid = spid;
        _conn = new SqliteConnection("Data Source=:memory:");
        _conn.Open();
        Raw("PRAGMA busy_timeout = 30000");
        Functions.Register(this, _conn);
        foreach (var db in Server.Databases.Keys.Take(9)) Attach(db);
    }

    internal sqlite3 Db => _conn.Handle;

    void Raw(string sql)
    {
        if (raw.sqlite3_exec(Db, sql) != 0) throw new SqlError(50000, raw.sqlite3_errmsg(Db).utf8_to_string(), 16);
    }

    void Attach(string db)
    {
        if (_attached.Remove(db)) { _attached.Add(db); return; }
        bool inTran = raw.sqlite3_get_autocommit(Db) == 0;
        // SQL Server can read any database inside an open transaction. This stub has to attach a
        // database before reading it, and attaching fails while SQLite has a transaction open, so
        // a database not yet attached gives error 945 here.
        if (inTran) throw new SqlError(945, $"Database '{db}' cannot be opened inside a transaction that started before it existed.", 14);
        // SQLite attaches at most 10 databases (the in-memory main one included): outside a transaction the
        // least recently used one, other than the current database, is detached to make room
        if (_attached.Count >= 9)
        {
            var old = _attached.FirstOrDefault(d => !d.Equals(Database, StringComparison.OrdinalIgnoreCase))
                ?? throw new SqlError(945, $"Database '{db}' cannot be opened: the stand-in attaches at most 9 databases to one connection.", 14);
            Raw($"DETACH DATABASE \"{old.Replace("\"", "\"\"")}\"");
            _attached.Remove(old);
        }
        Raw($"ATTACH DATABASE '{Server.Databases[db].Replace("'", "''")}' AS \"{db.Replace("\"", "\"\"")}\"");
        _attached.Add(db);
    }

    /// <summary>The SQLite schema name of a database, attaching it when needed.</summary>
    public string SchemaOf(string db, string obj = null)
    {
        if (!Server.Databases.TryGetValue(db, out _))
            throw obj == null ? new SqlError(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.", 16)
                : new SqlError(208, $"Invalid object name '{db}.dbo.{obj}'.", 16);
        var canon = Server.Databases.Keys.First(k => k.Equals(db, StringComparison.OrdinalIgnoreCase));
        Attach(canon);
        return canon;
    }

    public void Use(string db)
    {
        if (!Server.Databases.ContainsKey(db))
        {
            if (Script) Server.CreateDatabase(db);
            else throw new SqlError(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.", 16);
        }
        Database = SchemaOf(db);
    }

    // ---- the connection --------------------------------------------------------------------------------

    public async Task Serve(TcpClient client, CancellationToken ct)
    {
        try
        {
            using (client)
            {
                var ns = client.GetStream();
                _net = ns;
                var pre = await TdsIo.ReadMessage(ns, ct);
                if (pre == null || pre.Type != 0x12) return;
                byte enc = PreloginEncryption(pre.Data);
                // SQL Server answers a client's ENCRYPT_OFF (0) with OFF and encrypts only the
                // LOGIN7 packet. This stub answers ENCRYPT_REQ (3) instead, so whenever the client
                // supports encryption the TLS stream carries the whole session, not just the
                // login.
                await TdsIo.WriteMessage(ns, 0x04, PreloginAnswer(enc == 2 ? (byte)2 : enc == 0 ? (byte)3 : (byte)1), _packetSize);
                if (enc != 2)
                {
                    var framing = new PreloginTlsStream(ns);
                    var ssl = new SslStream(framing, false);
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificate = Server.Certificate, EnabledSslProtocols = SslProtocols.Tls12, ClientCertificateRequired = false
                    }, ct);
                    framing.Raw = true;
                    _net = ssl;
                }
                var login = await TdsIo.ReadMessage(_net, ct);
                if (login == null || login.Type != 0x10) return;
                if (!await Login(login.Data)) return;
                _pending = TdsIo.ReadMessage(_net, ct);
                while (true)
                {
                    var msg = await _pending;
                    if (msg == null) break;
                    if (msg.Type == 0x06) { _attention = false; _pending = TdsIo.ReadMessage(_net, ct); await Answer(w => w.Done(0xFD, TdsWriter.DoneAttn, 0, 0)); continue; }
                    // an attention while the request runs interrupts SQLite and is answered instead of the results
                    _attention = false;
                    _pending = TdsIo.ReadMessage(_net, ct);
                    _ = _pending.ContinueWith(t => { if (t.IsCompletedSuccessfully && t.Result?.Type == 0x06) { _attention = true; raw.sqlite3_interrupt(Db); } });
                    var w = new TdsWriter();
                    // a session ended by KILL answers its next request with error 596 and is dropped
                    if (Server.Killed.TryRemove(Spid, out _))
                    {
                        await Answer(x => { x.Error(new SqlError(596, "Cannot continue the execution because the session is in the kill state.", 21)); x.Done(0xFD, TdsWriter.DoneError, 0, 0); });
                        break;
                    }
                    try
                    {
                        if ((msg.Status & 0x18) != 0) ResetConnection((msg.Status & 0x10) != 0);
                        switch (msg.Type)
                        {
                            case 0x01: { var r = new TdsReader(msg.Data); r.SkipAllHeaders(); RunBatch(Encoding.Unicode.GetString(msg.Data, r.Pos, msg.Data.Length - r.Pos), w); break; }
                            case 0x03: Rpc(msg.Data, w); break;
                            case 0x0E: TransactionManager(msg.Data, w); break;
                            default: throw new SqlError(102, $"The stand-in does not handle TDS message type 0x{msg.Type:X2}.", 16);
                        }
                    }
                    catch (SqlError e) { w.Error(e); w.Done(0xFD, TdsWriter.DoneError, 0, 0); }
                    if (_attention)
                    {
                        // the client cancelled: it waits for DONE with the attention bit and drops everything else
                        _pending = TdsIo.ReadMessage(_net, ct);
                        _attention = false;
                        await Answer(x => x.Done(0xFD, TdsWriter.DoneAttn, 0, 0));
                        continue;
                    }
                    await TdsIo.WriteMessage(_net, 0x04, w.Buf.ToArray(), _packetSize);
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or OperationCanceledException or AuthenticationException or SocketException) { }
        catch (Exception e) { Server.Log.WriteLine($"session {Spid}: {e}"); }
        finally { Dispose(); }
    }

    /// <summary>True when an attention arrived while a request runs (checked between statements and rows).</summary>
    public bool Cancelled => _attention;

    async Task Answer(Action<TdsWriter> f) { var w = new TdsWriter(); f(w); await TdsIo.WriteMessage(_net, 0x04, w.Buf.ToArray(), _packetSize); }

    static byte PreloginEncryption(byte[] d)
    {
        for (int i = 0; i < d.Length && d[i] != 0xFF; i += 5)
            if (d[i] == 1) return d[BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(i + 1))];
        return 2;
    }

    static byte[] PreloginAnswer(byte enc)
    {
        // VERSION, ENCRYPTION, INSTOPT, THREADID, MARS
        var opts = new (byte id, byte[] v)[] { (0, [16, 0, 0x03, 0xE8, 0, 0]), (1, [enc]), (2, [0]), (3, []), (4, [0]) };
        var ms = new MemoryStream();
        int off = opts.Length * 5 + 1;
        foreach (var (id, v) in opts) { ms.WriteByte(id); ms.WriteByte((byte)(off >> 8)); ms.WriteByte((byte)off); ms.WriteByte(0); ms.WriteByte((byte)v.Length); off += v.Length; }
        ms.WriteByte(0xFF);
        foreach (var (_, v) in opts) ms.Write(v);
        return ms.ToArray();
    }

    async Task<bool> Login(byte[] d)
    {
        var r = new TdsReader(d);
        int size = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(8));
        if (size is >= 512 and <= 32767) _packetSize = size;
        bool ext = (d[27] & 0x10) != 0;
        string Field(int at) { r.Pos = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(at)); return r.Unicode(BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(at + 2))); }
        var db = Field(68);
        var w = new TdsWriter();
        if (db != "" && !Server.Databases.ContainsKey(db))
        {
            w.Message(true, 4060, 1, 11, $"Cannot open database \"{db}\" requested by the login. The login failed.");
            w.Done(0xFD, TdsWriter.DoneError, 0, 0);
            await TdsIo.WriteMessage(_net, 0x04, w.Buf.ToArray(), _packetSize);
            return false;
        }
        if (db != "") Use(db);
        LoginDatabase = Database;
        w.EnvChange(1, Database, "master");
        w.EnvChangeBytes(7, TdsWriter.Collation, []);
        w.EnvChange(2, "us_english", "");
        w.EnvChange(4, _packetSize.ToString(), "4096");
        w.LoginAck();
        // The FEATUREEXTACK token holds only its terminator, so the stub acknowledges none of the
        // features the client asked for. SQL Server acknowledges the features it supports.
        if (ext) w.FeatureExtAckEnd();
        w.Done(0xFD, 0, 0, 0);
        await TdsIo.WriteMessage(_net, 0x04, w.Buf.ToArray(), _packetSize);
        return true;
    }

    /// <summary>
    /// This reset restores only the login database and NOCOUNT, rolls back an open transaction
    /// unless it is kept, and drops temp tables and views. SQL Server's connection reset also
    /// restores session SET options and other state, which this stub leaves as they were.
    /// </summary>
    void ResetConnection(bool keepTran)
    {
        if (!keepTran && TranCount > 0) { Raw("ROLLBACK"); TranCount = 0; }
        Database = LoginDatabase; NoCount = false;
        // as on SQL Server, a pooled session still in an application role can't be reset: it is dropped
        if (AppRoleCookie != null) { AppRoleCookie = null; throw new SqlError(18059, "The connection has been dropped because the principal that opened it subsequently assumed a new security context, and then tried to reset the connection under its impersonated security context.", 20); }
        var temps = new List<string>();
        var st = Prepare("SELECT name, type FROM temp.sqlite_master WHERE type IN ('table','view')", out _);
        while (raw.sqlite3_step(st) == raw.SQLITE_ROW) temps.Add((raw.sqlite3_column_text(st, 1).utf8_to_string() == "view" ? "VIEW" : "TABLE") + " temp.\"" + raw.sqlite3_column_text(st, 0).utf8_to_string().Replace("\"", "\"\"") + "\"");
        raw.sqlite3_finalize(st);
        foreach (var t in temps) Raw("DROP " + t);
    }

    // ---- transactions ----------------------------------------------------------------------------------

    byte[] TranDescriptor => BitConverter.GetBytes(_tranId);

    public void BeginTran(TdsWriter w)
    {
        if (TranCount++ > 0) return;
        Raw("BEGIN");
        _tranId++;
        w?.EnvChangeBytes(8, TranDescriptor, []);
    }

    public void CommitTran(TdsWriter w)
    {
        if (TranCount == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.", 16);
        if (--TranCount > 0) return;
        Raw("COMMIT");
        w?.EnvChangeBytes(9, [], TranDescriptor);
    }

    public void RollbackTran(TdsWriter w)
    {
        if (TranCount == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.", 16);
        TranCount = 0;
        if (raw.sqlite3_get_autocommit(Db) == 0) Raw("ROLLBACK");
        w?.EnvChangeBytes(10, [], TranDescriptor);
    }

    void TransactionManager(byte[] d, TdsWriter w)
    {
        var r = new TdsReader(d);
        r.SkipAllHeaders();
        int type = r.U16();
        switch (type)
        {
            case 5: BeginTran(w); break;
            case 7: CommitTran(w); TranCount = 0; break;
            case 8: RollbackTran(w); break;
            case 9: break; // save point: not kept
            default: throw new SqlError(8509, $"Transaction manager request {type} is not supported by the stand-in.", 16);
        }
        w.Done(0xFD, 0, 0, 0);
    }

    // ---- RPC -------------------------------------------------------------------------------------------

    void Rpc(byte[] d, TdsWriter w)
    {
        var r = new TdsReader(d);
        r.SkipAllHeaders();
        int len = r.U16();
        string name = len == 0xFFFF ? (r.U16() switch { 10 => "sp_executesql", 13 => "sp_prepexec", 12 => "sp_prepare", 15 => "sp_unprepare", 11 => "sp_prepexec", var id => "procid " + id }) : r.Unicode(len);
        r.U16(); // option flags
        var args = new List<Arg>();
        while (!r.End && r.Pos < d.Length)
        {
            if (d[r.Pos] is 0xFF or 0x80) break; // a further RPC in the batch is not read
            var pname = r.BVarChar();
            byte status = r.B();
            var (type, value) = r.TypeAndValue();
            args.Add(new Arg(pname, type, value is null ? null : type.ToStorage(value), (status & 1) != 0));
        }
        int rs = 0;
        SqlError err = null;
        try
        {
            rs = name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) ? ExecuteSql(args, w) : CallProcedure(name, args, w, Database);
        }
        catch (SqlError e) { err = e; w.Error(e); rs = e.Number == 2812 ? 0 : -6; }
        if (err?.Number == 2812) { w.Done(0xFE, TdsWriter.DoneError, 0, 0); return; }
        w.ReturnStatus(rs);
        for (int i = 0; i < args.Count; i++)
            if (args[i].Output) w.ReturnValue(i, args[i].Name, args[i].Type, args[i].Value);
        w.Done(0xFE, err != null ? TdsWriter.DoneError : (ushort)0, 0, 0);
    }

    public void Dispose()
    {
        try { if (TranCount > 0 && raw.sqlite3_get_autocommit(Db) == 0) Raw("ROLLBACK"); } catch { }
        _conn.Dispose();
    }
}

/// <summary>A parameter of an RPC or EXEC call.</summary>
sealed class Arg(string name, SqlType type, object value, bool output)
{
    public string Name = name;
    public SqlType Type = type;
    public object Value = value;
    public bool Output = output;
    public List<Tok> Expr; // EXEC: the value expression, when not a plain constant
}
