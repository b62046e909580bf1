// Stand-in for the outside web services PelreRex's jobs call (tax authority, banks, exchange rates,
// patch server, cloud storage, SMS/WhatsApp gateways, EDI partners, HTTP receivers): an HTTP proxy on
// 127.0.0.1 that answers every request itself, by host and path, from the handlers under Services/.
// Run PelreRex with HTTPS_PROXY/HTTP_PROXY=http://127.0.0.1:<port> and NO_PROXY=localhost,127.0.0.1.
//   WebServices [--port 3128[,443...]] [--data DIR] [--ca DIR]   serve until stopped (more ports share the state)
//   WebServices ca [--ca DIR]                            make the CA if missing, print its PEM's path
namespace WebServices;

public static class Program
{
    public static async Task Main(string[] args)
    {
        string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        var caDir = Arg("--ca") ?? Ca.DefaultFolder;
        if (args.Length > 0 && args[0] == "ca")
        {
            Console.WriteLine(new Ca(caDir).PemPath);
            return;
        }
        var ports = (Arg("--port") ?? "3128").Split(',').Select(int.Parse).ToArray();
        using var proxy = new Proxy(ports[0], Arg("--data"), caDir).Start();
        foreach (var port in ports.Skip(1)) proxy.Listen(port);
        Console.WriteLine($"WebServices listening on 127.0.0.1:{string.Join(",", ports)}; CA {proxy.CaPem}; data {Arg("--data") ?? "(memory only)"}");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
        await stop.Task;
    }
}
