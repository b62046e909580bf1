using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using MimeKit;
using SkiaSharp;
using WebServices;
using Xunit;

namespace PelreRex.Tests;

/// <summary>
/// What the messaging workers reach: Debian's SMTP, FTP and SFTP servers started by stubs/servers.sh on
/// free ports in a folder of their own, and stubs/WebServices' proxy (receiver, SMS providers, WhatsApp
/// gateway) in this process. XECUTIVE's mail settings point at the SMTP server, so notifications are
/// queued there. codact stays empty: the upload worker runs only on an installation with an activated licence.
/// </summary>
public sealed class Mesagerie : Servere
{
    /// <summary>
    /// Its Port is what Http and, through Servere.ClientiHttp, the workers' own clients send their
    /// requests through.
    /// </summary>
    public readonly Proxy Proxy;
    public readonly HttpClient Http;

    /// <summary>
    /// Dir, Smtp, Ftp, User and Sql come from Servere.
    /// </summary>
    public Mesagerie() : base("pelrerex-mesaje-")
    {
        // Made up front so the upload test can list ftp/in and expect it empty; Directory.GetFiles
        // throws on a folder that does not exist.
        Directory.CreateDirectory(Path.Combine(Dir, "ftp", "in"));
        // Port 0 is passed and the real port is read back from Proxy.Port, so every later address
        // is built from that property.
        Proxy = new Proxy(0, Path.Combine(Dir, "web")).Start();
        Http = new HttpClient(new SocketsHttpHandler { Proxy = new WebProxy($"http://127.0.0.1:{Proxy.Port}", true) });
        // Existing Mail% rows of user 0 are deleted first, so each mail setting has exactly one
        // row. Every value is stored as text, which is why the port goes in as Smtp.ToString().
        Sql.ExecuteNonQuery(@"DELETE FROM xecutive.dbo.setari WHERE usr_id = 0 AND par LIKE 'Mail%';
INSERT INTO xecutive.dbo.setari (usr_id, par, [set]) VALUES (0, 'MailServer', '127.0.0.1'), (0, 'MailPort', @port), (0, 'MailAuth', '1'),
    (0, 'MailUser', @user), (0, 'MailParola', 'parola123'), (0, 'MailCont', 'pelrerex@firma.ro')",
            [new SqlParameter("@port", Smtp.ToString()), new SqlParameter("@user", User)]);
    }

    /// <summary>What a stand-in host lists at /_received.</summary>
    public List<JsonElement> Primite(string host) =>
        [.. JsonDocument.Parse(Http.GetStringAsync($"https://{host}/_received").Result).RootElement.EnumerateArray()];

    /// <summary>The mails the SMTP server received (Maildir).</summary>
    public List<MimeMessage> Mailuri() => [.. Directory.GetFiles(Path.Combine(Dir, "mail", "sent", "new")).Select(f => MimeMessage.Load(f))];

    /// <summary>
    /// Removes the mail settings and queued messages from the shared database before it disposes
    /// the client, the proxy and then the base servers.
    /// </summary>
    public override void Dispose()
    {
        Sql.ExecuteNonQuery("DELETE FROM xecutive.dbo.setari WHERE usr_id = 0 AND par LIKE 'Mail%'; DELETE FROM xecutive.dbo.mesaje; DELETE FROM xecutive.dbo.mesaje_atasamente");
        Http.Dispose();
        Proxy.Dispose();
        base.Dispose();
    }
}

/// <summary>
/// The permanent messaging workers EML, UPL, HTP, SMS and WAP, each through TaskMain.Run as the
/// scheduler starts it, on rows queued in xecutive.dbo.mesaje, against the real servers and the stand-ins.
/// </summary>
[Collection("PelreRex")]
public class MesajeTests : IClassFixture<Mesagerie>
{
    readonly StandIn _standIn;
    readonly Mesagerie _m;

    /// <summary>
    /// xUnit builds a new instance for each test, so this reset runs before every test and no test
    /// sees another test's rows or log events.
    /// </summary>
    public MesajeTests(StandIn standIn, Mesagerie m)
    {
        (_standIn, _m) = (standIn, m);
        // tasks_emailuri_trimise is emptied too, so the email test's single-value read of
        // nr_destinatari sees only its own send.
        standIn.Exec("DELETE FROM xecutive.dbo.mesaje\nDELETE FROM xecutive.dbo.mesaje_atasamente\nDELETE FROM xecutive.dbo.tasks_emailuri_trimise");
        // Resets the clients to the proxy, because the unreachable-gateway test points them at
        // port 1.
        Servere.ClientiHttp(m.Proxy.Port);
        // Drains earlier log events so that a message from another test cannot satisfy a wait
        // condition or an assertion.
        while (standIn.Events.TryDequeue(out _)) { }
    }

    /// <summary>
    /// Name is "test", so the worker's log lines are read back as "&lt;type&gt; test", for example
    /// "EML test".
    /// </summary>
    static TaskInfo Info(string type) => new() { Type = type, Name = "test", Uid = Guid.NewGuid(), NivelLog = TipLog.Info, StartTime = DateTime.Now };

    /// <summary>Runs the worker until gata holds (at most 40 s), then stops it as the scheduler does.</summary>
    static async Task Ruleaza<T>(string type, Func<bool> gata) where T : TaskMain, new()
    {
        using var stop = new CancellationTokenSource();
        var run = TaskMain.Run<T>(Info(type), stop.Token);
        // Polls every 200 ms. After 40 s the loop ends even when gata never held, and the
        // assertions that follow then report the failure.
        for (var ceas = Stopwatch.StartNew(); !gata() && ceas.Elapsed.TotalSeconds < 40;) await Task.Delay(200);
        // The worker is cancelled and then awaited, so it has fully stopped before any assertion
        // reads the database or the servers.
        stop.Cancel();
        await run;
    }

    static decimal Mesaj(string coloane, params object[] valori)
    {
        // Only the number of names matters. For "tip, server, mesaj" the placeholders are @p0,
        // @p1, @p2, matched to valori by position; the bracketed [user] stays as written in the
        // SQL.
        var nume = coloane.Split(',').Select(c => c.Trim()).ToArray();
        // byte[] and DBNull values get an explicit varbinary(max) type, so binary columns are
        // bound as binary. SCOPE_IDENTITY() comes back as decimal, which is why the id is decimal.
        return Sql.ExecuteScalar<decimal>($"INSERT INTO xecutive.dbo.mesaje ({coloane}) VALUES ({string.Join(", ", nume.Select((_, i) => "@p" + i))});\nSELECT SCOPE_IDENTITY();",
            [.. valori.Select((v, i) => v is byte[] or DBNull ? new SqlParameter("@p" + i, System.Data.SqlDbType.VarBinary, -1) { Value = v } : new SqlParameter("@p" + i, v))]);
    }

    /// <summary>
    /// Adds an attachment row linked by id_mesaj, next to the one a message can carry in its own
    /// numeAtasament/atasament columns.
    /// </summary>
    static void Atasament(decimal id, string denumire, byte[] continut) =>
        Sql.ExecuteNonQuery("INSERT INTO xecutive.dbo.mesaje_atasamente (id_mesaj, denumire, continut) VALUES (@id, @d, @c)",
            [new SqlParameter("@id", id), new SqlParameter("@d", denumire), new SqlParameter("@c", System.Data.SqlDbType.VarBinary, -1) { Value = continut }]);

    /// <summary>
    /// The tests treat a count of 0 for a type as every row of that type handled.
    /// </summary>
    static int Ramase(string tip) => Sql.ExecuteScalar<int>("SELECT COUNT(*) FROM xecutive.dbo.mesaje WHERE tip = @t", [new SqlParameter("@t", tip)]);

    /// <summary>
    /// A solid-colour image; only its file name and type are checked.
    /// </summary>
    static byte[] Png(int w, int h)
    {
        using var bmp = new SKBitmap(w, h);
        bmp.Erase(SKColors.Teal);
        using var img = SKImage.FromBitmap(bmp);
        return img.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    /// <summary>
    /// Contains Romanian diacritics and an en dash, so it exercises both the UTF-8 attachment and
    /// the encoding conversions.
    /// </summary>
    const string Text = "Factură nr. 1 – Ştefan Ţăran, Bucureşti";

    [Fact]
    public async Task EmailWithAttachmentsReachesTheSmtpServerAndABadAddressStaysWithItsError()
    {
        var cale = Path.Combine(_m.Dir, "raport.csv");
        File.WriteAllText(cale, "cod;valoare\n1;10\n");
        var log = Serilog.Log.ForContext("Task", "EML test");
        // The To field holds two addresses separated by "; ", with one Cc, which makes three
        // recipients. The second file is read from disk through its path.
        Utile.InregistrareEmail(Info("EML"), "Factura 1", "pelrerex@firma.ro", "client@exemplu.ro; contabil@exemplu.ro", "sef@firma.ro", "",
            "Buna ziua,\nVa trimitem factura.", [("factura.txt", Encoding.UTF8.GetBytes(Text), null)], cale, "", 0, log);
        Utile.InregistrareEmail(Info("EML"), "Adresa gresita", "pelrerex@firma.ro", "cineva@nicaieri.invalid", "", "", "Test", null, "", "", 0, log);

        // The wait ends only when the error notice for the refused address arrives, and that
        // arrives after both messages have been attempted.
        await Ruleaza<TaskMesajeEmail>("EML", () => _m.Mailuri().Any(m => m.Subject == "PelreRex eroare: E-mail netrimis"));

        var mail = Assert.Single(_m.Mailuri(), m => m.Subject == "Factura 1");
        // X-RcptTo lists the envelope recipients: both To addresses and then the Cc.
        Assert.Equal("client@exemplu.ro, contabil@exemplu.ro, sef@firma.ro", mail.Headers["X-RcptTo"]);
        Assert.Contains("Va trimitem factura.", mail.HtmlBody);
        Assert.Equal([("factura.txt", Text), ("raport.csv", "cod;valoare\n1;10\n")],
            mail.Attachments.OfType<TextPart>().Select(a => (a.FileName, a.GetText(out _))));
        // 2 To + 1 Cc = 3.
        Assert.Equal(3, Sql.ExecuteScalar<int>("SELECT nr_destinatari FROM xecutive.dbo.tasks_emailuri_trimise"));

        // the refused one stays queued with the reason, and the company's account is told
        var eroare = Sql.ExecuteScalar<string>("SELECT eroare FROM xecutive.dbo.mesaje WHERE subiect = 'Adresa gresita'");
        Assert.Contains("StatusCode=MailboxUnavailable", eroare);
        Assert.Contains("Domain not found: cineva@nicaieri.invalid", eroare);
        // The notice goes to the MailCont account set by the fixture.
        Assert.Contains(_m.Mailuri(), m => m.Subject == "PelreRex eroare: E-mail netrimis" && m.Headers["X-RcptTo"] == "pelrerex@firma.ro");
    }

    [Fact]
    public async Task EmailsOfOneServerAccountShareOneConnection()
    {
        // The second user differs from the first only by surrounding spaces, and the third row has
        // no authentication. The server value has a leading space on every row.
        foreach (var (destinatar, user, auth) in new[] { ("a@exemplu.ro", _m.User, true), ("b@exemplu.ro", $" {_m.User} ", true), ("c@exemplu.ro", "", false) })
            Mesaj("tip, expeditor, destinatar, subiect, server, port, auth, [user], parola", "EML", "pelrerex@firma.ro", destinatar, "Grup", " 127.0.0.1", _m.Smtp, auth, user, auth ? "parola123" : "");

        await Ruleaza<TaskMesajeEmail>("EML", () => Ramase("EML") == 0);

        Assert.Equal(3, _m.Mailuri().Count(m => m.Subject == "Grup"));
        var mesaje = _standIn.Messages("EML test");
        // Two connections and one login mean the trimmed user shared the first connection, while
        // the row without authentication opened its own.
        Assert.Equal(2, mesaje.Count(m => m.StartsWith("Conectare la serverul")));
        Assert.Single(mesaje, m => m.StartsWith("Logare in contul"));
    }

    [Fact]
    public async Task UploadLeavesItsRowsQueuedWithoutAnActivatedLicence()
    {
        var folder = Path.Combine(_m.Dir, "local");
        const string coloane = "tip, server, [user], parola, numeAtasament, atasament";
        Mesaj(coloane, "UPL", $"ftp://127.0.0.1:{_m.Ftp}/in", _m.User, "parola123", "factura.txt", Encoding.UTF8.GetBytes(Text));
        Mesaj(coloane, "UPL", "file://" + folder, "", "", "factura.txt", Encoding.UTF8.GetBytes(Text));

        // two passes, three seconds apart
        using (var stop = new CancellationTokenSource(3500))
            await TaskMain.Run<TaskMesajeUpload>(Info("UPL"), stop.Token);

        // Both rows are still queued, nothing reached the FTP folder, and the local folder was
        // never created.
        Assert.Equal(2, Ramase("UPL"));
        Assert.Empty(Directory.GetFiles(Path.Combine(_m.Dir, "ftp", "in")));
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public async Task HttpCallReachesItsUrlWithVerbHeadersAndBody()
    {
        Mesaj("tip, server, mesaj", "HTP", "https://receiver.local/api/comenzi?sursa=pelrerex",
            """{"verb": "PUT", "header": {"Content-Type": "application/json", "X-Firma": "A1", "Authorization": "Bearer t1"}, "body": {"comanda": 17, "produse": ["paine"]}}""");
        // A host the proxy does not serve; this row is still cleared from the queue, since the
        // wait requires zero HTP rows.
        Mesaj("tip, server, mesaj", "HTP", "https://serviciu.inexistent.example/api", """{"verb": "POST", "body": {"a": 1}}""");

        await Ruleaza<TaskMesajeHttp>("HTP", () => Ramase("HTP") == 0);

        // The receiver records each request's path, method, query, headers and body.
        var primit = Assert.Single(_m.Primite("receiver.local"), r => r.GetProperty("path").GetString() == "/api/comenzi");
        Assert.Equal("PUT", primit.GetProperty("method").GetString());
        Assert.Equal("sursa=pelrerex", primit.GetProperty("query").GetString());
        Assert.Equal("A1", primit.GetProperty("headers").GetProperty("X-Firma").GetString());
        Assert.Equal("Bearer t1", primit.GetProperty("headers").GetProperty("Authorization").GetString());
        Assert.Equal("application/json", primit.GetProperty("headers").GetProperty("Content-Type").GetString());
        // The body is forwarded as the exact JSON text of the "body" value, spacing included.
        Assert.Equal("""{"comanda": 17, "produse": ["paine"]}""", primit.GetProperty("body").GetString());
        // The failed call to the unknown host is logged with its 404.
        Assert.Contains(_standIn.Messages("HTP test"), m => m.Contains("404"));
    }

    [Fact]
    public async Task SmsGoesThroughEachProviderAndABadNumberIsLogged()
    {
        const string coloane = "tip, server, [user], parola, expeditor, destinatar, mesaj";
        // One row with two numbers. Spaces and "+" are stripped: "0722 123 456" becomes 0722123456
        // and "+40 733 000 111" becomes 40733000111.
        Mesaj(coloane, "SMS", "https://secure.smslink.ro/sms/gateway/communicate/index.php", "c1", "p1", "", "0722 123 456, +40 733 000 111", "Comanda 17 & gata");
        Mesaj(coloane, "SMS", "https://www.3sms.ro/api", "u3", "p3", "", "0744555666", "Factura 1 emisa");
        Mesaj(coloane, "SMS", "https://ro.sopranodesign.com/cgphttp", "us", "ps", "", "0755111222", "Cod: 1234");
        Mesaj(coloane, "SMS", "https://api.sendsms.ro/", "uss", "pss", "FIRMA", "0766333444", "Programare confirmata");
        // A five-digit number is not sent; the assertion at the end expects it logged as invalid.
        Mesaj(coloane, "SMS", "https://api.sendsms.ro/", "uss", "pss", "FIRMA", "12345", "Numar gresit");

        await Ruleaza<TaskMesajeSms>("SMS", () => Ramase("SMS") == 0);

        string Sms(JsonElement e) => e.GetProperty("to").GetString() + " " + e.GetProperty("text").GetString();
        // The row's two numbers become two separate requests to the provider.
        Assert.Equal(["0722123456 Comanda 17 & gata", "40733000111 Comanda 17 & gata"], _m.Primite("secure.smslink.ro").Select(Sms));
        Assert.Equal(["0744555666 Factura 1 emisa"], _m.Primite("www.3sms.ro").Select(Sms));
        Assert.Equal(["0755111222 Cod: 1234"], _m.Primite("ro.sopranodesign.com").Select(Sms));
        var sendsms = Assert.Single(_m.Primite("api.sendsms.ro"));
        // sendsms gets the number with the 40 prefix in front of the national number (0766333444
        // becomes 40766333444), together with the expeditor as "from".
        Assert.Equal(("40766333444 Programare confirmata", "FIRMA"), (Sms(sendsms), sendsms.GetProperty("from").GetString()));
        Assert.Contains(_standIn.Messages("SMS test"), m => m.Contains("numar invalid") && m.Contains("12345"));
    }

    [Fact]
    public async Task WhatsAppTextAndMediaReachTheGatewayAndABadNumberIsLogged()
    {
        const string coloane = "tip, expeditor, destinatar, [user], parola, mesaj";
        // Repeated spaces and the newline become single spaces in the text sent, giving "Comanda
        // 17 este gata".
        Mesaj(coloane, "WAP", "Firma SRL", "0722123456", "CLIENT1", "cheie", "Comanda   17\neste gata");
        var media = Mesaj(coloane + ", numeAtasament, atasament", "WAP", "Firma SRL", "40722123456", "CLIENT1", "cheie", "Factura atasata", "factura.pdf", Encoding.UTF8.GetBytes("%PDF-1.4"));
        // The message now has two files: factura.pdf from its own columns and poza.png from
        // mesaje_atasamente.
        Atasament(media, "poza.png", Png(40, 30));
        // "07221" is too short; it is logged as invalid and never reaches the gateway.
        Mesaj(coloane, "WAP", "Firma SRL", "07221", "CLIENT1", "cheie", "Numar gresit");

        await Ruleaza<TaskMesajeWhatsApp>("WAP", () => Ramase("WAP") == 0);

        var trimise = _m.Primite("whatsapp.gateway.example");
        Assert.Equal(2, trimise.Count);
        Assert.Equal(("0722123456", "Comanda 17 este gata", "CLIENT1", "Firma SRL", 0),
            (trimise[0].GetProperty("phone").GetString(), trimise[0].GetProperty("text").GetString(), trimise[0].GetProperty("customer").GetString(),
             trimise[0].GetProperty("business").GetString(), trimise[0].GetProperty("files").GetArrayLength()));
        // Files keep the order of the row's own attachment first, then the extra one. Their types
        // match their extensions.
        Assert.Equal(["factura.pdf application/pdf", "poza.png image/png"],
            trimise[1].GetProperty("files").EnumerateArray().Select(f => f.GetProperty("name").GetString() + " " + f.GetProperty("type").GetString()));
        Assert.Contains(_standIn.Messages("WAP test"), m => m.Contains("numar invalid") && m.Contains("07221"));
    }

    [Fact]
    public async Task WhatsAppMessageStaysQueuedWhileTheGatewayCannotBeReached()
    {
        Mesaj("tip, expeditor, destinatar, [user], parola, mesaj", "WAP", "Firma SRL", "0722123456", "CLIENT1", "cheie", "Mai tarziu");
        // Sends the workers' HTTP clients to port 1 instead of the proxy.
        Servere.ClientiHttp(1); // nothing listens there

        await Ruleaza<TaskMesajeWhatsApp>("WAP", () => _standIn.Messages("WAP test").Any(m => m.Contains("Connection refused")));

        // The failed send leaves the row queued for a later pass.
        Assert.Equal(1, Ramase("WAP"));
    }

    [Fact]
    public void EncodingConversionTakesANameOrACodePageAndReadsTheSourceByteOrderMark()
    {
        // The target is given by name here, by code page number in "1250" below and as "ibm852" at
        // the end.
        var rezultat = Utile.ConvertEncodingTo("windows-1250", Encoding.UTF8.GetBytes(Text));
        var cp1250 = Encoding.GetEncoding(1250).GetBytes(Text);
        Assert.Equal(cp1250, rezultat);
        Assert.Equal(cp1250, Utile.ConvertEncodingTo("1250", Encoding.UTF8.GetBytes(Text)));
        // A UTF-16 source marked by its byte order mark converts to the same bytes as the UTF-8
        // source.
        Assert.Equal(cp1250, Utile.ConvertEncodingTo("windows-1250", [.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes(Text)]));
        Assert.Equal(Encoding.GetEncoding(852).GetBytes(Text), Utile.ConvertEncodingTo("ibm852", Encoding.UTF8.GetBytes(Text)));
    }
}
