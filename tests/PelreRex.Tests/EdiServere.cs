using System.Net;
using Microsoft.Extensions.DependencyInjection;

namespace PelreRex.Tests;

/// <summary>
/// What the EDI tests reach: Debian's FTP, SFTP, POP3 and IMAP servers (Servere), and the web services
/// stand-in (stubs/WebServices) in this process, with PelreRex's HttpClientFactory and the default proxy
/// pointed at it.
/// </summary>
public sealed class EdiServere : Servere
{
    public readonly WebServices.Proxy Proxy;

    public EdiServere() : base("pelrerex-edi-")
    {
        Proxy = new WebServices.Proxy(0, Path.Combine(Dir, "web")).Start();
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{Proxy.Port}");
        Program.HttpClientFactory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
    }

    /// <summary>A folder of the SFTP server (its paths are this machine's) that its user may change.</summary>
    public string SftpDir(string name)
    {
        var d = Directory.CreateDirectory(Path.Combine(Dir, "sftp", name)).FullName;
        File.SetUnixFileMode(d, (UnixFileMode)0b111_111_111);
        return d;
    }

    public override void Dispose()
    {
        Proxy.Dispose();
        base.Dispose();
    }
}
