// Stand-in for the tax authority's web services that PelreRex's DOS, TRA, DEF and DET workers call.
// logincert.anaf.ro: the OAuth token endpoint, a plain stand-in (a form-encoded refresh token it has not seen
// used before gets a new access and refresh token; a used one is refused). api.anaf.ro, /test and /prod
// alike, each call with a Bearer token: e-Factura (FCTEL/rest: upload, uploadb2c,
// listaMesajePaginatieFactura, descarcare) and e-Transport (ETRANSPORT/ws/v1: upload, stareMesaj, lista).
// Each upload is kept (also under the data folder), gets an index and a message in its CIF's list (an
// invoice naming its buyer's CIF one in the buyer's list too); descarcare gives a zip of the stored
// document and a signature file. Messages are listed by their time (yyyyMMddHHmm) and CIF, pages of
// ANAF_MESAJE_PAGINA (environment, 500 if unset). An e-transport upload is refused unless it is a
// declaration: an eTransport root with one, and a UIT the service gave for a deletion or confirmation
// (or wherever one is named); the state of one taken is ok. FacturaPrimita
// puts in an invoice a supplier sent earlier (a run that finds messages already there).
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace WebServices.Services;

public sealed class Anaf : IService
{
    sealed record Mesaj(long Id, string Cif, long Index, string Tip, string Detalii, DateTime Data, bool Transport);
    sealed record Document(long Index, string Cif, byte[] Xml, string? Uit);

    readonly List<Mesaj> _mesaje = [];
    readonly Dictionary<long, Document> _documente = [];
    readonly HashSet<string> _refreshFolosite = [];
    readonly HashSet<string> _uit = [];
    long _index = 5000, _id = 3000;
    readonly int _pagina = int.TryParse(Environment.GetEnvironmentVariable("ANAF_MESAJE_PAGINA"), out var p) && p > 0 ? p : 500;
    Registry _registry = null!;

    /// <summary>The one the last proxy started.</summary>
    public static Anaf? Ultima { get; private set; }

    public void Register(Registry registry)
    {
        _registry = registry;
        Ultima = this;
        registry.Map("logincert.anaf.ro", "/anaf-oauth2/v1/token", Token);
        foreach (var env in new[] { "/test", "/prod" })
        {
            registry.Map("api.anaf.ro", env + "/FCTEL/rest/upload", q => Autorizat(q, UploadFactura));
            registry.Map("api.anaf.ro", env + "/FCTEL/rest/listaMesajePaginatieFactura", q => Autorizat(q, ListaFacturi));
            registry.Map("api.anaf.ro", env + "/FCTEL/rest/descarcare", q => Autorizat(q, Descarcare));
            registry.Map("api.anaf.ro", env + "/ETRANSPORT/ws/v1/upload/", q => Autorizat(q, UploadTransport));
            registry.Map("api.anaf.ro", env + "/ETRANSPORT/ws/v1/stareMesaj/", q => Autorizat(q, StareTransport));
            registry.Map("api.anaf.ro", env + "/ETRANSPORT/ws/v1/lista/", q => Autorizat(q, ListaTransport));
        }
    }

    static string Acum => DateTime.Now.ToString("yyyyMMddHHmm");
    static string Nou() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    Response Token(Request q)
    {
        var f = q.Form();
        if (q.Method != "POST" || q.Header("Content-Type")?.StartsWith("application/x-www-form-urlencoded") != true || f.GetValueOrDefault("grant_type") != "refresh_token" || string.IsNullOrEmpty(f.GetValueOrDefault("client_id"))
            || string.IsNullOrEmpty(f.GetValueOrDefault("client_secret")) || string.IsNullOrEmpty(f.GetValueOrDefault("refresh_token")))
            return Response.Json(new { error = "invalid_request" }, 400);
        if (!_refreshFolosite.Add(f["refresh_token"]))
            return Response.Json(new { error = "invalid_grant", error_description = "Refresh token folosit" }, 400);
        return Response.Json(new { access_token = Nou(), refresh_token = Nou(), token_type = "Bearer", expires_in = 7776000 });
    }

    /// <summary>
    /// Any Authorization header that starts with "Bearer " and has text after it passes, even a
    /// token that Token never issued. The real service checks the token and refuses one it does not
    /// know.
    /// </summary>
    static Response Autorizat(Request q, Func<Request, Response> handler) =>
        (q.Header("Authorization") ?? "").StartsWith("Bearer ", StringComparison.Ordinal) && q.Header("Authorization")!.Length > 7
            ? handler(q) : Response.Code(401, "Unauthorized");

    static XDocument? Xml(byte[] body)
    {
        try { return XDocument.Parse(Encoding.UTF8.GetString(body).TrimStart('\uFEFF')); }
        catch (System.Xml.XmlException) { return null; }
    }

    static Response RaspunsUpload(string atribute, string? eroare = null) => Response.Text(
        $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<header xmlns=\"mfp:anaf:dgti:spv:respUploadFisier:v1\" dateResponse=\"{Acum}\" {atribute}"
        + (eroare == null ? "/>" : $">\n<Errors errorMessage=\"{System.Security.SecurityElement.Escape(eroare)}\"/>\n</header>"), 200, "application/xml");

    Document Pastreaza(string cif, byte[] body, string? uit, string folder)
    {
        var doc = new Document(++_index, cif, body, uit);
        _documente[doc.Index] = doc;
        _registry.Save("api.anaf.ro", $"/{folder}/{cif}/{doc.Index}.xml", body);
        return doc;
    }

    void Adauga(string cif, long index, string tip, string detalii, bool transport) =>
        _mesaje.Add(new Mesaj(++_id, cif, index, tip, detalii, DateTime.Now, transport));

    /// <summary>An invoice from cifEmitent to cifBeneficiar, processed at the given time: kept and listed for both.</summary>
    public void FacturaPrimita(string cifEmitent, string cifBeneficiar, byte[] xml, DateTime data)
    {
        lock (_registry)
        {
            var doc = Pastreaza(cifEmitent, xml, null, "FCTEL");
            var detalii = $"Factura cu id_incarcare={doc.Index} emisa de cif_emitent={cifEmitent} pentru cif_beneficiar={cifBeneficiar}";
            _mesaje.Add(new Mesaj(++_id, cifEmitent, doc.Index, "FACTURA TRIMISA", detalii, data, false));
            _mesaje.Add(new Mesaj(++_id, cifBeneficiar, doc.Index, "FACTURA PRIMITA", detalii, data, false));
        }
    }

    Response UploadFactura(Request q)
    {
        var standard = q.Query.GetValueOrDefault("standard", "");
        var cif = q.Query.GetValueOrDefault("cif", "");
        var xml = Xml(q.Body);
        string? eroare = standard is not ("UBL" or "CN" or "CII" or "RASP") ? $"Valoarea parametrului standard={standard} nu este permisa"
            : cif.Length == 0 || !cif.All(char.IsDigit) ? $"CIF introdus= {cif} nu este un numar"
            : xml == null ? "Fisierul transmis nu este un XML valid"
            : standard == "CN" && xml.Root!.Name.LocalName != "CreditNote" || standard is "UBL" or "CII" && xml.Root!.Name.LocalName != "Invoice"
                ? $"Fisierul transmis nu corespunde standardului {standard}" : null;
        if (eroare != null)
            return RaspunsUpload("ExecutionStatus=\"1\"", eroare);
        var doc = Pastreaza(cif, q.Body, null, "FCTEL");
        if (standard == "RASP")
            Adauga(cif, doc.Index, "MESAJ CUMPARATOR TRANSMIS", $"Mesaj cu id_incarcare={doc.Index} transmis de cif={cif}", false);
        else
        {
            var cumparator = xml!.Descendants().FirstOrDefault(e => e.Name.LocalName == "AccountingCustomerParty")?
                .Descendants().FirstOrDefault(e => e.Name.LocalName is "CompanyID" or "EndpointID")?.Value.Trim().ToUpperInvariant().Replace("RO", "") ?? "";
            var detalii = $"Factura cu id_incarcare={doc.Index} emisa de cif_emitent={cif} pentru cif_beneficiar={cumparator}";
            Adauga(cif, doc.Index, "FACTURA TRIMISA", detalii, false);
            if (cumparator != "" && cumparator != cif)
                Adauga(cumparator, doc.Index, "FACTURA PRIMITA", detalii, false);
        }
        return RaspunsUpload($"ExecutionStatus=\"0\" index_incarcare=\"{doc.Index}\"");
    }

    static object Element(Mesaj m) => new
    {
        data_creare = m.Data.ToString("yyyyMMddHHmm"), cif = m.Cif, id_solicitare = m.Index.ToString(), detalii = m.Detalii, tip = m.Tip, id = m.Id.ToString(),
    };

    Response ListaFacturi(Request q)
    {
        var qs = q.Query;
        var cif = qs.GetValueOrDefault("cif", "");
        if (!long.TryParse(qs.GetValueOrDefault("startTime"), out var start) || !long.TryParse(qs.GetValueOrDefault("endTime"), out var end) || start > end)
            return Response.Json(new { eroare = "Parametrii startTime si endTime trebuie sa fie numere, startTime nu poate fi mai mare decat endTime", titlu = "Lista Mesaje" });
        if (end - start > 60L * 24 * 3600 * 1000)
            return Response.Json(new { eroare = "Intervalul dintre startTime si endTime nu poate depasi 60 de zile", titlu = "Lista Mesaje" });
        if (cif.Length == 0 || !cif.All(char.IsDigit))
            return Response.Json(new { eroare = $"CIF introdus= {cif} nu este un numar", titlu = "Lista Mesaje" });
        if (!int.TryParse(qs.GetValueOrDefault("pagina"), out var pagina) || pagina < 1)
            return Response.Json(new { eroare = "Numarul paginii trebuie sa fie un numar pozitiv", titlu = "Lista Mesaje" });
        var (de, pana) = (DateTimeOffset.FromUnixTimeMilliseconds(start).LocalDateTime, DateTimeOffset.FromUnixTimeMilliseconds(end).LocalDateTime);
        var toate = _mesaje.Where(m => !m.Transport && m.Cif == cif && m.Data >= de && m.Data <= pana).OrderBy(m => m.Id).ToList();
        if (toate.Count == 0)
            return Response.Json(new { eroare = $"Nu exista mesaje in intervalul selectat", titlu = "Lista Mesaje" });
        var pagini = (toate.Count + _pagina - 1) / _pagina;
        if (pagina > pagini)
            return Response.Json(new { eroare = $"Pagina solicitata {pagina} este mai mare decat numarul total de pagini {pagini}", titlu = "Lista Mesaje" });
        var mesaje = toate.Skip((pagina - 1) * _pagina).Take(_pagina).Select(Element).ToList();
        return Response.Json(new
        {
            mesaje, numar_inregistrari_in_pagina = mesaje.Count, numar_total_inregistrari_per_pagina = _pagina, numar_total_inregistrari = toate.Count,
            numar_total_pagini = pagini, index_pagina_curenta = pagina, serial = "STANDIN", cui = cif, titlu = "Lista Mesaje",
        });
    }

    Response Descarcare(Request q)
    {
        var id = q.Query.GetValueOrDefault("id", "");
        var m = _mesaje.FirstOrDefault(x => !x.Transport && x.Id.ToString() == id);
        if (m == null || !_documente.TryGetValue(m.Index, out var doc))
            return Response.Json(new { eroare = $"Pentru id={id} nu exista inregistrat niciun mesaj", titlu = "Descarcare mesaj" });
        var zip = new MemoryStream();
        using (var a = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            using (var s = a.CreateEntry($"{doc.Index}.xml").Open()) s.Write(doc.Xml);
            // The signature entry holds only a SHA-256 digest of the stored XML. It has no
            // SignatureValue or key, so it cannot be verified the way an XML-DSig signature from
            // the real service can.
            var semnatura = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><SignedInfo><Reference URI=\"{doc.Index}.xml\">"
                + $"<DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmlenc#sha256\"/><DigestValue>{Convert.ToBase64String(SHA256.HashData(doc.Xml))}</DigestValue></Reference></SignedInfo></Signature>";
            using (var s = a.CreateEntry($"semnatura_{doc.Index}.xml").Open()) s.Write(Encoding.UTF8.GetBytes(semnatura));
        }
        return Response.Bytes(zip.ToArray(), "application/zip");
    }

    Response UploadTransport(Request q)
    {
        // .../upload/ETRANSP/{cif}/2
        var parti = q.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var cif = parti.Length >= 3 ? parti[^2] : "";
        var xml = Xml(q.Body);
        var eroare = parti.Length < 3 || parti[^3] != "ETRANSP" || parti[^1] != "2" ? "Standardul sau versiunea nu sunt permise"
            : cif.Length == 0 || !cif.All(char.IsDigit) ? $"CIF introdus= {cif} nu este un numar"
            : xml == null ? "Fisierul transmis nu este un XML valid" : Declaratie(xml);
        if (eroare != null)
            return Response.Json(new { dateResponse = Acum, ExecutionStatus = 1, Errors = new[] { new { errorMessage = eroare } }, trace_id = Guid.NewGuid() });
        var uit = xml!.Root!.Elements().Select(e => (string?)e.Attribute("uit")).FirstOrDefault(u => u != null);
        if (uit == null)
        {
            do uit = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)); while (!_uit.Add(uit));
        }
        var doc = Pastreaza(cif, q.Body, uit, "ETRANSPORT");
        var tip = xml.Root.Elements().FirstOrDefault()?.Name.LocalName ?? "";
        Adauga(cif, doc.Index, "ETRANSP", $"Declaratie {tip} cu index_incarcare={doc.Index}, UIT={uit}", true);
        return Response.Json(new { dateResponse = Acum, ExecutionStatus = 0, index_incarcare = doc.Index, UIT = uit, trace_id = Guid.NewGuid() });
    }

    Response StareTransport(Request q)
    {
        var id = q.Path.Split('/', StringSplitOptions.RemoveEmptyEntries).Last();
        if (!long.TryParse(id, out var index) || !_documente.TryGetValue(index, out var doc) || doc.Uit == null)
            return Response.Json(new { dateResponse = Acum, ExecutionStatus = 1, Errors = new[] { new { errorMessage = $"Nu exista niciun document cu index_incarcare={id}" } }, trace_id = Guid.NewGuid() });
        // Every stored e-transport declaration reports the state ok at once. The real service can
        // also answer other states, such as one still being processed.
        return Response.Json(new { stare = "ok", dateResponse = Acum, ExecutionStatus = 0, trace_id = Guid.NewGuid() });
    }

    /// <summary>Why an uploaded document is no e-transport declaration: an eTransport root with codDeclarant and a
    /// declaration, a deletion or confirmation naming a UIT the service gave (null when it is one).</summary>
    string? Declaratie(XDocument xml)
    {
        var root = xml.Root!;
        var declaratie = root.Elements().FirstOrDefault(e => e.Name.LocalName is "notificare" or "stergere" or "confirmare" or "corectie");
        var uit = (string?)declaratie?.Attribute("uit") ?? (declaratie?.Name.LocalName is "stergere" or "confirmare" ? "" : null);
        return root.Name.LocalName != "eTransport" ? "Elementul radacina trebuie sa fie eTransport"
            : string.IsNullOrEmpty((string?)root.Attribute("codDeclarant")) ? "Lipseste codDeclarant"
            : declaratie == null ? "Documentul nu contine o declaratie (notificare, stergere, confirmare, corectie)"
            : uit != null && !_uit.Contains(uit) ? $"UIT {uit} nu exista" : null;
    }

    Response ListaTransport(Request q)
    {
        // .../lista/{zile}/{cif}
        var parti = q.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var cif = parti[^1];
        if (!int.TryParse(parti[^2], out var zile) || zile < 1 || zile > 60)
            return Response.Json(new { errorMessage = $"Numarul de zile trebuie sa fie intre 1 si 60", titlu = "Lista Mesaje" });
        var mesaje = _mesaje.Where(m => m.Transport && m.Cif == cif && m.Data >= DateTime.Now.AddDays(-zile)).OrderBy(m => m.Id).Select(Element).ToList();
        if (mesaje.Count == 0)
            return Response.Json(new { errorMessage = $"Nu exista mesaje in ultimele {zile} zile", titlu = "Lista Mesaje" });
        return Response.Json(new { mesaje, serial = "STANDIN", cui = cif, titlu = $"Lista Mesaje disponibile din ultimele {zile} zile" });
    }
}
