/*
 * Signs and checks update packages with RSA PKCS#1 v1.5 over SHA-256. The signed bytes come from
 * Message, which combines the version, size and file hash. A publisher hashes the file with
 * Sha256File and then calls Sign. A client recomputes the same values and calls Verify, which
 * reports a French reason through problem.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace BRANEREL.Update;

/// <summary>
/// Vérification de signature des paquets de mise à jour.</summary>
public static class UpdateSigning
{
    /// <summary>
    /// Written as the first line of every signed message built by Message.
    /// </summary>
    public const string Magic = "BRANEREL-UPDATE-V1";

    /// <summary>Taille minimale acceptée pour la clé de l'éditeur.</summary>
    public const int MinKeyBits = 2048;

    /// <summary>
    /// Signed text is magic, version, size and hash on separate lines, e.g.
    /// "BRANEREL-UPDATE-V1\n1.2.3\n4096\nab12…". The hash is lowercased so hex case never changes
    /// the signature.
    /// </summary>
    public static byte[] Message(string version, long size, string sha256Hex) =>
        System.Text.Encoding.UTF8.GetBytes($"{Magic}\n{version}\n{size}\n{sha256Hex.ToLowerInvariant()}");

    public static string Sign(RSA privateKey, string version, long size, string sha256Hex)
    {
        var signature = privateKey.SignData(
            Message(version, size, sha256Hex), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(signature);
    }

    public static bool Verify(string publicKeyPem, string version, long size, string sha256Hex,
        string signatureBase64, out string? problem)
    {
        problem = null;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            // The key size is checked before any signature work, so a 1024-bit key returns false
            // and problem names its size.
            if (rsa.KeySize < MinKeyBits)
            {
                problem = $"Clé de signature trop courte ({rsa.KeySize} bits).";
                return false;
            }

            // Trim lets a signature read from a file with a trailing newline still decode. Bad
            // base64 throws FormatException, which the catch reports as unreadable.
            var signature = Convert.FromBase64String(signatureBase64.Trim());
            var ok = rsa.VerifyData(
                Message(version, size, sha256Hex), signature,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!ok)
                problem = "Signature invalide : ce fichier n'a pas été signé avec la clé de l'éditeur.";
            return ok;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            problem = "Signature ou clé illisible.";
            return false;
        }
    }

    public static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        // Gives 64 lowercase hex characters, the same case that Message uses.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>Lit une version de la forme x.y, x.y.z ou x.y.z.w (chiffres uniquement).</summary>
    public static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version(0, 0);
        if (string.IsNullOrWhiteSpace(text)) return false;

        var parts = text.Trim().Split('.');
        if (parts.Length < 2 || parts.Length > 4) return false;
        // Rejects empty parts, signs, spaces and parts over nine digits so each fits in an int.
        // For example, "1..2" and "1.2.x" fail here.
        if (parts.Any(p => p.Length is 0 or > 9 || !p.All(char.IsAsciiDigit))) return false;

        return Version.TryParse(text.Trim(), out version);
    }

    public static string Fingerprint(string publicKeyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        var der = rsa.ExportSubjectPublicKeyInfo();
        // Keeps the first 16 hex characters, which are 8 bytes of the SHA-256 of the DER public
        // key, so differently formatted PEM text for the same key gives the same value.
        return Convert.ToHexString(SHA256.HashData(der)).ToLowerInvariant()[..16];
    }
}
