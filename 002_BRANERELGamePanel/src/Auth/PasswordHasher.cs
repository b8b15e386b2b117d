using System.Security.Cryptography;

namespace BRANEREL.GamePanel.Auth;

/// <summary>
/// <para>
/// Le mot de passe du panneau.
///
/// PBKDF2-SHA256 avec sel, 600 000 itérations :
/// recommandation OWASP courante pour PBKDF2-HMAC-SHA256. Ce coût reste
/// acceptable à la connexion tout en rendant la force brute coûteuse si la
/// base fuite.
/// </para>
/// <para>
/// Format stocké : <c>pbkdf2-sha256$itérations$sel$hash</c>, sel et hash en
/// base64, pour pouvoir évoluer plus tard sans ambiguïté.
/// </para>
/// </summary>
public static class PasswordHasher {
    private const string Algorithm = "pbkdf2-sha256";
    private const int Iterations = 600000;
    private const int SaltSize = 16;
    private const int HashSize = 32;

    public static string Hash(string password) {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);

        // The result looks like "pbkdf2-sha256$600000$<salt>$<hash>". The 16-byte salt becomes 24
        // base64 characters and the 32-byte hash becomes 44.
        return $"{Algorithm}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string password, string stored) {
        var parts = stored.Split('$');

        // Any string that is not exactly four $-separated parts with the known tag is rejected
        // rather than throwing.
        if (parts.Length != 4 || parts[0] != Algorithm || !int.TryParse(parts[1], out var iterations))
            return false;

        byte[] salt, expected;

        try {
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
        } catch (FormatException) {
            return false;
        }

        // The iteration count and hash length come from the stored string, so hashes made with
        // other settings still verify.
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expected.Length);

        // A fixed-time comparison takes the same time however many leading bytes match.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
