using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BRIRENEX.NetzProxy;

/// <summary>
/// Zertifikat, mit dem der Reverse Proxy TLS gegenüber dem Client spricht.
/// </summary>
public static class ProxyCertificate
{
    /// <summary>
    /// Lädt das Zertifikat aus der PFX-Datei. Gibt es sie nicht, wird ein selbstsigniertes
    /// Zertifikat erstellt und dort gespeichert.
    /// </summary>
    public static X509Certificate2 Load(string path)
    {
        if (File.Exists(path))
            return X509CertificateLoader.LoadPkcs12FromFile(path, null);

        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=BRIRENEX.NetzProxy", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10));
        var pfx = certificate.Export(X509ContentType.Pfx);
        File.WriteAllBytes(path, pfx);
        Log.Info("TCP Kon Proxy", "Selbstsigniertes Proxy-Zertifikat erstellt: " + path);
        return X509CertificateLoader.LoadPkcs12(pfx, null);
    }
}
