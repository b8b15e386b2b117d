/*
 * Lets a signed-in user change their own password and turn TOTP two-factor authentication on or
 * off. Every handler first resolves the stored user from the cookie's NameIdentifier claim through
 * AuthEndpoints.CurrentUser and answers 401 if there is none. Two-factor follows a fixed order:
 * /2fa/setup calls BeginSetup while 2FA is off, /2fa/enable confirms a code and hands back
 * recovery codes, and /2fa/disable needs both the password and a code. Each state change is
 * written to the AuditLog, and the changing routes use the "auth" or "2fa" rate-limit policies.
 */
using System.Security.Claims;
using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Infrastructure;

namespace BRANEREL.GamePanel.Api;

public sealed record PasswordChangeRequest(string? Current, string? New);
public sealed record TwoFactorCodeRequest(string? Code);
public sealed record TwoFactorDisableRequest(string? Password, string? Code);

/// <summary>
/// Self-service account endpoints: change your own password, and set up
/// TOTP two-factor authentication. Requires a signed-in session.
/// </summary>
public static class AccountEndpoints
{
    public static void MapAccountEndpoints(this WebApplication app)
    {
        // RequireAuthorization covers the whole group, yet each handler still checks for a null
        // user, because CurrentUser returns null when the id claim is missing or no longer
        // resolves to a stored user.
        var group = app.MapGroup("/api/account").RequireAuthorization();

        group.MapGet("/2fa", (ClaimsPrincipal principal, UserStore users, TwoFactorService twoFactor) =>
        {
            var user = AuthEndpoints.CurrentUser(principal, users);
            if (user is null) return Results.Unauthorized();
            // The remaining recovery-code count is only looked up when 2FA is on; otherwise it is
            // reported as 0.
            return Results.Ok(new
            {
                enabled = user.TwoFactorEnabled,
                recoveryRemaining = user.TwoFactorEnabled ? twoFactor.RemainingRecoveryCodes(user.Id) : 0,
            });
        });

        group.MapPost("/password", async (PasswordChangeRequest body, ClaimsPrincipal principal,
                UserStore users, AuditLog audit, HttpContext http) =>
        {
            var user = AuthEndpoints.CurrentUser(principal, users);
            if (user is null) return Results.Unauthorized();
            // CheckPassword is also false for a disabled account, so such a user gets this 400.
            // The current password is checked before the new one is looked at.
            if (!AuthEndpoints.CheckPassword(user, body.Current))
                return ApiResults.Error(400, "Mot de passe actuel incorrect.");
            if (body.New is null || body.New.Length < AuthEndpoints.PasswordMinLength)
                return ApiResults.Error(400, "Le nouveau mot de passe doit contenir au moins 10 caractères.");

            // The user is reloaded after SetPassword so that the new cookie carries the stored
            // SecurityStamp. ValidateSession compares that stamp on every request.
            users.SetPassword(user.Id, body.New);
            audit.Write(user.Id, "account.password_changed", null, ApiResults.ClientIp(http));
            // Re-issue the session cookie after the password change.
            await AuthEndpoints.SignInAsync(http, users.FindById(user.Id)!, false);
            return Results.NoContent();
        }).RequireRateLimiting("auth");

        group.MapPost("/2fa/setup", (ClaimsPrincipal principal, UserStore users, TwoFactorService twoFactor) =>
        {
            var user = AuthEndpoints.CurrentUser(principal, users);
            if (user is null) return Results.Unauthorized();
            if (user.TwoFactorEnabled)
                return ApiResults.Error(409, "La double authentification est déjà activée.");

            return Results.Ok(twoFactor.BeginSetup(user));
        });

        group.MapPost("/2fa/enable", (TwoFactorCodeRequest body, ClaimsPrincipal principal,
                UserStore users, TwoFactorService twoFactor, AuditLog audit, HttpContext http) =>
        {
            var user = AuthEndpoints.CurrentUser(principal, users);
            if (user is null) return Results.Unauthorized();
            if (user.TwoFactorEnabled)
                return ApiResults.Error(409, "La double authentification est déjà activée.");

            // A null result means the code was rejected. Otherwise the returned recovery codes are
            // sent back in the response body.
            var codes = twoFactor.Enable(user.Id, body.Code);
            if (codes is null)
                return ApiResults.Error(400, "Code incorrect. Vérifie que l'heure de ton téléphone est à l'heure automatique.");

            audit.Write(user.Id, "account.2fa_enabled", null, ApiResults.ClientIp(http));
            return Results.Ok(new { recoveryCodes = codes });
        }).RequireRateLimiting("2fa");

        group.MapPost("/2fa/disable", (TwoFactorDisableRequest body, ClaimsPrincipal principal,
                UserStore users, TwoFactorService twoFactor, AuditLog audit, HttpContext http) =>
        {
            var user = AuthEndpoints.CurrentUser(principal, users);
            if (user is null) return Results.Unauthorized();
            if (!user.TwoFactorEnabled)
                return ApiResults.Error(409, "La double authentification n'est pas activée.");

            // Both factors must pass, and only TwoFactorCheck.Invalid fails the code, so a
            // recovery code is accepted too. A wrong password short-circuits, so Verify is never
            // called, and one shared message hides which factor failed.
            if (!AuthEndpoints.CheckPassword(user, body.Password)
                || twoFactor.Verify(user.Id, body.Code) == TwoFactorCheck.Invalid)
                return ApiResults.Error(400, "Mot de passe ou code incorrect.");

            twoFactor.Disable(user.Id);
            audit.Write(user.Id, "account.2fa_disabled", null, ApiResults.ClientIp(http));
            return Results.NoContent();
        }).RequireRateLimiting("2fa");
    }
}
