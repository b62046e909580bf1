// Stand-in for Metro's trader API (api.metronom.dev, and its sandbox api.sbx.metronom.dev), as PelreRex's
// TaskImportEdi calls it (formats Metro-API-PRODAT and Metro-API-INVOIC). What the partner holds lives
// under the data folder, per host and client (the clientId in the path):
//   <data>/<host>/catalog/<clientId>/<version>.json    a JSON array of products published in that version
//   <data>/<host>/invoices/<clientId>/<documentId>     an invoice document; its file date is its issue date
// Catalog: GET …/clientId/{c}/catalogVersion/{v} answers {catalogVersion, products} with the products of
// every version after v (catalogVersion the newest held); POST …/catalogVersion/{n}/confirm keeps n as
// the client's confirmed version (<clientId>/confirmed) or answers an error for a version it does not hold.
// Invoices: GET …/invoices/country/{cc}/clientId/{c}/apiKey/{k}?startDate&endDate&includeDownloaded lists the
// documents issued in those dates ({error: false, count, documents}); GET …/documentId/{id} answers one and
// marks it downloaded (<clientId>/downloaded). Every call needs Basic credentials.
using System.Globalization;
using System.Text.Json.Nodes;

namespace WebServices.Services;

sealed class EdiMetro : IService
{
    public void Register(Registry registry)
    {
        foreach (var host in new[] { "api.metronom.dev", "api.sbx.metronom.dev" })
            registry.Map(host, "/", q => Answer(registry, q));
    }

    static Response Answer(Registry registry, Request q)
    {
        if (!(q.Header("Authorization") ?? "").StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            return Response.Json(new { error = true, errorMessage = "Unauthorized" }, 401);
        var seg = q.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        string? After(string name) => Array.IndexOf(seg, name) is var i and >= 0 && i + 1 < seg.Length ? seg[i + 1] : null;
        var client = After("clientId");
        if (client == null || registry.Data == null)
            return Response.Json(new { error = true, errorMessage = "Unknown client" }, 404);
        var root = Path.Combine(registry.Data, q.Host);

        if (seg.Contains("catalog") && int.TryParse(After("catalogVersion"), out var version))
        {
            var folder = Path.Combine(root, "catalog", client);
            var held = Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.json").Select(f => (v: int.TryParse(Path.GetFileNameWithoutExtension(f), out var n) ? n : -1, f)).Where(x => x.v >= 0).OrderBy(x => x.v).ToList()
                : [];
            if (q.Method == "POST" && seg[^1] == "confirm")
            {
                if (!held.Any(x => x.v == version))
                    return Response.Json(new { error = true, errorMessage = $"Catalog version {version} is not published" });
                File.WriteAllText(Path.Combine(folder, "confirmed"), version.ToString(CultureInfo.InvariantCulture));
                return Response.Json(new { error = false, catalogVersion = version });
            }
            var products = new JsonArray();
            foreach (var (_, file) in held.Where(x => x.v > version))
                foreach (var p in JsonNode.Parse(File.ReadAllText(file))!.AsArray())
                    products.Add(p!.DeepClone());
            return Response.Json(new { catalogVersion = held.Count > 0 ? Math.Max(held[^1].v, version) : version, products });
        }

        if (seg.Contains("invoices") && Array.IndexOf(seg, "clientId") == Array.IndexOf(seg, "invoices") + 3)
        {
            var folder = Path.Combine(root, "invoices", client);
            var downloadedFile = Path.Combine(folder, "downloaded");
            var downloaded = File.Exists(downloadedFile) ? File.ReadAllLines(downloadedFile).ToHashSet() : [];
            var id = After("documentId");
            if (id != null)
            {
                var file = Path.Combine(folder, Path.GetFileName(id));
                if (!File.Exists(file))
                    return Response.Json(new { error = true, errorMessage = $"Document {id} not found" }, 404);
                if (downloaded.Add(id)) File.AppendAllLines(downloadedFile, [id]);
                return Response.Bytes(File.ReadAllBytes(file), "application/xml");
            }
            var from = DateTime.TryParse(q.Query.GetValueOrDefault("startDate"), CultureInfo.InvariantCulture, out var f) ? f : DateTime.MinValue;
            var to = DateTime.TryParse(q.Query.GetValueOrDefault("endDate"), CultureInfo.InvariantCulture, out var t) ? t : DateTime.MaxValue.AddDays(-1);
            bool withDownloaded = bool.TryParse(q.Query.GetValueOrDefault("includeDownloaded"), out var w) && w;
            var documents = (Directory.Exists(folder) ? Directory.GetFiles(folder) : [])
                .Select(file => (id: Path.GetFileName(file), date: File.GetLastWriteTime(file).Date))
                .Where(d => d.id != "downloaded" && d.date >= from.Date && d.date <= to.Date && (withDownloaded || !downloaded.Contains(d.id)))
                .OrderBy(d => d.date).ThenBy(d => d.id)
                .Select(d => new { documentId = d.id, documentType = "INVOIC", documentDate = d.date.ToString("yyyy-MM-dd"), downloaded = downloaded.Contains(d.id) })
                .ToList();
            return Response.Json(new { error = false, count = documents.Count, documents });
        }
        return Response.Json(new { error = true, errorMessage = "Unknown resource " + q.Path }, 404);
    }
}
