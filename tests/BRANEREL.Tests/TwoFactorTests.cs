/*
 * Checks TwoFactorService against a temporary panel database: setup, enabling, single use of TOTP
 * codes, one-time recovery codes and disabling. The test reads the pending secret from the users
 * table and unprotects it with the same ephemeral provider the service uses. With that secret,
 * Totp.Compute produces valid codes for any time step.
 */
using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Infrastructure;
using Microsoft.AspNetCore.DataProtection;

namespace BRANEREL.Tests;

public class TwoFactorTests
{
    [Fact]
    public void Totp_codes_are_single_use_and_recovery_codes_work_once()
    {
        using var p = new TempPanel();
        var protection = new EphemeralDataProtectionProvider();
        var twoFactor = new TwoFactorService(p.Db, protection);
        var user = new UserStore(p.Db).CreateFirstAdmin("alice", "motdepasse-long")!;

        Assert.Contains("period=30", twoFactor.BeginSetup(user).OtpAuthUri);
        byte[] secret;
        using (var c = p.Db.Open())
            secret = protection.CreateProtector("BRANEREL.TwoFactor.Secret")
                .Unprotect(Convert.FromBase64String((string)c.Scalar("SELECT totp_pending_secret FROM users;")!));
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / Totp.PeriodSeconds;
        string Code(long s) => Totp.Compute(secret, s);

        // A code five steps ahead is refused and leaves two-factor off. The current step's code
        // then enables it and returns ten recovery codes.
        Assert.Null(twoFactor.Enable(user.Id, Code(step + 5)));
        var recovery = twoFactor.Enable(user.Id, Code(step))!;
        Assert.Equal(10, recovery.Length);
        // The code that enabled it, then a fresh one, each once.
        Assert.Equal(TwoFactorCheck.Invalid, twoFactor.Verify(user.Id, Code(step)));
        Assert.Equal(TwoFactorCheck.Valid, twoFactor.Verify(user.Id, Code(step + 1)));
        Assert.Equal(TwoFactorCheck.Invalid, twoFactor.Verify(user.Id, Code(step + 1)));

        // A recovery code is accepted in lower case with spaces in place of dashes. It then
        // becomes unusable, leaving nine.
        Assert.Equal(TwoFactorCheck.RecoveryCodeUsed, twoFactor.Verify(user.Id, recovery[0].ToLowerInvariant().Replace("-", " ")));
        Assert.Equal(TwoFactorCheck.Invalid, twoFactor.Verify(user.Id, recovery[0]));
        Assert.Equal(9, twoFactor.RemainingRecoveryCodes(user.Id));

        twoFactor.Disable(user.Id);
        // After Disable, a recovery code that was never used is refused too.
        Assert.Equal(TwoFactorCheck.Invalid, twoFactor.Verify(user.Id, recovery[1]));
    }
}
