// Stand-in for SQL Server: views as SQL Server has them, where SQLite's differ. A view of all the columns
// of one table (SELECT * FROM t [WHERE …]) takes UPDATE (an INSTEAD OF trigger made with it writes that
// table by its key). A view that
// names another database can only be a TEMP view in SQLite, one connection's: its T-SQL is kept in its
// database (table __views) and made on each connection that names it, as temp."db.view".
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using SQLitePCL;

namespace SqlServerStandIn;

sealed partial class Session
{
    // "database file|view" → the view's T-SQL body; a file's views are read once, when first named
    static readonly ConcurrentDictionary<string, string> CrossViews = new(StringComparer.OrdinalIgnoreCase);
    static readonly ConcurrentDictionary<string, bool> CrossViewsRead = new(StringComparer.OrdinalIgnoreCase);

    List<object[]> Query(string sql, params string[] args)
    {
        var st = Prepare(sql, out _);
        try
        {
            for (int i = 0; i < args.Length; i++) raw.sqlite3_bind_text(st, i + 1, args[i]);
            var rows = new List<object[]>();
            while (raw.sqlite3_step(st) == raw.SQLITE_ROW)
                rows.Add([.. Enumerable.Range(0, raw.sqlite3_column_count(st)).Select(i => (object)raw.sqlite3_column_text(st, i).utf8_to_string())]);
            return rows;
        }
        finally { raw.sqlite3_finalize(st); }
    }

    /// <summary>CREATE VIEW whose body names another database: kept in its database, made on this connection.</summary>
    void KeepCrossView(string db, string name, List<Tok> body)
    {
        var text = string.Join(" ", body.Select(k => k.K switch { TK.Quoted => "[" + k.T.Replace("]", "]]") + "]", _ => k.T }));
        var schema = SchemaOf(db);
        Raw($"CREATE TABLE IF NOT EXISTS \"{schema}\".__views (name TEXT PRIMARY KEY COLLATE NOCASE, definition TEXT)");
        var st = Prepare($"INSERT OR REPLACE INTO \"{schema}\".__views (name, definition) VALUES (?, ?)", out _);
        raw.sqlite3_bind_text(st, 1, name); raw.sqlite3_bind_text(st, 2, text);
        Step(st);
        CrossViews[Server.Databases[schema] + "|" + name] = text;
        Raw($"DROP VIEW IF EXISTS temp.\"{(schema + "." + name).Replace("\"", "\"\"")}\"");
        CrossView(schema, name);
    }

    /// <summary>The SQLite name of a view of db that names another database (made on this connection if needed), else null.</summary>
    internal List<Tok> CrossView(string db, string name)
    {
        if (!Server.Databases.TryGetValue(db, out var file)) return null;
        if (CrossViewsRead.TryAdd(file, true))
        {
            var schema = SchemaOf(db);
            if (Query($"SELECT 1 FROM \"{schema}\".sqlite_master WHERE name = '__views'").Count > 0)
                foreach (var r in Query($"SELECT name, definition FROM \"{schema}\".__views"))
                    CrossViews[file + "|" + r[0]] = (string)r[1];
        }
        if (!CrossViews.TryGetValue(file + "|" + name, out var text)) return null;
        var temp = SchemaOf(db) + "." + name;
        var body = new Rewrite(this, new Scope(), SchemaOf(db)).Run(Lexer.Lex(text)); // attaches the databases it names
        if (Query("SELECT 1 FROM temp.sqlite_master WHERE type = 'view' AND name = ? COLLATE NOCASE", temp).Count == 0)
        {
            Raw($"CREATE TEMP VIEW \"{temp.Replace("\"", "\"\"")}\" AS {body}");
            ViewTakesUpdate("temp", temp);
        }
        return [new(TK.Word, "temp"), new(TK.Dot, "."), new(TK.Quoted, temp)];
    }

    /// <summary>An INSTEAD OF UPDATE trigger on a view SELECT * FROM one table (with a one-column key) [WHERE …].</summary>
    void ViewTakesUpdate(string schema, string view)
    {
        var sql = Query($"SELECT sql FROM \"{schema}\".sqlite_master WHERE type = 'view' AND name = ?", view).FirstOrDefault()?[0] as string ?? "";
        var m = Regex.Match(sql, @"\bAS\s+SELECT\s+\*\s+FROM\s+(?:""((?:[^""]|"""")+)""\s*\.\s*)?""((?:[^""]|"""")+)""\s*(?:WHERE\b|;?\s*$)", RegexOptions.IgnoreCase);
        if (!m.Success) return;
        var (baseSchema, table) = (m.Groups[1].Success ? m.Groups[1].Value.Replace("\"\"", "\"") : schema, m.Groups[2].Value.Replace("\"\"", "\""));
        static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
        var cols = Query($"PRAGMA {Q(baseSchema)}.table_info({Q(table)})");
        var key = cols.Where(c => (string)c[5] == "1").Select(c => (string)c[1]).ToList();
        var shown = Query($"PRAGMA {Q(schema)}.table_info({Q(view)})").Select(c => (string)c[1]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var set = cols.Select(c => (string)c[1]).Where(c => key.Count == 1 && c != key[0] && shown.Contains(c)).Select(c => $"{Q(c)} = NEW.{Q(c)}").ToList();
        if (set.Count == 0) return;
        Raw($"CREATE TRIGGER IF NOT EXISTS {Q(schema)}.{Q(view + "__update")} INSTEAD OF UPDATE ON {Q(view)} BEGIN " +
            $"UPDATE {Q(table)} SET {string.Join(", ", set)} WHERE {Q(key[0])} = OLD.{Q(key[0])}; END");
    }
}
