// Stand-in for SQL Server: splits a T-SQL batch into statements and control flow (IF/ELSE, BEGIN/END,
// WHILE, TRY/CATCH, DECLARE, SET, RETURN …), and reads CREATE PROCEDURE/FUNCTION headers.
namespace SqlServerStandIn;

sealed class Stmt
{
    public string Kind;          // SQL, BLOCK, IF, WHILE, DECLARE, SETVAR, SETOPT, RETURN, RAISERROR, THROW, EXEC, USE, BEGINTRAN, COMMIT, ROLLBACK, TRY, MODULE, VIEW, PRINT, BREAK, CONTINUE, NOOP, CREATEDB
    public List<Tok> T = [];     // the statement's tokens (SQL), or its condition/expression
    public Stmt A, B;            // IF: then/else; WHILE: body; TRY: try/catch
    public List<Stmt> Body;      // BLOCK
}

sealed class Parser(List<Tok> t)
{
    int _i;

    static readonly HashSet<string> Starts = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END", "RETURN", "EXEC", "EXECUTE",
        "RAISERROR", "THROW", "WHILE", "PRINT", "USE", "MERGE", "COMMIT", "ROLLBACK", "BREAK", "CONTINUE", "GRANT", "DENY", "REVOKE", "SAVE", "GOTO", "KILL", "BACKUP"
    };

    public static List<Stmt> ParseBatch(List<Tok> toks)
    {
        var p = new Parser(toks);
        var r = new List<Stmt>();
        while (p.Skip() && p._i < toks.Count) r.Add(p.Statement());
        return r;
    }

    bool Skip() { while (_i < t.Count && t[_i].K == TK.Semi) _i++; return true; }
    bool At(string kw, int off = 0) => _i + off < t.Count && t[_i + off].Is(kw);

    Stmt Statement()
    {
        Skip();
        if (_i >= t.Count) return new Stmt { Kind = "NOOP" };
        var k = t[_i];
        switch (k.U)
        {
            case "BEGIN":
                if (At("TRAN", 1) || At("TRANSACTION", 1)) { _i += 2; SkipName(); return new Stmt { Kind = "BEGINTRAN" }; }
                if (At("TRY", 1))
                {
                    _i += 2;
                    var tryB = Block("TRY");
                    if (!(At("BEGIN") && At("CATCH", 1))) throw Syntax("BEGIN CATCH expected");
                    _i += 2;
                    return new Stmt { Kind = "TRY", A = tryB, B = Block("CATCH") };
                }
                _i++;
                return Block(null);
            case "IF":
                {
                    _i++;
                    var cond = Until(StartAtDepth0);
                    var s = new Stmt { Kind = "IF", T = cond, A = Statement() };
                    Skip();
                    if (At("ELSE")) { _i++; s.B = Statement(); }
                    return s;
                }
            case "WHILE": { _i++; var cond = Until(StartAtDepth0); return new Stmt { Kind = "WHILE", T = cond, A = Statement() }; }
            case "ELSE": throw Syntax("ELSE");
            case "END": throw Syntax("END");
            case "DECLARE": _i++; return new Stmt { Kind = "DECLARE", T = SqlUntilEnd("DECLARE") };
            case "SET":
                _i++;
                if (_i < t.Count && t[_i].K == TK.Var) return new Stmt { Kind = "SETVAR", T = SqlUntilEnd("SET") };
                return new Stmt { Kind = "SETOPT", T = SqlUntilEnd("SETOPT") };
            case "RETURN": _i++; return new Stmt { Kind = "RETURN", T = _i < t.Count && !StartAtDepth0(t[_i], 0) && t[_i].K != TK.Semi ? SqlUntilEnd("RETURN") : [] };
            case "RAISERROR" or "THROW" or "PRINT" or "USE" or "GRANT" or "DENY" or "REVOKE" or "GOTO" or "KILL":
                // GRANT, DENY, REVOKE and GOTO become NOOP, so no permission changes and no jump
                // to a label happens, where SQL Server applies the permission or continues at the
                // label.
                _i++; return new Stmt { Kind = k.U is "GRANT" or "DENY" or "REVOKE" or "GOTO" ? "NOOP" : k.U, T = SqlUntilEnd(k.U) };
            case "EXEC" or "EXECUTE": _i++; return new Stmt { Kind = "EXEC", T = SqlUntilEnd("EXEC") };
            case "COMMIT" or "ROLLBACK" or "SAVE":
                _i++;
                if (At("TRAN") || At("TRANSACTION") || At("WORK")) _i++;
                SkipName();
                // SAVE TRANSACTION becomes NOOP, so there is no savepoint for a later ROLLBACK to
                // return to, unlike SQL Server.
                return new Stmt { Kind = k.U == "SAVE" ? "NOOP" : k.U };
            case "BREAK" or "CONTINUE": _i++; return new Stmt { Kind = k.U };
            case "CREATE" or "ALTER":
                {
                    int j = _i + 1;
                    if (j + 1 < t.Count && t[j].Is("OR") && t[j + 1].Is("ALTER")) j += 2;
                    var what = j < t.Count ? t[j].U : "";
                    if (what is "PROCEDURE" or "PROC" or "FUNCTION" or "TRIGGER" or "VIEW")
                    {
                        // The module or view takes every remaining token of the batch, with no
                        // check that it came first in the batch; SQL Server rejects CREATE VIEW,
                        // PROCEDURE or FUNCTION that follows other statements in the same batch.
                        var rest = t.GetRange(_i, t.Count - _i);
                        _i = t.Count;
                        return new Stmt { Kind = what == "VIEW" ? "VIEW" : "MODULE", T = rest };
                    }
                    // ALTER DATABASE becomes NOOP, so its options are not applied as they would be
                    // in SQL Server.
                    if (what == "DATABASE") { bool create = k.Is("CREATE"); _i = j + 1; return new Stmt { Kind = create ? "CREATEDB" : "NOOP", T = SqlUntilEnd("CREATEDB") }; }
                    // Schemas, users, roles and logins are neither created nor altered here, where
                    // SQL Server creates or changes them.
                    if (what == "SCHEMA" || what == "USER" || what == "ROLE" || what == "APPLICATION" || what == "LOGIN") { _i++; return new Stmt { Kind = "NOOP", T = SqlUntilEnd("NOOP") }; }
                    break;
                }
        }
        int st = _i;
        var toks = SqlUntilEnd(k.U);
        return new Stmt { Kind = "SQL", T = toks };
    }

    void SkipName() { if (_i < t.Count && (t[_i].K is TK.Quoted or TK.Var || t[_i].K == TK.Word && !Starts.Contains(t[_i].T))) _i++; }

    Stmt Block(string endWord)
    {
        var b = new Stmt { Kind = "BLOCK", Body = [] };
        while (true)
        {
            Skip();
            if (_i >= t.Count) throw Syntax("END expected");
            if (At("END") && (endWord == null || At(endWord, 1))) { _i += endWord == null ? 1 : 2; return b; }
            b.Body.Add(Statement());
        }
    }

    bool StartAtDepth0(Tok k, int depth) => depth == 0 && k.K == TK.Word && Starts.Contains(k.T);

    List<Tok> Until(Func<Tok, int, bool> stop)
    {
        int d = 0, st = _i, cases = 0;
        for (; _i < t.Count; _i++)
        {
            if (t[_i].K == TK.LP) d++;
            else if (t[_i].K == TK.RP) d--;
            else if (d == 0 && t[_i].Is("CASE")) cases++;
            else if (cases > 0 && d == 0 && (t[_i].Is("END") || t[_i].Is("ELSE"))) { if (t[_i].Is("END")) cases--; }
            else if (stop(t[_i], d)) break;
        }
        return t.GetRange(st, _i - st);
    }

    /// <summary>The tokens of one statement from the current position (the leading keyword included when kind is a SQL verb).</summary>
    List<Tok> SqlUntilEnd(string kind)
    {
        int st = _i, d = 0, cases = 0;
        bool body = false, set = false;
        if (kind is "SELECT" or "INSERT" or "UPDATE" or "DELETE" or "MERGE" or "WITH" or "DROP" or "ALTER" or "CREATE" or "TRUNCATE" or "BACKUP") _i++;
        for (; _i < t.Count; _i++)
        {
            var k = t[_i];
            if (k.K == TK.LP) { d++; continue; }
            if (k.K == TK.RP) { d--; continue; }
            if (d > 0) continue;
            if (k.K == TK.Semi) break;
            if (k.Is("CASE")) { cases++; continue; }
            if (kind == "INSERT" && k.Is("VALUES")) { body = true; continue; }
            if (k.K != TK.Word || !Starts.Contains(k.T)) continue;
            var u = k.U;
            var prev = _i > 0 ? t[_i - 1] : default;
            if (u == "END" && cases > 0) { cases--; continue; }
            if (u == "ELSE" && cases > 0) continue;
            if (kind == "MERGE") continue;
            if (kind != "SETOPT" && (prev.Is("ON") || prev.Is("FOR")) && u is "DELETE" or "UPDATE" or "INSERT") continue; // ON DELETE CASCADE
            if (u == "SELECT" && (prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT"))) continue;
            if (!body && (kind == "INSERT" && u is "SELECT" or "EXEC" or "EXECUTE" || kind == "WITH" && u is "SELECT" or "INSERT" or "UPDATE" or "DELETE" or "MERGE")) { body = true; continue; }
            if (kind == "UPDATE" && u == "SET" && !set) { set = true; continue; }
            if (kind == "ALTER" && u is "DROP" or "ALTER") continue;
            break;
        }
        var r = t.GetRange(st, _i - st);
        if (_i < t.Count && t[_i].K == TK.Semi) _i++;
        return r;
    }

    static SqlError Syntax(string near) => new(102, $"Incorrect syntax near '{near}'.", 15);
}

/// <summary>A stored procedure or function, kept as its CREATE text.</summary>
sealed class Module
{
    public string Kind, Name, Db, ReturnType;
    public List<Param> Params = [];
    public List<Tok> Body;           // after AS
    public List<Stmt> Parsed;

    public sealed class Param { public string Name; public SqlType Type; public List<Tok> Default; public bool Output; }

    public static Module Parse(List<Tok> t, string db)
    {
        int i = 1;
        if (t[i].Is("OR")) i += 2;
        var m = new Module { Db = db, Kind = t[i].U is "PROC" or "PROCEDURE" ? "PROCEDURE" : t[i].U };
        i++;
        // name: [schema.]name
        var parts = new List<string> { t[i].T };
        while (i + 2 < t.Count && t[i + 1].K == TK.Dot) { parts.Add(t[i + 2].T); i += 2; }
        // The schema part is dropped from the name, while SQL Server lets two schemas each hold a
        // module of that name.
        m.Name = parts[^1];
        i++;
        if (m.Kind == "TRIGGER") throw new SqlError(102, "CREATE TRIGGER is not supported by the stand-in.", 15);
        bool paren = i < t.Count && t[i].K == TK.LP;
        int end = paren ? Lexer.Close(t, i) : t.FindIndex(i, k => k.Is("AS") || k.Is("WITH") || k.Is("RETURNS"));
        if (end < 0) throw new SqlError(102, "Incorrect syntax near the end of the CREATE statement: AS expected.", 15);
        foreach (var (a, b) in Lexer.SplitCommas(t, paren ? i + 1 : i, end))
        {
            var p = new Param { Name = t[a].T };
            int j = a + 1;
            if (t[j].Is("AS")) j++;
            int ts = j;
            j++;
            if (j < b && t[j].K == TK.LP) j = Lexer.Close(t, j) + 1;
            // A type text for which SqlType.Parse gives null falls back to NVARCHAR(MAX), where
            // SQL Server reports that the data type cannot be found.
            p.Type = SqlType.Parse(string.Concat(t.Skip(ts).Take(j - ts).Select(x => x.T))) ?? SqlType.NVarCharMax;
            for (; j < b; j++)
            {
                if (t[j].Is("VARYING") || t[j].Is("READONLY") || t[j].Is("NULL")) continue;
                if (t[j].IsOp("="))
                {
                    int e = j + 1;
                    if (t[e].IsOp("-")) e++;
                    p.Default = t.GetRange(j + 1, e - j);
                    j = e;
                }
                else if (t[j].Is("OUT") || t[j].Is("OUTPUT")) p.Output = true;
            }
            m.Params.Add(p);
        }
        i = paren ? end + 1 : end;
        if (i < t.Count && t[i].Is("RETURNS"))
        {
            int asAt = i + 1;
            while (asAt < t.Count && !t[asAt].Is("AS")) asAt++;
            m.ReturnType = string.Concat(t.Skip(i + 1).Take(asAt - i - 1).Select(x => x.T)).ToUpperInvariant();
            i = asAt;
        }
        while (i < t.Count && !t[i].Is("AS")) i++; // WITH EXECUTE AS …, RECOMPILE
        m.Body = t.GetRange(i + 1, t.Count - i - 1);
        return m;
    }

    /// <summary>The expression (scalar function) or query (inline table function) that replaces a call.</summary>
    public List<Tok> InlineBody(Rewrite _)
    {
        var b = Body;
        int s = 0, e = b.Count;
        if (b.Count > 0 && b[0].Is("BEGIN")) { s = 1; e = b.FindLastIndex(k => k.Is("END")); }
        while (s < e && b[s].K == TK.Semi) s++;
        if (s < e && !b[s].Is("RETURN") && Kind == "FUNCTION" && SqlType.Parse(ReturnType) != null)
            return Lexer.Lex($"CAST(__udf({Lexer.Quote(Db)}, {Lexer.Quote(Name)}{string.Concat(Params.Select(p => ", " + p.Name))}) AS {ReturnType})");
        if (s >= e || !b[s].Is("RETURN")) throw new SqlError(102, $"Function '{Name}': only a body that is one RETURN is supported by the stand-in.", 15);
        s++;
        while (e > s && b[e - 1].K == TK.Semi) e--;
        return b.GetRange(s, e - s);
    }
}
