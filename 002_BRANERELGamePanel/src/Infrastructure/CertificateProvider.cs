using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BRANEREL.GamePanel.Infrastructure;

/// <summary>
/// Certificat HTTPS du panneau : <c>certificate.pfx</c> dans le dossier de données. Celui qui y est
/// (le tien, ou celui généré au premier démarrage) sert à chaque démarrage : son empreinte ne change pas.
/// </summary>
public static class CertificateProvider
{
    public const string FileName = "certificate.pfx";

    public static X509Certificate2 GetOrCreate(PanelPaths paths)
    {
        var file = Path.Combine(paths.DataDir, FileName);
        if (!File.Exists(file))
        {
            // Written to a temporary name first, so an interrupted start never leaves half a file.
            var temp = file + ".tmp";
            File.WriteAllBytes(temp, CreateSelfSigned().Export(X509ContentType.Pkcs12));
            File.Move(temp, file, overwrite: true);
        }
        return X509CertificateLoader.LoadPkcs12FromFile(file, password: null);
    }

    /// <summary>Auto-signé RSA 2048 pour localhost et le nom de la machine, valable 10 ans.</summary>
    private static X509Certificate2 CreateSelfSigned()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddDnsName(Environment.MachineName);
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], false)); // serverAuth
        var now = DateTimeOffset.UtcNow;
        return request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
    }
}
