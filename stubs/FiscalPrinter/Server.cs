// Stand-in for the fiscal printer: the HTTP side. Takes the POSTed form body (command=... fields,
// one per command, not encoded beyond + for a space and %26 for &) and answers the device's
// <Response> XML produced by Device.
using System.Net;
using System.Text;

namespace FiscalPrinter;

public sealed class Server : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Device device = new();

    public static Server Start(int port)
    {
        var server = new Server();
        server.listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.listener.Start();
        _ = server.Loop();
        return server;
    }

    private async Task Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = await reader.ReadToEndAsync();
            var commands = body.Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(f => WebUtility.UrlDecode(f.StartsWith("command=") ? f["command=".Length..] : f))
                .ToList();
            string reply;
            lock (device) reply = device.Answer(commands);
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
