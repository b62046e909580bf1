// Stand-in for the outside web services: the proxy's own certificate authority. Made at first start
// (ca.crt and ca.key, PEM) and kept in its folder; each host reached through CONNECT gets a
// certificate signed by it. The system trusts ca.crt once it is copied to
// /usr/local/share/ca-certificates/ and update-ca-certificates has run.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WebServices;

public sealed class Ca
{
    // One folder per user, not beside the program: every build output and every test host that
    // starts the proxy in-process then uses the one CA the system was told to trust.
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "WebServices");

    readonly X509Certificate2 _ca;
    readonly ConcurrentDictionary<string, X509Certificate2> _hosts = new(StringComparer.OrdinalIgnoreCase);

    public string PemPath { get; }

    public Ca(string folder)
    {
        Directory.CreateDirectory(folder);
        PemPath = Path.Combine(folder, "ca.crt");
        var keyPath = Path.Combine(folder, "ca.key");
        if (File.Exists(PemPath) && File.Exists(keyPath))
        {
            _ca = X509Certificate2.CreateFromPemFile(PemPath, keyPath);
            return;
        }
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=WebServices stand-in CA, O=Enterprise stubs", key, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        _ca = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.WriteAllText(PemPath, _ca.ExportCertificatePem());
    }

    /// <summary>The server certificate for a host name or IP address, made once per host.</summary>
    public X509Certificate2 For(string host) => _hosts.GetOrAdd(host, Make);

    X509Certificate2 Make(string host)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_ca, true, false));
        var san = new SubjectAlternativeNameBuilder();
        if (IPAddress.TryParse(host, out var ip)) san.AddIpAddress(ip); else san.AddDnsName(host);
        req.CertificateExtensions.Add(san.Build());
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7f;
        var notAfter = DateTimeOffset.UtcNow.AddYears(1);
        if (notAfter > _ca.NotAfter) notAfter = _ca.NotAfter;
        using var cert = req.Create(_ca, DateTimeOffset.UtcNow.AddDays(-1), notAfter, serial);
        return cert.CopyWithPrivateKey(key);
    }
}
