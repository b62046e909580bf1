// Stand-in for the electronic shelf-label servers PelreRex's TaskImportEdi sends labels to (ESL-Dragon-Guard,
// ESL-YalaTech, ESL-Pricer). They stand in a shop at the address of the esl row, so they answer any host
// (through the proxy, or at this port straight) by their paths. Each keeps what it is sent, as JSON in
// <data>/esl/<server>/…, and answers from it:
//   /zk/ (Dragon Guard): user/getErpPublicKey gives an RSA public key (base64 SubjectPublicKeyInfo);
//     user/login takes the password encrypted with it (PKCS#1) and gives a token; erp/esl/batchBind,
//     with that token, binds each label (barcode) to its goods in the store (storeVersion).
//   /open/ (YalaTech, headers merchantCode and veryText, an MD5 hex): saveOrGoods keeps goods by goodsCode;
//     labelBinding binds each label (styleCode) to goods already saved, else success=false.
//   /api/public/core/v1/ (Pricer, Basic credentials): PATCH items/{id} keeps an item; POST
//     labels/link-single links a label to a kept item, else 404 with a status.
// The sign-ins are plain: any account is taken; what is checked is the token or header they hand out.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace WebServices.Services;

sealed class EdiEsl : IService
{
    readonly RSA _rsa = RSA.Create(2048);
    readonly HashSet<string> _tokens = [];

    public void Register(Registry registry)
    {
        registry.Map("*", "/zk/", q => DragonGuard(registry, q));
        registry.Map("*", "/open/", q => YalaTech(registry, q));
        registry.Map("*", "/api/public/core/v1/", q => Pricer(registry, q));
    }

    readonly Dictionary<string, JsonObject> _held = [];

    // What a server holds: one JSON object per kind (goods, labels …), keyed by code; kept as a file too.
    JsonObject Load(Registry registry, string server, string kind)
    {
        var file = registry.Data == null ? null : Path.Combine(registry.Data, "esl", server, kind + ".json");
        if (!_held.TryGetValue(server + "/" + kind, out var held))
            _held[server + "/" + kind] = held = file != null && File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : [];
        return held;
    }

    static void Keep(Registry registry, string server, string kind, JsonObject held)
    {
        if (registry.Data == null) return;
        var file = Path.Combine(registry.Data, "esl", server, kind + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, held.ToJsonString());
    }

    Response DragonGuard(Registry registry, Request q)
    {
        object Fail(int code, string message) => new { success = false, code, message, data = (object?)null };
        switch (q.Path)
        {
            case "/zk/user/getErpPublicKey":
                return Response.Json(new { success = true, code = 10000, message = "success", data = Convert.ToBase64String(_rsa.ExportSubjectPublicKeyInfo()) });
            case "/zk/user/login":
                var login = q.Json();
                try
                {
                    _rsa.Decrypt(Convert.FromBase64String(login.GetProperty("password").GetString() ?? ""), RSAEncryptionPadding.Pkcs1);
                }
                catch (Exception ex) when (ex is CryptographicException or FormatException or KeyNotFoundException)
                {
                    return Response.Json(Fail(14001, "The password is not encrypted with the server's key"));
                }
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                _tokens.Add(token);
                return Response.Json(new { success = true, code = 10000, message = "success", data = new { token, erpCode = login.GetProperty("erpCode").GetString() } });
            case "/zk/erp/esl/batchBind":
                if (!_tokens.Contains(q.Header("Authorization") ?? ""))
                    return Response.Json(Fail(10003, "Token invalid, log in again"));
                var body = JsonNode.Parse(q.Body)!.AsObject();
                var store = body["storeVersion"]?.ToString() ?? "0";
                var labels = Load(registry, "dragonguard", "labels-" + store);
                foreach (var bind in body["bindList"]!.AsArray())
                    labels[bind!["barcode"]!.GetValue<string>()] = bind["goodBindList"]!.DeepClone();
                Keep(registry, "dragonguard", "labels-" + store, labels);
                return Response.Json(new { success = true, code = 10000, message = "success", data = new { bound = body["bindList"]!.AsArray().Count } });
        }
        return Response.Json(Fail(404, "Unknown " + q.Path), 404);
    }

    Response YalaTech(Registry registry, Request q)
    {
        var merchant = Path.GetFileName(q.Header("merchantCode") ?? "");
        if (merchant == "" || !System.Text.RegularExpressions.Regex.IsMatch(q.Header("veryText") ?? "", "^[0-9a-fA-F]{32}$"))
            return Response.Json(new { success = false, errorMsg = "merchantCode or veryText missing", data = (object?)null });
        var list = JsonNode.Parse(q.Body)!.AsArray();
        var goods = Load(registry, "yalatech-" + merchant, "goods");
        switch (q.Path)
        {
            case "/open/saveOrGoods":
                foreach (var g in list)
                    goods[g!["goodsCode"]!.GetValue<string>()] = g.DeepClone();
                Keep(registry, "yalatech-" + merchant, "goods", goods);
                return Response.Json(new { success = true, errorMsg = (string?)null, data = list.Count });
            case "/open/labelBinding":
                var missing = list.SelectMany(l => l!["goodsNmList"]!.AsArray()).Select(g => g!["goodsCode"]!.GetValue<string>()).Where(c => !goods.ContainsKey(c)).ToList();
                if (missing.Count > 0)
                    return Response.Json(new { success = false, errorMsg = "Goods not saved", data = missing });
                var labels = Load(registry, "yalatech-" + merchant, "labels");
                foreach (var l in list)
                    labels[l!["styleCode"]!.GetValue<string>()] = l["goodsNmList"]!.DeepClone();
                Keep(registry, "yalatech-" + merchant, "labels", labels);
                return Response.Json(new { success = true, errorMsg = (string?)null, data = list.Count });
        }
        return Response.Json(new { success = false, errorMsg = "Unknown " + q.Path, data = (object?)null }, 404);
    }

    Response Pricer(Registry registry, Request q)
    {
        if (!(q.Header("Authorization") ?? "").StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            return Response.Json(new { status = "UNAUTHORIZED" }, 401);
        const string prefix = "/api/public/core/v1/";
        var items = Load(registry, "pricer", "items");
        if (q.Method == "PATCH" && q.Path.StartsWith(prefix + "items/"))
        {
            var id = q.Path[(prefix.Length + "items/".Length)..];
            var item = items[id]?.AsObject() ?? new JsonObject { ["itemId"] = id };
            foreach (var p in JsonNode.Parse(q.Body)!.AsObject())
                item[p.Key] = p.Value?.DeepClone();
            items[id] = item.DeepClone();
            Keep(registry, "pricer", "items", items);
            return Response.Json(item);
        }
        if (q.Method == "POST" && q.Path == prefix + "labels/link-single")
        {
            var link = q.Json();
            var itemId = link.GetProperty("itemId").GetString() ?? "";
            if (!items.ContainsKey(itemId))
                return Response.Json(new { status = "ITEM_NOT_FOUND" }, 404);
            var labels = Load(registry, "pricer", "labels");
            labels[link.GetProperty("barcode").GetString() ?? ""] = itemId;
            Keep(registry, "pricer", "labels", labels);
            return Response.Json(new { status = "OK" });
        }
        return Response.Json(new { status = "NOT_FOUND" }, 404);
    }
}
