// Part of the stand-in phone system server (stubs/PbxServer): its own certificate authority, made
// at startup, which issues the tunnel server certificate and each device's client certificate.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PbxServer;

public sealed class PbxCertificates : IDisposable
{
    private static readonly Oid ServerAuth = new("1.3.6.1.5.5.7.3.1");
    private static readonly Oid ClientAuth = new("1.3.6.1.5.5.7.3.2");

    /// <summary>The self-signed CA, with its private key.</summary>
    public X509Certificate2 Ca { get; }

    /// <summary>The tunnel listener's certificate (serverAuth, SAN 127.0.0.1 and localhost), with its key.</summary>
    public X509Certificate2 Server { get; }

    public string CaPem { get; }

    public PbxCertificates(string systemName = "Welranex")
    {
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest($"CN={systemName} stand-in CA", caKey, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        using var ca = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        Ca = Reload(ca);
        CaPem = Ca.ExportCertificatePem();

        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        san.AddDnsName("localhost");
        var (server, _, _) = Issue("CN=localhost", ServerAuth, san.Build());
        Server = server;
    }

    /// <summary>A fresh EC P-256 client certificate (clientAuth, CN = <paramref name="commonName"/>) issued by the CA;
    /// the key comes back only as PKCS#8 PEM (the returned certificate carries no key).</summary>
    public (X509Certificate2 Certificate, string CertPem, string KeyPem) IssueClient(string commonName)
    {
        var (withKey, certPem, keyPem) = Issue("CN=" + commonName, ClientAuth, null);
        using (withKey) return (X509CertificateLoader.LoadCertificate(withKey.RawData), certPem, keyPem);
    }

    private (X509Certificate2, string, string) Issue(string subject, Oid usage, X509Extension? san)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([usage], false));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Ca, true, false));
        if (san is not null) req.CertificateExtensions.Add(san);
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        var notAfter = DateTimeOffset.UtcNow.AddYears(2);
        using var issued = req.Create(Ca, DateTimeOffset.UtcNow.AddDays(-1), notAfter < Ca.NotAfter ? notAfter : Ca.NotAfter, serial);
        using var withKey = issued.CopyWithPrivateKey(key);
        return (Reload(withKey), issued.ExportCertificatePem(), key.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>A PKCS#12 round trip, so the key is usable by SslStream on every platform.</summary>
    private static X509Certificate2 Reload(X509Certificate2 cert)
        => X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null, X509KeyStorageFlags.Exportable);

    public void Dispose()
    {
        Ca.Dispose();
        Server.Dispose();
    }
}
