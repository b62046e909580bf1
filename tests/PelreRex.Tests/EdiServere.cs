using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;

namespace PelreRex.Tests;

/// <summary>
/// What the EDI tests reach: Debian's FTP, SFTP, POP3 and IMAP servers started by stubs/servers.sh on free
/// ports under a temporary folder, and the web services stand-in (stubs/WebServices) in this process, with
/// PelreRex's HttpClientFactory and the default proxy pointed at it.
/// </summary>
public sealed class EdiServere : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("pelrerex-edi-").FullName;
    public readonly string User = Environment.UserName == "root" ? "pelrerex" : Environment.UserName;
    public readonly int Ftp, Sftp, Pop3, Imap;
    public readonly WebServices.Proxy Proxy;
    readonly string _script;

    public EdiServere()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "stubs", "servers.sh"))) root = root.Parent;
        _script = Path.Combine(root.FullName, "stubs", "servers.sh");
        (Ftp, Sftp, Pop3, Imap) = (Liber(), Liber(), Liber(), Liber());
        int pasv = Enumerable.Range(0, 200).Select(_ => Random.Shared.Next(40000, 60000)).First(p => Enumerable.Range(p, 10).All(x => Liber(x) == x));
        var env = new Dictionary<string, string>
        {
            ["SMTP_PORT"] = Liber().ToString(), ["FTP_PORT"] = Ftp.ToString(), ["FTP_PASV"] = $"{pasv}-{pasv + 9}",
            ["SFTP_PORT"] = Sftp.ToString(), ["POP3_PORT"] = Pop3.ToString(), ["IMAP_PORT"] = Imap.ToString(),
        };
        Bash(env, Dir);
        Proxy = new WebServices.Proxy(0, Path.Combine(Dir, "web")).Start();
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{Proxy.Port}");
        Program.HttpClientFactory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
    }

    static int Liber(int port = 0)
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
        using var p = Process.Start(psi);
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("servers.sh: " + File.ReadAllText(log));
    }

    /// <summary>A folder of the SFTP server (its paths are this machine's) that its user may change.</summary>
    public string SftpDir(string name)
    {
        var d = Directory.CreateDirectory(Path.Combine(Dir, "sftp", name)).FullName;
        File.SetUnixFileMode(d, (UnixFileMode)0b111_111_111);
        return d;
    }

    public string Mailbox => Path.Combine(Dir, "mail", User);

    public void Dispose()
    {
        Proxy.Dispose();
        Bash([], "stop", Dir);
        Directory.Delete(Dir, true);
    }
}
