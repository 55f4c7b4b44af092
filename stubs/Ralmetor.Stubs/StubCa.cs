// Stand-in (not the real Ralmetor service): the certificate authority of the stub API and gateway.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Ralmetor.Stubs;

/// <summary>Keeps a CA in the data folder, signs node CSRs and the gateway's server certificate.</summary>
public sealed class StubCa
{
    private readonly X509Certificate2 _ca;

    public string CaPem { get; }

    public StubCa(string dir)
    {
        var keyPath = Path.Combine(dir, "ca.key");
        var certPath = Path.Combine(dir, "ca.crt");
        if (File.Exists(keyPath) && File.Exists(certPath))
        {
            _ca = X509Certificate2.CreateFromPemFile(certPath, keyPath);
        }
        else
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var req = new CertificateRequest("CN=Ralmetor Stub CA", key, HashAlgorithmName.SHA256);
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            _ca = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(10));
            File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
            File.WriteAllText(certPath, _ca.ExportCertificatePem());
        }
        CaPem = _ca.ExportCertificatePem();
    }

    /// <summary>Checks the CSR's signature and issues a client certificate for the node, with its id as CN.</summary>
    public string SignCsr(string csrPem, string nodeId, TimeSpan lifetime)
    {
        var csr = CertificateRequest.LoadSigningRequestPem(csrPem, HashAlgorithmName.SHA256);
        var req = new CertificateRequest(new X500DistinguishedName("CN=" + nodeId), csr.PublicKey, HashAlgorithmName.SHA256);
        using var cert = Issue(req, "1.3.6.1.5.5.7.3.2", lifetime);
        return cert.ExportCertificatePem();
    }

    public X509Certificate2 ServerCertificate(string host)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        if (IPAddress.TryParse(host, out var ip)) san.AddIpAddress(ip);
        else san.AddDnsName(host);
        req.CertificateExtensions.Add(san.Build());
        using var cert = Issue(req, "1.3.6.1.5.5.7.3.1", TimeSpan.FromDays(365));
        using var withKey = cert.CopyWithPrivateKey(key);
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }

    private X509Certificate2 Issue(CertificateRequest req, string usage, TimeSpan lifetime)
    {
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(usage) }, false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_ca, true, false));
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        var now = DateTimeOffset.UtcNow;
        return req.Create(_ca, now.AddMinutes(-5), now + lifetime, serial);
    }

    /// <summary>The node id of a client certificate that this CA issued, else null.</summary>
    public string? NodeIdOf(X509Certificate2? cert)
    {
        if (cert is null)
        {
            return null;
        }
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(_ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(cert) ? cert.GetNameInfo(X509NameType.SimpleName, false) : null;
    }
}
