using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Ralmetor.Core.Security;

/// <summary>
/// The device identity: a P-256 key made on this device, its CSR, the client certificate
/// the API issues for it, and the pinned check of the gateway's certificate.
/// </summary>
public static class Identity
{
    public static ECDsa NewKey() => ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public static string CreateCsrPem(ECDsa key, string deviceName)
    {
        var name = new X500DistinguishedNameBuilder();
        name.AddCommonName(string.IsNullOrWhiteSpace(deviceName) ? "node" : deviceName);
        var req = new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA256);
        return req.CreateSigningRequestPem();
    }

    public static X509Certificate2 LoadClientCertificate(string certPem, ECDsa key)
    {
        using var cert = X509Certificate2.CreateFromPem(certPem);
        using var withKey = cert.CopyWithPrivateKey(key);
        // Round trip through PKCS#12: SChannel does not take ephemeral keys for client certificates.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>Accepts the server only when its chain ends at <paramref name="caPem"/> and its name matches.</summary>
    public static RemoteCertificateValidationCallback PinnedValidator(string caPem)
    {
        var ca = X509Certificate2.CreateFromPem(caPem);
        return (_, certificate, _, errors) =>
        {
            if (certificate is null || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None)
            {
                return false;
            }
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            using var leaf = new X509Certificate2(certificate);
            return chain.Build(leaf) && chain.ChainElements[^1].Certificate.Thumbprint == ca.Thumbprint;
        };
    }

    public static DateTimeOffset NotAfter(string certPem)
    {
        using var cert = X509Certificate2.CreateFromPem(certPem);
        return new DateTimeOffset(cert.NotAfter.ToUniversalTime(), TimeSpan.Zero);
    }
}
