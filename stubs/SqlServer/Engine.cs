// Stand-in for SQL Server: runs parsed T-SQL statements on the session's SQLite connection: variables,
// control flow, procedures, dynamic SQL, result sets typed as SQL Server types, errors with real numbers.
using SQLitePCL;

namespace SqlServerStandIn;

/// <summary>
/// Runs T-SQL batches on SQLite. RunBatch, sp_executesql, procedures and statement-by-statement
/// functions each build a Ctx with its own Scope of variables, parse the text into Stmt trees and
/// walk them through RunList and Run. Run returns a Flow value so that BREAK, CONTINUE and RETURN
/// unwind to the right loop or caller. Expressions and conditions are evaluated as one-row SELECTs.
/// Other SQL is rewritten and stepped in RunSql, which binds scope variables by name, types the
/// result columns, and then writes TDS tokens or captures the rows. Table variables are temp tables
/// dropped when their scope ends, and SQLite errors are mapped to SQL Server error numbers.
/// </summary>
sealed class Var { public SqlType Type; public object Value; }

sealed class Scope
{
    readonly Dictionary<string, Var> _v = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> TableVars = [];
    public Var Get(string name) => _v.TryGetValue(name, out var v) ? v : null;
    public void Declare(string name, SqlType type, object value = null) => _v[name] = new Var { Type = type, Value = value };
    public void Set(string name, object value)
    {
        var v = Get(name) ?? throw new SqlError(137, $"Must declare the scalar variable \"{name}\".", 15);
        v.Value = v.Type.ToStorage(value);
    }
}

sealed class Ctx
{
    public string Db, Proc;
    public bool InProc, Func;
    public int Status;
    public object Ret;           // a scalar function's RETURN value
    public Scope Sc = new();
}

enum Flow { Next, Return, Break, Continue }

/// <summary>Rows read from one statement, with their SQL Server column types.</summary>
sealed class ResultSet { public List<Col> Cols = []; public List<object[]> Rows = []; }

sealed partial class Session
{
    // ---- entry points --------------------------------------------------------------------------------------

    public void RunBatch(string sql, TdsWriter w)
    {
        var ctx = new Ctx { Db = Database };
        try
        {
            RunList(Parser.ParseBatch(Lexer.Lex(sql)), ctx, w);
            w.Done(0xFD, 0, 0, 0);
        }
        catch (SqlError e) { LastError = e.Number; w.Error(e); w.Done(0xFD, TdsWriter.DoneError, 0, 0); }
        finally { DropTableVars(ctx.Sc); }
    }

    /// <summary>sp_executesql: @stmt, @params, then the parameters.</summary>
    public int ExecuteSql(List<Arg> args, TdsWriter w)
    {
        if (args.Count == 0) throw new SqlError(201, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.", 16);
        var ctx = new Ctx { Db = Database, InProc = true };
        string stmt = SqlType.ToStr(args[0].Value ?? "");
        var outs = new List<(Arg arg, string var)>();
        if (args.Count > 1 && args[1].Value is string decl && decl.Trim() != "")
        {
            var dt = Lexer.Lex(decl);
            var decls = Lexer.SplitCommas(dt, 0, dt.Count);
            for (int n = 0; n < decls.Count; n++)
            {
                var (a, b) = decls[n];
                var name = dt[a].T;
                bool output = dt[b - 1].Is("OUTPUT") || dt[b - 1].Is("OUT");
                var type = SqlType.Parse(string.Concat(dt.Skip(a + 1).Take((output ? b - 1 : b) - a - 1).Select(x => x.T))) ?? SqlType.NVarCharMax;
                var arg = args.Skip(2).FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? (n + 2 < args.Count && args[n + 2].Name == "" ? args[n + 2] : null);
                ctx.Sc.Declare(name, type, arg == null ? null : type.ToStorage(arg.Value));
                if (arg is { Output: true }) outs.Add((arg, name));
            }
        }
        try { RunList(Parser.ParseBatch(Lexer.Lex(stmt)), ctx, w); }
        finally { DropTableVars(ctx.Sc); }
        foreach (var (arg, name) in outs) arg.Value = ctx.Sc.Get(name).Value;
        return 0;
    }

    /// <summary>A procedure by name (RPC or EXEC): system procedures first, then those of the database.</summary>
    public int CallProcedure(string name, List<Arg> args, TdsWriter w, string db)
    {
        var toks = Lexer.Lex(name);
        var parts = toks.Where(k => k.IsName || k.K == TK.Dot).Aggregate(new List<string> { "" }, (l, k) => { if (k.K == TK.Dot) l.Add(""); else l[^1] = k.T; return l; });
        var proc = parts[^1];
        if (SystemProcs.All.TryGetValue(proc, out var sys)) return sys(this, args, w);
        var pdb = parts.Count >= 3 && parts[^3] != "" ? parts[^3] : db;
        if (!Server.Databases.ContainsKey(pdb)) throw new SqlError(2812, $"Could not find stored procedure '{name}'.", 16);
        var m = Server.FindModule(pdb, proc);
        if (m is not { Kind: "PROCEDURE" }) throw new SqlError(2812, $"Could not find stored procedure '{name}'.", 16);
        return RunProcedure(m, args, w);
    }

    int RunProcedure(Module m, List<Arg> args, TdsWriter w)
    {
        var ctx = new Ctx { Db = m.Db, InProc = true, Proc = m.Name };
        var used = new HashSet<Arg>();
        for (int k = 0; k < m.Params.Count; k++)
        {
            var p = m.Params[k];
            var a = args.FirstOrDefault(x => x.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)) ?? (k < args.Count && args[k].Name == "" ? args[k] : null);
            object v;
            if (a != null && !(a.Value is null && a.Expr is [{ K: TK.Word } d] && d.Is("DEFAULT"))) { v = a.Value; used.Add(a); }
            else if (p.Default != null) v = Eval(p.Default, ctx);
            else throw new SqlError(201, $"Procedure or function '{m.Name}' expects parameter '{p.Name}', which was not supplied.", 16) { Proc = m.Name };
            ctx.Sc.Declare(p.Name, p.Type, p.Type.ToStorage(v));
        }
        foreach (var a in args)
            if (!used.Contains(a) && a.Name != "" && m.Params.All(p => !p.Name.Equals(a.Name, StringComparison.OrdinalIgnoreCase)))
                throw new SqlError(8145, $"{a.Name} is not a parameter for procedure {m.Name}.", 16) { Proc = m.Name };
        m.Parsed ??= Parser.ParseBatch(m.Body);
        try { RunList(m.Parsed, ctx, w); }
        catch (SqlError e) { if (e.Proc == "") e.Proc = m.Name; throw; }
        finally { DropTableVars(ctx.Sc); }
        for (int k = 0; k < m.Params.Count; k++)
        {
            var a = args.FirstOrDefault(x => x.Name.Equals(m.Params[k].Name, StringComparison.OrdinalIgnoreCase)) ?? (k < args.Count && args[k].Name == "" ? args[k] : null);
            if (a is { Output: true }) a.Value = ctx.Sc.Get(m.Params[k].Name).Value;
        }
        return ctx.Status;
    }

    /// <summary>A scalar function run statement by statement (its body is more than one RETURN): its RETURN value.</summary>
    internal object CallFunction(string db, string name, object[] args)
    {
        var m = Server.FindModule(db, name) ?? throw new SqlError(4121, $"Cannot find the user-defined function \"{name}\".", 16);
        var ctx = new Ctx { Db = m.Db, InProc = true, Func = true, Proc = m.Name };
        for (int k = 0; k < m.Params.Count; k++) ctx.Sc.Declare(m.Params[k].Name, m.Params[k].Type, m.Params[k].Type.ToStorage(k < args.Length ? args[k] : null));
        m.Parsed ??= Parser.ParseBatch(m.Body);
        try { RunList(m.Parsed, ctx, null); }
        finally { DropTableVars(ctx.Sc); }
        return ctx.Ret;
    }

    // ---- statements ---------------------------------------------------------------------------------------

    Flow RunList(List<Stmt> list, Ctx c, TdsWriter w)
    {
        foreach (var s in list)
        {
            if (Cancelled) throw new SqlError(0, "cancelled", 0);
            var f = Run(s, c, w);
            if (f != Flow.Next) return f;
        }
        return Flow.Next;
    }

    Flow Run(Stmt s, Ctx c, TdsWriter w)
    {
        switch (s.Kind)
        {
            case "SQL": if (s.T[0].Is("MERGE")) Merge(s.T, c, w); else if (s.T[0].Is("BACKUP")) Backup(s.T, c); else Sql(s.T, c, w); return Flow.Next;
            case "BLOCK": return RunList(s.Body, c, w);
            case "IF":
                if (Cond(s.T, c)) return Run(s.A, c, w);
                return s.B != null ? Run(s.B, c, w) : Flow.Next;
            case "WHILE":
                for (int n = 0; Cond(s.T, c); n++)
                {
                    // After 10,000,000 iterations a WHILE loop ends with the error number 0
                    // "cancelled". SQL Server puts no limit on the number of iterations.
                    if (n > 10_000_000 || Cancelled) throw new SqlError(0, "cancelled", 0);
                    var f = Run(s.A, c, w);
                    if (f == Flow.Break) break;
                    if (f == Flow.Return) return f;
                }
                return Flow.Next;
            case "BREAK": return Flow.Break;
            case "CONTINUE": return Flow.Continue;
            case "RETURN" when c.Func: c.Ret = s.T.Count > 0 ? Eval(s.T, c) : null; return Flow.Return;
            case "RETURN": c.Status = s.T.Count > 0 ? (int)SqlType.ToLong(Eval(s.T, c) ?? 0L) : 0; return Flow.Return;
            case "DECLARE": Declare(s.T, c); return Flow.Next;
            case "SETVAR":
                {
                    var name = s.T[0].T;
                    var op = s.T[1].T;
                    var expr = s.T.GetRange(2, s.T.Count - 2);
                    if (op.Length == 2) expr = [new(TK.Var, name), new(TK.Op, op[..1]), new(TK.LP, "("), .. expr, new(TK.RP, ")")];
                    c.Sc.Set(name, Eval(expr, c));
                    return Flow.Next;
                }
            case "SETOPT":
                // Only SET NOCOUNT has an effect here. Any other SET option is accepted and
                // ignored, while SQL Server applies it to the session.
                if (s.T.Count >= 2 && s.T[0].Is("NOCOUNT")) NoCount = s.T[1].Is("ON");
                return Flow.Next;
            case "USE":
                {
                    var old = Database;
                    Use(s.T[0].T);
                    c.Db = Database;
                    w.EnvChange(1, Database, old);
                    return Flow.Next;
                }
            case "CREATEDB":
                Server.CreateDatabase(s.T[0].T);
                SchemaOf(s.T[0].T);
                return Flow.Next;
            case "BEGINTRAN": BeginTran(w); return Flow.Next;
            case "COMMIT": CommitTran(w); return Flow.Next;
            case "ROLLBACK": RollbackTran(w); return Flow.Next;
            case "TRY":
                try { return Run(s.A, c, w); }
                catch (SqlError e) when (e.Number != 0)
                {
                    CaughtError = e; LastError = e.Number;
                    return Run(s.B, c, w);
                }
            case "RAISERROR" or "THROW": Raise(s, c, w); return Flow.Next;
            case "PRINT": w.Message(false, 0, 1, 0, SqlType.ToStr(Eval(s.T, c) ?? ""), c.Proc ?? ""); return Flow.Next;
            case "EXEC": Exec(s.T, c, w); return Flow.Next;
            case "KILL": Server.Killed[(int)SqlType.ToLong(Eval(s.T, c))] = true; return Flow.Next;
            case "MODULE": CreateModule(s.T, c); return Flow.Next;
            case "VIEW": CreateView(s.T, c, w); return Flow.Next;
            default: return Flow.Next;
        }
    }

    void Declare(List<Tok> t, Ctx c)
    {
        foreach (var (a, b) in Lexer.SplitCommas(t, 0, t.Count))
        {
            var name = t[a].T;
            int j = a + 1;
            if (j < b && t[j].Is("AS")) j++;
            if (t[j].Is("TABLE"))
            {
                var tt = new List<Tok> { new(TK.Word, "CREATE"), new(TK.Word, "TABLE"), new(TK.Var, name) };
                tt.AddRange(t.GetRange(j + 1, b - j - 1));
                Sql(tt, c, null);
                c.Sc.TableVars.Add(name);
                continue;
            }
            // DECLARE … CURSOR raises error 102 here. SQL Server supports cursor variables.
            if (t[j].Is("CURSOR")) throw new SqlError(102, "Cursors are not supported by the stand-in.", 15);
            int eq = j;
            while (eq < b && !t[eq].IsOp("=")) eq++;
            var type = SqlType.Parse(string.Concat(t.Skip(j).Take(eq - j).Select(x => x.T))) ?? throw new SqlError(2715, $"Column, parameter, or variable: cannot find data type {t[j].T}.", 16);
            c.Sc.Declare(name, type);
            if (eq < b) c.Sc.Set(name, Eval(t.GetRange(eq + 1, b - eq - 1), c));
        }
    }

    void DropTableVars(Scope sc)
    {
        foreach (var tv in sc.TableVars) try { Raw($"DROP TABLE IF EXISTS temp.\"{tv}\""); } catch { }
        sc.TableVars.Clear();
    }

    void Raise(Stmt s, Ctx c, TdsWriter w)
    {
        var t = s.T;
        if (s.Kind == "THROW")
        {
            if (t.Count == 0) throw CaughtError ?? new SqlError(10704, "To rethrow an error, a THROW statement must be used inside a CATCH block.", 16);
            var p = Lexer.SplitCommas(t, 0, t.Count);
            object V(int n) => Eval(t.GetRange(p[n].from, p[n].to - p[n].from), c);
            // THROW's error number is used as given. SQL Server rejects numbers below 50000 with
            // its own error.
            throw new SqlError((int)SqlType.ToLong(V(0)), SqlType.ToStr(V(1)), 16, (byte)SqlType.ToLong(V(2))) { Proc = c.Proc ?? "" };
        }
        int lp = t.FindIndex(k => k.K == TK.LP);
        int rp = Lexer.Close(t, lp);
        var args = Lexer.SplitCommas(t, lp + 1, rp).Select(p => Eval(t.GetRange(p.from, p.to - p.from), c)).ToList();
        var msg = args[0] is string m ? Format(m, args.Skip(3).ToList()) : $"Error {args[0]} raised.";
        int sev = args.Count > 1 ? (int)SqlType.ToLong(args[1]) : 16;
        byte state = args.Count > 2 ? (byte)SqlType.ToLong(args[2]) : (byte)1;
        // A numeric msg_id is raised as is, with the text "Error n raised.". SQL Server looks the
        // number up in sys.messages, uses the stored text, and fails if the number is not there.
        int number = args[0] is string ? 50000 : (int)SqlType.ToLong(args[0]);
        if (sev <= 10) { w.Message(false, number, state, (byte)sev, msg, c.Proc ?? ""); return; }
        // Severities 19 to 25 are raised without any check. SQL Server requires WITH LOG and
        // sysadmin rights for them, and from severity 20 it also closes the connection.
        throw new SqlError(number, msg, (byte)Math.Min(sev, 25), state) { Proc = c.Proc ?? "" };
    }

    /// <summary>RAISERROR's printf-style message: %s, %d, %i, %u, %%.</summary>
    static string Format(string fmt, List<object> a)
    {
        int n = 0;
        // Flags, width and precision are matched but ignored, and %x, %X and %o print the
        // argument's plain text. SQL Server's RAISERROR pads, truncates, and prints those in
        // hexadecimal or octal.
        return System.Text.RegularExpressions.Regex.Replace(fmt, @"%%|%[-+ #0]*\d*(\.\d+)?(l|h|I64)?[sdiuxXoc]", m => m.Value == "%%" ? "%" : n < a.Count ? SqlType.ToStr(a[n++] ?? "(null)") : "(null)");
    }

    void Exec(List<Tok> t, Ctx c, TdsWriter w)
    {
        if (t.Count > 0 && t[0].K == TK.LP)
        {
            var sql = SqlType.ToStr(Eval(t.GetRange(1, Lexer.Close(t, 0) - 1), c) ?? "");
            var inner = new Ctx { Db = c.Db, InProc = c.InProc, Proc = c.Proc };
            try { RunList(Parser.ParseBatch(Lexer.Lex(sql)), inner, w); } finally { DropTableVars(inner.Sc); }
            return;
        }
        string ret = null;
        int i = 0;
        if (t.Count > 2 && t[0].K == TK.Var && t[1].IsOp("=")) { ret = t[0].T; i = 2; }
        string name;
        if (t[i].K == TK.Var) { name = SqlType.ToStr(c.Sc.Get(t[i].T)?.Value ?? ""); i++; }
        else
        {
            int st = i;
            i++;
            while (i + 1 < t.Count && t[i].K == TK.Dot) { i++; if (t[i].K == TK.Dot) continue; i++; }
            name = string.Concat(t.Skip(st).Take(i - st).Select(k => k.K == TK.Quoted ? "[" + k.T.Replace("]", "]]") + "]" : k.T));
        }
        var args = new List<Arg>();
        var outVars = new List<(Arg, string)>();
        foreach (var (a, b) in Lexer.SplitCommas(t, i, t.Count))
        {
            int s = a;
            string pname = "";
            if (b - a >= 3 && t[a].K == TK.Var && t[a + 1].IsOp("=")) { pname = t[a].T; s = a + 2; }
            int e = b;
            bool output = t[e - 1].Is("OUTPUT") || t[e - 1].Is("OUT");
            if (output) e--;
            var expr = t.GetRange(s, e - s);
            var arg = new Arg(pname, SqlType.NVarCharMax, null, output) { Expr = expr };
            if (expr is [{ K: TK.Word } d] && d.Is("DEFAULT")) { }
            else if (expr is [{ K: TK.Var } v] && c.Sc.Get(v.T) is { } var) { arg.Type = var.Type; arg.Value = var.Value; if (output) outVars.Add((arg, v.T)); }
            else { arg.Value = Eval(expr, c); if (arg.Value != null) arg.Type = SqlType.OfValue(arg.Value); }
            args.Add(arg);
        }
        int status = CallProcedure(name, args, w, c.Db);
        foreach (var (arg, v) in outVars) c.Sc.Set(v, arg.Value);
        if (ret != null) c.Sc.Set(ret, (long)status);
    }

    void CreateModule(List<Tok> t, Ctx c)
    {
        var m = Module.Parse(t, c.Db);
        bool alter = t[0].Is("ALTER") || t[1].Is("OR");
        var key = c.Db + "|" + m.Name;
        if (!alter && Server.Modules.ContainsKey(key)) throw new SqlError(2714, $"There is already an object named '{m.Name}' in the database.", 16);
        // kept as CREATE text in the database, so it survives a restart
        var text = string.Join(" ", new[] { "CREATE" }.Concat(t.Skip(t[1].Is("OR") ? 3 : 1).Select(k => k.K switch { TK.Quoted => "[" + k.T.Replace("]", "]]") + "]", _ => k.T })));
        var schema = SchemaOf(c.Db);
        var st = Prepare($"INSERT OR REPLACE INTO \"{schema}\".__modules (name, kind, definition) VALUES (?, ?, ?)", out _);
        raw.sqlite3_bind_text(st, 1, m.Name); raw.sqlite3_bind_text(st, 2, m.Kind); raw.sqlite3_bind_text(st, 3, text);
        Step(st);
        Server.Modules[key] = m;
    }

    void CreateView(List<Tok> t, Ctx c, TdsWriter w)
    {
        int v = t.FindIndex(k => k.Is("VIEW"));
        int asAt = t.FindIndex(v, k => k.Is("AS"));
        var nameParts = t.GetRange(v + 1, asAt - v - 1);
        var name = nameParts.Last(k => k.IsName).T;
        var schema = SchemaOf(c.Db);
        if (!t[0].Is("CREATE") || t[1].Is("OR")) Raw($"DROP VIEW IF EXISTS \"{schema}\".\"{name}\"");
        var rw = new Rewrite(this, c.Sc, c.Db) { ViewDb = c.Db };
        var body = rw.Run(t.GetRange(asAt + 1, t.Count - asAt - 1));
        try { RunSql($"CREATE VIEW \"{schema}\".\"{name}\" AS {body}", rw, c, w, null); }
        catch (SqlError e) when (e.Message.Contains("cannot reference objects in database")) { KeepCrossView(c.Db, name, t.GetRange(asAt + 1, t.Count - asAt - 1)); return; }
        ViewTakesUpdate(schema, name);
    }

    // ---- SQL statements --------------------------------------------------------------------------------------

    /// <summary>Runs one statement: rewritten to SQLite, result sets sent (or captured), row counts noted.</summary>
    ResultSet Sql(List<Tok> t, Ctx c, TdsWriter w, bool capture = false)
    {
        if (t.Count >= 3 && t[0].Is("DROP") && t[1].U is "PROCEDURE" or "PROC" or "FUNCTION")
        {
            int n = 2;
            bool ifExists = t[n].Is("IF") && t[n + 1].Is("EXISTS");
            if (ifExists) n += 2;
            var name = t.Skip(n).Last(k => k.IsName).T;
            if (!Server.Modules.TryRemove(c.Db + "|" + name, out _) && !ifExists)
                throw new SqlError(3701, $"Cannot drop the {t[1].T.ToLowerInvariant()} '{name}', because it does not exist or you do not have permission.", 11);
            var st = Prepare($"DELETE FROM \"{SchemaOf(c.Db)}\".__modules WHERE name = ?", out _);
            raw.sqlite3_bind_text(st, 1, name);
            Step(st);
            return null;
        }
        var rw = new Rewrite(this, c.Sc, c.Db);
        var sql = rw.Run(t);
        var r = RunSql(sql, rw, c, w, capture ? new ResultSet() : null);
        if (rw.IdentityNote != null && t.Count > 2 && t[0].Is("CREATE"))
        {
            // the declared type of an identity column that SQLite keeps as INTEGER
            var parts = t.Skip(2).TakeWhile(k => k.K != TK.LP).Where(k => k.IsName).Select(k => k.T).ToList();
            var db = parts.Count >= 3 ? parts[^3] : c.Db;
            var table = (parts.Count >= 2 && !parts[^2].Equals("dbo", StringComparison.OrdinalIgnoreCase) && parts.Count == 2 ? parts[^2] + "_" : "") + parts[^1];
            var bits = rw.IdentityNote.Split('|');
            var st = Prepare($"INSERT OR REPLACE INTO \"{SchemaOf(db)}\".__identity (tbl, col, type) VALUES (?, ?, ?)", out _);
            raw.sqlite3_bind_text(st, 1, table); raw.sqlite3_bind_text(st, 2, bits[0]); raw.sqlite3_bind_text(st, 3, bits[1]);
            Step(st);
            Server.IdentityTypes[SchemaOf(db) + "|" + table + "|" + bits[0]] = bits[1];
        }
        return r;
    }

    /// <summary>
    /// MERGE t USING (VALUES …) AS i (cols) ON … WHEN NOT MATCHED THEN INSERT (…) VALUES (…) [OUTPUT …], as EF Core
    /// sends it to insert several rows: one INSERT … RETURNING per source row, the outputs sent as one result set.
    /// </summary>
    void Merge(List<Tok> t, Ctx c, TdsWriter w)
    {
        int u = t.FindIndex(k => k.Is("USING"));
        int when = t.FindIndex(k => k.Is("WHEN"));
        // Only a VALUES source with one WHEN NOT MATCHED THEN INSERT clause is accepted. SQL
        // Server's MERGE also allows WHEN MATCHED and NOT MATCHED BY SOURCE clauses, with UPDATE
        // or DELETE.
        if (u < 0 || when < 0 || !t[u + 2].Is("VALUES") || t.Count(k => k.Is("WHEN")) > 1 || !t[when + 1].Is("NOT"))
            throw new SqlError(102, "Only MERGE … USING (VALUES …) … WHEN NOT MATCHED THEN INSERT is supported by the stand-in.", 15);
        var target = t.GetRange(1, u - 1).Where(k => !k.Is("INTO")).ToList();
        int src = Lexer.Close(t, u + 1);
        var rows = Lexer.SplitCommas(t, u + 3, src).Select(r => Lexer.SplitCommas(t, r.from + 1, r.to - 1).Select(v => t.GetRange(v.from, v.to - v.from)).ToList()).ToList();
        int a = src + 1 + (t[src + 1].Is("AS") ? 1 : 0);
        var alias = t[a].T;
        int cl = Lexer.Close(t, a + 1);
        var cols = Lexer.SplitCommas(t, a + 2, cl).Select(x => t[x.from].T).ToList();
        int ins = t.FindIndex(when, k => k.Is("INSERT"));
        int output = t.FindIndex(when, k => k.Is("OUTPUT"));
        var insert = t.GetRange(ins + 1, (output < 0 ? t.Count : output) - ins - 1);
        var outList = output < 0 ? null : t.GetRange(output + 1, t.Count - output - 1).Where(k => k.K != TK.Semi).ToList();
        List<Tok> Subst(List<Tok> x, List<List<Tok>> row)
        {
            var r = new List<Tok>();
            for (int i = 0; i < x.Count; i++)
            {
                if (i + 2 < x.Count && x[i].T.Equals(alias, StringComparison.OrdinalIgnoreCase) && x[i].IsName && x[i + 1].K == TK.Dot)
                {
                    int ci = cols.FindIndex(n => n.Equals(x[i + 2].T, StringComparison.OrdinalIgnoreCase));
                    if (ci >= 0) { r.Add(new(TK.LP, "(")); r.AddRange(row[ci]); r.Add(new(TK.RP, ")")); i += 2; continue; }
                }
                r.Add(x[i]);
            }
            return r;
        }
        ResultSet all = null;
        foreach (var row in rows)
        {
            var stmt = new List<Tok> { new(TK.Word, "INSERT"), new(TK.Word, "INTO") };
            stmt.AddRange(target);
            stmt.AddRange(Subst(insert, row));
            if (outList != null) { stmt.Add(new(TK.Word, "OUTPUT")); stmt.AddRange(Subst(outList, row)); }
            var rs = Sql(stmt, c, null, outList != null);
            if (rs == null) continue;
            all ??= new ResultSet { Cols = rs.Cols };
            all.Rows.AddRange(rs.Rows);
        }
        RowCount = rows.Count;
        if (all == null || w == null) return;
        w.ColMetadata(all.Cols);
        foreach (var row in all.Rows) w.Row(all.Cols, row);
        w.Done(c.InProc ? (byte)0xFF : (byte)0xFD, TdsWriter.DoneMore | TdsWriter.DoneCount, TdsWriter.CmdInsert, all.Rows.Count);
    }

    object Eval(List<Tok> expr, Ctx c)
    {
        var r = Sql([new(TK.Word, "SELECT"), .. expr], c, null, true);
        return r.Rows.Count > 0 ? r.Rows[0][0] : null;
    }

    bool Cond(List<Tok> cond, Ctx c)
    {
        var r = Sql([new(TK.Word, "SELECT"), new(TK.Word, "CASE"), new(TK.Word, "WHEN"), new(TK.LP, "("), .. cond, new(TK.RP, ")"),
            new(TK.Word, "THEN"), new(TK.Num, "1"), new(TK.Word, "ELSE"), new(TK.Num, "0"), new(TK.Word, "END")], c, null, true);
        return r.Rows.Count > 0 && r.Rows[0][0] is long l && l == 1;
    }

    internal sqlite3_stmt Prepare(string sql, out string tail)
    {
        int rc = raw.sqlite3_prepare_v2(Db, sql, out var st, out tail);
        if (rc != 0) throw MapError(raw.sqlite3_errmsg(Db).utf8_to_string(), sql);
        return st;
    }

    void Step(sqlite3_stmt st)
    {
        try
        {
            int rc = raw.sqlite3_step(st);
            if (rc != raw.SQLITE_DONE && rc != raw.SQLITE_ROW) throw MapError(raw.sqlite3_errmsg(Db).utf8_to_string(), null);
        }
        finally { raw.sqlite3_finalize(st); }
    }

    ResultSet RunSql(string sql, Rewrite rw, Ctx c, TdsWriter w, ResultSet capture)
    {
        while (!string.IsNullOrWhiteSpace(sql))
        {
            var st = Prepare(sql, out var tail);
            if (st.IsInvalid || st == null) break;
            try
            {
                Bind(st, c);
                int cols = raw.sqlite3_column_count(st);
                var verb = sql.TrimStart().Split(' ', 2)[0].ToUpperInvariant();
                ushort cmd = verb switch { "INSERT" or "REPLACE" => TdsWriter.CmdInsert, "UPDATE" => TdsWriter.CmdUpdate, "DELETE" => TdsWriter.CmdDelete, _ => TdsWriter.CmdSelect };
                byte done = c.InProc ? (byte)0xFF : (byte)0xFD;
                if (cols == 0)
                {
                    int rc = raw.sqlite3_step(st);
                    if (rc != raw.SQLITE_DONE && rc != raw.SQLITE_ROW) throw MapError(raw.sqlite3_errmsg(Db).utf8_to_string(), sql);
                    if (cmd != TdsWriter.CmdSelect)
                    {
                        RowCount = raw.sqlite3_changes(Db);
                        if (!NoCount && w != null) w.Done(done, TdsWriter.DoneMore | TdsWriter.DoneCount, cmd, RowCount);
                    }
                    else RowCount = 0;
                }
                else
                {
                    var rs = capture ?? new ResultSet();
                    rs.Rows.Clear();
                    while (true)
                    {
                        int rc = raw.sqlite3_step(st);
                        if (rc == raw.SQLITE_DONE) break;
                        if (rc != raw.SQLITE_ROW) throw MapError(raw.sqlite3_errmsg(Db).utf8_to_string(), sql);
                        var row = new object[cols];
                        for (int i = 0; i < cols; i++)
                            row[i] = raw.sqlite3_column_type(st, i) switch
                            {
                                raw.SQLITE_INTEGER => raw.sqlite3_column_int64(st, i),
                                raw.SQLITE_FLOAT => raw.sqlite3_column_double(st, i),
                                raw.SQLITE_TEXT => raw.sqlite3_column_text(st, i).utf8_to_string(),
                                raw.SQLITE_BLOB => raw.sqlite3_column_blob(st, i).ToArray(),
                                _ => null
                            };
                        rs.Rows.Add(row);
                        if ((rs.Rows.Count & 1023) == 0 && Cancelled) throw new SqlError(0, "cancelled", 0);
                    }
                    RowCount = rs.Rows.Count;
                    rs.Cols = Columns(st, rw, rs.Rows);
                    if (rw?.Assign != null)
                    {
                        if (rs.Rows.Count > 0) for (int i = 0; i < rw.Assign.Count && i < cols; i++) c.Sc.Set(rw.Assign[i], rs.Rows[^1][i]);
                    }
                    else if (capture == null && w != null)
                    {
                        w.ColMetadata(rs.Cols);
                        foreach (var row in rs.Rows)
                        {
                            long pos = w.Buf.Position;
                            try { w.Row(rs.Cols, row); }
                            catch { w.Buf.SetLength(pos); throw; }
                        }
                        w.Done(done, (ushort)(TdsWriter.DoneMore | (NoCount && cmd != TdsWriter.CmdSelect ? 0 : TdsWriter.DoneCount)), cmd, rs.Rows.Count);
                    }
                    if (capture != null) return capture;
                }
            }
            finally { raw.sqlite3_finalize(st); }
            sql = tail;
        }
        return capture;
    }

    void Bind(sqlite3_stmt st, Ctx c)
    {
        int n = raw.sqlite3_bind_parameter_count(st);
        for (int i = 1; i <= n; i++)
        {
            var name = raw.sqlite3_bind_parameter_name(st, i).utf8_to_string();
            var v = c.Sc.Get(name) ?? throw new SqlError(137, $"Must declare the scalar variable \"{name}\".", 15);
            switch (v.Value)
            {
                case null: raw.sqlite3_bind_null(st, i); break;
                case long l: raw.sqlite3_bind_int64(st, i, l); break;
                case double d: raw.sqlite3_bind_double(st, i, d); break;
                case byte[] b: raw.sqlite3_bind_blob(st, i, b); break;
                default: raw.sqlite3_bind_text(st, i, SqlType.ToStr(v.Value)); break;
            }
        }
    }

    /// <summary>Result column types: declared type, else the CAST/CONVERT target, else the stored values.</summary>
    List<Col> Columns(sqlite3_stmt st, Rewrite rw, List<object[]> rows)
    {
        int n = raw.sqlite3_column_count(st);
        var cols = new List<Col>(n);
        for (int i = 0; i < n; i++)
        {
            var name = raw.sqlite3_column_name(st, i).utf8_to_string() ?? "";
            var decl = raw.sqlite3_column_decltype(st, i).utf8_to_string();
            SqlType t = null;
            if (decl != null && decl.Equals("INTEGER", StringComparison.OrdinalIgnoreCase))
            {
                var key = raw.sqlite3_column_database_name(st, i).utf8_to_string() + "|" + raw.sqlite3_column_table_name(st, i).utf8_to_string() + "|" + raw.sqlite3_column_origin_name(st, i).utf8_to_string();
                if (Server.IdentityTypes.TryGetValue(key, out var it)) t = SqlType.Parse(it);
            }
            t ??= SqlType.Parse(decl);
            var casts = rw?.CastTypes;
            if (t == null && casts != null)
            {
                string ct = null;
                if (rw.StarAt < 0) { if (i < casts.Count) ct = casts[i]; }
                else if (i < rw.StarAt) ct = casts[i];
                else if (n - i <= casts.Count - 1 - rw.StarAt) ct = casts[casts.Count - (n - i)];
                t = SqlType.Parse(ct);
            }
            if (t == null)
            {
                SqlType guess = null;
                foreach (var row in rows)
                {
                    if (row[i] == null) continue;
                    var g = SqlType.OfValue(row[i]);
                    guess = guess == null || guess.Name == g.Name ? g : guess.IsNumeric && g.IsNumeric ? (guess.Name == "FLOAT" || g.Name == "FLOAT" ? SqlType.Float : SqlType.BigInt) : SqlType.NVarCharMax;
                }
                t = guess ?? SqlType.Int;
            }
            if (t.IsString && t.Len >= 0 && rows.Any(r => r[i] is string s && s.Length > 4000)) t = SqlType.Of(t.Name);
            cols.Add(new Col(name, t));
        }
        return cols;
    }

    SqlError MapError(string msg, string sql)
    {
        string Tail(string p) => msg[(msg.IndexOf(p, StringComparison.Ordinal) + p.Length)..].Trim();
        if (msg.StartsWith("no such table:")) return new SqlError(208, $"Invalid object name '{Tail(":")}'.", 16);
        if (msg.StartsWith("no such view:")) return new SqlError(3701, $"Cannot drop the view '{Tail(":")}', because it does not exist or you do not have permission.", 11);
        if (msg.StartsWith("no such column:")) return new SqlError(207, $"Invalid column name '{Tail(":")}'.", 16);
        if (msg.StartsWith("no such function:")) return new SqlError(195, $"'{Tail(":")}' is not a recognized built-in function name.", 15);
        if (msg.StartsWith("UNIQUE constraint failed:"))
        {
            var tc = Tail(":").Split(',')[0].Trim().Split('.');
            // Every unique violation is reported as error 2627 on a primary key named PK_table.
            // SQL Server gives 2601 for a unique index and names the actual constraint.
            return new SqlError(2627, $"Violation of PRIMARY KEY constraint 'PK_{tc[0]}'. Cannot insert duplicate key in object 'dbo.{tc[0]}'.", 14);
        }
        if (msg.StartsWith("NOT NULL constraint failed:"))
        {
            var tc = Tail(":").Split('.');
            return new SqlError(515, $"Cannot insert the value NULL into column '{tc[^1]}', table '{tc[0]}'; column does not allow nulls. INSERT fails.", 16);
        }
        if (msg.Contains("FOREIGN KEY constraint failed") || msg.StartsWith("CHECK constraint failed")) return new SqlError(547, $"The statement conflicted with a constraint ({msg}).", 16);
        if (msg.Contains("already exists")) return new SqlError(2714, $"There is already an object named {msg.Split(' ')[1]} in the database.", 16);
        if (msg.Contains("syntax error") || msg.Contains("incomplete input"))
        {
            var near = System.Text.RegularExpressions.Regex.Match(msg, "near \"(.*)\"").Groups[1].Value;
            return new SqlError(102, $"Incorrect syntax near '{near}'. (stand-in: {msg} in: {sql})", 15);
        }
        if (msg.Contains("database is locked")) return new SqlError(1222, "Lock request time out period exceeded.", 16);
        if (msg == "interrupted") return new SqlError(0, "cancelled", 0);
        return new SqlError(8180, $"Statement could not be prepared. (stand-in: {msg}{(sql != null ? " in: " + sql : "")})", 16);
    }
}
