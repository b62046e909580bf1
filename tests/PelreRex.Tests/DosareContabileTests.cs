/*
 * Runs the four accounting-file workers (e-Factura upload, e-Transport upload, e-Factura download,
 * e-Transport download) against an HTTP proxy started once per test class, with pages of two
 * messages. ServiciiAnaf owns that proxy and its folder, also tries to listen on port 443, and
 * removes its xecutive rows on dispose. Before each test the constructor resets p13's requests and
 * messages, one accounting file for CIF 12345678, and a user whose tokens are 85 and 10 days old.
 * Tests insert requests with Cerere and run one worker with Ruleaza until a database condition
 * holds. They then read the outcome from dosar_contabil_solicitari, dosar_contabil_mesaje_anaf,
 * the token columns and the files the proxy stored under Dir.
 */
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.SqlClient;
using WebServices;
using WebServices.Services;
using Xunit;

namespace PelreRex.Tests;

/// <summary>
/// The tax authority's services for DOS, TRA, DEF and DET: the web services stand-in in this process, pages of 2
/// messages, also on port 443 for TRA's state query, which goes around any proxy (api.anaf.ro is 127.0.0.1 in
/// /etc/hosts, as .ci/run makes it).
/// </summary>
public sealed class ServiciiAnaf : IDisposable
{
    /// <summary>
    /// Folder where the proxy writes what it receives; Incarcat reads uploads back from
    /// api.anaf.ro/&lt;service&gt;/&lt;cif&gt;/&lt;index&gt;.xml inside it.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("pelrerex-anaf-").FullName;
    public readonly Proxy Proxy;
    public readonly Anaf Anaf;
    /// <summary>
    /// Null when listening on 443 worked; otherwise the socket error text, which Port443() shows in
    /// the failing assertion.
    /// </summary>
    public readonly string Port443;

    public ServiciiAnaf()
    {
        // Set only around Start and cleared right after, so the page size of two applies to this
        // proxy and does not remain in the process environment.
        Environment.SetEnvironmentVariable("ANAF_MESAJE_PAGINA", "2");
        Proxy = new Proxy(0, Dir).Start();
        Environment.SetEnvironmentVariable("ANAF_MESAJE_PAGINA", null);
        // Kept so tests can add received invoices through FacturaPrimita.
        Anaf = Anaf.Ultima!;
        // A failure to bind 443 does not stop the fixture; only the tests that call Port443()
        // fail.
        try { Proxy.Listen(443); }
        catch (SocketException e) { Port443 = e.Message; }
    }

    public void Dispose()
    {
        // Removes the xecutive rows this class's tests created before stopping the proxy and
        // deleting its folder.
        Sql.ExecuteNonQuery("DELETE FROM xecutive.dbo.nomtip0 WHERE id_app = 1; DELETE FROM xecutive.dbo.utilizatori; DELETE FROM xecutive.dbo.dosare_contabile");
        Proxy.Dispose();
        Directory.Delete(Dir, true);
    }
}

/// <summary>
/// DOS, TRA, DEF and DET through TaskMain.Run, as TaskManager starts them, for the accounting file of company p13
/// (CIF 12345678, user ana) against the SQL Server and web services stand-ins.
/// </summary>
[Collection("PelreRex")]
public class DosareContabileTests : IClassFixture<ServiciiAnaf>
{
    /// <summary>
    /// Soc names both the company database and its societati row; Cif is the file's tax code, which
    /// appears in upload URLs and in stored file paths.
    /// </summary>
    const string Soc = "p13", Cif = "12345678";
    readonly ServiciiAnaf _web;

    public DosareContabileTests(StandIn standIn, ServiciiAnaf web)
    {
        _web = web;
        // Empties p13's requests and messages, and keeps a single accounting file whose four
        // automation flags are all on. Both of its e-Factura and e-Transport user names point at
        // the same test user.
        standIn.Exec($"IF DB_ID('{Soc}') IS NULL CREATE DATABASE {Soc}\nGO\nUSE {Soc}\nGO\n"
            + StandIn.Societate("13_dosare_emag.sql") + $@"
GO
DELETE FROM dbo.dosar_contabil_solicitari
DELETE FROM dbo.dosar_contabil_mesaje_anaf
USE xecutive
IF NOT EXISTS (SELECT 1 FROM dbo.nomtip0 WHERE id_app = 1) INSERT INTO dbo.nomtip0 (id_app) VALUES (1)
IF NOT EXISTS (SELECT 1 FROM dbo.societati WHERE denumire = '{Soc}') INSERT INTO dbo.societati (denumire) VALUES ('{Soc}')
UPDATE dbo.societati SET updating = 0, versiune = 1 WHERE denumire = '{Soc}'
DELETE FROM dbo.utilizatori
DELETE FROM dbo.dosare_contabile
INSERT INTO dbo.dosare_contabile (db_guid, cif, utilizator_e_factura, utilizator_e_transport, trim_auto_efact, trim_auto_etransp, desc_auto_efact, desc_auto_etransp)
SELECT db_guid, '{Cif}', 'ana', 'ana', 1, 1, 1, 1 FROM dbo.societati WHERE denumire = '{Soc}'");
        // At 85 days the e-Factura token is inside the renewal window the token test shows (80
        // days: kept, 84: renewed, 95: kept), so DOS renews it; the 10-day e-Transport token
        // stays.
        Utilizator("ana", 85, 10);
        // Sends the workers' HTTP calls to the proxy's port.
        Servere.ClientiHttp(web.Proxy.Port);
    }

    /// <summary>A user whose e-Factura and e-Transport tokens (acces-/refresh-{nume}[-t]) are that many days old.</summary>
    static void Utilizator(string nume, int zileEfact, int zileEtransp) => Sql.ExecuteNonQuery(@"INSERT INTO xecutive.dbo.utilizatori (nume,
    spv_token_efact, spv_token_refresh_efact, spv_token_date_efact, spv_token_etransp, spv_token_refresh_etransp, spv_token_date_etransp)
VALUES (@n, EncryptByPassPhrase('PASSPHRASE_PLACEHOLDER', 'acces-' + @n), EncryptByPassPhrase('PASSPHRASE_PLACEHOLDER', 'refresh-' + @n), DATEADD(DAY, -@f, GETDATE()),
    EncryptByPassPhrase('PASSPHRASE_PLACEHOLDER', 'acces-' + @n + '-t'), EncryptByPassPhrase('PASSPHRASE_PLACEHOLDER', 'refresh-' + @n + '-t'), DATEADD(DAY, -@t, GETDATE()))",
        [new SqlParameter("@n", nume), new SqlParameter("@f", zileEfact), new SqlParameter("@t", zileEtransp)]);

    /// <summary>
    /// spv is a column suffix, "efact" or "etransp", placed into the SQL text. The token is
    /// decrypted with the same passphrase Utilizator used and cast to text.
    /// </summary>
    static (string token, DateTime data) Token(string nume, string spv)
    {
        var r = Sql.ExecuteQuery($"SELECT CAST(DecryptByPassPhrase('PASSPHRASE_PLACEHOLDER', spv_token_{spv}) AS VARCHAR(4000)) AS t, spv_token_date_{spv} AS d FROM xecutive.dbo.utilizatori WHERE nume = @n",
            [new SqlParameter("@n", nume)]).Rows[0];
        return ((string)r["t"], (DateTime)r["d"]);
    }

    /// <summary>
    /// anluna is always 202412. NULLIF makes id_solicitare NULL when codUit is empty; otherwise the
    /// request starts with both its upload index and its UIT set to codUit.
    /// </summary>
    static void Cerere(string tipSpv, string tip, string tipTabel, int plTabel, int idTabel, string detalii = "", string codUit = "") => Sql.ExecuteNonQuery(
        $@"INSERT INTO {Soc}.dbo.dosar_contabil_solicitari (tip_spv, tip, tip_tabel, anluna, pl_tabel, id_tabel, detalii, cod_uit, id_solicitare)
VALUES (@s, @tip, @tt, 202412, @pl, @id, @d, @uit, NULLIF(@uit, ''))",
        [new SqlParameter("@s", tipSpv), new SqlParameter("@tip", tip), new SqlParameter("@tt", tipTabel), new SqlParameter("@pl", plTabel),
         new SqlParameter("@id", idTabel), new SqlParameter("@d", detalii), new SqlParameter("@uit", codUit)]);

    static DataTable Cereri() => Sql.ExecuteQuery($"SELECT id, tip, tip_tabel, id_solicitare, cod_uit, procesat, erori FROM {Soc}.dbo.dosar_contabil_solicitari ORDER BY id");

    static DataTable Mesaje(string tipSpv) => Sql.ExecuteQuery($"SELECT id_anaf, tip, detalii, id_solicitare, fisier, semnatura FROM {Soc}.dbo.dosar_contabil_mesaje_anaf WHERE tip_spv = @s ORDER BY id",
        [new SqlParameter("@s", tipSpv)]);

    /// <summary>One run of a permanent worker, as TaskManager starts it, stopped once done() holds (or after 20 s).</summary>
    static async Task Ruleaza<T>(Func<bool> done) where T : TaskMain, new()
    {
        using var stop = new CancellationTokenSource();
        // The TaskInfo is built in memory, not from a tasks row; only the type, a name, a new Uid,
        // Info logging and the start time are set.
        var run = TaskMain.Run<T>(new TaskInfo { Type = typeof(T).Name, Name = "test", Uid = Guid.NewGuid(), NivelLog = TipLog.Info, StartTime = DateTime.Now }, stop.Token);
        // Checks done every 100 ms for at most 20 s; the worker is cancelled whether or not it
        // held.
        for (var end = DateTime.Now.AddSeconds(20); !done() && DateTime.Now < end;) await Task.Delay(100);
        stop.Cancel();
        // After cancellation the worker must end within 10 s, or Assert.Same fails against the
        // delay task.
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(10000)));
    }

    /// <summary>
    /// For example, FCTEL with index 5 reads Dir/api.anaf.ro/FCTEL/12345678/5.xml.
    /// </summary>
    string Incarcat(string serviciu, object index) => File.ReadAllText(Path.Combine(_web.Dir, "api.anaf.ro", serviciu, Cif, index + ".xml"));

    void Port443()
    {
        // Both preconditions are checked up front so a missing 443 listener or hosts entry fails
        // with its own message, not as a hanging state query.
        Assert.True(_web.Port443 == null, "TRA's state query needs port 443 on 127.0.0.1: " + _web.Port443);
        Assert.True(Dns.GetHostAddresses("api.anaf.ro").Any(IPAddress.IsLoopback), "TRA's state query needs api.anaf.ro mapped to 127.0.0.1 in /etc/hosts");
    }

    [Fact]
    public async Task Dos_renews_the_expiring_token_then_sends_the_generated_invoice_and_stores_its_index()
    {
        Cerere("F", "FACTURA", "cli", 1, 101, "Factura 101");
        // Stops as soon as an upload index is stored on the request.
        await Ruleaza<TaskDosareContabileEFactTrim>(() => Cereri().Rows[0]["id_solicitare"] != DBNull.Value);

        var (token, data) = Token("ana", "efact");
        Assert.NotEqual("acces-ana", token);
        // A renewed token carries a date from the last minute.
        Assert.True(data > DateTime.Now.AddMinutes(-1));
        var cerere = Cereri().Rows[0];
        Assert.Equal("", cerere["erori"]);
        // The invoice ID is built from tip_tabel, anluna, pl_tabel and id_tabel: cli-202412-1-101.
        Assert.Contains("<cbc:ID>cli-202412-1-101</cbc:ID>", Incarcat("FCTEL", cerere["id_solicitare"]));
    }

    [Fact]
    public async Task Only_tokens_in_their_last_seven_days_are_renewed_not_younger_or_expired_ones()
    {
        // Adds users whose e-Transport tokens are 80, 84 and 95 days old, next to the test user's
        // 10-day token.
        Utilizator("b", 10, 80);
        Utilizator("c", 10, 84);
        Utilizator("d", 10, 95);
        await Ruleaza<TaskDosareContabileETranspTrim>(() => Token("c", "etransp").token != "acces-c-t");

        Assert.Equal("acces-b-t", Token("b", "etransp").token);
        Assert.NotEqual("acces-c-t", Token("c", "etransp").token);
        Assert.Equal("acces-d-t", Token("d", "etransp").token);
        Assert.Equal("acces-ana-t", Token("ana", "etransp").token);
    }

    [Fact]
    public async Task Tra_uploads_the_notification_keeps_index_and_uit_then_reads_its_state()
    {
        Port443();
        Cerere("T", "Notificare", "cli", 1, 101, "Factura 101");
        await Ruleaza<TaskDosareContabileETranspTrim>(() => Cereri().Rows[0]["cod_uit"] as string != "");
        var cerere = Cereri().Rows[0];
        // After the upload alone the request is not yet processed; its state has not been asked
        // for.
        Assert.False((bool)cerere["procesat"]);
        Assert.Contains("<notificare codTipOperatiune=\"30\">", Incarcat("ETRANSPORT", cerere["id_solicitare"]));

        // the next pass asks for the state of the upload and keeps the reply
        await Ruleaza<TaskDosareContabileETranspTrim>(() => (bool)Cereri().Rows[0]["procesat"]);
        var stare = Assert.Single(Mesaje("T").AsEnumerable());
        // The state reply is kept as one message tied to the same upload index.
        Assert.Equal(new object[] { "VERIFICARE STARE", "ok", cerere["id_solicitare"] }, new[] { stare["tip"], stare["detalii"], stare["id_solicitare"] });
        Assert.Contains("\"stare\":\"ok\"", Encoding.UTF8.GetString((byte[])stare["fisier"]));
        Assert.Equal("", Cereri().Rows[0]["erori"]);
    }

    [Fact]
    public async Task Tra_takes_each_kind_of_document_to_its_own_export_procedure()
    {
        string[] tabele = ["cli", "avmarfa", "avmarfaterti", "ntc", "ntg", "comenzifurnizori", "fur"];
        // One notification per table, with id_tabel 0 to 6.
        for (int i = 0; i < tabele.Length; i++) Cerere("T", "Notificare", tabele[i], 1, i);
        await Ruleaza<TaskDosareContabileETranspTrim>(() => Cereri().AsEnumerable().All(r => r["cod_uit"] as string != ""));
        foreach (DataRow r in Cereri().Rows)
            Assert.Contains($"refDeclarant=\"{r["tip_tabel"]}/202412/1/", Incarcat("ETRANSPORT", r["id_solicitare"]));

        // a deletion and a confirmation of the avmarfa document name the UIT of its notification
        var uit = (string)Cereri().Rows[1]["cod_uit"];
        Cerere("T", "Stergere", "avmarfa", 1, 1);
        Cerere("T", "Mesaj confirmare partiala", "avmarfa", 1, 1, "Lipsa 2 buc, Referinta: aviz 1");
        await Ruleaza<TaskDosareContabileETranspTrim>(() => Cereri().AsEnumerable().All(r => r["cod_uit"] as string != ""));
        var cereri = Cereri().AsEnumerable().Skip(tabele.Length).ToList();
        Assert.Contains($"<stergere uit=\"{uit}\"/>", Incarcat("ETRANSPORT", cereri[0]["id_solicitare"]));
        // The partial confirmation becomes tipConfirmare 20, and observatii keeps only the detail
        // text before ", Referinta:".
        Assert.Contains($"<confirmare uit=\"{uit}\" tipConfirmare=\"20\" observatii=\"Lipsa 2 buc\"/>", Incarcat("ETRANSPORT", cereri[1]["id_solicitare"]));
    }

    [Fact]
    public async Task Tra_keeps_the_errors_of_the_state_reply_and_of_a_refused_upload_or_deletion_without_uit()
    {
        Port443();
        // an upload index the tax authority never gave: its state is an error
        Cerere("T", "Notificare", "cli", 1, 7, "", "NECUNOSCUT");
        await Ruleaza<TaskDosareContabileETranspTrim>(() => (bool)Cereri().Rows[0]["procesat"]);
        Assert.Equal("Nu exista niciun document cu index_incarcare=NECUNOSCUT", Cereri().Rows[0]["erori"]);
        // The state error is stored both on the request and as its one message.
        Assert.Equal("Nu exista niciun document cu index_incarcare=NECUNOSCUT", Assert.Single(Mesaje("T").AsEnumerable())["detalii"]);

        // a confirmation naming a UIT the tax authority never gave, and a deletion of a document with no UIT: refused, nothing accepted or asked
        Cerere("T", "Mesaj infirmare", "cli", 1, 7, "Marfa refuzata, Referinta: factura 7");
        Cerere("T", "Stergere", "ntc", 1, 12);
        await Ruleaza<TaskDosareContabileETranspTrim>(() => Cereri().AsEnumerable().All(r => r["erori"] as string != ""));
        Assert.Equal(["Eroare: UIT NECUNOSCUT nu exista", "Eroare: Fisierul transmis nu este un XML valid"], Cereri().AsEnumerable().Skip(1).Select(r => r["erori"]));
        // Neither refused request got an upload index or a UIT.
        Assert.All(Cereri().AsEnumerable().Skip(1), r => Assert.Equal((DBNull.Value, ""), (r["id_solicitare"], r["cod_uit"])));
        // Still only the first message: no state is asked for a refused request.
        Assert.Single(Mesaje("T").AsEnumerable());

        // a file whose CIF is not a number: the upload is refused with a list of errors, kept on the request
        Sql.ExecuteNonQuery("UPDATE xecutive.dbo.dosare_contabile SET cif = 'RO12345678'");
        Cerere("T", "Notificare", "ntc", 1, 8);
        // Row 3 is the fourth request, the one added after the CIF change.
        await Ruleaza<TaskDosareContabileETranspTrim>(() => Cereri().Rows[3]["erori"] as string != "");
        Assert.Equal("Eroare: CIF introdus= RO12345678 nu este un numar", Cereri().Rows[3]["erori"]);
        Assert.Equal(DBNull.Value, Cereri().Rows[3]["id_solicitare"]);
    }

    [Fact]
    public async Task Def_reads_every_page_of_the_list_and_keeps_each_new_message_with_its_signature()
    {
        foreach (var n in new[] { 1, 2, 3 })
            _web.Anaf.FacturaPrimita("87654321", Cif, Encoding.UTF8.GetBytes($"<Invoice><ID>F{n}</ID></Invoice>"), DateTime.Now.AddHours(-n));
        Sql.ExecuteNonQuery("UPDATE xecutive.dbo.dosare_contabile SET min_desc_efact = 1");
        // Waits for all three messages and for the download date to be written to dosar_contabil.
        await Ruleaza<TaskDosareContabileEFactDesc>(() => Mesaje("F").Rows.Count == 3 && Sql.ExecuteScalar<DateTime?>($"SELECT data_ult_desc_efact FROM {Soc}.dbo.dosar_contabil") != null);

        // three messages in pages of two, each kept once with the invoice and its signature from the zip
        var mesaje = Mesaje("F").AsEnumerable().ToList();
        Assert.All(mesaje, m => Assert.Equal("FACTURA PRIMITA", m["tip"]));
        // "<Invoice><ID>" is 13 characters long, so characters 13 and 14 are the invoice number,
        // e.g. "F1".
        Assert.Equal(["F1", "F2", "F3"], mesaje.Select(m => Encoding.UTF8.GetString((byte[])m["fisier"])[13..15]));
        Assert.All(mesaje, m => Assert.Contains("<DigestValue>", Encoding.UTF8.GetString((byte[])m["semnatura"])));
        // the window's end (5 minutes back) is the next start
        Assert.InRange(Sql.ExecuteScalar<DateTime>("SELECT data_ult_desc_efact FROM xecutive.dbo.dosare_contabile"), DateTime.Now.AddMinutes(-6), DateTime.Now.AddMinutes(-4));
    }

    [Fact]
    public async Task Det_keeps_the_new_e_transport_messages_once_and_notes_the_day()
    {
        foreach (var doc in new[] { "<notificare/>", "<notificare/>" })
        {
            // Uploads two notifications straight to the proxy; only an empty error is required,
            // and the returned index is not used.
            var (index, _, eroare) = await TaskDosareContabileETranspTrim.MyWebRequestTransportTokenAsync($"https://api.anaf.ro/prod/ETRANSPORT/ws/v1/upload/ETRANSP/{Cif}/2",
                "acces-ana-t", $"<eTransport codDeclarant=\"{Cif}\">{doc}</eTransport>");
            Assert.Equal("", eroare);
        }
        Sql.ExecuteNonQuery("UPDATE xecutive.dbo.dosare_contabile SET min_desc_etransp = 1");
        await Ruleaza<TaskDosareContabileETranspDesc>(() => Mesaje("T").Rows.Count == 2);
        // A second run, cancelled as soon as it starts, must not store the same messages again.
        await Ruleaza<TaskDosareContabileETranspDesc>(() => true);

        Assert.Equal(2, Mesaje("T").Rows.Count);
        Assert.All(Mesaje("T").AsEnumerable(), m => Assert.Equal("ETRANSP", m["tip"]));
        // Only the date part of ult_desc_etransp is compared with today.
        Assert.Equal(DateTime.Today, Sql.ExecuteScalar<DateTime>("SELECT ult_desc_etransp FROM xecutive.dbo.dosare_contabile").Date);
    }
}
