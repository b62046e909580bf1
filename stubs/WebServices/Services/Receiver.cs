// Stand-in for the HTTP receivers that PelreRex's HTP (TaskMesajeHttp) and UPL http rows
// (TaskMesajeUpload.MesajeHTTP) send to: a plain endpoint at receiver.local (through the proxy, http
// or https) or at this port directly (127.0.0.1/localhost). It keeps every request it receives
// (method, path, headers, body; the body also as a file under data/<host>/<path>) and lists them
// back, as JSON, on GET /_received (body as text, or base64 when it is not UTF-8).
namespace WebServices.Services;

sealed class Receiver : IService
{
    readonly List<object> _received = [];

    public void Register(Registry registry)
    {
        foreach (var host in new[] { "receiver.local", "127.0.0.1", "localhost" })
            registry.Map(host, "/", q => Receive(registry, q));
    }

    static readonly System.Text.UTF8Encoding Strict = new(false, true);

    Response Receive(Registry registry, Request q)
    {
        if (q.Method == "GET" && q.Path == "/_received")
            return Response.Json(_received);
        string? text = null;
        try { text = Strict.GetString(q.Body); } catch (ArgumentException) { }
        var file = q.Body.Length > 0 ? registry.Save(q.Host, q.Path, q.Body) : null;
        _received.Add(new
        {
            method = q.Method, url = q.Url, host = q.Host, path = q.Path, query = q.RawQuery,
            headers = q.Headers, body = text, base64 = text == null ? Convert.ToBase64String(q.Body) : null, file,
        });
        return Response.Json(new { id = _received.Count });
    }
}
