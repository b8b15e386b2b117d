using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;
using QRCoder;
using BRANEREL.GamePanel.Infrastructure;

namespace BRANEREL.GamePanel.Auth;

/// <summary>
/// Validation en deux étapes : TOTP standard (RFC 6238) et codes de secours.
///
/// La 2FA reprend les outils déjà présents : Data Protection protège les secrets TOTP et les jetons
/// de connexion temporaires, SHA256 garde les codes de secours à usage unique.
/// </summary>
public sealed class TwoFactorService
{
    /// <summary>Durée du jeton temporaire donné après le mot de passe, pour l'étape suivante (saisie du code).</summary>
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(5);

    /// <summary>Nombre de codes de secours.</summary>
    private const int RecoveryCodeCount = 10;

    /// <summary>Alphabet des codes de secours, sans les caractères faciles à confondre (I/O/0/1/L).</summary>
    private const string RecoveryAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly Database _db;
    private readonly IDataProtector _secrets;        // chiffrement au repos (secrets TOTP)
    private readonly ITimeLimitedDataProtector _challenges;   // jetons de connexion à durée limitée

    public TwoFactorService(Database db, IDataProtectionProvider protection)
    {
        _db = db;
        _secrets = protection.CreateProtector("BRANEREL.TwoFactor.Secret");
        // Separate purposes keep a challenge from being unprotected as a stored secret, and the
        // reverse.
        _challenges = protection.CreateProtector("BRANEREL.TwoFactor.Challenge").ToTimeLimitedDataProtector();
    }

    // ----- activation / désactivation ---------------------------------------

    /// <summary>Crée un secret à confirmer et son lien otpauth:// ; la 2FA reste facultative après connexion.</summary>
    public TwoFactorSetup BeginSetup(User user)
    {
        var secret = Totp.NewSecret();

        using (var conn = _db.Open())
        {
            // Only the pending secret is overwritten, so an already enabled secret keeps working
            // until Enable succeeds.
            conn.Execute("UPDATE users SET totp_pending_secret = $s WHERE id = $id;",
                ("$s", Convert.ToBase64String(_secrets.Protect(secret))),
                ("$id", user.Id));
        }

        // Le libellé porte le nom de cet ordinateur, pour le reconnaître dans la liste de l'application d'authentification.
        var label = "BRANEREL GamePanel (" + Environment.MachineName + ")";
        var base32 = Totp.ToBase32(secret);
        var uri = $"otpauth://totp/{Uri.EscapeDataString(label)}:{Uri.EscapeDataString(user.Username)}" +
                  $"?secret={base32}&issuer={Uri.EscapeDataString(label)}&digits={Totp.Digits}&period={Totp.PeriodSeconds}";

        // Le QR code est une data URI PNG faite ici : aucune image n'est demandée à un service tiers.
        var pngBytes = PngByteQRCodeHelper.GetQRCode(uri, QRCodeGenerator.ECCLevel.M, 6);
        var qrDataUri = "data:image/png;base64," + Convert.ToBase64String(pngBytes);

        // The secret is shown in groups of four for manual entry, e.g. ABCDEFGH becomes ABCD EFGH.
        return new TwoFactorSetup(FormatInGroups(base32, 4), uri, qrDataUri);
    }

    /// <summary>Secret à confirmer et code saisi corrects : active la 2FA et renvoie les codes de secours.</summary>
    public string[]? Enable(long userId, string code)
    {
        using var conn = _db.Open();
        var pending = conn.Scalar("SELECT totp_pending_secret FROM users WHERE id = $id;", ("$id", userId)) as string;
        if (pending is null || Normalize(code) is not { } normalized) return null;

        var secret = _secrets.Unprotect(Convert.FromBase64String(pending));
        // The accepted step is stored below, so the confirming code cannot then be reused to sign
        // in.
        if (Totp.Match(secret, normalized, DateTimeOffset.UtcNow) is not { } step) return null;

        var codes = NewRecoveryCodes();
        using var tx = conn.BeginTransaction();

        // Activation, pas de temps utilisé et codes de secours sont écrits ensemble : sans l'un d'eux, la 2FA ne passe pas à l'état activé.
        tx.Execute(
            """
            UPDATE users
            SET totp_secret = totp_pending_secret, totp_pending_secret = NULL, totp_enabled = 1, totp_last_step = $step
            WHERE id = $id;
            """,
            ("$step", step), ("$id", userId));
        // This runs in the same transaction, so old codes are removed only if the new set is
        // written.
        ReplaceRecoveryCodes(tx, userId, codes);
        tx.Commit();

        return codes;
    }

    /// <summary>Désactive la 2FA (l'appelant a vérifié que l'utilisateur vient de saisir un bon code).</summary>
    public void Disable(long userId)
    {
        using var conn = _db.Open();
        using var tx = conn.BeginTransaction();
        // Clearing the pending secret too stops a half-finished setup from being enabled later.
        tx.Execute(
            """
            UPDATE users
            SET totp_secret = NULL, totp_pending_secret = NULL, totp_enabled = 0, totp_last_step = 0
            WHERE id = $id;
            """, ("$id", userId));
        tx.Execute("DELETE FROM recovery_codes WHERE user_id = $id;", ("$id", userId));
        tx.Commit();
    }

    /// <summary>Nombre de codes de secours encore utilisables.</summary>
    public int RemainingRecoveryCodes(long userId)
    {
        using var conn = _db.Open();
        return Convert.ToInt32(conn.Scalar(
            "SELECT COUNT(*) FROM recovery_codes WHERE user_id = $id AND used_at IS NULL;",
            ("$id", userId)));
    }

    // ----- vérification à la connexion ---------------------------------------

    /// <summary>Vérifie le code saisi : 6 chiffres pour le TOTP, sinon un code de secours, qui est alors invalidé.</summary>
    public TwoFactorCheck Verify(long userId, string code)
    {
        var normalized = Normalize(code);
        if (normalized is null) return TwoFactorCheck.Invalid;

        using var conn = _db.Open();

        // Only input of exactly Totp.Digits characters is tried as TOTP. A normalized recovery
        // code has 10 characters, so it goes to the recovery path.
        if (normalized.Length == Totp.Digits)
        {
            var protectedSecret = conn.Scalar(
                "SELECT totp_secret FROM users WHERE id = $id AND totp_enabled = 1;",
                ("$id", userId)) as string;
            if (protectedSecret is null) return TwoFactorCheck.Invalid;

            var secret = _secrets.Unprotect(Convert.FromBase64String(protectedSecret));
            if (Totp.Match(secret, normalized, DateTimeOffset.UtcNow) is not { } step)
                return TwoFactorCheck.Invalid;

            // The step must be newer than the last accepted one. This stops a code from being
            // replayed within its window, and when two requests send the same code at once, only
            // one of them updates the row.
            var changed = conn.Execute(
                "UPDATE users SET totp_last_step = $step WHERE id = $id AND totp_last_step < $step;",
                ("$step", step), ("$id", userId));
            return changed == 1 ? TwoFactorCheck.Valid : TwoFactorCheck.Invalid;
        }

        var hash = HashRecoveryCode(normalized);
        // Setting used_at in the same statement that matches the hash makes each recovery code
        // single-use. A second try, even a concurrent one, changes no row.
        var consumed = conn.Execute(
            """
            UPDATE recovery_codes SET used_at = $now
            WHERE user_id = $id AND code_hash = $hash AND used_at IS NULL;
            """,
            ("$now", DateTime.UtcNow.ToString("O")), ("$id", userId), ("$hash", hash));
        return consumed == 1 ? TwoFactorCheck.RecoveryCodeUsed : TwoFactorCheck.Invalid;
    }

    // ----- connexion en cours ------------------------------------------------

    /// <summary>
    /// Mot de passe correct, 2FA pas encore faite. L'étape suivante (saisie du code) demande un jeton qui
    /// le prouve, sans que l'appelant puisse s'en servir pour obtenir un cookie et sauter la 2FA.
    ///
    /// Le jeton lie l'id de l'utilisateur et son security_stamp : changer de mot de passe change le stamp,
    /// et les anciens jetons ne valent plus rien.
    /// </summary>
    public string CreateChallenge(User user, bool remember)
        => _challenges.Protect($"{user.Id}|{user.SecurityStamp}|{(remember ? 1 : 0)}", ChallengeLifetime);

    /// <summary>Lit un jeton ; false s'il a expiré ou a été modifié.</summary>
    public bool TryReadChallenge(string? challenge, out long userId, out string stamp, out bool remember)
    {
        userId = 0;
        stamp = "";
        remember = false;
        if (string.IsNullOrEmpty(challenge)) return false;

        try
        {
            // Unprotect throws CryptographicException when the payload has expired or was altered.
            // The stamp is only returned, not compared, so the caller must match it against the
            // user's current SecurityStamp.
            var parts = _challenges.Unprotect(challenge).Split('|');
            if (parts.Length != 3 || !long.TryParse(parts[0], out userId)) return false;
            stamp = parts[1];
            remember = parts[2] == "1";
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    // ----- codes de secours --------------------------------------------------

    /// <summary>Crée une série de codes de secours : en clair une seule fois, la base n'en garde que le hachage.</summary>
    private static string[] NewRecoveryCodes()
        => [.. Enumerable.Range(0, RecoveryCodeCount)
                         .Select(_ => FormatInGroups(RandomNumberGenerator.GetString(RecoveryAlphabet, RecoveryCodeCount), 5, '-'))];

    private static void ReplaceRecoveryCodes(SqliteTransaction tx, long userId, string[] codes)
    {
        tx.Execute("DELETE FROM recovery_codes WHERE user_id = $id;", ("$id", userId));
        foreach (var code in codes)
        {
            tx.Execute(
                "INSERT INTO recovery_codes (user_id, code_hash) VALUES ($id, $hash);",
                ("$id", userId), ("$hash", HashRecoveryCode(Normalize(code)!)));
        }
    }

    private static string HashRecoveryCode(string normalized)
        => Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(normalized)));

    /// <summary>Retire les espaces et tirets saisis et ne garde que lettres et chiffres, en majuscules.</summary>
    private static string? Normalize(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        // Le TOTP (6 caractères) et les codes de secours (10) ne contiennent que lettres et chiffres, jamais d'espace.
        var normalized = new string(code.Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();
        // Input that is empty after filtering, e.g. "--", or longer than 32 characters is
        // rejected.
        return normalized is { Length: <= 0 or > 32 } ? null : normalized;
    }
    private static string FormatInGroups(string value, int size, char separator = ' ')
        => string.Join(separator, value.Chunk(size).Select(c => new string(c)));
}
