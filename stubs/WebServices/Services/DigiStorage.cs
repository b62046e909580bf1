// Stand-in for the cloud storage at storage.rcs-rds.ro that PelreRex's cloud backup (BAK "Salvari Nexus Cloud",
// TaskBackupDigiStorage) uploads to. Sign-in is a plain stand-in: any e-mail and password get a token (GET /token,
// X-Koofr-Email / X-Koofr-Password in, X-Koofr-Token out), and each e-mail has one place (mount) of its own. The files
// are kept for real: folders are made (409 when there), listed with their time (ms) and size, files are put (kept also
// under the data folder, as <mount>/<path>), removed to a trash and undeleted from it; the mount tells its space used.
namespace WebServices.Services;

sealed class DigiStorage : IService
{
    const string Host = "storage.rcs-rds.ro";
    const int SpatiuTotalMB = 10240;

    sealed class Intrare
    {
        public string Name = "";
        public bool Dir;
        public long Modified;
        public byte[] Data = [];
    }

    sealed class Mount(string id)
    {
        public readonly string Id = id;
        public readonly Dictionary<string, Intrare> Cai = new() { ["/"] = new Intrare { Dir = true } };
    }

    readonly Dictionary<string, string> _tokenuri = [];
    readonly Dictionary<string, Mount> _mounturi = [];
    readonly List<(Mount Mount, string Cale, Intrare Intrare)> _cos = [];
    Registry _registry = null!;

    public void Register(Registry registry)
    {
        _registry = registry;
        registry.Map(Host, "/token", Token);
        registry.Map(Host, "/api/v2.1/places", q => Autorizat(q, m => Response.Json(new { places = new[] { new { id = m.Id, name = "Nexus Cloud", type = "device", isPrimary = true } } })));
        registry.Map(Host, "/api/v2.1/mounts/", q => Autorizat(q, m => Mounts(q, m, q.Path["/api/v2.1/mounts/".Length..])));
        registry.Map(Host, "/content/api/v2.1/mounts/", q => Autorizat(q, m => Put(q, m, q.Path["/content/api/v2.1/mounts/".Length..])));
        registry.Map(Host, "/api/v2.1/trash/undelete", q => Autorizat(q, m => Undelete(q)));
    }

    Response Token(Request q)
    {
        var email = q.Header("X-Koofr-Email");
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(q.Header("X-Koofr-Password")))
            return Response.Json(new { error = "Unauthorized" }, 401);
        var token = Guid.NewGuid().ToString("N");
        _tokenuri[token] = email;
        if (!_mounturi.ContainsKey(email)) _mounturi[email] = new Mount(Guid.NewGuid().ToString());
        var r = Response.Code(200);
        r.Headers["X-Koofr-Token"] = token;
        return r;
    }

    Response Autorizat(Request q, Func<Mount, Response> handler)
    {
        var auth = q.Header("Authorization") ?? "";
        if (!auth.StartsWith("Token ") || !_tokenuri.TryGetValue(auth[6..].Trim(), out var email))
            return Response.Json(new { error = "Unauthorized" }, 401);
        return handler(_mounturi[email]);
    }

    static string Norm(string cale) => "/" + cale.Trim('/');
    static string Parinte(string cale) => cale.LastIndexOf('/') is var i and > 0 ? cale[..i] : "/";
    static string Cale(string parinte, string nume) => parinte.TrimEnd('/') + "/" + nume;
    static long Acum() => DateTimeOffset.Now.ToUnixTimeMilliseconds();

    // {mount}, {mount}/files/folder, {mount}/files/list, {mount}/files/remove
    Response Mounts(Request q, Mount m, string rest)
    {
        var parti = rest.Split('/', 2);
        if (parti[0] != m.Id) return Response.Json(new { error = "Mount not found" }, 404);
        var cale = Norm(q.Query.GetValueOrDefault("path", "/"));
        switch (parti.Length > 1 ? parti[1] : "")
        {
            case "":
                long folosit = m.Cai.Values.Sum(i => (long)i.Data.Length) / 1024 / 1024;
                return Response.Json(new { id = m.Id, name = "Nexus Cloud", spaceTotal = SpatiuTotalMB, spaceUsed = folosit });
            case "files/folder" when q.Method == "POST":
                {
                    var nume = q.Json().GetProperty("name").GetString() ?? "";
                    if (!m.Cai.TryGetValue(cale, out var p) || !p.Dir) return Response.Json(new { error = "Not found" }, 404);
                    var noua = Cale(cale, nume);
                    if (m.Cai.ContainsKey(noua)) return Response.Json(new { error = "Already exists" }, 409);
                    m.Cai[noua] = new Intrare { Name = nume, Dir = true, Modified = Acum() };
                    return Response.Code(200);
                }
            case "files/list":
                {
                    if (!m.Cai.TryGetValue(cale, out var p) || !p.Dir) return Response.Json(new { error = "Not found" }, 404);
                    var copii = m.Cai.Where(c => c.Key != "/" && Parinte(c.Key) == cale)
                        .Select(c => new { name = c.Value.Name, type = c.Value.Dir ? "dir" : "file", modified = c.Value.Modified, size = (long)c.Value.Data.Length });
                    return Response.Json(new { files = copii });
                }
            case "files/remove" when q.Method == "DELETE":
                {
                    if (cale == "/" || !m.Cai.Remove(cale, out var i)) return Response.Json(new { error = "Not found" }, 404);
                    _cos.Add((m, cale, i));
                    Sterge(m, cale);
                    return Response.Code(200);
                }
        }
        return Response.Json(new { error = "Not found" }, 404);
    }

    // {mount}/files/put?path=&filename=&overwrite=
    Response Put(Request q, Mount m, string rest)
    {
        if (rest != m.Id + "/files/put" || q.Method != "POST") return Response.Json(new { error = "Not found" }, 404);
        var cale = Norm(q.Query.GetValueOrDefault("path", "/"));
        var nume = q.Query.GetValueOrDefault("filename", "");
        if (nume == "" || !m.Cai.TryGetValue(cale, out var p) || !p.Dir) return Response.Json(new { error = "Not found" }, 404);
        var fisier = Cale(cale, nume);
        if (m.Cai.TryGetValue(fisier, out var e) && (e.Dir || q.Query.GetValueOrDefault("overwrite") != "true"))
            return Response.Json(new { error = "Already exists" }, 409);
        var i = m.Cai[fisier] = new Intrare { Name = nume, Modified = Acum(), Data = q.Body };
        _registry.Save(Host, m.Id + fisier, i.Data);
        return Response.Json(new { name = nume, type = "file", modified = i.Modified, size = i.Data.Length });
    }

    Response Undelete(Request q)
    {
        foreach (var f in q.Json().GetProperty("files").EnumerateArray())
        {
            var (id, cale) = (f.GetProperty("mountId").GetString(), Norm(f.GetProperty("path").GetString() ?? ""));
            var k = _cos.FindLastIndex(c => c.Mount.Id == id && c.Cale == cale);
            if (k < 0) return Response.Json(new { error = "Not in trash: " + cale }, 404);
            var (mount, _, intrare) = _cos[k];
            _cos.RemoveAt(k);
            mount.Cai[cale] = intrare;
            if (!intrare.Dir) _registry.Save(Host, mount.Id + cale, intrare.Data);
        }
        return Response.Code(200);
    }

    /// <summary>Keeps the data folder as the storage is: a removed file or folder goes from it too.</summary>
    void Sterge(Mount m, string cale)
    {
        foreach (var sub in m.Cai.Keys.Where(k => k.StartsWith(cale + "/")).ToList()) { _cos.Add((m, sub, m.Cai[sub])); m.Cai.Remove(sub); }
        if (_registry.Data == null) return;
        var disc = Path.Combine(_registry.Data, Host, m.Id + cale);
        if (File.Exists(disc)) File.Delete(disc);
        else if (Directory.Exists(disc)) Directory.Delete(disc, true);
    }
}
