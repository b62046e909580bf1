// Stand-in for SQL Server: the SQL Server data types the stand-in knows, how a value of each is kept in
// SQLite (one storage form per type) and how it is converted between T-SQL types.
using System.Globalization;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

sealed partial class SqlType
{
    public string Name = "NVARCHAR";   // upper case T-SQL name
    public int Len = -1;               // characters or bytes; -1 = MAX
    public byte Prec = 18, Scale;

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

    public static SqlType Of(string name, int len = -1, byte prec = 18, byte scale = 0) => new() { Name = name, Len = len, Prec = prec, Scale = scale };
    public static readonly SqlType NVarCharMax = Of("NVARCHAR"), Int = Of("INT"), BigInt = Of("BIGINT"), Float = Of("FLOAT"),
        VarBinaryMax = Of("VARBINARY"), DateTime = Of("DATETIME"), Bit = Of("BIT");

    [GeneratedRegex(@"^\s*([A-Za-z_][\w ]*?)\s*(?:\(\s*(-?\d+|MAX)\s*(?:,\s*(\d+)\s*)?\))?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex TypeRx();

    /// <summary>Reads a declared type such as "DECIMAL(18,2)", "nvarchar(max)" or "INTEGER"; null when it is none.</summary>
    public static SqlType Parse(string decl)
    {
        if (string.IsNullOrWhiteSpace(decl)) return null;
        var m = TypeRx().Match(decl);
        if (!m.Success) return null;
        var name = m.Groups[1].Value.Trim().ToUpperInvariant();
        name = name switch
        {
            "INTEGER" => "INT", "DEC" => "DECIMAL", "CHARACTER VARYING" or "CHAR VARYING" => "VARCHAR", "SYSNAME" => "NVARCHAR",
            "NATIONAL CHARACTER VARYING" or "NATIONAL CHAR VARYING" => "NVARCHAR", "DOUBLE PRECISION" => "FLOAT", "ROWVERSION" or "TIMESTAMP" => "BINARY",
            "TEXT" or "NTEXT" or "XML" => "NVARCHAR", "IMAGE" => "VARBINARY", "NUMERIC" => "DECIMAL", "SMALLDATETIME" => "DATETIME", _ => name
        };
        var t = new SqlType { Name = name };
        var a = m.Groups[2].Value;
        if (a != "")
        {
            int n = a.Equals("MAX", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(a, Inv);
            if (t.IsDecimal) { t.Prec = (byte)Math.Clamp(n, 1, 38); t.Scale = m.Groups[3].Value != "" ? byte.Parse(m.Groups[3].Value, Inv) : (byte)0; }
            else if (t.IsString || t.IsBinary) t.Len = n;
        }
        else if (name is "CHAR" or "NCHAR") t.Len = 1;
        if (name == "MONEY") { t.Name = "DECIMAL"; t.Prec = 19; t.Scale = 4; }
        if (name == "SMALLMONEY") { t.Name = "DECIMAL"; t.Prec = 10; t.Scale = 4; }
        if (!Known.Contains(t.Name)) return null;
        return t;
    }

    static readonly HashSet<string> Known = ["TINYINT", "SMALLINT", "INT", "BIGINT", "BIT", "DECIMAL", "FLOAT", "REAL", "CHAR", "NCHAR", "VARCHAR",
        "NVARCHAR", "BINARY", "VARBINARY", "UNIQUEIDENTIFIER", "DATETIME", "DATETIME2", "DATETIMEOFFSET", "DATE", "TIME", "SQL_VARIANT"];

    public bool IsInt => Name is "TINYINT" or "SMALLINT" or "INT" or "BIGINT";
    public bool IsDecimal => Name is "DECIMAL" or "NUMERIC" or "MONEY" or "SMALLMONEY";
    public bool IsFloat => Name is "FLOAT" or "REAL";
    public bool IsString => Name is "CHAR" or "NCHAR" or "VARCHAR" or "NVARCHAR" or "SQL_VARIANT";
    public bool IsBinary => Name is "BINARY" or "VARBINARY";
    public bool IsDate => Name is "DATETIME" or "DATETIME2" or "DATETIMEOFFSET" or "DATE" or "TIME";
    public bool IsNumeric => IsInt || IsDecimal || IsFloat || Name == "BIT";

    public override string ToString() => IsDecimal ? $"{Name}({Prec},{Scale})" : (IsString || IsBinary) ? $"{Name}({(Len < 0 ? "MAX" : Len.ToString(Inv))})" : Name;

    /// <summary>The type SQL Server gives a stored value with no declared type (rule 3 of the stand-in's typing).</summary>
    public static SqlType OfValue(object v) => v switch
    {
        long l => l is >= int.MinValue and <= int.MaxValue ? Int : BigInt,
        double => Float,
        byte[] => VarBinaryMax,
        string s when LooksLikeDate(s) => DateTime,
        _ => NVarCharMax
    };

    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}( \d{2}:\d{2}(:\d{2}(\.\d{1,7})?)?)?$")]
    private static partial Regex DateRx();
    public static bool LooksLikeDate(string s) => s.Length >= 10 && s.Length <= 27 && DateRx().IsMatch(s);

    // ---- conversions between storage values (long, double, string, byte[], null) and .NET values

    /// <summary>Converts any value (.NET or stored) to this type's storage form, as T-SQL CAST does.</summary>
    public object ToStorage(object v)
    {
        if (v is null or DBNull) return null;
        if (IsInt)
        {
            long l = v switch
            {
                long x => x, int x => x, short x => x, byte x => x, bool b => b ? 1 : 0, double d => (long)Math.Truncate(d),
                decimal d => (long)Math.Truncate(d), float f => (long)f,
                string s => long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out var x) ? x : throw ConvErr(s),
                _ => Convert.ToInt64(v, Inv)
            };
            // Every integer type is kept as a long with no range check, so a TINYINT given 300 or
            // an INT given 3000000000 is stored as it is, unlike SQL Server, which raises an
            // arithmetic overflow error.
            return l;
        }
        if (Name == "BIT")
            return v switch
            {
                string s => s.Trim().ToUpperInvariant() switch { "TRUE" or "1" => 1L, "FALSE" or "0" => 0L, _ => throw ConvErr(s) },
                bool b => b ? 1L : 0L,
                _ => ToDouble(v) != 0 ? 1L : 0L
            };
        if (IsDecimal)
        {
            // DECIMAL goes through a double and is rounded to Scale away from zero. Digits beyond
            // about fifteen significant ones are lost, and Prec is never checked against the
            // value. SQL Server, by contrast, keeps DECIMAL exact up to 38 digits and raises an
            // overflow error when a value does not fit its precision. With scale 0 the result is
            // stored as a long, else as a double.
            double d = v is string s ? (double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var x) ? x : throw ConvErr(s)) : ToDouble(v);
            d = Math.Round(d, Scale, MidpointRounding.AwayFromZero);
            return Scale == 0 && Math.Abs(d) < 9e18 ? (object)(long)d : d;
        }
        if (IsFloat) return v is string s ? (double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var x) ? x : throw ConvErr(s)) : ToDouble(v);
        if (Name == "UNIQUEIDENTIFIER")
            return v is Guid g ? g.ToString("D").ToUpperInvariant() : Guid.TryParse(ToStr(v).Trim(), out var g2) ? g2.ToString("D").ToUpperInvariant() : throw ConvErr(ToStr(v));
        if (IsDate)
        {
            var dt = ToDateTime(v);
            // DATETIME2 and TIME keep only milliseconds here, and DATETIMEOFFSET loses its offset
            // because ToDateTime keeps just the clock time. SQL Server keeps up to 100-nanosecond
            // precision and the offset. DATETIME is not rounded to SQL Server's 1/300-second steps
            // either.
            return Name switch { "DATE" => dt.ToString("yyyy-MM-dd", Inv), "TIME" => dt.ToString("HH:mm:ss.fff", Inv), _ => dt.ToString(DateFormat, Inv) };
        }
        if (IsBinary) return v is byte[] ? v : v is string s ? System.Text.Encoding.Latin1.GetBytes(s) : v is Guid g ? g.ToByteArray() : BitConverter.GetBytes(ToLong(v)).Reverse().ToArray();
        var str = ToStr(v);
        return Len > 0 && str.Length > Len && Name != "SQL_VARIANT" ? str[..Len] : str;
    }

    Exception ConvErr(string s) => new SqlError(IsDate ? 241 : 245, IsDate ? "Conversion failed when converting date and/or time from character string."
        : $"Conversion failed when converting the varchar value '{s}' to data type {Name.ToLowerInvariant()}.", 16);

    public static long ToLong(object v) => v switch
    {
        long l => l, int i => i, bool b => b ? 1 : 0, double d => (long)d, decimal m => (long)m,
        string s => long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out var x) ? x : (long)ToDouble(s),
        _ => Convert.ToInt64(v, Inv)
    };
    public static double ToDouble(object v) => v switch
    {
        double d => d, long l => l, int i => i, bool b => b ? 1 : 0, decimal m => (double)m, float f => f,
        string s => double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var x) ? x : throw new SqlError(8114, $"Error converting data type varchar to numeric.", 16),
        _ => Convert.ToDouble(v, Inv)
    };
    public static decimal ToDecimal(object v, int scale) => v switch
    {
        long l => l, decimal m => Math.Round(m, scale, MidpointRounding.AwayFromZero),
        string s => Math.Round(decimal.Parse(s.Trim(), NumberStyles.Float, Inv), scale, MidpointRounding.AwayFromZero),
        _ => Math.Round((decimal)ToDouble(v), scale, MidpointRounding.AwayFromZero)
    };
    public static string ToStr(object v) => v switch
    {
        string s => s, double d => d.ToString("R", Inv), DateTime dt => dt.ToString(DateFormat, Inv), Guid g => g.ToString("D").ToUpperInvariant(),
        bool b => b ? "1" : "0", byte[] b => System.Text.Encoding.Latin1.GetString(b), decimal m => m.ToString(Inv), _ => Convert.ToString(v, Inv)
    };
    public static DateTime ToDateTime(object v) => v switch
    {
        DateTime dt => dt, DateTimeOffset o => o.DateTime, TimeSpan ts => new DateTime(1900, 1, 1) + ts,
        long or double or int => new DateTime(1900, 1, 1).AddDays(ToDouble(v)),
        string s => ParseDate(s),
        _ => throw new SqlError(241, "Conversion failed when converting date and/or time from character string.", 16)
    };
    static readonly string[] DateForms = ["yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyyMMdd", "yyyyMMdd HH:mm:ss",
        "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss", "dd.MM.yyyy", "dd.MM.yyyy HH:mm:ss", "HH:mm:ss.FFFFFFF", "HH:mm:ss", "HH:mm"];
    static DateTime ParseDate(string s)
    {
        s = s.Trim();
        if (System.DateTime.TryParseExact(s, DateForms, Inv, DateTimeStyles.NoCurrentDateDefault, out var d)) return d.Year == 1 && s.Length <= 16 && s.Contains(':') && !s.Contains('-') ? new DateTime(1900, 1, 1) + d.TimeOfDay : d;
        if (System.DateTime.TryParse(s, Inv, DateTimeStyles.None, out d)) return d;
        throw new SqlError(241, "Conversion failed when converting date and/or time from character string.", 16);
    }
    public static Guid ToGuid(object v) => v switch { Guid g => g, byte[] b when b.Length == 16 => new Guid(b), _ => Guid.Parse(ToStr(v).Trim()) };
    public static byte[] ToBytes(object v) => v switch { byte[] b => b, string s => System.Text.Encoding.Latin1.GetBytes(s), Guid g => g.ToByteArray(), _ => BitConverter.GetBytes(ToLong(v)).Reverse().ToArray() };
}

/// <summary>An error SQL Server would raise, with its real number; it travels to the client as an ERROR token.</summary>
sealed class SqlError(int number, string message, byte @class = 16, byte state = 1) : Exception(message)
{
    public int Number = number;
    public byte Class = @class, State = state;
    public int Line = 1;
    public string Proc = "";
}
