// Stand-in for the patch server PelreRex's PAT worker (TaskDescarcarePatch) asks for news:
// updates.example (port 44301). It holds a list of published patches and answers
// GET /patch/ver/{version}/{activation code}, sent with Basic credentials, with the patches of that
// version and the later ones: {"Patch":[{"Versiune":25012003,"Data_publicare":"…"}]}, where Versiune
// packs year, version and patch number in groups of three digits. Errors come as {"detail": "…"}.
// Patches are published with POST /_patches ({"Versiune": n, "Data_publicare": "yyyy-MM-ddTHH:mm:ss"},
// the date optional) and listed, with the requests received, by GET /_patches.

namespace WebServices.Services;

sealed class Patch : IService
{
    readonly SortedDictionary<int, DateTime> _patchuri = [];
    readonly List<object> _cereri = [];

    public void Register(Registry registry)
    {
        registry.Map("updates.example", "/patch/ver/", Versiune);
        registry.Map("updates.example", "/_patches", Publica);
    }

    Response Publica(Request q)
    {
        if (q.Method == "GET")
            return Response.Json(new { patches = _patchuri.Select(p => new { Versiune = p.Key, Data_publicare = p.Value }), requests = _cereri });
        var patch = q.Json();
        var versiune = patch.GetProperty("Versiune").GetInt32();
        _patchuri[versiune] = patch.TryGetProperty("Data_publicare", out var data) ? data.GetDateTime() : DateTime.Now;
        return Response.Json(new { Versiune = versiune, Data_publicare = _patchuri[versiune] }, 201);
    }

    Response Versiune(Request q)
    {
        var auth = q.Header("Authorization") ?? "";
        if (!auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) || !TryCredentials(auth[6..], out var user))
            return Response.Json(new { detail = "Not authenticated" }, 401);
        var parti = q.Path["/patch/ver/".Length..].Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parti.Length != 2 || !int.TryParse(parti[0], out var versiune))
            return Response.Json(new { detail = $"Message: the request must be /patch/ver/{{version}}/{{activation code}}, not {q.Path}" }, 422);
        _cereri.Add(new { user, versiune, codact = parti[1], data = DateTime.Now });
        return Response.Json(new
        {
            Patch = _patchuri.Where(p => p.Key / 1000 >= versiune).Select(p => new { Versiune = p.Key, Data_publicare = p.Value.ToString("yyyy-MM-ddTHH:mm:ss") }),
        });
    }

    static bool TryCredentials(string base64, out string user)
    {
        user = "";
        try
        {
            var pereche = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64.Trim())).Split(':', 2);
            user = pereche[0];
            return pereche.Length == 2 && pereche[0] != "";
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
