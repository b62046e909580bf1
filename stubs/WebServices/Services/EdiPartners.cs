// Stand-in for the smaller EDI partners of PelreRex's TaskImportEdi. The rows' cale names their address;
// here they answer at these hosts:
//   gits.local (GITS_PGR, GITS_EQC): POST /PGR/api/PGR and /EQC/api/EQC take a JSON document, keep it as
//     <data>/gits.local/<kind>/<n>.json and answer a receipt {id, kind, items, received}; GET lists the receipts.
//   patria.local (PatriaBank-Extras): POST with {masca, data1, data2} answers the statement of account masca
//     between those dates, from the transactions held in <data>/patria.local/conturi/<masca>.json (an array
//     of objects with a "data" yyyy-MM-dd).
//   aplxpert.local (Aplxpert-FacturaClient): GET /facturi?data_ini&data_fin, with a SecretKey header, answers
//     the invoices held in <data>/aplxpert.local/facturi/*.json (objects with a "data") issued between them.
//   integrations-authentication-service.wolt.com (CmdCliLivr-Wolt): POST /oauth2/token with Basic client
//     credentials and grant_type=refresh_token gives a new access and refresh token; a refresh token is
//     taken once (a sign-in service: any unspent token is taken, a spent one is refused).
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WebServices.Services;

sealed class EdiPartners : IService
{
    readonly Dictionary<string, List<object>> _receipts = [];
    readonly HashSet<string> _spent = [];

    public void Register(Registry registry)
    {
        registry.Map("gits.local", "/", q => Gits(registry, q));
        registry.Map("patria.local", "/", q => Patria(registry, q));
        registry.Map("aplxpert.local", "/", q => Aplxpert(registry, q));
        registry.Map("integrations-authentication-service.wolt.com", "/oauth2/token", Wolt);
    }

    Response Gits(Registry registry, Request q)
    {
        var kind = q.Path switch { "/PGR/api/PGR" => "PGR", "/EQC/api/EQC" => "EQC", _ => null };
        if (kind == null) return Response.Json(new { error = "Unknown " + q.Path }, 404);
        var list = _receipts.TryGetValue(kind, out var l) ? l : _receipts[kind] = [];
        if (q.Method == "GET") return Response.Json(list);
        JsonNode? doc;
        try { doc = JsonNode.Parse(q.Body); }
        catch (JsonException ex) { return Response.Json(new { error = "Not JSON: " + ex.Message }, 400); }
        var id = list.Count + 1;
        registry.Save(q.Host, $"/{kind}/{id}.json", q.Body);
        var receipt = new { id, kind, items = doc is JsonArray a ? a.Count : 1, received = DateTime.Now.ToString("s") };
        list.Add(receipt);
        return Response.Json(receipt);
    }

    // The held objects of the files whose "data" falls between the two dates.
    static List<JsonNode> Held(IEnumerable<string> files, DateTime from, DateTime to) =>
        files.Where(File.Exists).Order()
            .SelectMany(f => JsonNode.Parse(File.ReadAllText(f)) is JsonArray a ? a.Select(n => n!.DeepClone()) : [JsonNode.Parse(File.ReadAllText(f))!])
            .Where(n => DateTime.TryParse(n["data"]?.ToString(), CultureInfo.InvariantCulture, out var d) && d.Date >= from.Date && d.Date <= to.Date)
            .ToList();

    static Response Patria(Registry registry, Request q)
    {
        var body = q.Json();
        string Get(string name) => body.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
        if (!DateTime.TryParse(Get("data1"), CultureInfo.InvariantCulture, out var from) || !DateTime.TryParse(Get("data2"), CultureInfo.InvariantCulture, out var to))
            return Response.Json(new { error = "data1/data2 missing" }, 400);
        var account = Path.GetFileName(Get("masca"));
        var files = registry.Data == null || account == "" ? [] : new[] { Path.Combine(registry.Data, q.Host, "conturi", account + ".json") };
        return Response.Json(new { cont = account, data1 = from.ToString("yyyy-MM-dd"), data2 = to.ToString("yyyy-MM-dd"), tranzactii = Held(files, from, to) });
    }

    static Response Aplxpert(Registry registry, Request q)
    {
        if (string.IsNullOrWhiteSpace(q.Header("SecretKey")))
            return Response.Json(new { error = "SecretKey missing" }, 401);
        if (q.Path != "/facturi") return Response.Json(new { error = "Unknown " + q.Path }, 404);
        var from = DateTime.TryParse(q.Query.GetValueOrDefault("data_ini"), CultureInfo.InvariantCulture, out var f) ? f : DateTime.MinValue;
        var to = DateTime.TryParse(q.Query.GetValueOrDefault("data_fin"), CultureInfo.InvariantCulture, out var t) ? t : DateTime.MaxValue;
        var folder = registry.Data == null ? "" : Path.Combine(registry.Data, q.Host, "facturi");
        return Response.Json(Held(Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json") : [], from, to));
    }

    Response Wolt(Request q)
    {
        var form = q.Form();
        if (!(q.Header("Authorization") ?? "").StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            return Response.Json(new { error = "invalid_client" }, 401);
        if (form.GetValueOrDefault("grant_type") != "refresh_token")
            return Response.Json(new { error = "unsupported_grant_type" }, 400);
        var refresh = form.GetValueOrDefault("refresh_token") ?? "";
        if (refresh == "" || !_spent.Add(refresh))
            return Response.Json(new { error = "invalid_grant", error_description = "The refresh token is spent or missing" }, 400);
        string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        return Response.Json(new { access_token = Token(), refresh_token = Token(), token_type = "bearer", expires_in = 3600 });
    }
}
