// Stand-in for the outside web services: the proxy. Listens on 127.0.0.1; a CONNECT is answered by
// ending TLS here with a certificate for the host signed by the stand-in's CA; every request, through
// the tunnel, as a plain proxy request or sent to this port directly (http, or https by SNI), is
// answered by the Registry.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace WebServices;

public sealed class Proxy : IDisposable
{
    readonly List<TcpListener> _listeners = [];
    readonly Ca _ca;

    public Registry Registry { get; }
    /// <summary>The first port listened on.</summary>
    public int Port => ((IPEndPoint)_listeners[0].LocalEndpoint).Port;
    public string CaPem => _ca.PemPath;

    /// <summary>port 0 takes a free one; data null keeps state in memory only; caDir null uses Ca.DefaultFolder.</summary>
    public Proxy(int port, string? data = null, string? caDir = null)
    {
        _ca = new Ca(caDir ?? Ca.DefaultFolder);
        Registry = new Registry(data);
        foreach (var type in typeof(Proxy).Assembly.GetTypes().Where(t => typeof(IService).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
            ((IService)Activator.CreateInstance(type)!).Register(Registry);
        _listeners.Add(new TcpListener(IPAddress.Loopback, port));
    }

    public Proxy Start()
    {
        _listeners[0].Start();
        _ = Accept(_listeners[0]);
        return this;
    }

    /// <summary>Listens on one more port with the same services and state (e.g. 443, for code that goes around the proxy to a host mapped to 127.0.0.1).</summary>
    public Proxy Listen(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _listeners.Add(listener);
        _ = Accept(listener);
        return this;
    }

    public void Dispose() => _listeners.ForEach(l => l.Stop());

    async Task Accept(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Serve(client);
        }
    }

    static async Task<bool> TlsFollows(TcpClient client)
    {
        var first = new byte[1];
        return await client.Client.ReceiveAsync(first, SocketFlags.Peek) == 1 && first[0] == 0x16; // a TLS handshake record
    }

    // Ends TLS with a certificate for the host: the CONNECT's, else the name the client asked for (SNI), else the address it reached.
    async Task<(Stream, string)> Tls(TcpClient client, Stream s, string? host)
    {
        host ??= ((IPEndPoint)client.Client.LocalEndPoint!).Address.ToString();
        var ssl = new SslStream(s);
        await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
        {
            ServerCertificateSelectionCallback = (_, sni) => _ca.For(string.IsNullOrEmpty(sni) ? host : sni),
        });
        return (ssl, string.IsNullOrEmpty(ssl.TargetHostName) ? host : ssl.TargetHostName);
    }

    async Task Serve(TcpClient client)
    {
        using var connection = client;
        try
        {
            Stream s = client.GetStream();
            string? host = null;
            int port = 0;
            var scheme = "http";
            if (await TlsFollows(client))
                ((s, host), port, scheme) = (await Tls(client, s, null), ((IPEndPoint)client.Client.LocalEndPoint!).Port, "https");
            var reader = new HttpReader(s);
            var q = await Request.Read(reader, s, scheme, host, port);
            if (q?.Method == "CONNECT")
            {
                (host, port) = (q.Host, q.Port);
                await s.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
                if (await TlsFollows(client))
                    ((s, _), scheme) = (await Tls(client, s, host), "https");
                reader = new HttpReader(s);
                q = await Request.Read(reader, s, scheme, host, port);
            }
            while (q != null)
            {
                await Registry.Answer(q).Write(s, q.Method == "HEAD");
                if ((q.Header("Connection") ?? q.Header("Proxy-Connection") ?? "").Equals("close", StringComparison.OrdinalIgnoreCase)) break;
                q = await Request.Read(reader, s, scheme, host, port);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or InvalidDataException or System.Security.Authentication.AuthenticationException)
        {
            if (ex is not IOException) Console.WriteLine($"{DateTime.Now:HH:mm:ss} connection ended: {ex.Message}");
        }
    }
}
