using System.Data;
using System.IO.Compression;
using System.Net;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using Serilog.Events;
using Xunit;

namespace PelreRex.Tests;

/// <summary>
/// The per-company procedure jobs (AVR, PRC, REG, RPD, COL, DEP, TRI/PRI, MDB, VAL, PAT, PLT) run through TaskMain.Run
/// against the stand-in, with two companies made from societate/00_societate.sql and 10_proceduri.sql, and the web services stand-in
/// (exchange rates) as their proxy. PAT and PLT need an activated licence (xecutive.dbo.codact), which is not made here.
/// </summary>
[Collection("PelreRex")]
public class ProceduriTests : IDisposable
{
    /// <summary>
    /// Used both as database names and as xecutive.dbo.societati.denumire.
    /// </summary>
    const string A = "p10_a", B = "p10_b";
    /// <summary>
    /// Static, so one proxy serves every test of the class. It also receives the exchange rates
    /// posted through Web.
    /// </summary>
    static readonly WebServices.Proxy Proxy = new WebServices.Proxy(0).Start();
    static readonly HttpClient Web = new(new HttpClientHandler { Proxy = new WebProxy($"http://127.0.0.1:{Proxy.Port}") });
    readonly StandIn _standIn;

    public ProceduriTests(StandIn standIn)
    {
        _standIn = standIn;
        var script = StandIn.Societate("10_proceduri.sql");
        // A database is created only when it is missing, but the script and the table cleanup run
        // before every test.
        foreach (var soc in new[] { A, B })
            standIn.Exec($"IF DB_ID('{soc}') IS NULL CREATE DATABASE {soc}\nGO\nUSE {soc}\nGO\n{script}\nGO\n" +
                string.Concat(new[] { "tasks_executii", "tasks_proceduri", "operatii", "note_contabile", "replicari", "curs_valutar", "propuneri_plata", "notificari", "arhiva", "date_soc", "plucru" }.Select(t => $"DELETE FROM dbo.{t}\n")) +
                $"INSERT INTO dbo.date_soc (denumire, id_pct, cod_soc, tipsoc) VALUES ('{soc}', 2, 12, '{(soc == A ? "R" : "M")}')\n" +
                $"IF NOT EXISTS (SELECT 1 FROM xecutive.dbo.societati WHERE denumire = '{soc}') INSERT INTO xecutive.dbo.societati (denumire) VALUES ('{soc}')");
        standIn.Exec(@"USE xecutive
UPDATE dbo.societati SET updating = 0, versiune = 1 WHERE denumire IN ('p10_a', 'p10_b')
DELETE FROM dbo.tasks
DELETE FROM dbo.tasks_societati
DELETE FROM dbo.mesaje
DELETE FROM dbo.mesaje_atasamente
DELETE FROM dbo.log_operare
DELETE FROM dbo.zile_libere
DELETE FROM dbo.setari WHERE usr_id = 0 AND par IN ('MailServer', 'MailCont', 'Task_Devize')
INSERT INTO dbo.setari (usr_id, par, [set]) VALUES (0, 'MailServer', '127.0.0.1'), (0, 'MailCont', 'pelrerex@firma.ro')");
        // Points the workers' HTTP clients at the static proxy.
        Servere.ClientiHttp(Proxy.Port);
        // Drains earlier log events so that only this test's lines are read.
        while (standIn.Events.TryDequeue(out _)) { }
    }

    /// <summary>The queues the permanent workers poll are left empty for the other tests.</summary>
    public void Dispose() => _standIn.Exec("DELETE FROM xecutive.dbo.tasks_colectare_nc\nDELETE FROM xecutive.dbo.dosare_contabile\nDELETE FROM xecutive.dbo.tasks_patch");

    /// <summary>
    /// A null value becomes DBNull.Value, so a missing idLeg is stored as SQL NULL.
    /// </summary>
    static SqlParameter P(string name, object value) => new(name, value ?? DBNull.Value);

    /// <summary>A task row of the given type for the companies, in that order, and the TaskInfo the scheduler makes of it.</summary>
    static TaskInfo Task(string type, string[] societati, bool replicareEmail = false, decimal? idLeg = null, int nrZile = 0)
    {
        // The name is the type, and mentenanta_bd is set exactly when an idLeg is given.
        int id = Sql.ExecuteScalar<int>(@"INSERT INTO xecutive.dbo.tasks (name, type, replicare_email, mentenanta_bd, id_leg, nr_zile)
    VALUES (@t, @t, @r, @m, @l, @z);
SELECT SCOPE_IDENTITY();", [P("@t", type), P("@r", replicareEmail), P("@m", idLeg.HasValue), P("@l", idLeg), P("@z", nrZile)]);
        // Companies are linked in the order given. A name that is missing from societati adds no
        // row, because the insert selects by name.
        foreach (var soc in societati)
            Sql.ExecuteNonQuery("INSERT INTO xecutive.dbo.tasks_societati (id_task, id_soc) SELECT @id, id FROM xecutive.dbo.societati WHERE denumire = @s", [P("@id", id), P("@s", soc)]);
        // Name = type makes the log context "<type> <type>", for example "AVR AVR".
        return new TaskInfo { Id = id, Uid = Guid.NewGuid(), Name = type, Type = type, NivelLog = TipLog.Normal, StartTime = DateTime.Now, ReplicareEmail = replicareEmail, MentenantaBd = idLeg.HasValue, IdLeg = idLeg, NrZile = nrZile };
    }

    /// <summary>A permanent worker (id 0), run until the condition holds, then stopped.</summary>
    static async Task Permanent<T>(string type, Func<bool> done) where T : TaskMain, new()
    {
        using var cts = new CancellationTokenSource();
        var run = TaskMain.Run<T>(new TaskInfo { Type = type, Name = type, Uid = Guid.NewGuid(), NivelLog = TipLog.Info, StartTime = DateTime.Now }, cts.Token);
        // At most 100 checks 100 ms apart, so about 10 s, before the worker is cancelled and
        // awaited.
        for (int i = 0; i < 100 && !done(); i++) await System.Threading.Tasks.Task.Delay(100);
        cts.Cancel();
        await run;
    }

    /// <summary>
    /// The default arguments restore the normal state: not updating, version 1.
    /// </summary>
    static void Societate(string soc, bool updating = false, int versiune = 1) =>
        Sql.ExecuteNonQuery("UPDATE xecutive.dbo.societati SET updating = @u, versiune = @v WHERE denumire = @s", [P("@u", updating), P("@v", versiune), P("@s", soc)]);

    /// <summary>
    /// Rows come back in insertion order. id_task is nullable, because procedures that write their
    /// own row leave it empty.
    /// </summary>
    static List<(string procedura, int? idTask, string parametri)> Executii(string soc) =>
        [.. Sql.ExecuteQuery($"SELECT procedura, id_task, parametri FROM [{soc}].dbo.tasks_executii ORDER BY id").AsEnumerable()
            .Select(r => (r.Field<string>("procedura"), r.Field<int?>("id_task"), r.Field<string>("parametri")))];

    static DataTable Query(string sql, params SqlParameter[] parameters) => Sql.ExecuteQuery(sql, parameters);

    [Fact]
    public async Task AvertizariRunForEachCompanyAndNotForOneThatIsUpdating()
    {
        var task = Task("AVR", [A, B]);
        await TaskMain.Run<TaskAvertizari>(task, CancellationToken.None);
        // One execution row per company, tagged with the task id.
        Assert.Equal([("Tasks_GenereazaAvertizari", (int?)task.Id, "")], Executii(A));
        Assert.Equal([("Tasks_GenereazaAvertizari", (int?)task.Id, "")], Executii(B));

        // A is now marked as updating, so a second run must skip A but not B.
        Societate(A, updating: true);
        await TaskMain.Run<TaskAvertizari>(Task("AVR", [A, B]), CancellationToken.None);
        // A still has only the first run's row, while B has both.
        Assert.Single(Executii(A));
        Assert.Equal(2, Executii(B).Count);
        Assert.Contains("Baza de date \"p10_a\" este in curs de actualizare", _standIn.Messages("AVR AVR"));
    }

    [Fact]
    public async Task ProceduriRunsTheTaskProceduresInOrderAndLogsTheirMessages()
    {
        var task = Task("PRC", [A]);
        _standIn.Exec($@"USE p10_a
GO
CREATE OR ALTER PROCEDURE dbo.inchide_zi AS INSERT INTO dbo.tasks_executii (procedura) VALUES ('inchide_zi')
GO
CREATE OR ALTER PROCEDURE dbo.recalculeaza AS INSERT INTO dbo.tasks_executii (procedura) VALUES ('recalculeaza')
GO
INSERT INTO dbo.tasks_proceduri (id_task, ordine, procedura) VALUES ({task.Id}, 2, 'inchide_zi'), ({task.Id}, 1, 'recalculeaza')");
        await TaskMain.Run<TaskProceduri>(task, CancellationToken.None);

        // The procedures run by ordine (recalculeaza has 1, inchide_zi has 2), not in insertion
        // order. The task's own Tasks_Proceduri row comes last.
        Assert.Equal([("recalculeaza", null, ""), ("inchide_zi", null, ""), ("Tasks_Proceduri", task.Id, "")], Executii(A));
        Assert.Equal(["\"Procedura recalculeaza a rulat\"", "\"Procedura inchide_zi a rulat\""], _standIn.Messages("PRC PRC").Where(m => m.Contains("Procedura")));
        // A status of 0 after the run.
        Assert.Equal(0, Query("SELECT status FROM xecutive.dbo.tasks WHERE id = @id", P("@id", task.Id)).Rows[0].Field<byte>("status"));
    }

    [Theory]
    [InlineData("REG", "Tasks_Reges", "Eroare Reges")]
    [InlineData("RPD", "Tasks_Rapoarte", "Eroare rapoarte")]
    public async Task RegesAndRapoarteRunForEachCompanyAndNotifyTheOneThatFails(string type, string procedura, string titlu)
    {
        // B comes first and its procedure is dropped, so B fails before A is reached, and A must
        // still run.
        var task = Task(type, [B, A]);
        _standIn.Exec($"USE p10_b\nGO\nDROP PROCEDURE dbo.{procedura}");
        await (type == "REG" ? TaskMain.Run<TaskReges>(task, CancellationToken.None) : TaskMain.Run<TaskRapoarte>(task, CancellationToken.None));

        Assert.Equal([(procedura, (int?)task.Id, "")], Executii(A));
        // Exactly one notice is queued, for B only, sent from and to the MailCont account.
        var mesaj = Assert.Single(Query("SELECT tip, expeditor, destinatar, subiect, mesaj FROM xecutive.dbo.mesaje").AsEnumerable());
        Assert.Equal(("EML", "pelrerex@firma.ro", "pelrerex@firma.ro", $"PelreRex eroare: {titlu} [p10_b]"),
            (mesaj.Field<string>("tip"), mesaj.Field<string>("expeditor"), mesaj.Field<string>("destinatar"), mesaj.Field<string>("subiect")));
        Assert.Contains($"Could not find stored procedure '[p10_b].dbo.{procedura}'", mesaj.Field<string>("mesaj"));

        // Version 2 no longer matches, so the next run must leave A's single execution row as it
        // is.
        Societate(A, versiune: 2);
        await (type == "REG" ? TaskMain.Run<TaskReges>(Task(type, [A]), CancellationToken.None) : TaskMain.Run<TaskRapoarte>(Task(type, [A]), CancellationToken.None));
        Assert.Single(Executii(A));
    }

    [Fact]
    public async Task ColectareCollectsTheNotesFromTheQueuedDayOnAndClearsTheQueue()
    {
        // Both companies are queued from 2026-03-01. A has one February operation, two March
        // operations and two existing notes; B has one March operation.
        _standIn.Exec(@"DELETE FROM xecutive.dbo.tasks_colectare_nc
INSERT INTO xecutive.dbo.tasks_colectare_nc (id_soc, data_start) SELECT id, '2026-03-01' FROM xecutive.dbo.societati WHERE denumire IN ('p10_a', 'p10_b')
INSERT INTO p10_a.dbo.operatii (data, cont_debit, cont_credit, suma, explicatie) VALUES ('2026-02-27', '4111', '707', 100, 'februarie'), ('2026-03-01', '4111', '707', 250, 'martie'), ('2026-03-20', '5311', '4111', 250, 'incasare')
INSERT INTO p10_a.dbo.note_contabile (id_operatie, data, cont_debit, cont_credit, suma, data_colectare) VALUES (1, '2026-02-27', '4111', '707', 90, '2026-02-28'), (2, '2026-03-01', '4111', '707', 90, '2026-03-02')
INSERT INTO p10_b.dbo.operatii (data, cont_debit, cont_credit, suma) VALUES ('2026-03-05', '4111', '707', 10)");
        // B is made out of date (version 0).
        Societate(B, versiune: 0);
        // Waits until no queued row still has a start date.
        await Permanent<TaskColectareNoteContabile>("COL", () => Query("SELECT 1 FROM xecutive.dbo.tasks_colectare_nc WHERE data_start IS NOT NULL").Rows.Count == 0);

        // the note before the queued day stays as it was; those from that day on are made again from the operations
        var note = Query("SELECT data, suma, data_colectare FROM p10_a.dbo.note_contabile ORDER BY data").AsEnumerable()
            .Select(r => (r.Field<DateTime>("data").ToString("yyyy-MM-dd"), r.Field<decimal>("suma"), r.Field<DateTime>("data_colectare") > DateTime.Now.AddMinutes(-1))).ToList();
        // The 27 February note keeps 90 and its old collection date. The 1 March note is rebuilt
        // as 250 from its operation, and the 20 March note is new. The last element tells whether
        // data_colectare falls within the past minute.
        Assert.Equal([("2026-02-27", 90m, false), ("2026-03-01", 250m, true), ("2026-03-20", 250m, true)], note);
        Assert.Equal([("Tasks_Colectare_NC", null, "de la 2026-03-01")], Executii(A));
        // a company that is not updated is skipped, and its mark is cleared all the same
        Assert.Equal(0, Query("SELECT COUNT(*) AS n FROM p10_b.dbo.note_contabile").Rows[0].Field<int>("n"));
        Assert.Contains("Start colectare societati: \"p10_a, p10_b\"...", _standIn.Messages("COL COL"));
    }

    [Fact]
    public async Task DosareContabileProcesareProcessesTheMarkedCompanies()
    {
        // Both companies are marked for processing.
        _standIn.Exec(@"DELETE FROM xecutive.dbo.dosare_contabile
INSERT INTO xecutive.dbo.dosare_contabile (db_guid, deprocesat) SELECT db_guid, 1 FROM xecutive.dbo.societati WHERE denumire IN ('p10_a', 'p10_b')");
        // B is marked as updating, so it is skipped.
        Societate(B, updating: true);
        // Waits until A's procedure has run.
        await Permanent<TaskDosareContabileProcesare>("DEP", () => Executii(A).Count > 0);

        var marks = Query(@"SELECT s.denumire, d.deprocesat FROM xecutive.dbo.dosare_contabile d JOIN xecutive.dbo.societati s ON s.db_guid = d.db_guid ORDER BY s.denumire")
            .AsEnumerable().Select(r => (r.Field<string>("denumire"), r.Field<bool>("deprocesat")));
        // A's mark is cleared, while B's stays set for a later pass.
        Assert.Equal([(A, false), (B, true)], marks);
        Assert.Equal([("Tasks_DosarContabil_procesare", null, "")], Executii(A));
    }

    [Fact]
    public async Task ReplicareSendsAnArchiveOfTheDatabaseToHeadOfficeByEmailAndReceivesOnline()
    {
        // Workplace 1 has the head office's address. Workplace 2 is flagged for replication by
        // e-mail, and the message body names it.
        _standIn.Exec("INSERT INTO p10_a.dbo.plucru (id, denumire, email, replicare_email) VALUES (1, 'Sediu', 'sediu@firma.ro', 0), (2, 'Magazin', '', 1)");
        // B is out of date, which is logged as shown in the last assertion.
        Societate(B, versiune: 0);
        await TaskMain.Run<TaskReplicare>(Task("TRI", [A, B], replicareEmail: true), CancellationToken.None);

        // 12 and 2 match the cod_soc and id_pct the constructor wrote to date_soc.
        var bak = Path.Combine(_standIn.Server.DataDir, "replik_12_2_1.bak");
        var tra = Path.Combine(_standIn.Server.DataDir, $"replik_12_2_1_{DateTime.Now:yyyy_MM}.tra");
        // The .bak backup is no longer on disk after the run; only the gzipped .tra file is.
        Assert.False(File.Exists(bak));
        // One message with one attachment, which is referenced by its path (cale) rather than
        // stored in continut.
        var mesaj = Assert.Single(Query("SELECT m.destinatar, m.subiect, m.mesaj, a.denumire, a.continut, a.cale FROM xecutive.dbo.mesaje m JOIN xecutive.dbo.mesaje_atasamente a ON a.id_mesaj = m.id").AsEnumerable());
        Assert.Equal(("sediu@firma.ro", "Replicare date intre puncte de lucru", Path.GetFileName(tra), tra),
            (mesaj.Field<string>("destinatar"), mesaj.Field<string>("subiect"), mesaj.Field<string>("denumire"), mesaj.Field<string>("cale")));
        Assert.Null(mesaj.Field<byte[]>("continut"));
        Assert.StartsWith("Datele punctului de lucru 2 Magazin (p10_a)", mesaj.Field<string>("mesaj"));
        // the attachment is the gzipped copy of the company's database
        using (var gz = new GZipStream(File.OpenRead(tra), CompressionMode.Decompress))
        {
            var header = new byte[15];
            gz.ReadExactly(header);
            // The first 15 bytes of an SQLite database file are the text "SQLite format 3".
            Assert.Equal("SQLite format 3", System.Text.Encoding.ASCII.GetString(header));
        }

        // Receives the data online for A.
        await TaskMain.Run<TaskReplicare>(Task("PRI", [A], replicareEmail: true), CancellationToken.None);
        var replicari = Query("SELECT trimitere, prin_email, fisier FROM p10_a.dbo.replicari ORDER BY id").AsEnumerable()
            .Select(r => (r.Field<bool>("trimitere"), r.Field<bool>("prin_email"), r.Field<string>("fisier")));
        // The first row is the e-mail send that names the .bak file, and the second is the online
        // receive, which has no file.
        Assert.Equal([(true, true, bak), (false, false, "")], replicari);
        // Company names are upper-cased in these log lines.
        Assert.Contains("Au fost \"primite\" date pt. societatea \"P10_A\"", _standIn.Messages("PRI PRI"));
        Assert.Contains("Baza de date \"P10_B\" nu este actualizata (versiunea 0, versiunea curenta 1)", _standIn.Messages("TRI TRI"));
    }

    [Fact]
    public async Task MentenantaArchivesOldOperationLogsInMonthlySheetsDeletesThemAndReindexes()
    {
        // Three rows from 2025 and one from two days ago, so with nrZile 30 only the 2025 rows are
        // archived.
        _standIn.Exec(@"INSERT INTO xecutive.dbo.log_operare (data, modul, operatie, detalii, societate) VALUES
    ('2025-01-15 10:00', 'Vanzari', 'Stergere bon', 'bon 17', 'p10_a'), ('2025-01-31 18:00', 'Vanzari', 'Anulare', 'bon 18', 'p10_a'),
    ('2025-02-03 08:30', 'Stocuri', 'Inventar', 'gestiunea 2', 'p10_a'), (DATEADD(DAY, -2, GETDATE()), 'Stocuri', 'Transfer', 'recent', 'p10_a')");
        // B is out of date, so only A is reindexed.
        Societate(B, versiune: 0);
        int idA = Query("SELECT id FROM xecutive.dbo.societati WHERE denumire = 'p10_a'").Rows[0].Field<int>("id");
        // idLeg is A's id, and the archive goes into p10_a.dbo.arhiva.
        await TaskMain.Run<TaskMentenanta>(Task("MDB", [A, B], idLeg: idA, nrZile: 30), CancellationToken.None);

        var arhiva = Assert.Single(Query("SELECT tip_leg, denumire, extensie, tip_doc, sursa, bin FROM p10_a.dbo.arhiva").AsEnumerable());
        // The name spans the first and last archived months.
        Assert.Equal(("arhiva", "log_operare_2025.01-2025.02", "xlsx", "Loguri de operare", "PelreRex"),
            (arhiva.Field<string>("tip_leg"), arhiva.Field<string>("denumire"), arhiva.Field<string>("extensie"), arhiva.Field<string>("tip_doc"), arhiva.Field<string>("sursa")));
        // one sheet a month, each with the header; the last column (societate) is left out
        using var xlsx = new ZipArchive(new MemoryStream(arhiva.Field<byte[]>("bin")));
        // The SpreadsheetML main namespace, used for both the workbook and the sheet parts.
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        XDocument Part(string name) => XDocument.Load(xlsx.GetEntry(name)!.Open());
        Assert.Equal(["2025.01", "2025.02"], Part("xl/workbook.xml").Descendants(ns + "sheet").Select(s => (string)s.Attribute("name")));
        // Each row becomes the list of its cell texts, read from the t elements.
        var randuri = Part("xl/worksheets/sheet1.xml").Descendants(ns + "row").Select(r => r.Descendants(ns + "t").Select(t => t.Value).ToList()).ToList();
        Assert.Equal(["id", "data", "modul", "operatie", "detalii"], randuri[0]);
        // Index 3 is the operatie column of each January row.
        Assert.Equal(["Stergere bon", "Anulare"], randuri.Skip(1).Select(r => r[3]));
        // The February sheet has the header and one row.
        Assert.Equal(2, Part("xl/worksheets/sheet2.xml").Descendants(ns + "row").Count());

        // the archived rows are gone; the recent one stays, and the reindex of the company that is up to date is logged
        var log = Query("SELECT operatie, detalii, societate FROM xecutive.dbo.log_operare ORDER BY id").AsEnumerable()
            .Select(r => (r.Field<string>("operatie"), r.Field<string>("detalii").Split(':')[0], r.Field<string>("societate"))).ToList();
        // Left are the recent row and the new reindex entry. Only the text before ':' in detalii
        // is compared.
        Assert.Equal([("Transfer", "recent", "p10_a"), ("Mentenanta baze de date", "reindex", "P10_A")], log);
    }

    [Fact]
    public async Task CursuriValutareStoreTheRatesOfEachSourceForTheirWorkingDays()
    {
        // the working day before today is a holiday, so the transactions' rate is of the working day before it
        static bool Lucratoare(DateTime d) => d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);
        // Steps back to the nearest earlier weekday.
        static DateTime Inainte(DateTime d) { do d = d.AddDays(-1); while (!Lucratoare(d)); return d; }
        var sarbatoare = Inainte(DateTime.Today);
        var tranzactii = Inainte(sarbatoare);
        // Revaluation uses today when today is a weekday, otherwise the transaction day. For a
        // Wednesday: the holiday is Tuesday, transactions use Monday and revaluation uses
        // Wednesday. For a Saturday: the holiday is Friday, and both rates use Thursday.
        var reevaluare = Lucratoare(DateTime.Today) ? DateTime.Today : tranzactii;
        // The holiday is inserted, and EUR and USD are named as the currencies to fetch.
        _standIn.Exec($"INSERT INTO xecutive.dbo.zile_libere (data, denumire) VALUES ('{sarbatoare:yyyy-MM-dd}', 'sarbatoare')\nINSERT INTO xecutive.dbo.setari (usr_id, par, [set]) VALUES (0, 'Task_Devize', 'EUR,USD')");
        // Rates are posted for 11 days, from 10 days ago through today, to both sources.
        for (var zi = DateTime.Today.AddDays(-10); zi <= DateTime.Today; zi = zi.AddDays(1))
        {
            // Each rate encodes its day of the month. On the 7th, EUR is 4.0701 and USD 4.0702, so
            // a stored rate shows which day it came from.
            await Web.PostAsync("http://rates.example/_rates", new FormUrlEncodedContent(new Dictionary<string, string> { ["date"] = $"{zi:dd.MM.yyyy}", ["EUR"] = $"4.{zi.Day:00}01", ["USD"] = $"4.{zi.Day:00}02" }));
            await Web.PostAsync("http://bnm.md/_rates", new FormUrlEncodedContent(new Dictionary<string, string> { ["date"] = $"{zi:dd.MM.yyyy}", ["EUR"] = $"19.{zi.Day:00}01", ["USD"] = $"17.{zi.Day:00}02" }));
        }
        await TaskMain.Run<TaskCursuriValutare>(Task("VAL", [A, B]), CancellationToken.None);

        // A (type R) reads rates.example's plain text, B (type M) the Moldovan national bank's XML
        IEnumerable<(string, DateTime, decimal, decimal)> Cursuri(string soc) => Query($"SELECT simbol, data, curs_tranzactii, curs_reevaluare FROM {soc}.dbo.curs_valutar ORDER BY simbol").AsEnumerable()
            .Select(r => (r.Field<string>("simbol"), r.Field<DateTime>("data"), r.Field<decimal>("curs_tranzactii"), r.Field<decimal>("curs_reevaluare")));
        // Rebuilds that value. Curs("4", a 7th, 1) gives 4.0701.
        decimal Curs(string intreg, DateTime zi, int sufix) => decimal.Parse($"{intreg}.{zi.Day:00}0{sufix}", System.Globalization.CultureInfo.InvariantCulture);
        // Both rates are stored under today's date, each taken from the day the holiday rules
        // select.
        Assert.Equal([("EUR", DateTime.Today, Curs("4", tranzactii, 1), Curs("4", reevaluare, 1)), ("USD", DateTime.Today, Curs("4", tranzactii, 2), Curs("4", reevaluare, 2))], Cursuri(A));
        Assert.Equal([("EUR", DateTime.Today, Curs("19", tranzactii, 1), Curs("19", reevaluare, 1)), ("USD", DateTime.Today, Curs("17", tranzactii, 2), Curs("17", reevaluare, 2))], Cursuri(B));

        // a company that is being updated gets no rates
        _standIn.Exec("DELETE FROM p10_b.dbo.curs_valutar");
        // An updating company must get no rows at all.
        Societate(B, updating: true);
        await TaskMain.Run<TaskCursuriValutare>(Task("VAL", [B]), CancellationToken.None);
        Assert.Empty(Cursuri(B));
    }

    [Fact]
    public async Task DescarcarePatchStopsAtTheLicenceCheckWithoutAnActivatedLicence()
    {
        // cereri must stay empty, showing that the worker made no web request.
        var cereri = StandIn.NoWeb();
        // Waits for the licence line.
        await Permanent<TaskDescarcarePatch>("PAT", () => _standIn.Messages("PAT PAT").Contains("Nu exista licente activate"));

        // The licence line is logged once and the check for new patches is never reached.
        Assert.Single(_standIn.Messages("PAT PAT"), "Nu exista licente activate");
        Assert.DoesNotContain("Verific existenta patch-urilor noi", _standIn.Messages("PAT PAT"));
        Assert.Empty(cereri);
        // No patch rows are queued, and no error is logged.
        Assert.Empty(Query("SELECT id FROM xecutive.dbo.tasks_patch").Rows);
        Assert.Empty(_standIn.Messages("PAT PAT", LogEventLevel.Error));
    }

    [Fact]
    public async Task PlatiStopsAtTheLicenceCheckWithoutAnActivatedLicence()
    {
        // A pending payment proposal whose link must stay unset.
        _standIn.Exec(@"INSERT INTO p10_a.dbo.propuneri_plata (anluna, pct_lcr, id, document, beneficiar, iban, suma, moneda, detalii, operator)
    VALUES (202603, 1, 1, 'FF 1', 'Furnizor SRL', 'RO49AAAA1B31007593840000', 1500.5, 'RON', 'factura 1001', 'ana')");
        var cereri = StandIn.NoWeb();
        await TaskMain.Run<TaskPlati>(Task("PLT", [A]), CancellationToken.None);

        Assert.Contains("Nu exista licente activate", _standIn.Messages("PLT PLT"));
        Assert.Empty(cereri);
        // The proposal's link is still NULL.
        Assert.Equal([null], Query("SELECT link FROM p10_a.dbo.propuneri_plata").AsEnumerable().Select(r => r.Field<string>("link")));
    }
}
