using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;

namespace PelreRex.Tests;

/// <summary>
/// Debian's SMTP, FTP, SFTP, POP3 and IMAP servers, started by stubs/servers.sh on free ports under a temporary
/// folder of their own, and stopped (the folder deleted) at the end.
/// </summary>
public class Servere : IDisposable
{
    public readonly string Dir;
    /// <summary>servers.sh's user: pelrerex as root (password and key), else the current user (SFTP by key only).</summary>
    public readonly string User = Environment.UserName == "root" ? "pelrerex" : Environment.UserName;
    public readonly int Smtp = PortLiber(), Ftp = PortLiber(), Sftp = PortLiber(), Pop3 = PortLiber(), Imap = PortLiber();
    readonly string _script;

    protected Servere(string prefix)
    {
        Dir = Directory.CreateTempSubdirectory(prefix).FullName;
        var radacina = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(radacina.FullName, "stubs", "servers.sh"))) radacina = radacina.Parent!;
        _script = Path.Combine(radacina.FullName, "stubs", "servers.sh");
        int pasiv = Enumerable.Range(0, 200).Select(_ => Random.Shared.Next(40000, 60000)).First(p => Enumerable.Range(p, 10).All(x => PortLiber(x) == x));
        Bash(new()
        {
            ["SMTP_PORT"] = $"{Smtp}", ["FTP_PORT"] = $"{Ftp}", ["FTP_PASV"] = $"{pasiv}-{pasiv + 9}",
            ["SFTP_PORT"] = $"{Sftp}", ["POP3_PORT"] = $"{Pop3}", ["IMAP_PORT"] = $"{Imap}",
        }, Dir);
    }

    /// <summary>A free port on 127.0.0.1 (or whether the one given is free: 0 when taken).</summary>
    public static int PortLiber(int port = 0)
    {
        try
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
        catch (SocketException) { return 0; }
    }

    // The servers keep the script's output open, so it goes to a file.
    void Bash(Dictionary<string, string> env, params string[] args)
    {
        var log = Path.Combine(Dir, "servers.out");
        var psi = new ProcessStartInfo("bash", ["-c", "bash \"$0\" \"$@\" >>\"$LOG\" 2>&1", _script, .. args]);
        foreach (var (k, v) in env) psi.Environment[k] = v;
        psi.Environment["LOG"] = log;
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("servers.sh: " + File.ReadAllText(log));
    }

    /// <summary>The mailbox of servers.sh's user (Maildir) that POP3 and IMAP serve.</summary>
    public string Mailbox => Path.Combine(Dir, "mail", User);

    /// <summary>PelreRex's HTTP clients, going through the web services proxy as HTTPS_PROXY/HTTP_PROXY would take them (NO_PROXY 127.0.0.1).</summary>
    public static void ClientiHttp(int proxy)
    {
        var services = new ServiceCollection();
        services.AddHttpClient().ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() =>
            new SocketsHttpHandler { Proxy = new WebProxy($"http://127.0.0.1:{proxy}", true) }));
        Program.HttpClientFactory = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
    }

    public virtual void Dispose()
    {
        Bash([], "stop", Dir);
        Directory.Delete(Dir, true);
    }
}
