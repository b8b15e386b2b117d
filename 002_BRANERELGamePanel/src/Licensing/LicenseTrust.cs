/*
 * Checks a license token envelope offline. The Base64 payload must carry an RSA SHA-256 PKCS#1
 * signature that matches the embedded public key. It must then deserialize to a version 1 record
 * whose machine ID equals the one supplied. Verify returns the token on success, or null with a
 * user-facing reason in problem.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRANEREL.GamePanel.Licensing;

/// <summary>
/// Vérification cryptographique d'une licence : clé publique embarquée dans le binaire, ID machine
/// liant la licence à ce PC, cohérence locale.
/// </summary>
public static class LicenseTrust
{
    /// <summary>Clé publique de vérification — sa sœur privée reste sur le site de licences.</summary>
    public const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAkBp5mN5+h+wHYz+UrJBV
        vHaZgzYtNb565+l5wayVwxu0Wda0ZBfD6pxEc3TJd8PXE1+cSbreY66hF2CI7Z6N
        jAbqgE4V6uo/yTyb0h8IjmbQkO0vtI45Q0M0v154L6DN9LN439hBsQmhU3GQIfVo
        eKpkuWmfT0H8oDxyqIrvAUrztLejMVQLK2qwcr5ockBrGgmJt16tlq5mpiPY1gtp
        BLBKwCDBLlZkSZS8vf17mD16MNyridWFc8ZHcaHIc1xRaSb1DQTcrYCxfHbI8rzv
        tUtZsWr7V5yHEPwujUzrdPWFUwOCn6h+rcuc0KfI3ah3AgaIo1dVg9xMTVCXK4QL
        BQIDAQAB
        -----END PUBLIC KEY-----
        """;

    /// <summary>Payload reçu du serveur de licences.</summary>
    private sealed record RawToken(
        [property: JsonPropertyName("v")] int Version, string Key, string Edition, string Licensee, int MaxInstances, int MaxUsers,
        List<string>? Features, DateTimeOffset? ExpiresAt, string? MachineId, DateTimeOffset IssuedAt, DateTimeOffset ValidUntil);

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching, so JSON names such as
    /// maxInstances bind to the record; only Version is mapped explicitly, to "v".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Vérifie l'enveloppe : signature, lien machine, cohérence locale.</summary>
    public static LicenseToken? Verify(TokenEnvelope envelope, string machineId, out string? problem)
    {
        problem = null;
        try
        {
            var payloadBytes = Convert.FromBase64String(envelope.Payload);
            var sig = Convert.FromBase64String(envelope.Signature);

            using var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem);
            // The signature is checked over the raw payload bytes before any parsing, so altered
            // or unsigned JSON is never deserialized.
            if (!rsa.VerifyData(payloadBytes, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                problem = "Signature invalide : cette licence ne vient pas du site de licences.";
                return null;
            }

            var raw = JsonSerializer.Deserialize<RawToken>(Encoding.UTF8.GetString(payloadBytes), Json);
            // Any version other than 1 is rejected, as is a null or empty Key.
            if (raw is null || raw.Version != 1 || string.IsNullOrEmpty(raw.Key))
            {
                problem = "Jeton de licence illisible.";
                return null;
            }

            // A token with no machine ID is refused; the comparison ignores case, so "ABC" matches
            // "abc".
            if (raw.MachineId is null || !string.Equals(raw.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
            {
                problem = "Cette licence a été activée pour une autre machine.";
                return null;
            }

            // A missing Edition falls back to "Licence" and missing Features to an empty list;
            // every other field is passed through as read.
            return new LicenseToken(raw.Key, raw.Edition ?? "Licence", raw.Licensee, raw.MaxInstances, raw.MaxUsers,
                raw.Features ?? new List<string>(), raw.ExpiresAt, raw.MachineId, raw.IssuedAt, raw.ValidUntil);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException or ArgumentException)
        {
            // Only malformed Base64, cryptographic, JSON and argument errors map to this generic
            // reason; any other exception propagates to the caller.
            problem = "Jeton de licence invalide.";
            return null;
        }
    }
}
