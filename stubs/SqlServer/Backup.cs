// Stand-in for SQL Server: BACKUP DATABASE db|@db TO DISK = path [WITH …]. Writes a copy of that database's SQLite file
// to the path (SQLite's VACUUM INTO, a consistent copy while others write), replacing a file already there, and
// records the backup in msdb.dbo.backupset (type D full, I differential; is_copy_only; NAME = …). As on SQL Server a
// differential needs a full backup (not COPY_ONLY) of the database before it; its copy is still the whole database.
using SQLitePCL;

namespace SqlServerStandIn;

sealed partial class Session
{
    /// <summary>msdb's backup history, made at start.</summary>
    internal const string BackupHistory = @"IF OBJECT_ID('msdb.dbo.backupset') IS NULL
CREATE TABLE msdb.dbo.backupset (
    backup_set_id INT IDENTITY(1,1) PRIMARY KEY,
    name NVARCHAR(128) NULL,
    database_name NVARCHAR(128) NULL,
    type CHAR(1) NULL,
    is_copy_only BIT NOT NULL DEFAULT 0,
    backup_start_date DATETIME NULL,
    backup_finish_date DATETIME NULL,
    backup_size NUMERIC(20,0) NULL
)";

    void Backup(List<Tok> t, Ctx c)
    {
        if (t.Count < 7 || !t[1].Is("DATABASE") || !t[3].Is("TO") || !t[4].Is("DISK") || !t[5].IsOp("="))
            throw new SqlError(102, "Only BACKUP DATABASE … TO DISK = … is supported by the stand-in.", 15);
        int with = t.FindIndex(6, k => k.Is("WITH"));
        var path = SqlType.ToStr(Eval(t.GetRange(6, (with < 0 ? t.Count : with) - 6), c) ?? "");
        bool differential = false, copyOnly = false;
        string name = null;
        if (with >= 0)
            foreach (var (a, b) in Lexer.SplitCommas(t, with + 1, t.Count))
            {
                if (t[a].Is("DIFFERENTIAL")) differential = true;
                else if (t[a].Is("COPY_ONLY")) copyOnly = true;
                else if (t[a].Is("NAME") && b - a > 2) name = SqlType.ToStr(Eval(t.GetRange(a + 2, b - a - 2), c));
            }
        var db = SchemaOf(t[2].K == TK.Var ? SqlType.ToStr(c.Sc.Get(t[2].T)?.Value ?? "") : t[2].T);
        var msdb = SchemaOf("msdb");
        if (differential)
        {
            var st = Prepare($"SELECT 1 FROM \"{msdb}\".backupset WHERE database_name = ? AND type = 'D' AND is_copy_only = 0", out _);
            raw.sqlite3_bind_text(st, 1, db);
            bool full;
            try { full = raw.sqlite3_step(st) == raw.SQLITE_ROW; } finally { raw.sqlite3_finalize(st); }
            if (!full)
                throw new SqlError(3035, $"Cannot perform a differential backup for database \"{db}\", because a current database backup does not exist. Perform a full database backup by reissuing BACKUP DATABASE, omitting the WITH DIFFERENTIAL option.", 16);
        }
        var start = DateTime.Now;
        try
        {
            File.Delete(path);
            Raw($"VACUUM \"{db}\" INTO '{path.Replace("'", "''")}'");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or SqlError)
        {
            throw new SqlError(3201, $"Cannot open backup device '{path}'. Operating system error ({e.Message}).", 16);
        }
        var ins = Prepare($"INSERT INTO \"{msdb}\".backupset (name, database_name, type, is_copy_only, backup_start_date, backup_finish_date, backup_size) VALUES (?, ?, ?, ?, ?, ?, ?)", out _);
        if (name == null) raw.sqlite3_bind_null(ins, 1); else raw.sqlite3_bind_text(ins, 1, name);
        raw.sqlite3_bind_text(ins, 2, db);
        raw.sqlite3_bind_text(ins, 3, differential ? "I" : "D");
        raw.sqlite3_bind_int(ins, 4, copyOnly ? 1 : 0);
        raw.sqlite3_bind_text(ins, 5, start.ToString(SqlType.DateFormat, System.Globalization.CultureInfo.InvariantCulture));
        raw.sqlite3_bind_text(ins, 6, DateTime.Now.ToString(SqlType.DateFormat, System.Globalization.CultureInfo.InvariantCulture));
        raw.sqlite3_bind_int64(ins, 7, new FileInfo(path).Length);
        Step(ins);
    }
}
