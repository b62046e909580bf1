// Stand-in for SQL Server: rewrites one T-SQL statement into SQLite text. Each rewrite is a small, separate
// entry: Regexes (text patterns, strings masked), Renames (function names) and Passes (token passes).
// Add a rewrite by adding a row to one of these lists.
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

sealed class Rewrite
{
    // ---- extension points ------------------------------------------------------------------------------

    /// <summary>Text rewrites on a statement whose string literals are masked; applied first.</summary>
    public static readonly List<(Regex pattern, string replacement)> Regexes =
    [
        (new(@"\bCURRENT_TIMESTAMP\b", RegexOptions.IgnoreCase), "GETDATE()"),
        (new(@"\bTRUNCATE\s+TABLE\b", RegexOptions.IgnoreCase), "DELETE FROM"),
        (new(@"\b(TEXTIMAGE_ON|ON)\s+\[?PRIMARY\]?(?!\s+KEY)", RegexOptions.IgnoreCase), ""),
        (new(@"\b(NON)?CLUSTERED\b", RegexOptions.IgnoreCase), ""),
        (new(@"\bNOT\s+FOR\s+REPLICATION\b|\bROWGUIDCOL\b", RegexOptions.IgnoreCase), ""),
        (new(@"\bOPTION\s*\([^()]*\)", RegexOptions.IgnoreCase), ""),
    ];

    /// <summary>T-SQL function name → SQLite function name (functions the stand-in registers keep their name).</summary>
    public static readonly Dictionary<string, string> Renames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ISNULL"] = "IFNULL", ["CEILING"] = "CEIL", ["LEFT"] = "__left", ["RIGHT"] = "__right", ["SUBSTRING"] = "substr",
        ["SCOPE_IDENTITY"] = "last_insert_rowid", ["TRY_CAST"] = "__trycast", ["TRY_CONVERT"] = "__trycast",
        ["JSON_VALUE"] = "json_extract", ["STRING_AGG"] = "group_concat",
    };

    /// <summary>Token passes, in order. Each gets the rewrite (context, outputs) and the token list.</summary>
    public static readonly List<(string name, Action<Rewrite, List<Tok>> pass)> Passes =
    [
        ("dbname", (r, t) => { for (int i = 0; i + 2 < t.Count; i++) if (t[i].Is("DB_NAME") && t[i + 1].K == TK.LP && t[i + 2].K == TK.RP) { t.RemoveRange(i, 3); t.Insert(i, new(TK.Str, Lexer.Quote(r.Db))); } }),
        ("updatefrom", (r, t) => UpdateFrom(t)),
        ("names", (r, t) => r.Names(t)),
        ("maintenance", (r, t) => r.Maintenance(t)),
        ("sysvars", (r, t) => r.SysVars(t)),
        ("apply", (r, t) => Apply.Run(t)),
        ("hints", (r, t) => DropWithGroups(t)),
        ("createtable", (r, t) => r.CreateTable(t)),
        ("createindex", (r, t) => CreateIndex(t)),
        ("top", (r, t) => Top(t)),
        ("output", (r, t) => Output(t)),
        ("selectlist", (r, t) => r.SelectLists(t)),
        ("dateplus", (r, t) => DatePlus(t)),
        ("concat", (r, t) => r.Concat(t)),
        ("datepart", (r, t) => DatePartWords(t)),
        ("cast", (r, t) => Casts(t)),
        ("renames", (r, t) => { for (int i = 0; i + 1 < t.Count; i++) if (t[i].K == TK.Word && t[i + 1].K == TK.LP && Renames.TryGetValue(t[i].T, out var n)) t[i] = new(TK.Word, n); }),
        ("default", (r, t) => DefaultCalls(t)),
    ];

    // ---- context and results ---------------------------------------------------------------------------

    public readonly Session S;
    public readonly Scope Sc;
    public string Db;              // the database unqualified names belong to
    public string ViewDb;          // inside CREATE VIEW/TRIGGER of this database: its own names stay unqualified
    public List<string> CastTypes; // per item of the outer select list: the CAST/CONVERT target type, else null
    public int StarAt = -1;        // index of a * item in the outer select list
    public List<string> Assign;    // SELECT @v = …: the variables, in order
    public string IdentityNote;    // CREATE TABLE: "table|column|type" of a non-INT identity column

    public Rewrite(Session s, Scope sc, string db) { S = s; Sc = sc; Db = db; }

    public string Run(List<Tok> toks)
    {
        // Through the Regexes rows, TRUNCATE TABLE becomes DELETE FROM, which leaves SQLite's
        // AUTOINCREMENT counter as it was, so the next identity continues past the old maximum,
        // where SQL Server's TRUNCATE resets it to the seed; ON [PRIMARY], CLUSTERED,
        // NONCLUSTERED, NOT FOR REPLICATION, ROWGUIDCOL and OPTION (…) hints are deleted and have
        // no effect.
        var t = ApplyRegexes(toks);
        // The renames pass turns SCOPE_IDENTITY into last_insert_rowid, which gives 0 on a
        // connection that has inserted nothing, where SQL Server's SCOPE_IDENTITY gives NULL;
        // JSON_VALUE becomes json_extract, which returns an object or array as JSON text and a
        // number as a number, where JSON_VALUE in lax mode gives NULL for an object or array and
        // returns text otherwise.
        foreach (var (_, pass) in Passes) pass(this, t);
        return Lexer.Render(t);
    }

    static List<Tok> ApplyRegexes(List<Tok> toks)
    {
        var strs = new List<string>();
        var masked = new List<Tok>(toks.Count);
        foreach (var k in toks)
            if (k.K == TK.Str) { masked.Add(new(TK.Word, "__mask" + strs.Count + "__")); strs.Add(k.T); }
            else masked.Add(k);
        var text = string.Join(" ", masked.Select(k => k.K switch { TK.Quoted => "[" + k.T.Replace("]", "]]") + "]", _ => k.T }));
        var orig = text;
        foreach (var (p, rep) in Regexes) text = p.Replace(text, rep);
        if (text == orig) return new List<Tok>(toks);
        return Lexer.Lex(text).Select(k => k.K == TK.Word && k.T.StartsWith("__mask") ? new Tok(TK.Str, strs[int.Parse(k.T[6..^2])]) : k).ToList();
    }

    static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "ON", "JOIN", "INNER", "LEFT", "RIGHT", "OUTER", "FULL", "CROSS", "GROUP", "ORDER", "BY", "HAVING",
        "UNION", "ALL", "EXCEPT", "INTERSECT", "AS", "SET", "VALUES", "INTO", "WHEN", "THEN", "ELSE", "END", "CASE", "IS", "NULL", "IN", "LIKE", "BETWEEN",
        "EXISTS", "RETURN", "LIMIT", "OFFSET", "WITH", "DISTINCT", "TOP", "USING", "OUTPUT", "WHILE", "IF", "PRINT", "APPLY", "PIVOT", "RETURNING"
    };

    // ---- names ------------------------------------------------------------------------------------------

    static readonly HashSet<string> ObjectKeywords = new(StringComparer.OrdinalIgnoreCase) { "FROM", "JOIN", "INTO", "UPDATE", "TABLE", "VIEW", "REFERENCES", "USING", "TRIGGER" };

    /// <summary>Maps [db].[dbo].[obj], db..obj, dbo.obj, schema.obj, #tmp and user functions to SQLite names.</summary>
    void Names(List<Tok> t)
    {
        var ctes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i + 2 < t.Count; i++)
            if ((t[i].Is("WITH") || t[i].K == TK.Comma) && t[i + 1].IsName && (t[i + 2].Is("AS") || t[i + 2].K == TK.LP && i + 3 < t.Count && !t[i + 1].Is("NOLOCK")))
                if (t[i].Is("WITH") || ctes.Count > 0) ctes.Add(t[i + 1].T);
        bool objNext = false, fromList = false, tvf = false;
        int fromDepth = 0, depth = 0;
        for (int i = 0; i < t.Count; i++)
        {
            var k = t[i];
            if (k.K == TK.LP) { depth++; objNext = false; continue; }
            if (k.K == TK.RP) { depth--; if (depth < fromDepth) fromList = false; continue; }
            if (k.K == TK.Word && ObjectKeywords.Contains(k.T) && !(k.Is("UPDATE") && i > 0 && (t[i - 1].Is("ON") || t[i - 1].Is("FOR"))))
            {
                objNext = true;
                tvf = k.Is("FROM") || k.Is("JOIN") || k.Is("USING");
                if (k.Is("FROM") || k.Is("JOIN")) { fromList = true; fromDepth = depth; }
                continue;
            }
            if ((k.Is("DELETE") || k.Is("INSERT")) && i + 1 < t.Count && t[i + 1].IsName && !t[i + 1].Is("FROM") && !t[i + 1].Is("INTO")) { objNext = true; tvf = false; continue; }
            if (k.K == TK.Comma && fromList && depth == fromDepth) { objNext = true; tvf = true; continue; }
            if (k.K == TK.Word && fromList && depth == fromDepth && (k.Is("WHERE") || k.Is("GROUP") || k.Is("ORDER") || k.Is("HAVING") || k.Is("ON") || k.Is("UNION") || k.Is("SET") || k.Is("OUTPUT") || k.Is("LIMIT")))
                fromList = false;
            if (k.K == TK.Temp) { t[i] = new(TK.Quoted, k.T); if (objNext) { t.InsertRange(i, [new(TK.Word, "temp"), new(TK.Dot, ".")]); i += 2; } objNext = false; continue; }
            if (k.K == TK.Var && objNext) { t[i] = new(TK.Quoted, k.T); t.InsertRange(i, [new(TK.Word, "temp"), new(TK.Dot, ".")]); i += 2; objNext = false; continue; }
            if (!k.IsName) { objNext = false; continue; }
            if (k.K == TK.Word && Keywords.Contains(k.T) && !objNext) continue;
            // a dotted name: collect its parts ("" for the empty part of db..obj)
            int st = i, j = i;
            var parts = new List<string> { k.T };
            while (j + 1 < t.Count && t[j + 1].K == TK.Dot)
            {
                if (j + 2 < t.Count && t[j + 2].IsName) { parts.Add(t[j + 2].T); j += 2; }
                else if (j + 2 < t.Count && t[j + 2].K == TK.Dot) { parts.Add(""); j += 1; }
                else if (j + 2 < t.Count && t[j + 2].IsOp("*")) break;
                else break;
            }
            bool call = j + 1 < t.Count && t[j + 1].K == TK.LP && (!objNext || tvf);
            List<Tok> rep = null;
            if (call && parts.Count >= 2)
            {
                var (db, _, name) = Split(parts);
                var m = S.Server.FindModule(db ?? Db, name);
                if (m is { Kind: "FUNCTION" }) { int close = Lexer.Close(t, j + 1); rep = Functions(m, t, j + 1, close, objNext); j = close; }
                else throw new SqlError(4121, $"Cannot find either column \"{parts[0]}\" or the user-defined function or aggregate \"{string.Join(".", parts)}\", or the name is ambiguous.", 16);
            }
            else if (objNext && !ctes.Contains(k.T) && !call)
            {
                var (db, schema, name) = Split(parts);
                if (parts.Count == 2 && parts[0].Equals("sys", StringComparison.OrdinalIgnoreCase) || parts.Count == 2 && parts[0].Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))
                    rep = [new(TK.Quoted, parts[0].ToLowerInvariant() + "_" + name.ToLowerInvariant())];
                else
                {
                    // A schema other than dbo is joined into the name, so sales.Orders becomes
                    // sales_Orders and meets a dbo table named sales_Orders, which SQL Server
                    // keeps apart.
                    if (schema != null) name = schema + "_" + name;
                    rep = Qualified(db ?? Db, name);
                }
            }
            else if (!objNext && parts.Count >= 3)
            {
                // dbo.table.column, or db.dbo.table.column
                if (parts[0].Equals("dbo", StringComparison.OrdinalIgnoreCase)) rep = NameToks(parts.Skip(1));
                else if (parts.Count == 4 && (parts[1] == "" || parts[1].Equals("dbo", StringComparison.OrdinalIgnoreCase)))
                    rep = [.. Qualified(parts[0], parts[2]), new(TK.Dot, "."), new(TK.Quoted, parts[3])];
            }
            objNext = false;
            if (rep != null) { t.RemoveRange(st, j - st + 1); t.InsertRange(st, rep); i = st + rep.Count - 1; }
            else if (call && parts.Count == 1) { }
            else i = j;
            // skip an alias and table hints so a following comma in a FROM list is seen
        }
    }

    static (string db, string schema, string name) Split(List<string> p)
    {
        static string S(string s) => s == "" || s.Equals("dbo", StringComparison.OrdinalIgnoreCase) ? null : s;
        return p.Count switch
        {
            1 => (null, null, p[0]),
            2 => (null, S(p[0]), p[1]),
            3 => (p[0], S(p[1]), p[2]),
            _ => (p[^3], S(p[^2]), p[^1]),
        };
    }

    static List<Tok> NameToks(IEnumerable<string> parts)
    {
        var r = new List<Tok>();
        foreach (var p in parts) { if (r.Count > 0) r.Add(new(TK.Dot, ".")); r.Add(new(TK.Quoted, p)); }
        return r;
    }

    List<Tok> Qualified(string db, string name)
    {
        if (S.CrossView(db, name) is { } view) return view;
        if (ViewDb != null && db.Equals(ViewDb, StringComparison.OrdinalIgnoreCase)) return [new(TK.Quoted, name)];
        return [new(TK.Quoted, S.SchemaOf(db, name)), new(TK.Dot, "."), new(TK.Quoted, name)];
    }

    /// <summary>A user function call becomes its body with the arguments in place of the parameters.</summary>
    List<Tok> Functions(Module m, List<Tok> t, int lp, int rp, bool inFrom)
    {
        var args = Lexer.SplitCommas(t, lp + 1, rp).Select(a => t.GetRange(a.from, a.to - a.from)).ToList();
        var body = m.InlineBody(this);
        var r = new List<Tok> { new(TK.LP, "(") };
        foreach (var k in body)
        {
            int pi = k.K == TK.Var ? m.Params.FindIndex(p => p.Name.Equals(k.T, StringComparison.OrdinalIgnoreCase)) : -1;
            if (pi < 0) { r.Add(k); continue; }
            // Each occurrence of a parameter receives its own copy of the argument's tokens, so an
            // argument such as NEWID() used twice in the body is evaluated twice and gives two
            // values, whereas SQL Server evaluates each argument once per call.
            var a = pi < args.Count && !(args[pi].Count == 1 && args[pi][0].Is("DEFAULT")) ? args[pi] : m.Params[pi].Default ?? [new(TK.Word, "NULL")];
            r.Add(new(TK.LP, "(")); r.AddRange(a); r.Add(new(TK.RP, ")"));
        }
        r.Add(new(TK.RP, ")"));
        if (inFrom) r.Add(new(TK.Quoted, m.Name));
        // the body was written for the function's own database
        var inner = new Rewrite(S, Sc, m.Db) { ViewDb = ViewDb };
        inner.Names(r);
        return r;
    }

    // ---- small passes ------------------------------------------------------------------------------------

    void SysVars(List<Tok> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            if (t[i].K != TK.Var || !t[i].T.StartsWith("@@")) continue;
            // @@FETCH_STATUS is always -1 here, so WHILE @@FETCH_STATUS = 0 never runs its body,
            // where SQL Server gives 0 after a successful FETCH; @@VERSION and @@SERVERNAME are
            // fixed strings, and any other @@ name, such as @@DATEFIRST or @@LANGUAGE, raises
            // error 137 here though SQL Server defines it.
            t[i] = t[i].T.ToUpperInvariant() switch
            {
                "@@ROWCOUNT" => new(TK.Num, S.RowCount.ToString()),
                "@@IDENTITY" => new(TK.Word, "last_insert_rowid()"),
                "@@TRANCOUNT" => new(TK.Num, S.TranCount.ToString()),
                "@@ERROR" => new(TK.Num, S.LastError.ToString()),
                "@@SPID" => new(TK.Num, S.Spid.ToString()),
                "@@VERSION" => new(TK.Str, "'Microsoft SQL Server 2022 (stand-in on SQLite)'"),
                "@@SERVERNAME" or "@@SERVICENAME" => new(TK.Str, "'STANDIN'"),
                "@@FETCH_STATUS" => new(TK.Num, "-1"),
                _ => throw new SqlError(137, $"Must declare the scalar variable \"{t[i].T}\".", 15)
            };
        }
    }

    /// <summary>ALTER INDEX ALL ON t REBUILD → REINDEX t. (BACKUP DATABASE is a statement of its own: Backup.cs.)</summary>
    void Maintenance(List<Tok> t)
    {
        if (t.Count > 5 && t[0].Is("ALTER") && t[1].Is("INDEX") && t[2].Is("ALL") && t[3].Is("ON"))
        {
            var parts = t.Skip(4).TakeWhile(k => !k.Is("REBUILD") && !k.Is("REORGANIZE")).Where(k => k.IsName).Select(k => k.T).ToList();
            var (db, schema, name) = Split(parts);
            t.Clear();
            t.AddRange([new(TK.Word, "REINDEX"), .. Qualified(db ?? Db, schema == null ? name : schema + "_" + name)]);
        }
    }

    /// <summary>UPDATE a SET a.c = … FROM t a [INNER] JOIN u b ON x … WHERE w → UPDATE t AS a SET c = … FROM u b, … WHERE (x) AND … (w)
    /// (SQLite's UPDATE … FROM; inner joins only).</summary>
    static void UpdateFrom(List<Tok> t)
    {
        if (t.Count < 6 || !t[0].Is("UPDATE") || !t[1].IsName || !t[2].Is("SET")) return;
        var alias = t[1].T;
        int depth = 0, from = -1, where = t.Count;
        for (int i = 3; i < t.Count; i++)
        {
            if (t[i].K == TK.LP) depth++;
            else if (t[i].K == TK.RP) depth--;
            else if (depth == 0 && from < 0 && t[i].Is("FROM")) from = i;
            else if (depth == 0 && from > 0 && t[i].Is("WHERE")) { where = i; break; }
        }
        if (from < 0) return;
        int Name(int a) { int e = a + 1; while (e < where && (t[e].K == TK.Dot || t[e].IsName && t[e - 1].K == TK.Dot)) e++; return e; }
        int end = Name(from + 1), at = end < where && t[end].Is("AS") ? end + 1 : end;
        if (at >= where || !t[at].IsName || !t[at].T.Equals(alias, StringComparison.OrdinalIgnoreCase)) return;
        var joined = new List<Tok>();
        var conds = new List<List<Tok>>();
        int k = at + 1;
        while (k < where)
        {
            if (t[k].Is("INNER")) k++;
            if (!t[k].Is("JOIN")) return;
            int n = Name(k + 1), on = n < where && t[n].Is("AS") ? n + 2 : n + 1;
            if (on >= where || !t[on].Is("ON")) return;
            if (joined.Count > 0) joined.Add(new(TK.Comma, ","));
            joined.AddRange(t.GetRange(k + 1, on - k - 1));
            int c = on + 1;
            for (int d = 0; c < where && !(d == 0 && (t[c].Is("INNER") || t[c].Is("JOIN") || t[c].Is("LEFT") || t[c].Is("RIGHT") || t[c].Is("CROSS") || t[c].Is("FULL"))); c++)
                d += t[c].K == TK.LP ? 1 : t[c].K == TK.RP ? -1 : 0;
            conds.Add(t.GetRange(on + 1, c - on - 1));
            k = c;
        }
        if (where < t.Count) conds.Add(t.GetRange(where + 1, t.Count - where - 1));
        var r = new List<Tok> { t[0] };
        r.AddRange(t.GetRange(from + 1, end - from - 1));
        r.Add(new(TK.Word, "AS"));
        r.Add(t[1]);
        r.Add(t[2]);
        for (int i = 3; i < from; i++)
            if (i + 2 < from && t[i].IsName && t[i].T.Equals(alias, StringComparison.OrdinalIgnoreCase) && t[i + 1].K == TK.Dot && (i == 3 || t[i - 1].K == TK.Comma)) i++;
            else r.Add(t[i]);
        if (joined.Count > 0) { r.Add(new(TK.Word, "FROM")); r.AddRange(joined); }
        for (int i = 0; i < conds.Count; i++)
        {
            r.Add(new(TK.Word, i == 0 ? "WHERE" : "AND"));
            r.Add(new(TK.LP, "(")); r.AddRange(conds[i]); r.Add(new(TK.RP, ")"));
        }
        t.Clear();
        t.AddRange(r);
    }

    /// <summary>Drops table hints and index options: WITH (NOLOCK), WITH (PAD_INDEX = OFF, …).</summary>
    static void DropWithGroups(List<Tok> t)
    {
        for (int i = 0; i + 1 < t.Count; i++)
            if (t[i].Is("WITH") && t[i + 1].K == TK.LP) { int c = Lexer.Close(t, i + 1); t.RemoveRange(i, c - i + 1); i--; }
    }

    /// <summary>A date function's value plus or minus a number: that many days later or earlier (GETDATE() + 1 is tomorrow).</summary>
    static void DatePlus(List<Tok> t)
    {
        for (int i = 1; i + 1 < t.Count; i++)
        {
            if (!(t[i].IsOp("+") || t[i].IsOp("-")) || t[i - 1].K != TK.RP) continue;
            int s = UnitStart(t, i - 1), e = UnitEnd(t, i + 1);
            if (t[s].K != TK.Word || t[s].U is not ("GETDATE" or "SYSDATETIME" or "GETUTCDATE" or "DATEADD")) continue;
            List<Tok> rep = [new(TK.Word, "DATEADD"), new(TK.LP, "("), new(TK.Word, "day"), new(TK.Comma, ","), new(TK.Op, t[i].T), new(TK.LP, "("),
                .. t.GetRange(i + 1, e - i), new(TK.RP, ")"), new(TK.Comma, ","), .. t.GetRange(s, i - s), new(TK.RP, ")")];
            t.RemoveRange(s, e - s + 1);
            t.InsertRange(s, rep);
            i = s;
        }
    }

    static void DatePartWords(List<Tok> t)
    {
        for (int i = 0; i + 2 < t.Count; i++)
            if (t[i].K == TK.Word && t[i + 1].K == TK.LP && t[i + 2].K == TK.Word && t[i].U is "DATEADD" or "DATEDIFF" or "DATEPART" or "DATENAME" or "DATEDIFF_BIG" or "DATETRUNC")
                t[i + 2] = new(TK.Str, Lexer.Quote(t[i + 2].T));
    }

    /// <summary>CAST(x AS type) and CONVERT(type, x[, style]) → __cast(x, 'type'[, style]).</summary>
    static void Casts(List<Tok> t)
    {
        for (int i = 0; i + 1 < t.Count; i++)
        {
            if (t[i].K != TK.Word || t[i + 1].K != TK.LP) continue;
            var u = t[i].U;
            if (u is not ("CAST" or "CONVERT" or "TRY_CAST" or "TRY_CONVERT")) continue;
            int rp = Lexer.Close(t, i + 1);
            List<Tok> expr, style = null;
            string type;
            if (u.EndsWith("CAST"))
            {
                int d = 0, asAt = -1;
                for (int j = i + 2; j < rp; j++) { if (t[j].K == TK.LP) d++; else if (t[j].K == TK.RP) d--; else if (d == 0 && t[j].Is("AS")) asAt = j; }
                if (asAt < 0) throw new SqlError(102, "Incorrect syntax near 'CAST'.", 15);
                expr = t.GetRange(i + 2, asAt - i - 2);
                type = TypeText(t, asAt + 1, rp);
            }
            else
            {
                var parts = Lexer.SplitCommas(t, i + 2, rp);
                type = TypeText(t, parts[0].from, parts[0].to);
                expr = t.GetRange(parts[1].from, parts[1].to - parts[1].from);
                if (parts.Count > 2) style = t.GetRange(parts[2].from, parts[2].to - parts[2].from);
            }
            var rep = new List<Tok> { new(TK.Word, u.StartsWith("TRY") ? "__trycast" : "__cast"), new(TK.LP, "(") };
            rep.AddRange(expr);
            rep.Add(new(TK.Comma, ",")); rep.Add(new(TK.Str, Lexer.Quote(type)));
            if (style != null) { rep.Add(new(TK.Comma, ",")); rep.AddRange(style); }
            rep.Add(new(TK.RP, ")"));
            t.RemoveRange(i, rp - i + 1);
            t.InsertRange(i, rep);
        }
    }

    static string TypeText(List<Tok> t, int from, int to) => string.Concat(t.Skip(from).Take(to - from).Select(k => k.T)).ToUpperInvariant();

    /// <summary>DEFAULT getdate() → DEFAULT (getdate()): SQLite wants an expression default in parentheses.</summary>
    static void DefaultCalls(List<Tok> t)
    {
        for (int i = 0; i + 2 < t.Count; i++)
            if (t[i].Is("DEFAULT") && t[i + 1].K == TK.Word && t[i + 2].K == TK.LP)
            {
                int c = Lexer.Close(t, i + 2);
                t.Insert(c + 1, new(TK.RP, ")")); t.Insert(i + 1, new(TK.LP, "("));
            }
    }

    /// <summary>End (exclusive) of the query a SELECT at index i belongs to, at that depth.</summary>
    static int QueryEnd(List<Tok> t, int i)
    {
        int d = 0;
        for (int j = i; j < t.Count; j++)
        {
            if (t[j].K == TK.LP) d++;
            else if (t[j].K == TK.RP) { if (d == 0) return j; d--; }
            else if (d == 0 && (t[j].K == TK.Semi || t[j].Is("UNION") || t[j].Is("EXCEPT") || t[j].Is("INTERSECT"))) return j;
        }
        return t.Count;
    }

    /// <summary>TOP (n) → LIMIT n; OFFSET n ROWS FETCH NEXT m ROWS ONLY → LIMIT m OFFSET n.</summary>
    static void Top(List<Tok> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            if (t[i].Is("TOP") && i > 0 && (t[i - 1].Is("SELECT") || t[i - 1].Is("DISTINCT") || t[i - 1].Is("ALL")))
            {
                int sel = i - 1; while (!t[sel].Is("SELECT")) sel--;
                int end = i + 1;
                List<Tok> n;
                if (t[i + 1].K == TK.LP) { end = Lexer.Close(t, i + 1); n = t.GetRange(i + 2, end - i - 2); end++; }
                else { n = [t[i + 1]]; end = i + 2; }
                if (end < t.Count && t[end].Is("PERCENT")) throw new SqlError(102, "TOP … PERCENT is not supported by the stand-in.", 15);
                // WITH TIES is dropped, so exactly n rows come back here even when further rows
                // tie with the last one in the ORDER BY, which SQL Server would also return.
                if (end + 1 < t.Count && t[end].Is("WITH") && t[end + 1].Is("TIES")) end += 2;
                t.RemoveRange(i, end - i);
                int qe = QueryEnd(t, sel + 1);
                var lim = new List<Tok> { new(TK.Word, "LIMIT"), new(TK.LP, "(") };
                lim.AddRange(n); lim.Add(new(TK.RP, ")"));
                t.InsertRange(qe, lim);
            }
            else if (t[i].Is("TOP") && i > 0 && (t[i - 1].Is("UPDATE") || t[i - 1].Is("DELETE")))
                throw new SqlError(102, $"{t[i - 1].U} TOP is not supported by the stand-in.", 15);
            else if (t[i].Is("OFFSET") && i + 2 < t.Count && (t[i + 2].Is("ROWS") || t[i + 2].Is("ROW") || t[i + 2].K == TK.LP))
            {
                int a = i + 1, ae = a + 1;
                if (t[a].K == TK.LP) ae = Lexer.Close(t, a) + 1;
                var off = t.GetRange(a, ae - a);
                int j = ae + 1; // past ROWS
                List<Tok> fetch = [new(TK.Num, "-1")];
                if (j < t.Count && t[j].Is("FETCH"))
                {
                    int b = j + 2, be = b + 1;
                    if (t[b].K == TK.LP) be = Lexer.Close(t, b) + 1;
                    fetch = t.GetRange(b, be - b);
                    j = be + 2; // ROWS ONLY
                }
                t.RemoveRange(i, j - i);
                var rep = new List<Tok> { new(TK.Word, "LIMIT") };
                rep.AddRange(fetch); rep.Add(new(TK.Word, "OFFSET")); rep.AddRange(off);
                t.InsertRange(i, rep);
            }
        }
    }

    /// <summary>OUTPUT INSERTED.x, DELETED.y → RETURNING x, y at the end of the statement.</summary>
    static void Output(List<Tok> t)
    {
        if (t.Count == 0 || !(t[0].Is("INSERT") || t[0].Is("UPDATE") || t[0].Is("DELETE"))) return;
        int d = 0;
        for (int i = 0; i < t.Count; i++)
        {
            if (t[i].K == TK.LP) d++; else if (t[i].K == TK.RP) d--;
            if (d != 0 || !t[i].Is("OUTPUT")) continue;
            int e = i + 1, dd = 0;
            for (; e < t.Count; e++)
            {
                if (t[e].K == TK.LP) dd++; else if (t[e].K == TK.RP) dd--;
                if (dd == 0 && (t[e].Is("VALUES") || t[e].Is("SELECT") || t[e].Is("DEFAULT") || t[e].Is("WHERE") || t[e].Is("FROM") || t[e].K == TK.Semi)) break;
                if (dd == 0 && t[e].Is("INTO")) throw new SqlError(102, "OUTPUT … INTO is not supported by the stand-in.", 15);
            }
            var list = t.GetRange(i + 1, e - i - 1);
            for (int k = 0; k + 1 < list.Count; k++)
                if ((list[k].Is("INSERTED") || list[k].Is("DELETED")) && list[k + 1].K == TK.Dot) { list.RemoveRange(k, 2); k--; }
            t.RemoveRange(i, e - i);
            int end = t.Count; while (end > 0 && t[end - 1].K == TK.Semi) end--;
            // SQLite's RETURNING reports an updated row as it stands after the UPDATE, so
            // DELETED.x, with its prefix removed, yields the new value here, where SQL Server's
            // OUTPUT gives the old one.
            t.InsertRange(end, [new(TK.Word, "RETURNING"), .. list]);
            return;
        }
    }

    /// <summary>alias = expr → expr AS alias; SELECT @v = expr → the variable list; notes CAST types of the outer select list.</summary>
    void SelectLists(List<Tok> t)
    {
        bool outer = true;
        for (int i = 0; i < t.Count; i++)
        {
            if (!t[i].Is("SELECT")) continue;
            int st = i + 1;
            if (st < t.Count && (t[st].Is("DISTINCT") || t[st].Is("ALL"))) st++;
            int d = 0, end = st;
            for (; end < t.Count; end++)
            {
                if (t[end].K == TK.LP) d++;
                else if (t[end].K == TK.RP) { if (d == 0) break; d--; }
                else if (d == 0 && (t[end].K == TK.Semi || t[end].K == TK.Word && t[end].U is "FROM" or "INTO" or "WHERE" or "GROUP" or "HAVING" or "ORDER" or "UNION" or "EXCEPT" or "INTERSECT" or "LIMIT" or "FOR" or "OPTION")) break;
            }
            var items = Lexer.SplitCommas(t, st, end);
            bool isOuter = outer && (i == 0 || t.Take(i).All(k => k.K != TK.LP) && !t[0].Is("INSERT"));
            outer = false;
            if (isOuter) CastTypes = [];
            for (int n = items.Count - 1; n >= 0; n--)
            {
                var (a, b) = items[n];
                if (b - a >= 3 && (t[a].IsName || t[a].K is TK.Str or TK.Var) && t[a + 1].IsOp("="))
                {
                    if (t[a].K == TK.Var)
                    {
                        (Assign ??= []).Insert(0, t[a].T);
                        t.RemoveRange(a, 2);
                    }
                    else
                    {
                        var alias = new Tok(TK.Quoted, t[a].K == TK.Str ? Lexer.Unquote(t[a].T) : t[a].T);
                        t.Insert(b, new(TK.Word, "AS")); t.Insert(b + 1, alias);
                        t.RemoveRange(a, 2);
                    }
                }
            }
            if (!isOuter) continue;
            // recompute items after the edits and note the CAST types
            end = st; d = 0;
            for (; end < t.Count; end++)
            {
                if (t[end].K == TK.LP) d++;
                else if (t[end].K == TK.RP) { if (d == 0) break; d--; }
                else if (d == 0 && (t[end].K == TK.Semi || t[end].K == TK.Word && t[end].U is "FROM" or "INTO" or "WHERE" or "GROUP" or "HAVING" or "ORDER" or "UNION" or "EXCEPT" or "INTERSECT" or "LIMIT" or "FOR" or "OPTION")) break;
            }
            items = Lexer.SplitCommas(t, st, end);
            for (int n = 0; n < items.Count; n++)
            {
                var (a, b) = items[n];
                if (t[b - 1].IsOp("*")) StarAt = n;
                // the expression without a trailing alias
                if (b - a >= 3 && t[b - 2].Is("AS")) b -= 2;
                else if (b - a >= 2 && t[b - 1].IsName && !t[b - 1].Is("END") && (t[b - 2].K is TK.RP or TK.Quoted or TK.Str or TK.Num or TK.Var || t[b - 2].IsName && !Keywords.Contains(t[b - 2].T))) b--;
                var ct = ItemType(t, a, b);
                CastTypes.Add(ct);
            }
        }
    }

    /// <summary>The type an expression t[a..b) shows by itself: a CAST/CONVERT target, a variable's type, the first branch of CASE/IIF/ISNULL.</summary>
    string ItemType(List<Tok> t, int a, int b)
    {
        if (a >= b) return null;
        if (t[a].K == TK.Var && b == a + 1) return Sc?.Get(t[a].T)?.Type.ToString();
        if (t[a].K == TK.LP && Lexer.Close(t, a) == b - 1) return ItemType(t, a + 1, b - 1);
        if (t[a].Is("CASE"))
        {
            int d = 0, th = -1;
            for (int j = a + 1; j < b; j++)
            {
                if (t[j].K == TK.LP || t[j].Is("CASE")) d++;
                else if (t[j].K == TK.RP || t[j].Is("END") && d > 0) d--;
                else if (d == 0 && t[j].Is("THEN")) th = j + 1;
                else if (d == 0 && th > 0 && (t[j].Is("WHEN") || t[j].Is("ELSE") || t[j].Is("END"))) return ItemType(t, th, j);
            }
            return null;
        }
        if (t[a].K != TK.Word || a + 1 >= b || t[a + 1].K != TK.LP || Lexer.Close(t, a + 1) != b - 1) return null;
        int rp = b - 1;
        var u = t[a].U;
        if (u is "CAST" or "TRY_CAST")
        {
            int dd = 0, asAt = -1;
            for (int j = a + 2; j < rp; j++) { if (t[j].K == TK.LP) dd++; else if (t[j].K == TK.RP) dd--; else if (dd == 0 && t[j].Is("AS")) asAt = j; }
            return asAt > 0 ? TypeText(t, asAt + 1, rp) : null;
        }
        var p = Lexer.SplitCommas(t, a + 2, rp);
        if (u is "CONVERT" or "TRY_CONVERT") return TypeText(t, p[0].from, p[0].to);
        if (u is "ISNULL" or "COALESCE" && p.Count > 0) return ItemType(t, p[0].from, p[0].to);
        if (u == "IIF" && p.Count == 3) return ItemType(t, p[1].from, p[1].to);
        return null;
    }

    // ---- + between strings → || ----------------------------------------------------------------------------

    static readonly HashSet<string> StringFuncs = new(StringComparer.OrdinalIgnoreCase)
    {
        "LTRIM", "RTRIM", "TRIM", "LEFT", "RIGHT", "SUBSTRING", "REPLACE", "UPPER", "LOWER", "STR", "FORMAT", "CONCAT", "CHAR", "NCHAR", "SPACE",
        "REPLICATE", "QUOTENAME", "STUFF", "DB_NAME", "CONCAT_WS", "STRING_AGG", "NEWID", "ERROR_MESSAGE", "OBJECT_NAME", "HOST_NAME", "APP_NAME", "SUSER_SNAME", "REVERSE"
    };
    static readonly HashSet<string> PassFuncs = new(StringComparer.OrdinalIgnoreCase) { "ISNULL", "COALESCE", "IIF", "NULLIF", "IFNULL" };

    void Concat(List<Tok> t)
    {
        var depth = new int[t.Count];
        for (int i = 0, d = 0; i < t.Count; i++) { if (t[i].K == TK.RP) d--; depth[i] = d; if (t[i].K == TK.LP) d++; }
        var stringy = new HashSet<int>(); // indexes of LP tokens whose group is a string
        var plus = new List<int>();
        for (int i = 1; i < t.Count; i++)
            if (t[i].IsOp("+") && IsOperandEnd(t[i - 1])) plus.Add(i);
        if (plus.Count == 0) return;
        // chains of + at one depth, innermost first
        var chains = new List<List<int>>();
        foreach (var p in plus)
        {
            var last = chains.LastOrDefault();
            if (last != null && depth[last[^1]] == depth[p] && UnitEnd(t, last[^1] + 1) == p - 1) last.Add(p);
            else chains.Add([p]);
        }
        foreach (var ch in chains.OrderByDescending(c => depth[c[0]]))
        {
            bool str = IsStringUnit(t, UnitStart(t, ch[0] - 1), ch[0] - 1, stringy);
            foreach (var p in ch) str |= IsStringUnit(t, p + 1, UnitEnd(t, p + 1), stringy);
            // A chain becomes || only when some operand is seen as a string: two varchar columns
            // joined by + are not recognized, so SQLite adds them as numbers where SQL Server
            // concatenates them, and 'a' + 1 becomes 'a' || 1, giving 'a1', where SQL Server fails
            // to convert 'a' to int.
            if (!str) continue;
            foreach (var p in ch) t[p] = new(TK.Op, "||");
            // the group this chain sits in is a string
            for (int j = ch[0]; j >= 0; j--) if (t[j].K == TK.LP && depth[j] == depth[ch[0]] - 1) { stringy.Add(j); break; }
        }
    }

    static bool IsOperandEnd(Tok k) => k.K is TK.Quoted or TK.Str or TK.Num or TK.Var or TK.RP or TK.Temp || k.K == TK.Word && (!Keywords.Contains(k.T) || k.Is("END") || k.Is("NULL"));

    static int UnitStart(List<Tok> t, int e)
    {
        int s = e;
        if (t[e].K == TK.RP)
        {
            int d = 0;
            for (s = e; s >= 0; s--) { if (t[s].K == TK.RP) d++; else if (t[s].K == TK.LP && --d == 0) break; }
            if (s > 0 && t[s - 1].K == TK.Word) s--;
        }
        else if (t[e].Is("END"))
        {
            int d = 0;
            for (s = e; s >= 0; s--) { if (t[s].Is("END")) d++; else if (t[s].Is("CASE") && --d == 0) break; }
        }
        while (s >= 2 && t[s - 1].K == TK.Dot) s -= 2;
        return s;
    }

    static int UnitEnd(List<Tok> t, int s)
    {
        if (s >= t.Count) return t.Count - 1;
        if (t[s].IsOp("-") || t[s].IsOp("+")) s++;
        if (s >= t.Count) return t.Count - 1;
        if (t[s].Is("CASE"))
        {
            int d = 0;
            for (int j = s; j < t.Count; j++) { if (t[j].Is("CASE")) d++; else if (t[j].Is("END") && --d == 0) return j; }
            return t.Count - 1;
        }
        if (t[s].K == TK.LP) return Lexer.Close(t, s);
        if (t[s].K == TK.Word && s + 1 < t.Count && t[s + 1].K == TK.LP) return Lexer.Close(t, s + 1);
        while (s + 2 < t.Count && t[s + 1].K == TK.Dot) s += 2;
        return s;
    }

    bool IsStringUnit(List<Tok> t, int s, int e, HashSet<int> stringy)
    {
        if (s < 0 || e >= t.Count || s > e) return false;
        var k = t[s];
        if (k.K == TK.Str) return s == e;
        if (k.K == TK.Var && s == e) return Sc?.Get(k.T)?.Type.IsString == true;
        if (k.K == TK.LP) return stringy.Contains(s) || e == s + 2 && t[s + 1].K == TK.Str;
        if (k.Is("CASE"))
        {
            for (int j = s; j < e; j++) if ((t[j].Is("THEN") || t[j].Is("ELSE")) && t[j + 1].K == TK.Str) return true;
            return false;
        }
        if (k.K == TK.Word && s + 1 <= e && t[s + 1].K == TK.LP)
        {
            if (StringFuncs.Contains(k.T) || stringy.Contains(s + 1)) return true;
            if (k.U is "CAST" or "CONVERT")
            {
                var text = string.Concat(t.Skip(s).Take(e - s + 1).Select(x => x.T)).ToUpperInvariant();
                return k.U == "CAST" ? Regex.IsMatch(text, @"AS N?(VAR)?CHAR") : Regex.IsMatch(text, @"^CONVERT\(N?(VAR)?CHAR");
            }
            if (PassFuncs.Contains(k.T))
                foreach (var (a, b) in Lexer.SplitCommas(t, s + 2, e))
                    if (b == a + 1 && t[a].K == TK.Str || IsStringUnit(t, a, b - 1, stringy) && UnitEnd(t, a) == b - 1) return true;
        }
        return false;
    }

    // ---- DDL -------------------------------------------------------------------------------------------------

    /// <summary>CREATE TABLE / ALTER TABLE … ADD: T-SQL column definitions → SQLite (IDENTITY, (MAX), collations).</summary>
    void CreateTable(List<Tok> t)
    {
        if (t.Count < 3 || !(t[0].Is("CREATE") || t[0].Is("ALTER")) || !t[1].Is("TABLE")) return;
        int lp = t.FindIndex(k => k.K == TK.LP);
        if (t[0].Is("ALTER"))
        {
            int add = t.FindIndex(k => k.Is("ADD"));
            if (add < 0) return;
            Column(t, add + 1, t.Count);
            return;
        }
        if (lp < 0) return;
        int rp = Lexer.Close(t, lp);
        var items = Lexer.SplitCommas(t, lp + 1, rp);
        string identity = null;
        // walk items backwards so that edits keep earlier indexes valid
        for (int n = items.Count - 1; n >= 0; n--)
        {
            var (a, b) = items[n];
            if (t[a].U is "CONSTRAINT" or "PRIMARY" or "UNIQUE" or "FOREIGN" or "CHECK" or "INDEX") continue;
            var id = Column(t, a, b);
            if (id != null) identity = id;
        }
        if (identity == null) return;
        // the identity column becomes the rowid: drop a table PRIMARY KEY on that column alone
        lp = t.FindIndex(k => k.K == TK.LP); rp = Lexer.Close(t, lp);
        items = Lexer.SplitCommas(t, lp + 1, rp);
        for (int n = items.Count - 1; n >= 0; n--)
        {
            var (a, b) = items[n];
            int pk = -1;
            for (int j = a; j < b; j++) if (t[j].Is("PRIMARY")) pk = j;
            if (pk < 0 || !(t[a].Is("CONSTRAINT") || t[a].Is("PRIMARY"))) continue;
            int cl = t.FindIndex(pk, k => k.K == TK.LP);
            var cols = Lexer.SplitCommas(t, cl + 1, Lexer.Close(t, cl));
            if (cols.Count == 1 && t[cols[0].from].T.Equals(identity, StringComparison.OrdinalIgnoreCase))
                t.RemoveRange(a - 1, b - a + 1); // with the comma before it
        }
    }

    /// <summary>One column definition t[a..b); returns the column's name when it is an IDENTITY column.</summary>
    string Column(List<Tok> t, int a, int b)
    {
        string name = t[a].T;
        int ts = a + 1, te = ts + 1;
        if (te < b && t[te].K == TK.LP) te = Lexer.Close(t, te) + 1;
        var type = TypeText(t, ts, te);
        bool ident = false, collate = false, isChar = SqlType.Parse(type)?.IsString == true && !type.StartsWith("SQL_VARIANT");
        for (int j = b - 1; j >= te; j--)
        {
            if (t[j].Is("IDENTITY"))
            {
                int e = j + 1;
                if (e < t.Count && t[e].K == TK.LP) e = Lexer.Close(t, e) + 1;
                // The IDENTITY seed and increment are discarded, so IDENTITY(100, 10) numbers rows
                // 1, 2, 3 … as SQLite's AUTOINCREMENT does, instead of 100, 110, 120 … as in SQL
                // Server.
                t.RemoveRange(j, e - j); b -= e - j; ident = true;
            }
            else if (t[j].Is("COLLATE"))
            {
                collate = true;
                // SQLite's NOCASE folds only the ASCII letters A to Z, so a _CI collation here
                // still tells 'É' from 'é', which SQL Server's case-insensitive collations treat
                // as equal; any collation without _CI becomes BINARY, so an accent-insensitive
                // _CS_AI one still compares accents here.
                t[j + 1] = new(TK.Word, t[j + 1].T.Contains("_CI", StringComparison.OrdinalIgnoreCase) ? "NOCASE" : "BINARY");
            }
            else if (t[j].Is("SPARSE") || t[j].Is("FILESTREAM")) { t.RemoveAt(j); b--; }
        }
        // (MAX) → (-1): SQLite keeps the declared type, and -1 reads back as MAX
        for (int j = ts; j < te; j++) if (t[j].Is("MAX")) t[j] = new(TK.Num, "-1");
        // A character column without COLLATE gets NOCASE whatever the database's default
        // collation, which in SQL Server decides this instead; SQLite also does not enforce the
        // declared length, so a VARCHAR(10) column stores a longer string that SQL Server rejects
        // with a truncation error.
        if (isChar && !collate) t.InsertRange(te, [new(TK.Word, "COLLATE"), new(TK.Word, "NOCASE")]);
        if (!ident) return null;
        // the identity becomes INTEGER PRIMARY KEY AUTOINCREMENT; a non-INT type is noted for result typing
        for (int j = te; j < b; j++) if (t[j].Is("PRIMARY") && t[j + 1].Is("KEY")) { t.RemoveRange(j, 2); b -= 2; break; }
        t.RemoveRange(ts, te - ts);
        t.InsertRange(ts, [new(TK.Word, "INTEGER"), new(TK.Word, "PRIMARY"), new(TK.Word, "KEY"), new(TK.Word, "AUTOINCREMENT")]);
        var st = SqlType.Parse(type);
        if (st != null && st.Name != "INT") IdentityNote = name + "|" + st;
        return name;
    }

    /// <summary>CREATE INDEX ix ON "db"."t" (…) → CREATE INDEX "db"."ix" ON "t" (…); INCLUDE (…) is dropped.</summary>
    static void CreateIndex(List<Tok> t)
    {
        if (t.Count < 3 || !t[0].Is("CREATE")) return;
        int ix = t.FindIndex(k => k.Is("INDEX"));
        if (ix < 0 || ix > 3) return;
        int on = t.FindIndex(ix, k => k.Is("ON"));
        if (on < 0) return;
        if (on + 3 < t.Count && t[on + 2].K == TK.Dot)
        {
            var schema = t[on + 1];
            t.RemoveRange(on + 1, 2);
            t.InsertRange(ix + 1, [schema, new(TK.Dot, ".")]);
        }
        int inc = t.FindIndex(k => k.Is("INCLUDE"));
        // INCLUDE columns are dropped, so the index holds only its key columns, where SQL Server
        // also stores the included ones at its leaf level.
        if (inc > 0 && inc + 1 < t.Count && t[inc + 1].K == TK.LP) t.RemoveRange(inc, Lexer.Close(t, inc + 1) - inc + 1);
    }
}
