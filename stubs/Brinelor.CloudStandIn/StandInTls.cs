// STAND-IN: the stand-in's own TLS certificate. The sign-in service is reached over HTTPS only (part
// 001 refuses other transports), so the stand-in makes a self-signed certificate for 127.0.0.1,
// localhost and this machine's host name (part 015 fetches gallery images and models only from a
// host that is not loopback, so they are linked by the host name) on first start, kept as
// <DataDirectory>/tls/stand-in-tls.pfx, and writes its public part to
// <DataDirectory>/tls/trust/stand-in-tls.pem for a client to trust (on Linux:
// SSL_CERT_DIR=<DataDirectory>/tls/trust:/etc/ssl/certs). It is made again once it nears expiry or
// when the host name is not among its names.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Brinelor.CloudStandIn;

public static class StandInTls
{
    public static X509Certificate2 LoadOrCreate(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, "tls", "stand-in-tls.pfx");
        if (File.Exists(path))
        {
            var held = X509CertificateLoader.LoadPkcs12FromFile(path, null);
            if (held.NotAfter > DateTime.Now.AddDays(7) && held.MatchesHostname(Dns.GetHostName()))
            {
                return held;
            }
        }
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Brinelor cloud stand-in", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        if (!string.Equals(Dns.GetHostName(), "localhost", StringComparison.OrdinalIgnoreCase))
        {
            names.AddDnsName(Dns.GetHostName());
        }
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        Directory.CreateDirectory(Path.Combine(dataDirectory, "tls", "trust"));
        File.WriteAllBytes(path, created.Export(X509ContentType.Pfx));
        File.WriteAllText(Path.Combine(dataDirectory, "tls", "trust", "stand-in-tls.pem"), created.ExportCertificatePem());
        return X509CertificateLoader.LoadPkcs12FromFile(path, null);
    }
}
