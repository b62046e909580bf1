// Stand-in for the outside web services: the proxy. Listens on 127.0.0.1; a CONNECT is answered by
// ending TLS here with a certificate for the host signed by the stand-in's CA; every request, through
// the tunnel, as a plain proxy request or sent to this port directly, is answered by the Registry.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace WebServices;

public sealed class Proxy : IDisposable
{
    readonly TcpListener _listener;
    readonly Ca _ca;

    public Registry Registry { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public string CaPem => _ca.PemPath;

    /// <summary>port 0 takes a free one; data null keeps state in memory only; caDir null uses Ca.DefaultFolder.</summary>
    public Proxy(int port, string? data = null, string? caDir = null)
    {
        _ca = new Ca(caDir ?? Ca.DefaultFolder);
        Registry = new Registry(data);
        foreach (var type in typeof(Proxy).Assembly.GetTypes().Where(t => typeof(IService).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
            ((IService)Activator.CreateInstance(type)!).Register(Registry);
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public Proxy Start()
    {
        _listener.Start();
        _ = Accept();
        return this;
    }

    public void Dispose() => _listener.Stop();

    async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Serve(client);
        }
    }

    async Task Serve(TcpClient client)
    {
        using var _ = client;
        try
        {
            Stream s = client.GetStream();
            var reader = new HttpReader(s);
            var q = await Request.Read(reader, s, "http", null, 0);
            string? tunnelHost = null;
            var tunnelPort = 0;
            var scheme = "http";
            if (q?.Method == "CONNECT")
            {
                (tunnelHost, tunnelPort) = (q.Host, q.Port);
                await s.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
                var first = new byte[1];
                if (await client.Client.ReceiveAsync(first, SocketFlags.Peek) == 0) return;
                if (first[0] == 0x16) // a TLS handshake record
                {
                    var ssl = new SslStream(s);
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _ca.For(tunnelHost) });
                    (s, scheme) = (ssl, "https");
                }
                reader = new HttpReader(s);
                q = await Request.Read(reader, s, scheme, tunnelHost, tunnelPort);
            }
            while (q != null)
            {
                await Registry.Answer(q).Write(s, q.Method == "HEAD");
                if ((q.Header("Connection") ?? q.Header("Proxy-Connection") ?? "").Equals("close", StringComparison.OrdinalIgnoreCase)) break;
                q = await Request.Read(reader, s, scheme, tunnelHost, tunnelPort);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or InvalidDataException or System.Security.Authentication.AuthenticationException)
        {
            if (ex is not IOException) Console.WriteLine($"{DateTime.Now:HH:mm:ss} connection ended: {ex.Message}");
        }
    }
}
