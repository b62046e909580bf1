/*
 * Integration tests that seed a company database and the shared xecutive queues, run the RAP
 * worker and the MPO task through TaskMain.Run, then check the results by reading back queued mail
 * rows, their attachments, archive and journal rows, the requests the receiver recorded, and the
 * mailbox files. The constructor resets that state before each test and Dispose empties the queues
 * afterwards, while the ServereMail fixture and the static receiver are shared by all tests of the
 * class. Each test follows the same order: seed, queue work with Raport or Cerere, run the job,
 * then read everything back.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace PelreRex.Tests;

/// <summary>
/// The report jobs through TaskMain.Run: RAP (TaskErpReports) renders the queued reports with the Rapoarte
/// stand-in, prints through the device service (the WebServices receiver at url-serviciu-device1), archives and
/// queues e-mails; MPO (TaskPortalEmail) answers the requests in a POP3 mailbox (dovecot, stubs/servers.sh).
/// The company r11_firma is made from societate/00_societate.sql and 11_rapoarte.sql.
/// </summary>
[Collection("PelreRex")]
public class RapoarteTests : IClassFixture<RapoarteTests.ServereMail>, IDisposable
{
    /// <summary>
    /// Soc is used both as the database name and as the denumire in xecutive.dbo.societati; Raport
    /// finds id_soc by matching this name.
    /// </summary>
    const string Soc = "r11_firma";
    /// <summary>
    /// Static, so one receiver serves every test, and its recorded list keeps growing across tests;
    /// a test therefore counts the entries before a run and skips them afterwards.
    /// </summary>
    static readonly WebServices.Proxy Receptor = new WebServices.Proxy(0).Start();
    /// <summary>
    /// Used only to read the receiver's /_received list.
    /// </summary>
    static readonly HttpClient Web = new();
    readonly StandIn _standIn;
    readonly ServereMail _servere;

    /// <summary>
    /// xUnit builds a new instance for each test, so this reset runs before every test; the
    /// ServereMail fixture is built once and keeps its mailbox between tests.
    /// </summary>
    public RapoarteTests(StandIn standIn, ServereMail servere)
    {
        _standIn = standIn;
        _servere = servere;
        // The script text is pasted into one GO-separated batch, after the database is created if
        // it is missing.
        var script = StandIn.Societate("11_rapoarte.sql");
        // Every portal mailbox is inserted with activ = 0, so each MPO test switches on exactly
        // the one it needs; crm_sesizari is never cleared, and its guarded insert keeps a single
        // seeded request whose id the ServiceCRM assertions take to be 1; the mail settings for
        // usr_id 0 hold the account that the tests expect as the sender.
        standIn.Exec($@"IF DB_ID('{Soc}') IS NULL CREATE DATABASE {Soc}
GO
USE {Soc}
GO
{script}
GO
" + string.Concat(new[] { "ecr_disp_print", "arhiva", "dosar_contabil_jurnal", "emailportallist", "salariati", "parteneri", "emailportal_rapoarte", "crm_sesizari_mesaje" }.Select(t => $"DELETE FROM dbo.{t}\n")) + $@"
INSERT INTO dbo.ecr_disp_print (nr_disp, denumire, limbaj, driver) VALUES (1, 'Birou HP', 'PDF', 'hp'), (2, 'Depozit Zebra', 'ZPL', 'zebra')
INSERT INTO dbo.dosar_contabil_jurnal (descriere) VALUES ('Balanta'), ('Jurnal TVA')
INSERT INTO dbo.salariati (pl_pers, id_pers, nume, email, desemnat) VALUES (1, 7, 'Ion Pop', 'ion@exemplu.ro', 1)
INSERT INTO dbo.parteneri (pl_part, id_part, denumire, email, client, furnizor) VALUES (1, 30, 'Alfa SRL', 'alfa@exemplu.ro', 1, 0), (1, 31, 'Beta SRL', 'beta@exemplu.ro', 0, 1)
IF NOT EXISTS (SELECT 1 FROM dbo.crm_sesizari) INSERT INTO dbo.crm_sesizari (descriere) VALUES ('Imprimanta nu tipareste')
INSERT INTO dbo.emailportal_rapoarte (cod, id_rap, denumire_rap) VALUES ('DesRapSal', 201, 'Stat de plata'), ('DesRapSal', 202, 'Pontaj')
INSERT INTO dbo.emailportallist (cod, email, pass, pop_server, pop_port, activ, id_rap) SELECT cod, 'pelrerex@firma.ro', 'parola123', '127.0.0.1', {servere.Pop3}, 0, id_rap
  FROM (SELECT 'FluturasiSalarii' AS cod, 101 AS id_rap UNION ALL SELECT 'ServiceCRM', 0 UNION ALL SELECT 'FisaClient', 102
        UNION ALL SELECT 'FisaFurnizor', 103 UNION ALL SELECT 'DesRapSal', 0 UNION ALL SELECT 'Necunoscut', 0) c
GO
USE xecutive
IF NOT EXISTS (SELECT 1 FROM dbo.societati WHERE denumire = '{Soc}') INSERT INTO dbo.societati (denumire) VALUES ('{Soc}')
UPDATE dbo.societati SET updating = 0, versiune = 1 WHERE denumire = '{Soc}'
DELETE FROM dbo.tasks_erpreports
DELETE FROM dbo.mesaje
DELETE FROM dbo.mesaje_atasamente
DELETE FROM dbo.setari WHERE usr_id = 0 AND par IN ('MailServer', 'MailCont')
INSERT INTO dbo.setari (usr_id, par, [set]) VALUES (0, 'MailServer', '127.0.0.1'), (0, 'MailCont', 'pelrerex@firma.ro')");
        // Only device 1 gets a service URL, so printer 2 fails with the missing-key error that
        // RapPrintErrorIsNotifiedAndWrittenToTheJournal checks; Program.Config is static, so this
        // setting is shared by every test that runs after it.
        Program.Config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["url-serviciu-device1"] = $"http://127.0.0.1:{Receptor.Port}" }).Build();
        // A named "device" client is registered, and the resulting factory is handed to the code
        // under test through Program.HttpClientFactory.
        var services = new ServiceCollection();
        services.AddHttpClient("device");
        Program.HttpClientFactory = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        // Drains events queued by the seeding or by earlier tests, so that later checks see only
        // this test's events.
        while (standIn.Events.TryDequeue(out _)) { }
    }

    /// <summary>The queues are left empty for the other tests.</summary>
    public void Dispose() => _standIn.Exec("DELETE FROM xecutive.dbo.tasks_erpreports\nDELETE FROM xecutive.dbo.mesaje\nDELETE FROM xecutive.dbo.mesaje_atasamente");

    static SqlParameter P(string name, object value) => new(name, value ?? DBNull.Value);

    /// <summary>What the device service's receiver got, in order.</summary>
    static async Task<List<JsonElement>> Primite() =>
        [.. JsonDocument.Parse(await Web.GetStringAsync($"http://127.0.0.1:{Receptor.Port}/_received")).RootElement.EnumerateArray()];

    /// <summary>Queues a report of r11_firma (printer and journal row by name); the columns not named keep their defaults.</summary>
    static void Raport(string denumire, string keyvals, string email = "", string subiect = "", string imprimanta = null, string sesiune = "",
        string jurnal = null, Guid? grup = null) =>
        Sql.ExecuteNonQuery(@"INSERT INTO xecutive.dbo.tasks_erpreports (id_grup, id_soc, user_cr, id_rap, denumire_rap, keyvals, email, subiect, txt_mail, id_print, sesiune, sursa, tip_leg, id_leg)
    SELECT @grup, id, 'ana', 11, @den, @kv, @email, @subiect, 'Buna ziua', (SELECT id FROM r11_firma.dbo.ecr_disp_print WHERE denumire = @print), @sesiune,
           IIF(@leg IS NULL, '', 'proc_dosar_contabil'), IIF(@leg IS NULL, '', 'dosar'), (SELECT id FROM r11_firma.dbo.dosar_contabil_jurnal WHERE descriere = @leg)
      FROM xecutive.dbo.societati WHERE denumire = @soc",
            [P("@grup", grup ?? Guid.NewGuid()), P("@den", denumire), P("@kv", keyvals), P("@email", email), P("@subiect", subiect), P("@print", imprimanta),
             P("@sesiune", sesiune), P("@leg", jurnal), P("@soc", Soc)]);

    /// <summary>
    /// Rows[0] throws if no journal row has this description; the two extra columns are the ones
    /// the RAP job fills after a linked report.
    /// </summary>
    static DataRow Jurnal(string descriere) =>
        Sql.ExecuteQuery($"SELECT id, data_raport_auto, eroare_raport_auto FROM {Soc}.dbo.dosar_contabil_jurnal WHERE descriere = @d", [P("@d", descriere)]).Rows[0];

    /// <summary>The permanent worker RAP, run until its queue is empty, then stopped.</summary>
    static async Task RuleazaRap()
    {
        // The token is the only way to stop the permanent worker.
        using var cts = new CancellationTokenSource();
        // Started without awaiting, so the queue can be polled while the worker runs.
        var run = TaskMain.Run<TaskErpReports>(new TaskInfo { Type = "RAP", Name = "Erp Reports", Uid = Guid.NewGuid(), NivelLog = TipLog.Info, StartTime = DateTime.Now }, cts.Token);
        // Polls at most 100 times at 100 ms, about 10 seconds; if the queue never empties, the
        // loop simply ends and the assertions report the failure.
        for (int i = 0; i < 100 && Sql.ExecuteScalar<int>("SELECT COUNT(*) FROM xecutive.dbo.tasks_erpreports") > 0; i++) await Task.Delay(100);
        cts.Cancel();
        // Awaiting the run lets the worker finish before the test reads any results.
        await run;
    }

    /// <summary>The scheduled task MPO, one run over the active portal mailboxes.</summary>
    static Task RuleazaMpo() =>
        TaskMain.Run<TaskPortalEmail>(new TaskInfo { Type = "MPO", Name = "Portal", Uid = Guid.NewGuid(), NivelLog = TipLog.Info, StartTime = DateTime.Now }, CancellationToken.None);

    /// <summary>The queued e-mails: recipient, sender, subject, and the text of each attachment by name.</summary>
    static List<(string destinatar, string expeditor, string subiect, string mesaj, Dictionary<string, string> atasamente)> Mesaje() =>
        [.. Sql.ExecuteQuery("SELECT id, destinatar, expeditor, subiect, mesaj FROM xecutive.dbo.mesaje WHERE tip = 'EML' ORDER BY id").AsEnumerable().Select(r => (
            r.Field<string>("destinatar"), r.Field<string>("expeditor"), r.Field<string>("subiect"), r.Field<string>("mesaj"),
            Sql.ExecuteQuery("SELECT denumire, continut FROM xecutive.dbo.mesaje_atasamente WHERE id_mesaj = @id ORDER BY id", [P("@id", r["id"])]).AsEnumerable()
                .ToDictionary(a => a.Field<string>("denumire"), a => Encoding.Latin1.GetString(a.Field<byte[]>("continut"))))) ];

    /// <summary>
    /// Four reports cover four paths: one e-mailed, one printed, one archived with a journal link
    /// and e-mailed, and one with empty keyvals that yields no records.
    /// </summary>
    [Fact]
    public async Task RapEmailsPrintsArchivesAndReportsAnEmptyReport()
    {
        Raport("Factura 15", "id=15,client=Alfa SRL", email: "alfa@exemplu.ro", subiect: "Factura 15");
        Raport("Aviz 16", "id=16", imprimanta: "Birou HP");
        Raport("Balanta", "luna=11", email: "contabil@exemplu.ro", subiect: "Balanta", jurnal: "Balanta");
        Raport("Restante", "", email: "alfa@exemplu.ro", subiect: "Restante");
        // The receiver's current count, so that only the requests from this run are examined.
        var primite = (await Primite()).Count;

        await RuleazaRap();

        var mesaje = Mesaje();
        var factura = Assert.Single(mesaje, m => m.subiect == "Factura 15");
        Assert.Equal(("alfa@exemplu.ro", "pelrerex@firma.ro"), (factura.destinatar, factura.expeditor));
        // Attachments are decoded as Latin1, which maps each byte to one char, so the PDF header
        // can be checked as text.
        Assert.StartsWith("%PDF", Assert.Single(factura.atasamente, a => a.Key == "Factura 15.pdf").Value);
        // The keyvals pair client=... appears in the rendered PDF, which shows the parameters
        // reached the report.
        Assert.Contains("(client: Alfa SRL)", factura.atasamente["Factura 15.pdf"]);

        // printed, not e-mailed: the device service gets the printer and the file
        var tiparit = (await Primite()).Skip(primite).Single();
        // Only one new request is expected: the print upload to /prn.
        Assert.Equal("POST", tiparit.GetProperty("method").GetString());
        Assert.Equal("/prn", tiparit.GetProperty("path").GetString());
        var corp = tiparit.GetProperty("body").GetString();
        // In the multipart body, the form field named denumire carries the printer's name,
        // followed by the file part with the report.
        Assert.Contains("name=denumire\r\n\r\nBirou HP\r\n", corp);
        Assert.Contains("filename=\"Aviz 16.pdf\"", corp);
        Assert.Contains("(id: 16)", corp);
        // A report with a printer is not also mailed.
        Assert.DoesNotContain(mesaje, m => m.subiect == "Aviz 16" || m.atasamente.ContainsKey("Aviz 16.pdf"));

        // archived with its link, and the accounting journal told
        var arhiva = Sql.ExecuteQuery($"SELECT tip_leg, id_leg, extensie, sursa, bin FROM {Soc}.dbo.arhiva").Rows.Cast<DataRow>().Single();
        var jurnal = Jurnal("Balanta");
        // Both ids come back as decimal, so the SQL columns are numeric; id_leg must equal the
        // journal row that Raport linked by description.
        Assert.Equal(("dosar", jurnal.Field<decimal>("id"), "pdf", "proc_dosar_contabil"), (arhiva.Field<string>("tip_leg"), arhiva.Field<decimal>("id_leg"), arhiva.Field<string>("extensie"), arhiva.Field<string>("sursa")));
        Assert.StartsWith("%PDF", Encoding.Latin1.GetString(arhiva.Field<byte[]>("bin")));
        // The linked report is archived and also mailed, with a single attachment.
        Assert.Equal("Balanta.pdf", Assert.Single(Assert.Single(mesaje, m => m.subiect == "Balanta").atasamente).Key);
        // On success the date is set, and the error column is left as an empty string rather than
        // null.
        Assert.NotNull(jurnal.Field<DateTime?>("data_raport_auto"));
        Assert.Equal("", jurnal.Field<string>("eroare_raport_auto"));

        // the empty report is not sent; the error is logged and notified
        const string gol = "Raportul nu contine inregistrari si nu va fi trimis Restante(11,), keyvals:";
        // Messages are read by the task's Type and Name joined with a space; the 11 in the text is
        // the id_rap that Raport always inserts.
        Assert.Contains(_standIn.Messages("RAP Erp Reports"), m => m.Contains(gol));
        Assert.DoesNotContain(mesaje, m => m.subiect == "Restante");
        // The error notification is itself a queued mail, whose subject carries the task name.
        Assert.Equal(gol, Assert.Single(mesaje, m => m.subiect == "PelreRex eroare: Erp Reports").mesaj);
        // The failed row leaves the queue as well.
        Assert.Equal(0, Sql.ExecuteScalar<int>("SELECT COUNT(*) FROM xecutive.dbo.tasks_erpreports"));
    }

    [Fact]
    public async Task RapReportParametersGroupsAndAddresses()
    {
        // Both reports share one id_grup and are expected to produce a single mail to the first
        // report's address.
        var grup = Guid.NewGuid();
        // anluna of the session sets the working month; without it, the current month
        Raport("Vanzari", "id=1", email: "sef@exemplu.ro", subiect: "Vanzari", sesiune: "<root><anluna>202403</anluna></root>", grup: grup);
        Raport("Stocuri", "id=2", email: "altcineva@exemplu.ro", subiect: "Stocuri", grup: grup);
        // '*': the addresses the report finds (keyvals email/emailcc)
        Raport("Scadente", "email=beta@exemplu.ro,emailcc=contabil@exemplu.ro", email: "*", subiect: "Scadente");

        await RuleazaRap();

        var mesaje = Mesaje();
        var grupat = Assert.Single(mesaje, m => m.destinatar == "sef@exemplu.ro");
        // Subjects are joined with "; " in queue order, and the attachments keep the same order.
        Assert.Equal("Vanzari; Stocuri", grupat.subiect);
        Assert.Equal(new[] { "Vanzari.pdf", "Stocuri.pdf" }, grupat.atasamente.Keys.ToArray());
        // The session's anluna 202403 becomes the period text 03.2024.
        Assert.Contains("(Perioada: 03.2024)", grupat.atasamente["Vanzari.pdf"]);
        // Without anluna, the expected period is the current month, taken at assertion time.
        Assert.Contains($"(Perioada: {DateTime.Now:MM.yyyy})", grupat.atasamente["Stocuri.pdf"]);
        var adrese = Sql.ExecuteQuery("SELECT destinatar, cc FROM xecutive.dbo.mesaje WHERE subiect = 'Scadente'").Rows[0];
        // The '*' address is replaced by the report's keyvals: email goes to destinatar and
        // emailcc goes to cc.
        Assert.Equal(("beta@exemplu.ro", "contabil@exemplu.ro"), (adrese.Field<string>("destinatar"), adrese.Field<string>("cc")));
    }

    [Fact]
    public async Task RapPrintErrorIsNotifiedAndWrittenToTheJournal()
    {
        // printer 2 has no url-serviciu-device2
        Raport("Jurnal TVA", "luna=11", imprimanta: "Depozit Zebra", jurnal: "Jurnal TVA");

        await RuleazaRap();

        // The print error is written to the linked journal row instead of the date.
        Assert.Contains("Lipseste 'url-serviciu-device2' in fisierul ini", Jurnal("Jurnal TVA").Field<string>("eroare_raport_auto"));
        // The only mail queued is the error notification.
        Assert.Contains("Lipseste 'url-serviciu-device2'", Assert.Single(Mesaje()).mesaj);
        Assert.Equal(0, Sql.ExecuteScalar<int>("SELECT COUNT(*) FROM xecutive.dbo.tasks_erpreports"));
    }

    /// <summary>
    /// Each kind of portal request, one mailbox at a time: the answer goes from the portal account to the
    /// requester (DesRapSal: from the requester's own address), with its report; an unknown sender gets the error
    /// text alone; the mailbox is emptied. A portal code the job does not know leaves its mail unread.
    /// </summary>
    [Theory]
    [InlineData("FluturasiSalarii", "ion@exemplu.ro", "Fluturas", "Fluturasi salarii - EmailPortal.NexusERP", "Fluturasi salarii.pdf", "(id: 7)")]
    [InlineData("ServiceCRM", "ion@exemplu.ro", "Re: 1", "Service CRM - EmailPortal.NexusERP", null, "Mesajul a fost adaugat la sesizarea nr. 1.")]
    [InlineData("FisaClient", "alfa@exemplu.ro", "Fisa", "Fisa Client - EmailPortal.NexusERP", "Fisa Client.pdf", "(id: 30)")]
    [InlineData("FisaFurnizor", "beta@exemplu.ro", "Fisa", "Fisa Furnizor - EmailPortal.NexusERP", "Fisa Furnizor.pdf", "(id: 31)")]
    [InlineData("DesRapSal", "ion@exemplu.ro", "Pontaj", "EmailPortal NexusERP", "Pontaj.pdf", "(Raport: 202)", "ion@exemplu.ro")]
    [InlineData("Necunoscut", "ion@exemplu.ro", "Fisa", null, null, null)]
    public async Task MpoAnswersEachKindOfRequest(string cod, string solicitant, string subiect, string raspuns, string atasament, string continut, string expeditor = "pelrerex@firma.ro")
    {
        // Exactly one mailbox row is active per case; IIF turns off every other code.
        Sql.ExecuteNonQuery($"UPDATE {Soc}.dbo.emailportallist SET activ = IIF(cod = @cod, 1, 0)", [P("@cod", cod)]);
        // The fixture is shared, so mail left over from earlier cases is removed first.
        _servere.Goleste();
        // Two requests: one from a known sender and one from an address that matches no employee
        // or partner.
        _servere.Cerere(solicitant, subiect, "Am schimbat cartusul.");
        _servere.Cerere("necunoscut@exemplu.ro", subiect, "?");

        await RuleazaMpo();

        var mesaje = Mesaje();
        // For the unknown portal code, nothing is answered and both files stay in the mailbox.
        if (raspuns == null)
        {
            Assert.Empty(mesaje);
            Assert.Equal(2, _servere.Necitite());
            return;
        }
        // For a known code, both mails are consumed from the mailbox.
        Assert.Equal(0, _servere.Necitite());
        var ok = Assert.Single(mesaje, m => m.destinatar == solicitant);
        // The expected sender defaults to the portal account; the DesRapSal case passes the
        // requester's address instead.
        Assert.Equal((expeditor, raspuns), (ok.expeditor, ok.subiect));
        // The ServiceCRM answer has no attachment, so its body text is compared instead.
        if (atasament == null)
            Assert.Equal(continut, ok.mesaj);
        else
            Assert.Contains(continut, Assert.Single(ok.atasamente, a => a.Key == atasament).Value);
        var eroare = Assert.Single(mesaje, m => m.destinatar == "necunoscut@exemplu.ro");
        Assert.Contains("necunoscut@exemplu.ro", eroare.mesaj);
        // The unknown sender gets only error text naming their address, with no report.
        Assert.Empty(eroare.atasamente);
        if (cod == "ServiceCRM")
            Assert.Equal("Am schimbat cartusul.", Sql.ExecuteScalar<string>($"SELECT mesaj FROM {Soc}.dbo.crm_sesizari_mesaje WHERE id_sesizare = 1"));
    }

    /// <summary>ServiceCRM: a subject too short for a request number gets the answer that there is no such request; an HTML-only mail is added as it came.
    /// DesRapSal: a mail with no subject is answered that it names no report.</summary>
    [Fact]
    public async Task MpoAnswersAShortOrMissingSubjectAndAnHtmlOnlyMail()
    {
        Sql.ExecuteNonQuery($"UPDATE {Soc}.dbo.emailportallist SET activ = IIF(cod = 'ServiceCRM', 1, 0)");
        _servere.Goleste();
        // The subject "Re" is too short to carry a request number, which leads to the answer about
        // request 0.
        _servere.Cerere("ion@exemplu.ro", "Re", "?");
        // An HTML-only body must be stored unchanged.
        _servere.Cerere("ion@exemplu.ro", "Re: 1", "<p>Am schimbat cartusul.</p>", "text/html");

        await RuleazaMpo();

        Assert.Equal(0, _servere.Necitite());
        // The answers are sorted before comparing, so the order in which the two mails were queued
        // does not matter.
        Assert.Equal(["Mesajul a fost adaugat la sesizarea nr. 1.", "Sesizarea nr. 0 nu exista."], Mesaje().Select(m => m.mesaj).Order());
        Assert.Contains("<p>Am schimbat cartusul.</p>", Sql.ExecuteScalar<string>($"SELECT mesaj FROM {Soc}.dbo.crm_sesizari_mesaje WHERE id_sesizare = 1"));

        // The previous run already emptied the mailbox, so only the new request is read.
        Sql.ExecuteNonQuery($"UPDATE {Soc}.dbo.emailportallist SET activ = IIF(cod = 'DesRapSal', 1, 0)");
        // A null subject writes no Subject header at all, which the answer reports as an empty
        // subject.
        _servere.Cerere("ion@exemplu.ro", null, "Raportul?");
        await RuleazaMpo();
        Assert.Equal(0, _servere.Necitite());
        // Contains is used because the earlier answers are still in the mesaje table.
        Assert.Contains(Mesaje(), m => m.mesaj == "Subiectul '' nu numeste niciun raport.");
    }

    /// <summary>stubs/servers.sh on free ports (its POP3 mailbox is the portal's), stopped at the end.</summary>
    public sealed class ServereMail() : Servere("rapoarte-servere-")
    {
        /// <summary>A request e-mail delivered to the portal mailbox.</summary>
        public void Cerere(string de, string subiect, string text, string tip = "text/plain") =>
            File.WriteAllText(Path.Combine(Mailbox, "new", $"{Guid.NewGuid():N}.rapoarte"),
                $"From: {de}\r\nTo: pelrerex@firma.ro\r\n{(subiect == null ? "" : $"Subject: {subiect}\r\n")}Message-ID: <{Guid.NewGuid():N}@exemplu.ro>\r\nDate: {DateTime.Now:R}\r\nContent-Type: {tip}; charset=utf-8\r\n\r\n{text}\r\n");

        /// <summary>
        /// Counts files in both new and cur, so that any mail the job only marked as read, rather
        /// than deleted, still counts as left in the mailbox.
        /// </summary>
        public int Necitite() => Directory.GetFiles(Path.Combine(Mailbox, "new")).Length + Directory.GetFiles(Path.Combine(Mailbox, "cur")).Length;

        public void Goleste()
        {
            // Clears both folders so that Necitite starts from zero.
            foreach (var f in Directory.GetFiles(Path.Combine(Mailbox, "new")).Concat(Directory.GetFiles(Path.Combine(Mailbox, "cur")))) File.Delete(f);
        }
    }
}
