// Stand-in for SQL Server: CROSS APPLY / OUTER APPLY, which SQLite does not have. The applied source (a subquery, an
// inline table function the names pass has already put in its place, or OPENJSON(json) WITH (col type, …)) may refer
// to the tables before it, so it cannot stay in FROM: each reference alias.col becomes a scalar subquery on the source
// (its first row, cast to the column's type where the source casts it), and CROSS APPLY keeps only the rows for which
// the source has a row (JOIN … ON EXISTS). Exact where the source gives at most one row for each row before it, as the
// project's queries do (the tasks bag, sel_pret_lista).
namespace SqlServerStandIn;

static class Apply
{
    public static void Run(List<Tok> t)
    {
        for (int i = 0; i + 2 < t.Count; i++)
        {
            if (!(t[i].Is("CROSS") || t[i].Is("OUTER")) || !t[i + 1].Is("APPLY")) continue;
            int s = i + 2, e;
            List<Tok> source;
            var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (t[s].Is("OPENJSON") && t[s + 1].K == TK.LP)
            {
                int rp = Lexer.Close(t, s + 1);
                e = rp + 1;
                if (e >= t.Count || !t[e].Is("WITH")) throw new SqlError(102, "OPENJSON without WITH is not supported by the stand-in.", 15);
                int wr = Lexer.Close(t, e + 1);
                source = OpenJson(t.GetRange(s + 2, rp - s - 2), t, e + 2, wr, types);
                e = wr + 1;
            }
            else if (t[s].K == TK.LP)
            {
                e = Lexer.Close(t, s) + 1;
                source = t.GetRange(s, e - s);
                CastTypes(source, types);
            }
            else throw new SqlError(102, $"APPLY {t[s].T} is not supported by the stand-in.", 15);
            if (e < t.Count && t[e].Is("AS")) e++;
            string alias = t[e].T;
            e++;

            var r = new List<Tok>();
            for (int k = 0; k < t.Count; k++)
            {
                if (k == i)
                {
                    // CROSS APPLY keeps the rows the source has a row for; OUTER APPLY keeps all
                    if (t[i].Is("CROSS"))
                        r.AddRange([new(TK.Word, "JOIN"), new(TK.LP, "("), new(TK.Word, "SELECT"), new(TK.Num, "1"), new(TK.RP, ")"), new(TK.Word, "AS"),
                            new(TK.Quoted, "__apply_" + alias), new(TK.Word, "ON"), new(TK.Word, "EXISTS"), new(TK.LP, "("), new(TK.Word, "SELECT"),
                            new(TK.Num, "1"), new(TK.Word, "FROM"), .. source, new(TK.RP, ")")]);
                    k = e - 1;
                    continue;
                }
                if (k + 2 < t.Count && t[k].IsName && t[k].T.Equals(alias, StringComparison.OrdinalIgnoreCase) && t[k + 1].K == TK.Dot && t[k + 2].IsName
                    && (k == 0 || t[k - 1].K != TK.Dot))
                {
                    string col = t[k + 2].T;
                    List<Tok> value = [new(TK.LP, "("), new(TK.Word, "SELECT"), new(TK.Quoted, col), new(TK.Word, "FROM"), .. source, new(TK.Word, "LIMIT"), new(TK.Num, "1"), new(TK.RP, ")")];
                    if (types.TryGetValue(col, out var type))
                        value = [new(TK.Word, "CAST"), new(TK.LP, "("), .. value, new(TK.Word, "AS"), .. Lexer.Lex(type), new(TK.RP, ")")];
                    r.AddRange(value);
                    // a select item that is the bare reference keeps the column's name (alias = alias.col has its own)
                    if (InSelectList(t, k) && !(k > 0 && t[k - 1].IsOp("=")) && (k + 3 >= t.Count || t[k + 3].K is TK.Comma or TK.RP or TK.Semi || t[k + 3].Is("FROM") || t[k + 3].Is("INTO")))
                        r.AddRange([new(TK.Word, "AS"), new(TK.Quoted, col)]);
                    k += 2;
                    continue;
                }
                r.Add(t[k]);
            }
            t.Clear();
            t.AddRange(r);
            i = -1;
        }
    }

    /// <summary>OPENJSON(json) WITH (col type ['$.path'], …): one row per element of an array, one for an object.</summary>
    static List<Tok> OpenJson(List<Tok> json, List<Tok> t, int from, int to, Dictionary<string, string> types)
    {
        var r = new List<Tok> { new(TK.LP, "("), new(TK.Word, "SELECT") };
        foreach (var (a, b) in Lexer.SplitCommas(t, from, to))
        {
            string col = t[a].T;
            int te = b;
            string path = "'$." + col + "'";
            if (t[b - 1].K == TK.Str) { path = t[b - 1].T; te--; }
            string type = string.Concat(t.Skip(a + 1).Take(te - a - 1).Select(k => k.T));
            types[col] = type;
            if (r.Count > 2) r.Add(new(TK.Comma, ","));
            r.AddRange([new(TK.Word, "CAST"), new(TK.LP, "("), new(TK.Word, "json_extract"), new(TK.LP, "("), new(TK.Word, "value"), new(TK.Comma, ","),
                new(TK.Str, path), new(TK.RP, ")"), new(TK.Word, "AS"), .. Lexer.Lex(type), new(TK.RP, ")"), new(TK.Word, "AS"), new(TK.Quoted, col)]);
        }
        List<Tok> J() => [new(TK.LP, "("), .. json, new(TK.RP, ")")];
        r.AddRange([new(TK.Word, "FROM"), new(TK.Word, "json_each"), new(TK.LP, "("), new(TK.Word, "CASE"), new(TK.Word, "json_type"), .. J(),
            new(TK.Word, "WHEN"), new(TK.Str, "'array'"), new(TK.Word, "THEN"), .. J(), new(TK.Word, "WHEN"), new(TK.Str, "'object'"), new(TK.Word, "THEN"),
            new(TK.Word, "json_array"), new(TK.LP, "("), new(TK.Word, "json"), .. J(), new(TK.RP, ")"), new(TK.Word, "END"), new(TK.RP, ")"), new(TK.RP, ")")]);
        return r;
    }

    /// <summary>The columns of a subquery's select list that are CAST at their top: name → type.</summary>
    static void CastTypes(List<Tok> q, Dictionary<string, string> types)
    {
        int sel = q.FindIndex(k => k.Is("SELECT"));
        if (sel < 0) return;
        int end = sel + 1;
        for (int d = 0; end < q.Count; end++)
        {
            if (q[end].K == TK.LP) d++;
            else if (q[end].K == TK.RP) { if (d == 0) break; d--; }
            else if (d == 0 && q[end].Is("FROM")) break;
        }
        foreach (var (a, b) in Lexer.SplitCommas(q, sel + 1, end))
        {
            if (!q[a].Is("CAST") || b - a < 4 || !q[b - 2].Is("AS") || Lexer.Close(q, a + 1) != b - 3) continue;
            int asAt = -1;
            for (int j = a + 2, d = 0; j < b - 3; j++) { if (q[j].K == TK.LP) d++; else if (q[j].K == TK.RP) d--; else if (d == 0 && q[j].Is("AS")) asAt = j; }
            if (asAt > 0) types[q[b - 1].T] = string.Concat(q.Skip(asAt + 1).Take(b - 4 - asAt).Select(k => k.T));
        }
    }

    /// <summary>Whether t[k] is an item of a select list (a SELECT comes before it at its own depth, before any clause).</summary>
    static bool InSelectList(List<Tok> t, int k)
    {
        for (int j = k - 1, d = 0; j >= 0; j--)
        {
            if (t[j].K == TK.RP) d++;
            else if (t[j].K == TK.LP) { if (d == 0) return false; d--; }
            else if (d == 0 && t[j].Is("SELECT")) return true;
            else if (d == 0 && t[j].K == TK.Word && t[j].U is "FROM" or "WHERE" or "ON" or "JOIN" or "SET" or "VALUES" or "BY" or "HAVING") return false;
        }
        return false;
    }
}
