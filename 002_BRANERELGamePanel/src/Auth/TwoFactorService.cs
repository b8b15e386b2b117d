using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;
using QRCoder;
using BRANEREL.GamePanel.Infrastructure;

namespace BRANEREL.GamePanel.Auth;

/// <summary>
/// 两步验证：标准 TOTP（RFC 6238）+ 恢复码。
///
/// 2FA 复用站点本来的依赖：Data Protection 保护 TOTP 密钥与临时登录凭据，SHA256
/// 保存一次性恢复码。
/// </summary>
public sealed class TwoFactorService
{
    /// <summary>登录密码验证通过后，给下一步（2FA 输码）用的临时凭据。</summary>
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(5);

    /// <summary>恢复码数量。</summary>
    private const int RecoveryCodeCount = 10;

    /// <summary>恢复码字符集：去掉易混淆字符（I/O/0/1/L）。</summary>
    private const string RecoveryAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly Database _db;
    private readonly IDataProtector _secrets;        // 存储加密（TOTP 密钥）
    private readonly ITimeLimitedDataProtector _challenges;   // 自带过期时间的登录凭据

    public TwoFactorService(Database db, IDataProtectionProvider protection)
    {
        _db = db;
        _secrets = protection.CreateProtector("BRANEREL.TwoFactor.Secret");
        // Separate purposes keep a challenge from being unprotected as a stored secret, and the
        // reverse.
        _challenges = protection.CreateProtector("BRANEREL.TwoFactor.Challenge").ToTimeLimitedDataProtector();
    }

    // ----- 开通 / 关闭 ----------------------------------------------------

    /// <summary>生成待确认密钥和 otpauth:// 链接，变成登录后可选的 2FA。</summary>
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

        // label 带入本机计算机名，方便在身份认证器列表里分辨。
        var label = "BRANEREL GamePanel (" + Environment.MachineName + ")";
        var base32 = Totp.ToBase32(secret);
        var uri = $"otpauth://totp/{Uri.EscapeDataString(label)}:{Uri.EscapeDataString(user.Username)}" +
                  $"?secret={base32}&issuer={Uri.EscapeDataString(label)}&digits={Totp.Digits}&period={Totp.PeriodSeconds}";

        // 生成本地 PNG data URI，避免再向第三方二维码服务发起跨站图片请求。
        var pngBytes = PngByteQRCodeHelper.GetQRCode(uri, QRCodeGenerator.ECCLevel.M, 6);
        var qrDataUri = "data:image/png;base64," + Convert.ToBase64String(pngBytes);

        // The secret is shown in groups of four for manual entry, e.g. ABCDEFGH becomes ABCD EFGH.
        return new TwoFactorSetup(FormatInGroups(base32, 4), uri, qrDataUri);
    }

    /// <summary>待确认密钥 + 输入的码全部正确 -> 启用 2FA，返回恢复码。</summary>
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

        // 启用、记录本次已用时间步和恢复码原子落库；缺任一步都不能进入已开启 2FA 状态。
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

    /// <summary>关闭 2FA（调用方已确认用户刚输对一个码）。</summary>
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

    /// <summary>剩余可用的恢复码个数。</summary>
    public int RemainingRecoveryCodes(long userId)
    {
        using var conn = _db.Open();
        return Convert.ToInt32(conn.Scalar(
            "SELECT COUNT(*) FROM recovery_codes WHERE user_id = $id AND used_at IS NULL;",
            ("$id", userId)));
    }

    // ----- 登录时的校验 ----------------------------------------------------

    /// <summary>校验用户输入的码：6 位数字走 TOTP，否则走恢复码。恢复码验证后作废。</summary>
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

    // ----- 登录中间态 ------------------------------------------------------

    /// <summary>
    /// 密码正确、但还没完成 2FA。下一步（输码）需要一个凭据来证明这一点，同时要
    /// 让调用方不能用它申请 cookie 绕过 2FA。
    ///
    /// 凭据里绑定用户 id 和当前 security_stamp：改了密码会换 stamp，旧凭据立刻失效。
    /// </summary>
    public string CreateChallenge(User user, bool remember)
        => _challenges.Protect($"{user.Id}|{user.SecurityStamp}|{(remember ? 1 : 0)}", ChallengeLifetime);

    /// <summary>解出凭据。过期或被改过时返回 false。</summary>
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

    // ----- 恢复码 ----------------------------------------------------------

    /// <summary>生成一批恢复码。明文只返回这一次，库里只存哈希。</summary>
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

    /// <summary>去掉输入框里可能带的空格、连字符，统一成纯字母数字、大写。</summary>
    private static string? Normalize(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        // TOTP（6 位）和恢复码（10 位）都是纯字母数字，不会合法地含空白。
        var normalized = new string(code.Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();
        // Input that is empty after filtering, e.g. "--", or longer than 32 characters is
        // rejected.
        return normalized is { Length: <= 0 or > 32 } ? null : normalized;
    }
    private static string FormatInGroups(string value, int size, char separator = ' ')
        => string.Join(separator, value.Chunk(size).Select(c => new string(c)));
}
