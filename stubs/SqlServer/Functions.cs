// Stand-in for SQL Server: T-SQL built-in functions, registered on each session's SQLite connection.
// Add a function by adding a row to All (name → body; arguments arrive as long, double, string, byte[] or null).
using System.Globalization;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn;

static class Functions
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static string Now() => DateTime.Now.ToString(SqlType.DateFormat, Inv);
    static string Str(object v) => v == null ? null : SqlType.ToStr(v);
    static object Date(DateTime d, object like) => like is string s && s.Length == 10 ? d.ToString("yyyy-MM-dd", Inv) : d.ToString(SqlType.DateFormat, Inv);

    public static readonly Dictionary<string, Func<Session, object[], object>> All = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GETDATE"] = (s, a) => Now(),
        ["SYSDATETIME"] = (s, a) => Now(),
        ["GETUTCDATE"] = (s, a) => DateTime.UtcNow.ToString(SqlType.DateFormat, Inv),
        ["NEWID"] = (s, a) => Guid.NewGuid().ToString("D").ToUpperInvariant(),
        ["__cast"] = (s, a) => Cast(a, false),
        ["__trycast"] = (s, a) => Cast(a, true),
        ["DATEADD"] = (s, a) => a[1] == null || a[2] == null ? null : Date(DateAdd(Part(a[0]), SqlType.ToDouble(a[1]), SqlType.ToDateTime(a[2])), a[2]),
        ["DATEDIFF"] = (s, a) => a[1] == null || a[2] == null ? null : DateDiff(Part(a[0]), SqlType.ToDateTime(a[1]), SqlType.ToDateTime(a[2])),
        ["DATEPART"] = (s, a) => a[1] == null ? null : DatePart(Part(a[0]), SqlType.ToDateTime(a[1])),
        ["YEAR"] = (s, a) => a[0] == null ? null : (long)SqlType.ToDateTime(a[0]).Year,
        ["MONTH"] = (s, a) => a[0] == null ? null : (long)SqlType.ToDateTime(a[0]).Month,
        ["DAY"] = (s, a) => a[0] == null ? null : (long)SqlType.ToDateTime(a[0]).Day,
        ["EOMONTH"] = (s, a) => { if (a[0] == null) return null; var d = SqlType.ToDateTime(a[0]).AddMonths(a.Length > 1 ? (int)SqlType.ToLong(a[1]) : 0); return new DateTime(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month)).ToString("yyyy-MM-dd", Inv); },
        ["DATEFROMPARTS"] = (s, a) => new DateTime((int)SqlType.ToLong(a[0]), (int)SqlType.ToLong(a[1]), (int)SqlType.ToLong(a[2])).ToString("yyyy-MM-dd", Inv),
        ["LEN"] = (s, a) => a[0] == null ? null : (long)Str(a[0]).TrimEnd(' ').Length,
        ["DATALENGTH"] = (s, a) => a[0] switch { null => null, byte[] b => (long)b.Length, var v => (long)Str(v).Length },
        ["CHARINDEX"] = (s, a) =>
        {
            if (a[0] == null || a[1] == null) return null;
            int start = a.Length > 2 && a[2] != null ? Math.Max(1, (int)SqlType.ToLong(a[2])) : 1;
            var hay = Str(a[1]);
            return start > hay.Length ? 0L : (long)(hay.IndexOf(Str(a[0]), start - 1, StringComparison.OrdinalIgnoreCase) + 1);
        },
        ["__left"] = (s, a) => a[0] == null ? null : Str(a[0])[..Math.Min(Str(a[0]).Length, (int)Math.Max(0, SqlType.ToLong(a[1])))],
        ["__right"] = (s, a) => { if (a[0] == null) return null; var x = Str(a[0]); int n = (int)Math.Min(x.Length, Math.Max(0, SqlType.ToLong(a[1]))); return x[^n..]; },
        ["SPACE"] = (s, a) => a[0] == null ? null : new string(' ', (int)SqlType.ToLong(a[0])),
        ["REPLICATE"] = (s, a) => a[0] == null ? null : string.Concat(Enumerable.Repeat(Str(a[0]), (int)Math.Max(0, SqlType.ToLong(a[1])))),
        ["ISNUMERIC"] = (s, a) => a[0] is long or double || a[0] is string x && double.TryParse(x, NumberStyles.Any, Inv, out _) ? 1L : 0L,
        ["FORMAT"] = (s, a) =>
        {
            if (a[0] == null) return null;
            var culture = a.Length > 2 && a[2] != null ? CultureInfo.GetCultureInfo(Str(a[2])) : Inv;
            return a[0] is string x && SqlType.LooksLikeDate(x) ? SqlType.ToDateTime(x).ToString(Str(a[1]), culture) : SqlType.ToDouble(a[0]).ToString(Str(a[1]), culture);
        },
        ["DB_ID"] = (s, a) => DbId(s, a.Length == 0 || a[0] == null ? s.Database : Str(a[0])),
        ["DB_NAME"] = (s, a) => a.Length == 0 || a[0] == null ? s.Database : DbNames(s).ElementAtOrDefault((int)SqlType.ToLong(a[0]) - 1),
        ["OBJECT_ID"] = (s, a) => a[0] == null ? null : ObjectId(s, Str(a[0])),
        ["SCHEMA_ID"] = (s, a) => a.Length == 0 || a[0] == null || Str(a[0]).Equals("dbo", StringComparison.OrdinalIgnoreCase) ? 1L : null,
        ["SERVERPROPERTY"] = (s, a) => Str(a[0])?.ToUpperInvariant() switch { "ENGINEEDITION" => 3L, "PRODUCTVERSION" => "16.0.1000.6", "EDITION" => "Developer Edition (64-bit)", "SERVERNAME" or "MACHINENAME" => "STANDIN", "INSTANCEDEFAULTBACKUPPATH" => s.Server.DataDir, _ => null },
        ["ERROR_MESSAGE"] = (s, a) => s.CaughtError?.Message,
        ["ERROR_NUMBER"] = (s, a) => (long?)s.CaughtError?.Number,
        ["ERROR_SEVERITY"] = (s, a) => (long?)s.CaughtError?.Class,
        ["ERROR_STATE"] = (s, a) => (long?)s.CaughtError?.State,
        ["ERROR_PROCEDURE"] = (s, a) => s.CaughtError?.Proc,
        ["ERROR_LINE"] = (s, a) => (long?)s.CaughtError?.Line,
        ["__dbfile"] = (s, a) => s.Server.Databases.TryGetValue(Str(a[0]), out var f) ? f : null,
        ["HOST_NAME"] = (s, a) => Environment.MachineName,
        ["APP_NAME"] = (s, a) => "",
        ["SUSER_SNAME"] = (s, a) => "sa",
        ["USER_NAME"] = (s, a) => s.AppRoleCookie != null ? s.AppRoleName : "dbo",
        ["QUOTENAME"] = (s, a) => a[0] == null ? null : a.Length > 1 && Str(a[1]) == "'" ? Lexer.Quote(Str(a[0])) : "[" + Str(a[0]).Replace("]", "]]") + "]",
        ["STRING_ESCAPE"] = (s, a) => a[0] == null ? null : System.Text.Json.JsonSerializer.Serialize(Str(a[0]), JsonText)[1..^1],
        ["COL_LENGTH"] = (s, a) => a[0] == null || a[1] == null ? null : ColLength(s, Str(a[0]), Str(a[1])),
        // a scalar function whose body is more than one RETURN (Module.InlineBody): run statement by statement
        ["__udf"] = (s, a) => s.CallFunction(Str(a[0]), Str(a[1]), a[2..]),
    };

    static readonly System.Text.Json.JsonSerializerOptions JsonText = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Register(Session s, SqliteConnection c)
    {
        foreach (var (name, f) in All)
            c.CreateFunction<object>(name, args =>
            {
                try { return f(s, args.Select(x => x is DBNull ? null : x).ToArray()) ?? DBNull.Value; }
                catch (SqlError e) { throw new InvalidOperationException($"§{e.Number}§{e.Message}"); }
                catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException or OverflowException)
                { throw new InvalidOperationException($"§8116§Argument data type is invalid for function ({e.Message})."); }
            }, false);
    }

    static object Cast(object[] a, bool tryOnly)
    {
        var t = SqlType.Parse(Str(a[1])) ?? throw new SqlError(243, $"Type {a[1]} is not a defined system type.", 16);
        var v = a[0];
        try
        {
            int style = a.Length > 2 && a[2] != null ? (int)SqlType.ToLong(a[2]) : -1;
            if (t.IsString && v is string d && SqlType.LooksLikeDate(d) && style >= 0)
            {
                var f = style switch { 23 => "yyyy-MM-dd", 101 => "MM/dd/yyyy", 103 => "dd/MM/yyyy", 104 => "dd.MM.yyyy", 108 => "HH:mm:ss", 112 => "yyyyMMdd", 120 => "yyyy-MM-dd HH:mm:ss", 121 => "yyyy-MM-dd HH:mm:ss.fff", 126 => "yyyy-MM-ddTHH:mm:ss.fff", _ => SqlType.DateFormat };
                return t.ToStorage(SqlType.ToDateTime(d).ToString(f, Inv));
            }
            if (t.IsDate && v is string ds && style is 103 or 104)
                return t.ToStorage(DateTime.ParseExact(ds.Trim(), style == 103 ? "dd/MM/yyyy" : "dd.MM.yyyy", Inv));
            return t.ToStorage(v);
        }
        catch (Exception) when (tryOnly) { return null; }
    }

    static string Part(object p) => Str(p).ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => "year", "quarter" or "qq" or "q" => "quarter", "month" or "mm" or "m" => "month", "dayofyear" or "dy" or "y" => "dayofyear",
        "day" or "dd" or "d" => "day", "week" or "wk" or "ww" => "week", "weekday" or "dw" or "w" => "weekday", "hour" or "hh" => "hour",
        "minute" or "mi" or "n" => "minute", "second" or "ss" or "s" => "second", "millisecond" or "ms" => "millisecond",
        var x => throw new SqlError(155, $"'{x}' is not a recognized datepart option.", 15)
    };

    static DateTime DateAdd(string p, double n, DateTime d) => p switch
    {
        "year" => d.AddYears((int)n), "quarter" => d.AddMonths(3 * (int)n), "month" => d.AddMonths((int)n), "week" => d.AddDays(7 * (int)n),
        "day" or "dayofyear" or "weekday" => d.AddDays((int)n), "hour" => d.AddHours((int)n), "minute" => d.AddMinutes((int)n),
        "second" => d.AddSeconds((int)n), _ => d.AddMilliseconds((int)n)
    };

    /// <summary>Boundaries of the part crossed between a and b, as DATEDIFF counts them.</summary>
    static long DateDiff(string p, DateTime a, DateTime b) => p switch
    {
        "year" => b.Year - a.Year,
        "quarter" => (b.Year - a.Year) * 4 + (b.Month - 1) / 3 - (a.Month - 1) / 3,
        "month" => (b.Year - a.Year) * 12 + b.Month - a.Month,
        "day" or "dayofyear" or "weekday" => (b.Date - a.Date).Days,
        "week" => ((b.Date.AddDays(-(int)b.DayOfWeek)) - (a.Date.AddDays(-(int)a.DayOfWeek))).Days / 7,
        "hour" => (Trunc(b, TimeSpan.TicksPerHour) - Trunc(a, TimeSpan.TicksPerHour)) / TimeSpan.TicksPerHour,
        "minute" => (Trunc(b, TimeSpan.TicksPerMinute) - Trunc(a, TimeSpan.TicksPerMinute)) / TimeSpan.TicksPerMinute,
        "second" => (Trunc(b, TimeSpan.TicksPerSecond) - Trunc(a, TimeSpan.TicksPerSecond)) / TimeSpan.TicksPerSecond,
        _ => (Trunc(b, TimeSpan.TicksPerMillisecond) - Trunc(a, TimeSpan.TicksPerMillisecond)) / TimeSpan.TicksPerMillisecond,
    };
    static long Trunc(DateTime d, long unit) => d.Ticks - d.Ticks % unit;

    static long DatePart(string p, DateTime d) => p switch
    {
        "year" => d.Year, "quarter" => (d.Month - 1) / 3 + 1, "month" => d.Month, "dayofyear" => d.DayOfYear, "day" => d.Day,
        "week" => CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday), "weekday" => (int)d.DayOfWeek + 1,
        "hour" => d.Hour, "minute" => d.Minute, "second" => d.Second, _ => d.Millisecond
    };

    static List<string> DbNames(Session s) => ["master", "tempdb", "model", "msdb", .. s.Server.Databases.Keys.Where(k => k is not ("master" or "tempdb" or "model" or "msdb")).Order(StringComparer.OrdinalIgnoreCase)];
    static object DbId(Session s, string name)
    {
        name = name.Trim();
        if (name.StartsWith('[') && name.EndsWith(']')) name = name[1..^1];
        if (!s.Server.Databases.ContainsKey(name) && name != "model") return null;
        return (long)(DbNames(s).FindIndex(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)) + 1);
    }

    static long Id(string s) { uint h = 2166136261; foreach (var ch in s.ToLowerInvariant()) h = (h ^ ch) * 16777619; return h & 0x7FFFFFFF; }

    /// <summary>An id for a table, view or module that exists (a stable number made from its name), else NULL.</summary>
    static object ObjectId(Session s, string name)
    {
        var parts = Lexer.Lex(name).Where(k => k.IsName || k.K is TK.Dot or TK.Temp).Aggregate(new List<string> { "" }, (l, k) => { if (k.K == TK.Dot) l.Add(""); else l[^1] = k.T; return l; });
        var obj = parts[^1];
        string schema;
        if (obj.StartsWith('#')) schema = "temp";
        else
        {
            var db = parts.Count >= 3 && parts[^3] != "" ? parts[^3] : s.Database;
            if (!s.Server.Databases.ContainsKey(db)) return null;
            if (s.Server.FindModule(db, obj) != null) return Id(db + "|" + obj);
            schema = s.SchemaOf(db);
            if (parts.Count >= 2 && parts[^2] != "" && !parts[^2].Equals("dbo", StringComparison.OrdinalIgnoreCase)) obj = parts[^2] + "_" + obj;
        }
        var st = s.Prepare($"SELECT 1 FROM \"{schema}\".sqlite_master WHERE name = ? COLLATE NOCASE AND type IN ('table','view')", out _);
        try
        {
            raw.sqlite3_bind_text(st, 1, obj);
            return raw.sqlite3_step(st) == raw.SQLITE_ROW ? Id(schema + "|" + obj) : null;
        }
        finally { raw.sqlite3_finalize(st); }
    }

    /// <summary>The length in bytes of a column that exists (-1 for MAX, 8 for a type without one), else NULL.</summary>
    static object ColLength(Session s, string table, string column)
    {
        if (ObjectId(s, table) == null) return null;
        var parts = Lexer.Lex(table).Where(k => k.IsName).Select(k => k.T).ToList();
        var db = parts.Count >= 3 ? parts[^3] : s.Database;
        var name = (parts.Count >= 2 && !parts[^2].Equals("dbo", StringComparison.OrdinalIgnoreCase) ? parts[^2] + "_" : "") + parts[^1];
        var st = s.Prepare($"SELECT type FROM pragma_table_info(?, '{s.SchemaOf(db)}') WHERE name = ? COLLATE NOCASE", out _);
        try
        {
            raw.sqlite3_bind_text(st, 1, name);
            raw.sqlite3_bind_text(st, 2, column);
            if (raw.sqlite3_step(st) != raw.SQLITE_ROW) return null;
            var t = SqlType.Parse(raw.sqlite3_column_text(st, 0).utf8_to_string());
            return t == null || !(t.IsString || t.IsBinary) ? 8L : t.Len == -1 ? -1L : (long)(t.Name.StartsWith('N') ? 2 * t.Len : t.Len);
        }
        finally { raw.sqlite3_finalize(st); }
    }
}
