using System.Data;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using MimeKit;
using Xunit;

namespace PelreRex.Tests;

/// <summary>
/// TaskImportEdi (DOC) through TaskMain.Run, as the scheduler starts it, on company firma_edi (the objects
/// of 006_PelreRex/sql/societate/14_edi.sql), against Debian's FTP, SFTP, POP3/IMAP servers and the web
/// services stand-in (EdiServere).
/// </summary>
[Collection("PelreRex")]
public class ImportEdiTests : IClassFixture<EdiServere>, IDisposable
{
    const string Firma = "firma_edi";
    readonly StandIn _standIn;
    readonly EdiServere _srv;
    readonly int _task;
    readonly string _dir = Directory.CreateTempSubdirectory("pelrerex-edi-local-").FullName;

    public ImportEdiTests(StandIn standIn, EdiServere srv)
    {
        (_standIn, _srv) = (standIn, srv);
        // The script runs before every test, so each test starts from empty EDI tables with its
        // own task row. GO splits it into batches, since a CREATE FUNCTION must stand in a batch
        // of its own. date_soc gets cod_locatie LOC1, the client folder under which the Metro
        // tests place their catalogue and invoice data.
        standIn.Exec($@"IF DB_ID('{Firma}') IS NULL CREATE DATABASE {Firma}
GO
USE {Firma}
GO
CREATE OR ALTER FUNCTION dbo.fVersiune() RETURNS TABLE AS RETURN (SELECT 1 AS versiune)
GO
{StandIn.Societate("14_edi.sql")}
GO
DELETE FROM EdiProviders; DELETE FROM EdiProviders_Fisiere; DELETE FROM edi_importuri; DELETE FROM edi_exporturi; DELETE FROM metro_documente;
DELETE FROM setari; DELETE FROM date_soc; DELETE FROM ecr_disp_fisc; DELETE FROM esl; DELETE FROM esl_lin; DELETE FROM ht_tipcamera; DELETE FROM ht_tipcamera_disponibilitate
INSERT INTO date_soc (denumire, cod_fiscal, gln, cod_locatie) VALUES ('Firma EDI', 'RO123', 0, 'LOC1')
GO
USE xecutive
DELETE FROM tasks_edi; DELETE FROM mesaje
IF NOT EXISTS (SELECT 1 FROM societati WHERE denumire = '{Firma}') INSERT INTO societati (denumire) VALUES ('{Firma}')
INSERT INTO tasks (name, type) VALUES ('Import EDI', 'DOC')");
        // MAX(id) is the task the script just inserted. Tests in one xUnit collection do not run
        // in parallel, so no other insert can come between.
        _task = Sql.ExecuteScalar<int>("SELECT MAX(id) FROM xecutive.dbo.tasks");
        Sql.ExecuteNonQuery($"INSERT INTO xecutive.dbo.tasks_societati (id_task, id_soc) SELECT @t, id FROM xecutive.dbo.societati WHERE denumire = '{Firma}'", [new SqlParameter("@t", _task)]);
        while (standIn.Events.TryDequeue(out _)) { }
    }

    /// <summary>Adds a provider of firma_edi with the given columns and puts it in the task; returns its id.</summary>
    int Furnizor(params (string col, object val)[] coloane)
    {
        // Parameters are numbered by column position, and a null value is sent as DBNull.
        var p = coloane.Select((c, i) => new SqlParameter("@p" + i, c.val ?? DBNull.Value)).ToArray();
        // Column names go into the SQL text as given, and only the values are parameters.
        // SCOPE_IDENTITY returns the new provider's id.
        int id = Sql.ExecuteScalar<int>($"INSERT INTO {Firma}.dbo.EdiProviders ({string.Join(", ", coloane.Select(c => c.col))}) VALUES ({string.Join(", ", p.Select(x => x.ParameterName))}); SELECT CAST(SCOPE_IDENTITY() AS INT)", p);
        // Links the provider to this test's task under its own name. Every call must include a
        // denumire column, or First throws.
        Sql.ExecuteNonQuery("INSERT INTO xecutive.dbo.tasks_edi (id_task, id_edi, denumire) VALUES (@t, @e, @d)",
            [new SqlParameter("@t", _task), new SqlParameter("@e", id), new SqlParameter("@d", coloane.First(c => c.col == "denumire").val)]);
        return id;
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A new Uid marks each run. Tests await the call before asserting on its effects.
    /// </summary>
    Task Ruleaza() => TaskMain.Run<TaskImportEdi>(new TaskInfo { Id = _task, Uid = Guid.NewGuid(), Type = "DOC", Name = "Import EDI", NivelLog = TipLog.Normal, StartTime = DateTime.Now }, CancellationToken.None);

    /// <summary>What the import procedures stored: name, content (and the package part).</summary>
    static List<string> Importate(string coloane = "denumire + '=' + continut") =>
        [.. Sql.ExecuteQuery($"SELECT {coloane} AS x FROM {Firma}.dbo.edi_importuri ORDER BY id").AsEnumerable().Select(r => r.Field<string>("x").Trim())];

    /// <summary>
    /// Creates the parent folders first and returns the path, which Web passes on.
    /// </summary>
    static string Scrie(string cale, string continut)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(cale));
        File.WriteAllText(cale, continut);
        return cale;
    }

    /// <summary>
    /// Ordinal order puts upper case before lower case, so Z_… sorts before centralizator…. A
    /// missing folder counts as empty.
    /// </summary>
    static string[] Fisiere(string dir) => Directory.Exists(dir) ? [.. Directory.GetFiles(dir).Select(Path.GetFileName).Order(StringComparer.Ordinal)] : [];

    /// <summary>
    /// This task's log lines, looked up by its type and name.
    /// </summary>
    List<string> Log() => _standIn.Messages("DOC Import EDI");

    [Fact]
    public async Task Ftp_DownloadsTheFilesOfTheMaskDeletesThemOnTheServerAndKeepsThemImportedLocally()
    {
        // ftp is the fixture's FTP root, served to both providers below. dl and dls are where each
        // provider keeps its downloaded copies.
        string ftp = Path.Combine(_srv.Dir, "ftp"), dl = Path.Combine(_dir, "ftp"), dls = Path.Combine(_dir, "ftps");
        Scrie(Path.Combine(ftp, "in", "F1.xml"), "<f1/>");
        Scrie(Path.Combine(ftp, "in", "F12.xml"), "<f12/>");
        Scrie(Path.Combine(ftp, "in", "F1.txt"), "f1");
        Scrie(Path.Combine(ftp, "ins", "S1.XML"), "<s1/>");
        Scrie(Path.Combine(ftp, "in", "vechi", "F3.xml"), "<f3/>");
        // The mask F?.xml stands for exactly one character, so F1.xml is taken but not F12.xml or
        // F1.txt.
        Furnizor(("denumire", "ftp"), ("format", "XML"), ("protocol", "ftp"), ("cale", $"ftp://127.0.0.1:{_srv.Ftp}/in"), ("utilizator", _srv.User), ("parola", "parola123"),
            ("masca", "F?.xml"), ("procedura_import", "EDI_Import_Fisier"), ("cale_download", dl));
        // ftps: the address without its scheme; an empty mask is *.xml, in any case
        Furnizor(("denumire", "ftps"), ("format", "XML"), ("protocol", "ftps"), ("cale", $"127.0.0.1:{_srv.Ftp}/ins"), ("utilizator", _srv.User), ("parola", "parola123"),
            ("procedura_import", "EDI_Import_Fisier"), ("cale_download", dls));

        await Ruleaza();

        // Imports are stored in provider order: the ftp file, then the ftps file.
        Assert.Equal(["F1.xml=<f1/>", "S1.XML=<s1/>"], Importate());
        Assert.Equal(["F1.txt", "F12.xml"], Fisiere(Path.Combine(ftp, "in")));
        Assert.Empty(Fisiere(Path.Combine(ftp, "ins")));
        // a subfolder's files are not the folder's: they stay on the server
        Assert.Equal(["F3.xml"], Fisiere(Path.Combine(ftp, "in", "vechi")));
        // Deleting on the server must leave no error line in the log.
        Assert.DoesNotContain(Log(), m => m.Contains("Eroare la stergerea"));
        // An imported download is kept in an importate folder under cale_download.
        Assert.Equal(["F1.xml"], Fisiere(Path.Combine(dl, "importate")));
        Assert.Equal(["S1.XML"], Fisiere(Path.Combine(dls, "importate")));

        // the next run brings the new file and leaves what was imported before
        Scrie(Path.Combine(ftp, "in", "F2.xml"), "<f2/>");
        // The second run adds F2.xml to the local importate folder next to the F1.xml already kept
        // there.
        await Ruleaza();
        Assert.Equal(["F1.xml", "F2.xml"], Fisiere(Path.Combine(dl, "importate")));
        Assert.Equal(["F1.txt", "F12.xml"], Fisiere(Path.Combine(ftp, "in")));
    }

    [Fact]
    public async Task Ftp_AFileThatCouldNotBeDownloadedStaysOnTheServer()
    {
        // The local folder named N1.xml makes writing the download fail.
        string ftp = Path.Combine(_srv.Dir, "ftp", "nedescarcat"), dl = Path.Combine(_dir, "ftp");
        Scrie(Path.Combine(ftp, "N1.xml"), "<n1/>");
        Directory.CreateDirectory(Path.Combine(dl, "N1.xml"));  // a folder where the file would be written
        Furnizor(("denumire", "ftp"), ("format", "XML"), ("protocol", "ftp"), ("cale", $"ftp://127.0.0.1:{_srv.Ftp}/nedescarcat"), ("utilizator", _srv.User), ("parola", "parola123"),
            ("procedura_import", "EDI_Import_Fisier"), ("cale_download", dl));

        await Ruleaza();

        // The failed download leaves nothing imported and N1.xml still on the server.
        Assert.Empty(Importate());
        Assert.Equal(["N1.xml"], Fisiere(ftp));
    }

    [Fact]
    public async Task Sftp_WithAKeyAndItsPassphrase_DownloadsDeletesOnTheServerAndMovesLocally()
    {
        // SftpDir gives an absolute server path, which is appended straight after host and port in
        // cale.
        string sftp = _srv.SftpDir("in"), dl = Path.Combine(_dir, "sftp");
        Scrie(Path.Combine(sftp, "P1.xml"), "<p1/>");
        Scrie(Path.Combine(sftp, "P1.txt"), "p1");
        // The private key has a passphrase, given in parola. The mask *.XML takes P1.xml, so
        // matching ignores case, while P1.txt stays.
        Furnizor(("denumire", "sftp"), ("format", "XML"), ("protocol", "sftp"), ("cale", $"127.0.0.1:{_srv.Sftp}{sftp}"), ("utilizator", _srv.User), ("parola", "parola123"),
            ("cale_cheie_privata", Path.Combine(_srv.Dir, "keys", "id_ed25519_parola")), ("masca", "*.XML"), ("procedura_import", "EDI_Import_Fisier"), ("cale_download", dl));

        await Ruleaza();

        Assert.Equal(["P1.xml=<p1/>"], Importate());
        Assert.Equal(["P1.txt"], Fisiere(sftp));
        Assert.Equal(["P1.xml"], Fisiere(Path.Combine(dl, "importate")));
    }

    [Fact]
    public async Task Folder_ImportsTheFilesOfTheMaskAndMovesAnEmptyOneToNeimportate()
    {
        // With protocol file the provider reads cale directly and needs no download folder.
        var dir = Path.Combine(_dir, "in");
        Scrie(Path.Combine(dir, "D1.xml"), "<d1/>");
        Scrie(Path.Combine(dir, "gol.xml"), "");
        Scrie(Path.Combine(dir, "D1.txt"), "d1");
        Furnizor(("denumire", "folder"), ("format", "XML"), ("protocol", "file"), ("cale", dir), ("masca", "*.xml"), ("procedura_import", "EDI_Import_Fisier"));

        await Ruleaza();

        Assert.Equal(["D1.xml=<d1/>"], Importate());
        Assert.Equal(["D1.txt"], Fisiere(dir));
        // For a folder provider, the result folders sit inside the source folder and are written
        // Importate and Neimportate. An empty file counts as not imported.
        Assert.Equal(["D1.xml"], Fisiere(Path.Combine(dir, "Importate")));
        Assert.Equal(["gol.xml"], Fisiere(Path.Combine(dir, "Neimportate")));
    }

    [Fact]
    public async Task AFileTheProcedureRefuses_GoesToNeimportateAndIsNotifiedByMail()
    {
        // With MailServer and MailCont set, each refused file is reported by a message queued in
        // xecutive.dbo.mesaje and addressed to MailCont.
        Sql.ExecuteNonQuery($"INSERT INTO {Firma}.dbo.setari (usr_id, par, [set]) VALUES (0, 'MailServer', '127.0.0.1'), (0, 'MailCont', 'edi@firma.ro')");
        string ftp = Path.Combine(_srv.Dir, "ftp", "refuz"), dl = Path.Combine(_dir, "ftp"), dir = Path.Combine(_dir, "in");
        Scrie(Path.Combine(ftp, "R1.xml"), "<r1/>");
        Scrie(Path.Combine(dir, "R2.xml"), "<r2/>");
        // Both providers use EDI_Import_Lipsa, the procedure these tests use for a file that is
        // refused.
        Furnizor(("denumire", "ftp"), ("format", "XML"), ("protocol", "ftp"), ("cale", $"ftp://127.0.0.1:{_srv.Ftp}/refuz"), ("utilizator", _srv.User), ("parola", "parola123"),
            ("procedura_import", "EDI_Import_Lipsa"), ("cale_download", dl));
        Furnizor(("denumire", "folder"), ("format", "XML"), ("protocol", "file"), ("cale", dir), ("procedura_import", "EDI_Import_Lipsa"));

        await Ruleaza();

        Assert.Empty(Importate());
        // A refused FTP file is still removed from the server, and its local copy goes to
        // neimportate.
        Assert.Empty(Fisiere(ftp));
        Assert.Equal(["R1.xml"], Fisiere(Path.Combine(dl, "neimportate")));
        Assert.Equal(["R2.xml"], Fisiere(Path.Combine(dir, "Neimportate")));
        var mesaje = Sql.ExecuteQuery("SELECT subiect, mesaj, destinatar FROM xecutive.dbo.mesaje WHERE tip = 'EML'").AsEnumerable().ToList();
        // One message per refused file, each with the company name in its subject.
        Assert.Equal(2, mesaje.Count);
        Assert.All(mesaje, m => Assert.Equal(("PelreRex eroare: Eroare import fisier [firma_edi]", "edi@firma.ro"), (m.Field<string>("subiect"), m.Field<string>("destinatar"))));
        Assert.Contains(mesaje, m => m.Field<string>("mesaj").Contains("R2.xml") && m.Field<string>("mesaj").Contains("EDI_Import_Lipsa"));
    }

    [Fact]
    public async Task PachetDate_ImportsTheFilesOfAllFoldersTogetherAndRefusesAPackageWithoutAMandatoryPart()
    {
        // Two folders make up one package. The provider's own folder holds the first part, and
        // EdiProviders_Fisiere adds a mandatory second part with order 2.
        string ant = Path.Combine(_dir, "ant"), lin = Path.Combine(_dir, "lin");
        Scrie(Path.Combine(ant, "ANT7.xml"), "<antet nr='7'/>");
        Scrie(Path.Combine(lin, "LIN7.xml"), "<linii nr='7'/>");
        int id = Furnizor(("denumire", "pachet"), ("format", "CustomFn-PachetDate"), ("protocol", "file"), ("cale", ant), ("masca", "ANT*.xml"), ("procedura_import", "EDI_Import_PachetDate"));
        Sql.ExecuteNonQuery($"INSERT INTO {Firma}.dbo.EdiProviders_Fisiere (id_edi, denumire, cale, masca, ordine, obligatoriu) VALUES (@id, 'linii', @cale, 'LIN*.xml', 2, 1)",
            [new SqlParameter("@id", id), new SqlParameter("@cale", lin)]);

        await Ruleaza();

        // Both parts are stored with their identificator and order: ANT with 1 and LIN with 2.
        Assert.Equal(["ANT:1:ANT7.xml=<antet nr='7'/>", "LIN:2:LIN7.xml=<linii nr='7'/>"], Importate("identificator + ':' + CAST(ordine AS VARCHAR(3)) + ':' + denumire + '=' + continut"));
        Assert.Equal(["ANT7.xml"], Fisiere(Path.Combine(ant, "Importate")));
        Assert.Equal(["LIN7.xml"], Fisiere(Path.Combine(lin, "Importate")));

        // ANT8.xml has no LIN part, so the package lacks its mandatory part. Nothing new is
        // stored, the file goes to Neimportate, and the log says why.
        Scrie(Path.Combine(ant, "ANT8.xml"), "<antet nr='8'/>");
        await Ruleaza();
        Assert.Equal(2, Importate().Count);
        Assert.Equal(["ANT8.xml"], Fisiere(Path.Combine(ant, "Neimportate")));
        Assert.Contains(Log(), m => m.Contains("Acestea sunt obligatorii!"));
    }

    [Fact]
    public async Task PachetDateOverFtp_ImportsEachFolderByItsOwnMaskInOneCallWithTheMainFileName()
    {
        // Each part lives in its own FTP folder, addressed with a trailing slash, and has its own
        // mask. The lines part is a CSV file.
        string ant = Path.Combine(_srv.Dir, "ftp", "pachet", "ant"), lin = Path.Combine(_srv.Dir, "ftp", "pachet", "lin");
        Scrie(Path.Combine(ant, "ANT50.xml"), "<antet nr='50'/>");
        Scrie(Path.Combine(lin, "LIN50.csv"), "50;1");
        int id = Furnizor(("denumire", "pachet"), ("format", "CustomFn-PachetDate"), ("protocol", "ftp"), ("cale", $"ftp://127.0.0.1:{_srv.Ftp}/pachet/ant/"),
            ("utilizator", _srv.User), ("parola", "parola123"), ("masca", "ANT*.xml"), ("procedura_import", "EDI_Import_PachetDate"));
        Sql.ExecuteNonQuery($"INSERT INTO {Firma}.dbo.EdiProviders_Fisiere (id_edi, denumire, cale, masca, ordine, obligatoriu) VALUES (@id, 'linii', @cale, 'LIN*.csv', 2, 1)",
            [new SqlParameter("@id", id), new SqlParameter("@cale", $"ftp://127.0.0.1:{_srv.Ftp}/pachet/lin/")]);

        await Ruleaza();

        Assert.Equal(["ANT:1:ANT50.xml=<antet nr='50'/>", "LIN:2:LIN50.csv=50;1"], Importate("identificator + ':' + CAST(ordine AS VARCHAR(3)) + ':' + denumire + '=' + continut"));
        // The log names the package by its main file.
        Assert.Contains(Log(), m => m.Contains("Import fisier \"ANT50.xml\" finalizat"));
        Assert.Equal(["ANT50.xml"], Fisiere(Path.Combine(ant, "Importate")));
        Assert.Equal(["LIN50.csv"], Fisiere(Path.Combine(lin, "Importate")));

        // As in the local case, a header without its lines part is refused as incomplete.
        Scrie(Path.Combine(ant, "ANT51.xml"), "<antet nr='51'/>");
        await Ruleaza();
        Assert.Equal(2, Importate().Count);
        Assert.Equal(["ANT51.xml"], Fisiere(Path.Combine(ant, "Neimportate")));
        Assert.Contains(Log(), m => m.Contains("Pachetul ANT51.xml este incomplet"));
    }

    /// <summary>
    /// Wraps the XML in a CMS signature with the content embedded in the encoded message, which is
    /// what the import reads back.
    /// </summary>
    static byte[] Semnat(X509Certificate2 cert, string xml)
    {
        var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(xml)));
        cms.ComputeSignature(new CmsSigner(cert));
        return cms.Encode();
    }

    [Fact]
    public async Task CashRegisterArchive_IsReadFromItsSignatureForARegisteredRegisterOnly()
    {
        // A self-signed certificate, valid from yesterday to tomorrow, is enough to sign the test
        // files.
        using var rsa = RSA.Create(2048);
        using var cert = new CertificateRequest("CN=AMEF", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var dir = Path.Combine(_dir, "casa");
        Directory.CreateDirectory(dir);
        // The register id in idM begins with 2000123456, matching the first Z file's name. The
        // second Z file belongs to a register the centralizator does not name.
        const string mreg = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><mReg><idM>2000123456XY</idM><nrZ>12</nrZ></mReg>";
        File.WriteAllBytes(Path.Combine(dir, "centralizator.p7s"), Semnat(cert, mreg));
        File.WriteAllBytes(Path.Combine(dir, "Z_2000123456_0012.p7s"), Semnat(cert, "<Z><nr>12</nr><total>150.00</total></Z>"));
        File.WriteAllBytes(Path.Combine(dir, "Z_3000000000_0001.p7s"), Semnat(cert, "<Z><nr>1</nr></Z>"));
        // Only the centralizator matches the mask; the Z report it names is read through it.
        Furnizor(("denumire", "casa"), ("format", "Atasamente-Aparate de marcat fiscale"), ("protocol", "file"), ("cale", dir), ("masca", "centralizator*.p7s"), ("procedura_import", "EDI_Import_Fisier"));

        // a register missing from ecr_disp_fisc: nothing is read
        await Ruleaza();
        Assert.Empty(Importate());
        Assert.Contains(Log(), m => m.Contains("2000123456") && m.Contains("nu există în nomenclator"));

        // Registering nui 2000123456 lets the next run read the centralizator and its Z report,
        // each stored as the XML inside its signature.
        Sql.ExecuteNonQuery($"INSERT INTO {Firma}.dbo.ecr_disp_fisc (nr_disp, nui, denumire) VALUES (1, '2000123456', 'Casa 1')");
        await Ruleaza();
        Assert.Equal([$"centralizator.p7s={mreg}", "Z_2000123456_0012.p7s=<Z><nr>12</nr><total>150.00</total></Z>"], Importate());
        Assert.Equal(["Z_2000123456_0012.p7s", "centralizator.p7s"], Fisiere(Path.Combine(dir, "Importate")));
        // The Z file of the unregistered register stays where it was.
        Assert.Equal(["Z_3000000000_0001.p7s"], Fisiere(dir));
    }

    /// <summary>
    /// Writes a message straight into the fixture mailbox's new folder. The file name carries the
    /// subject with spaces as underscores, so tests can find it, and the attachment holds that
    /// subject as an empty XML element.
    /// </summary>
    void Mail(string from, string subiect, string atasament = null, string tip = "text/xml")
    {
        var body = new BodyBuilder { TextBody = "Atasat." };
        if (atasament != null) body.Attachments.Add(atasament, Encoding.UTF8.GetBytes($"<{subiect.Replace(' ', '_')}/>"), ContentType.Parse(tip));
        var m = new MimeMessage([MailboxAddress.Parse(from)], [MailboxAddress.Parse("edi@firma.ro")], subiect, body.ToMessageBody());
        m.WriteTo(Path.Combine(_srv.Mailbox, "new", $"{DateTime.Now.Ticks}.{subiect.Replace(' ', '_')}.test"));
    }

    [Fact]
    public async Task Mail_ImportsTheAttachmentsOfTheSenderOverPop3AndImapAndDeletesTheirMessages_NotOneTheProcedureRefuses()
    {
        // Empties new and cur, so only this test's messages are on the server.
        foreach (var f in Directory.GetFiles(_srv.Mailbox, "*", SearchOption.AllDirectories).Where(f => f.Contains("/new/") || f.Contains("/cur/"))) File.Delete(f);
        // Two messages come from the pop3 provider's sender, one of them without an attachment.
        // The other two belong to the refuse and imap providers.
        Mail("comenzi@furnizor.ro", "Comanda 101", "Comanda101.XML");
        Mail("comenzi@furnizor.ro", "Fara atasament");
        Mail("x@altul.ro", "Alta", "alta.xml");
        Mail("extras@banca.ro", "Extras", "extras.xml", "application/xml");
        (string, object)[] Cont(string server, int port, string from, string procedura = "EDI_Import_Fisier") =>
            [("format", "XML"), ("protocol", "mail"), ("masca", "*.xml"), ("procedura_import", procedura), ("email_cont", "edi@firma.ro"), ("user_server", _srv.User),
             ("parola_server", "parola123"), ("email_server", server), ("port", port), ("email_primire", from)];
        // a server named pop… is read over POP3 (pop.localhost: 127.0.0.1 in /etc/hosts), any other over IMAP
        Furnizor([("denumire", "pop3"), .. Cont("pop.localhost", _srv.Pop3, "comenzi@furnizor.ro")]);
        // The imap provider's attachment is application/xml, and it is imported like a text/xml
        // one.
        Furnizor([("denumire", "imap"), .. Cont("127.0.0.1", _srv.Imap, "extras@banca.ro")]);
        // an attachment its procedure refuses: the message stays on the server
        Furnizor([("denumire", "refuz"), .. Cont("pop.localhost", _srv.Pop3, "x@altul.ro", "EDI_Import_Lipsa")]);

        await Ruleaza();

        // The attachment name is stored in lower case. The message without an attachment brings
        // nothing.
        Assert.Equal(["comanda101.xml=<Comanda_101/>", "extras.xml=<Extras/>"], Importate());
        var ramase = Directory.GetFiles(_srv.Mailbox, "*.test*", SearchOption.AllDirectories).Select(Path.GetFileName).Order().ToList();
        // Three message files remain: the one without an attachment, the refused one and the IMAP
        // one. Only the POP3 message whose attachment was imported is gone.
        Assert.Equal(3, ramase.Count);
        Assert.DoesNotContain(ramase, f => f.Contains("Comanda_101"));
        // Over IMAP the message is not removed but carries the Maildir T (trashed) flag. The
        // refused message has no such flag.
        Assert.Matches(@"\.Extras\.test:2,\w*T", ramase.Single(f => f.Contains(".Extras.")));
        Assert.DoesNotMatch(@":2,\w*T", ramase.Single(f => f.Contains(".Alta.")));
    }

    string Web(string cale, string continut) => Scrie(Path.Combine(_srv.Dir, "web", cale), continut);

    [Fact]
    public async Task Metro_CatalogueVersionsAreImportedAndConfirmed_InvoicesOnce()
    {
        // Catalogue data sits on the sandbox host and the invoice on the production host, matching
        // cale TESTARE and PRODUCTIE below.
        Web("api.sbx.metronom.dev/catalog/LOC1/5.json", "[{\"gtin\":\"101\"}]");
        Web("api.sbx.metronom.dev/catalog/LOC1/6.json", "[{\"gtin\":\"102\"}]");
        Web("api.metronom.dev/invoices/LOC1/INV-1.xml", "<Invoice nr='1'/>");
        Furnizor(("denumire", "catalog"), ("format", "Metro-API-PRODAT"), ("protocol", "https"), ("cale", "TESTARE"), ("utilizator", "KEY1"), ("procedura_import", "EDI_Import_Metro_PRODAT"));
        Furnizor(("denumire", "facturi"), ("format", "Metro-API-INVOIC"), ("protocol", "https"), ("cale", "PRODUCTIE"), ("utilizator", "KEY1"), ("procedura_import", "EDI_Import_Metro_INVOIC"));

        await Ruleaza();

        Assert.Equal(["PRODAT-6={\"catalogVersion\":6,\"products\":[{\"gtin\":\"101\"},{\"gtin\":\"102\"}]}", "INV-1.xml=<Invoice nr='1'/>"], Importate());
        Assert.Equal(6, Utile.GetSocAllUsrSet(Firma, "METRO_PRODAT_VER", 0));
        Assert.Equal("6", File.ReadAllText(Path.Combine(_srv.Dir, "web", "api.sbx.metronom.dev", "catalog", "LOC1", "confirmed")));

        // next time: only the newer version, and the invoice already in metro_documente is not taken again
        Web("api.sbx.metronom.dev/catalog/LOC1/7.json", "[{\"gtin\":\"103\"}]");
        await Ruleaza();
        // Asking from version 6 brings only version 7's product.
        Assert.Equal("PRODAT-7={\"catalogVersion\":7,\"products\":[{\"gtin\":\"103\"}]}", Importate().Last());
        Assert.Equal(3, Importate().Count);
        // The invoice is recorded once in metro_documente, so the second run adds no invoice
        // import and the count is 3.
        Assert.Equal(["INV-1.xml"], Sql.ExecuteQuery($"SELECT documentId FROM {Firma}.dbo.metro_documente").AsEnumerable().Select(r => r.Field<string>("documentId")));
    }

    [Fact]
    public async Task MetroInvoices_AtACustomAddress_MoveTheStartDateOnlyOnceAllAreImported()
    {
        // The invoice file is written now, so its issue date is today, within the ten days after
        // data_start.
        Web("api.sbx.metronom.dev/invoices/LOC1/INV-2.xml", "<Invoice nr='2'/>");
        var start = DateTime.Today.AddDays(-10);
        // cale holds a full address on the sandbox host instead of TESTARE or PRODUCTIE.
        int id = Furnizor(("denumire", "facturi"), ("format", "Metro-API-INVOIC"), ("protocol", "https"), ("cale", "https://api.sbx.metronom.dev/epos-trader-invoice"),
            ("utilizator", "KEY1"), ("procedura_import", "EDI_Import_Lipsa"), ("data_start", start));
        DateTime Start() => Sql.ExecuteScalar<DateTime>($"SELECT data_start FROM {Firma}.dbo.EdiProviders WHERE id = {id}");

        // a document the procedure refuses is asked for again next time
        await Ruleaza();
        Assert.Empty(Importate());
        // While a document is refused, data_start does not move, so the next run asks for the same
        // period.
        Assert.Equal(start, Start());

        Sql.ExecuteNonQuery($"UPDATE {Firma}.dbo.EdiProviders SET procedura_import = 'EDI_Import_Metro_INVOIC' WHERE id = {id}");
        await Ruleaza();
        Assert.Equal(["INV-2.xml=<Invoice nr='2'/>"], Importate());
        // Once every document is imported, data_start moves to today.
        Assert.Equal(DateTime.Today, Start());
    }

    [Fact]
    public async Task YieldPlanet_BookingsAreImportedAndConfirmed_ThenTheAvailabilityIsSent()
    {
        Web("secure.yieldplanet.com/orders/hotel1/YP-1.xml", "<Order><OrderId>YP-1</OrderId><RoomId>R100</RoomId></Order>");
        // Two room types: R100, with availability on two days, and one with an empty id_extern.
        Sql.ExecuteNonQuery($@"INSERT INTO {Firma}.dbo.ht_tipcamera (pct_lcr, id, denumire, id_extern) VALUES (1, 1, 'Dubla', 'R100'), (1, 2, 'Fara canal', '');
INSERT INTO {Firma}.dbo.ht_tipcamera_disponibilitate (pl_tipcamera, id_tipcamera, pl_cladire, id_cladire, [data], disponibil, pret) VALUES (1, 1, 1, 1, @d1, 3, 250.5), (1, 1, 1, 1, @d2, 2, 260), (1, 2, 1, 1, @d1, 4, 100)",
            [new SqlParameter("@d1", new DateTime(2030, 12, 20)), new SqlParameter("@d2", new DateTime(2030, 12, 21))]);
        // The availability provider is inserted directly, not through Furnizor, so it is not
        // listed in tasks_edi.
        Sql.ExecuteNonQuery($"INSERT INTO {Firma}.dbo.EdiProviders (denumire, format, protocol, utilizator, parola, procedura_export, pl_cladire, id_cladire) VALUES ('disponibilitate', 'ChannelManager-Disponibilitate', 'https', 'hotel1', 'pw', 'EDI_Export_HTCamere_ChannelManager', 1, 1)");
        Furnizor(("denumire", "rezervari"), ("format", "ChannelManager-Rezervari"), ("protocol", "https"), ("cale", "rezervari.xml"), ("utilizator", "hotel1"), ("parola", "pw"),
            ("procedura_import", "EDI_Import_HTComenzi_ChannelManager"), ("pl_cladire", 1), ("id_cladire", 1));

        await Ruleaza();

        // The booking is imported and shows up in the server's confirmed folder. R100's
        // availability is then sent as date, price and availability lines.
        Assert.Contains("<OrderId>YP-1</OrderId><RoomId>R100</RoomId>", Assert.Single(Importate()));
        var yp = Path.Combine(_srv.Dir, "web", "secure.yieldplanet.com");
        Assert.Equal(["YP-1.xml"], Fisiere(Path.Combine(yp, "orders", "hotel1", "confirmed")));
        Assert.Equal(["2030-12-20 250.5 3", "2030-12-21 260 2"], File.ReadAllLines(Path.Combine(yp, "rates", "hotel1", "R100.txt")));
        var trimise = Sql.ExecuteQuery($"SELECT id_tipcamera, data_trans FROM {Firma}.dbo.ht_tipcamera_disponibilitate ORDER BY id_tipcamera, [data]").AsEnumerable()
            .Select(r => (r.Field<int>("id_tipcamera"), r.Field<DateTime?>("data_trans") != null));
        // Only the rows that were sent get a data_trans; the room type without id_extern stays
        // unsent.
        Assert.Equal([(1, true), (1, true), (2, false)], trimise);
    }

    [Fact]
    public async Task ShelfLabels_AreBoundAtTheDragonGuardYalaTechAndPricerServers()
    {
        // Three label servers, each with its own esl header: DG with store 11, YT with user M001,
        // and PR.
        foreach (var (den, user, store) in new[] { ("DG", "erp1", 11), ("YT", "M001", 0), ("PR", "api", 0) })
        {
            decimal idEsl = Sql.ExecuteScalar<decimal>($"INSERT INTO {Firma}.dbo.esl (denumire, server, utilizator, parola, store_id) VALUES (@d, 'https://esl.magazin.local', @u, 'parola', @s); SELECT SCOPE_IDENTITY()",
                [new SqlParameter("@d", den), new SqlParameter("@u", user), new SqlParameter("@s", store)]);
            // Each header gets one line with label L-1 and one with no label code.
            Sql.ExecuteNonQuery($@"INSERT INTO {Firma}.dbo.esl_lin (id_ant, cod_eticheta, cod_ext, cod_sablon, item_title, um, pret_vanz, pret_orig, pret_vip, stoc, id_clasa, den_clasa)
VALUES (@id, 'L-1', 'P100', 'T1,T2', 'Ulei 1L', 'buc', 9.5, 11, 9, 40, 3, 'Alimente'), (@id, '', 'P101', '', 'Fara eticheta', 'buc', 1, 1, 1, 1, 3, 'Alimente')", [new SqlParameter("@id", idEsl)]);
            Furnizor(("denumire", den), ("format", den switch { "DG" => "ESL-Dragon-Guard", "YT" => "ESL-YalaTech", _ => "ESL-Pricer" }), ("protocol", "https"), ("id_esl", idEsl), ("procedura_import", "EDI_Import_Fisier"));
        }

        await Ruleaza();

        JsonNode Held(string cale) => JsonNode.Parse(File.ReadAllText(Path.Combine(_srv.Dir, "web", "esl", cale)));
        var dg = Held("dragonguard/labels-11.json").AsObject();
        // Only the line with a label code is bound.
        Assert.Equal(["L-1"], dg.Select(x => x.Key));
        // DG prices are whole cents: 9.5, 11 and 9 become 950, 1100 and 900. They are keyed under
        // the label and filed per store 11.
        Assert.Equal(("P100", 950, 1100, 900), ((string)dg["L-1"][0]["itemId"], (int)dg["L-1"][0]["currentPrice"], (int)dg["L-1"][0]["originalPrice"], (int)dg["L-1"][0]["memberPrice"]));
        // YT files its goods and labels under its user.
        Assert.Equal(["P100"], Held("yalatech-M001/goods.json").AsObject().Select(x => x.Key));
        Assert.Equal("P100", (string)Held("yalatech-M001/labels.json")["L-1"][0]["goodsCode"]);
        // Pricer: the promotion template (second) while the price is under the original one
        Assert.Equal(("T2", 9.5m), ((string)Held("pricer/items.json")["P100"]["template"], (decimal)Held("pricer/items.json")["P100"]["price"]));
        Assert.Equal("P100", (string)Held("pricer/labels.json")["L-1"]);
    }

    [Fact]
    public async Task Gits_QueuedDocumentsAreSentOnceAndTheReceiptIsKept()
    {
        // Two providers at the same address, one per document type.
        int pgr = Furnizor(("denumire", "pgr"), ("format", "GITS_PGR"), ("protocol", "https"), ("cale", "https://gits.local"), ("procedura_import", "EDI_Import_Fisier"));
        int eqc = Furnizor(("denumire", "eqc"), ("format", "GITS_EQC"), ("protocol", "https"), ("cale", "https://gits.local"), ("procedura_import", "EDI_Import_Fisier"));
        // Three queued exports: two PGR rows and one EQC row. The doubled braces are literal
        // braces in the interpolated string.
        Sql.ExecuteNonQuery($"INSERT INTO {Firma}.dbo.edi_exporturi (id_edi, tip, continut) VALUES (@p, 'PGR', '{{\"nr\":1}}'), (@p, 'PGR', '{{\"nr\":2}}'), (@e, 'EQC', '{{\"echipament\":\"E1\"}}')",
            [new SqlParameter("@p", pgr), new SqlParameter("@e", eqc)]);

        await Ruleaza();

        var gits = Path.Combine(_srv.Dir, "web", "gits.local");
        // The newest file in the PGR folder. Both PGR rows went out as one array.
        var pgrTrimis = Directory.GetFiles(Path.Combine(gits, "PGR")).Max();
        Assert.Equal("[{\"nr\":1},{\"nr\":2}]", File.ReadAllText(pgrTrimis));
        Assert.Equal("[{\"echipament\":\"E1\"}]", File.ReadAllText(Directory.GetFiles(Path.Combine(gits, "EQC")).Max()));
        var raspunsuri = Sql.ExecuteQuery($"SELECT tip, raspuns FROM {Firma}.dbo.edi_exporturi ORDER BY id").AsEnumerable().Select(r => JsonNode.Parse(r.Field<string>("raspuns"))).ToList();
        // Each row keeps the server's receipt, so both PGR rows share one receipt that counts two
        // items.
        Assert.Equal([("PGR", 2), ("PGR", 2), ("EQC", 1)], raspunsuri.Select(r => ((string)r["kind"], (int)r["items"])));
        // The receipt id is the name of the file the server stored.
        Assert.Equal(Path.GetFileNameWithoutExtension(pgrTrimis), raspunsuri[0]["id"].ToString());
    }

    [Fact]
    public async Task BankStatementAndPartnerInvoices_OfThePeriodAreImported()
    {
        string Zi(int zile) => DateTime.Now.AddDays(zile).ToString("yyyy-MM-dd");
        // One transaction 3 days ago and one 40 days ago; then two invoices, 2 and 30 days ago.
        Web("patria.local/conturi/RO49PATR01.json", $"[{{\"data\":\"{Zi(-3)}\",\"suma\":250}},{{\"data\":\"{Zi(-40)}\",\"suma\":10}}]");
        Web("aplxpert.local/facturi/APX-7.json", $"{{\"data\":\"{Zi(-2)}\",\"numar\":\"APX-7\"}}");
        Web("aplxpert.local/facturi/APX-1.json", $"{{\"data\":\"{Zi(-30)}\",\"numar\":\"APX-1\"}}");
        // masca holds the account, and per_disp 10 gives a ten-day period.
        Furnizor(("denumire", "patria"), ("format", "PatriaBank-Extras"), ("protocol", "https"), ("cale", "https://patria.local/extras"), ("masca", "RO49PATR01"), ("per_disp", 10),
            ("procedura_import", "EDI_Import_Fisier"));
        // @data_ini and @data_fin in the address are replaced by the period's dates.
        Furnizor(("denumire", "aplxpert"), ("format", "Aplxpert-FacturaClient"), ("protocol", "https"), ("cale", "https://aplxpert.local/facturi?data_ini=@data_ini&data_fin=@data_fin"),
            ("per_disp", 10), ("procedura_import", "EDI_Import_Fisier"));

        await Ruleaza();

        // The period runs from 10 days ago to yesterday, so only the recent transaction and the
        // recent invoice are kept. The second import is named after the address's last segment,
        // with its query filled in.
        Assert.Equal([$"extras={{\"cont\":\"RO49PATR01\",\"data1\":\"{Zi(-10)}\",\"data2\":\"{Zi(-1)}\",\"tranzactii\":[{{\"data\":\"{Zi(-3)}\",\"suma\":250}}]}}",
            $"facturi?data_ini={Zi(-10)}&data_fin={Zi(-1)}=[{{\"data\":\"{Zi(-2)}\",\"numar\":\"APX-7\"}}]"], Importate());
    }

    [Fact]
    public async Task Wolt_TokensAreRefreshedWhenOlderThan55Minutes()
    {
        Sql.ExecuteNonQuery("IF NOT EXISTS (SELECT 1 FROM xecutive.dbo.nomtip0 WHERE id_app = 403) INSERT INTO xecutive.dbo.nomtip0 (id_app) VALUES (403)");
        // data_start is one hour back, past the 55 minutes, so the first run must refresh.
        int id = Furnizor(("denumire", "wolt"), ("format", "CmdCliLivr-Wolt"), ("protocol", "https"), ("utilizator", "client"), ("parola", "secret"), ("data_start", DateTime.Now.AddHours(-1)),
            ("access_token", "a0"), ("refresh_token", "r0"), ("procedura_import", "EDI_Import_Fisier"));
        DataRow Tokens() => Sql.ExecuteQuery($"SELECT access_token, refresh_token, data_start FROM {Firma}.dbo.EdiProviders WHERE id = {id}").Rows[0];

        await Ruleaza();
        var dupa = Tokens();
        Assert.NotEqual("a0", dupa.Field<string>("access_token"));
        Assert.NotEqual("r0", dupa.Field<string>("refresh_token"));
        // A refresh replaces both tokens and stamps data_start with the time of the refresh.
        Assert.InRange(dupa.Field<DateTime>("data_start"), DateTime.Now.AddMinutes(-1), DateTime.Now);

        // within 55 minutes of the last refresh nothing is asked
        await Ruleaza();
        Assert.Equal(dupa.Field<string>("refresh_token"), Tokens().Field<string>("refresh_token"));
    }

    [Fact]
    public async Task Dispatch_SkipsAMissingOrInactiveProviderOrAFormatWithoutProcedures_RunsTheNextOnes_AndRunsAnSqlProvider()
    {
        var dir = Path.Combine(_dir, "in");
        Scrie(Path.Combine(dir, "D1.xml"), "<d1/>");
        // An inactive provider is skipped with a log line, and the provider after it still runs.
        Furnizor(("denumire", "inactiv"), ("format", "XML"), ("protocol", "file"), ("cale", dir), ("procedura_import", "EDI_Import_Fisier"), ("activ_prog", false));
        Furnizor(("denumire", "folder"), ("format", "XML"), ("protocol", "file"), ("cale", dir), ("procedura_import", "EDI_Import_Fisier"));
        await Ruleaza();
        Assert.Equal(["D1.xml=<d1/>"], Importate());
        Assert.Contains(Log(), m => m.Contains("\"inactiv\"") && m.Contains("nu a fost gasit in Mesaje EDI"));

        Scrie(Path.Combine(dir, "D2.xml"), "<d2/>");
        // Reactivated, the first provider now has a format with no procedures. It is logged as not
        // implemented, and D2.xml still comes in through the folder provider.
        Sql.ExecuteNonQuery($"UPDATE {Firma}.dbo.EdiProviders SET activ_prog = 1, format = 'Necunoscut', procedura_import = '' WHERE denumire = 'inactiv'");
        await Ruleaza();
        Assert.Equal(["D1.xml=<d1/>", "D2.xml=<d2/>"], Importate());
        Assert.Contains(Log(), m => m.Contains("\"Necunoscut\" nu este implementat"));

        // an mssql provider hands its procedure no content: it reads what it needs itself
        Sql.ExecuteNonQuery($"UPDATE {Firma}.dbo.EdiProviders SET protocol = 'mssql', procedura_import = 'EDI_Import_Fisier' WHERE denumire = 'inactiv'");
        // The format is still Necunoscut, yet the mssql provider runs: its stored row has the name
        // mssql and empty content.
        await Ruleaza();
        Assert.Equal(["D1.xml=<d1/>", "D2.xml=<d2/>", "mssql="], Importate());
    }
}
