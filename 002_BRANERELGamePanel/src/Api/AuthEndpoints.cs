/*
 * Handles cookie sign-in for the panel: a one-time setup that creates the first admin, password
 * login, an optional TOTP second step, logout and the current-user lookup. When a 2FA user logs in
 * with a password, the response is a challenge from TwoFactorService instead of a cookie.
 * /auth/login/2fa reads that challenge back, rechecks the user and verifies the code before
 * signing in. Every successful path ends in SignInAsync, which writes the user id, name, role,
 * role id and SecurityStamp into the cookie. ValidateSession then compares those claims with the
 * stored user on each request, and UserLimit is checked at login, at the 2FA step and in
 * ValidateSession.
 */
using System.Security.Claims;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Options;
using BRANEREL.GamePanel;
using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Licensing;

namespace BRANEREL.GamePanel.Api;

/// <summary>Endpoints d'authentification par cookie.</summary>
public static partial class AuthEndpoints
{
    /// <summary>Claim du cookie qui porte le <c>SecurityStamp</c> de session.</summary>
    public const string StampClaim = "branerel:stamp";

    /// <summary>Longueur minimale d'un mot de passe : la longueur prime sur la complexité.</summary>
    public const int PasswordMinLength = 10;

    // Hash factice comparé quand l'utilisateur n'existe pas : temps de réponse constant,
    // l'énumération des comptes par le chronomètre devient impossible.
    private static readonly Lazy<string> DummyHash = new(()
        => PasswordHasher.Hash(Guid.NewGuid().ToString()));

    /// <summary>
    /// The pattern is anchored at both ends, so the whole name must be 3 to 32 ASCII letters,
    /// digits, dots, underscores or hyphens: "ab" fails, while "player.one" passes.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_.-]{3,32}$")]
    private static partial Regex UsernamePattern();

    public static void MapAuthEndpoints(this WebApplication app)
    {
        // The group itself has no authorization requirement and only /auth/me adds one, so setup,
        // login and logout stay reachable without a cookie.
        var api = app.MapGroup("/api");

        api.MapGet("/setup/status", (SetupTokenService setup) => Results.Ok(new { pending = setup.IsPending }));

        api.MapPost("/setup", async (SetupRequest body, UserStore users, RoleStore roles,
            SetupTokenService setup, AuditLog audit, HttpContext http) =>
        {
            // The checks run in order: an already configured panel answers 409 before the token is
            // looked at, and the token is validated before the credentials.
            if (!setup.IsPending)
                return ApiResults.Error(409, "Le panneau est déjà configuré.");
            if (!setup.Validate(body.Token))
                return ApiResults.Error(403, "Jeton d'installation invalide.");
            var error = ValidateCredentials(body.Username, body.Password);
            if (error is not null) return ApiResults.Error(400, error);

            // A null result means an admin already exists, and it gets the same 409 as the pending
            // check. The token is only consumed after the admin is created, so a rejected attempt
            // leaves it usable.
            var user = users.CreateFirstAdmin(body.Username, body.Password);
            if (user is null)
                return ApiResults.Error(409, "Le panneau est déjà configuré.");

            setup.Consume();
            audit.Write(user.Id, "setup.admin_created", user.Username, ApiResults.ClientIp(http));
            users.RecordLogin(user.Id);
            await SignInAsync(http, user, persistent: false);
            return Results.Ok(ToDto(user, roles));
        }).RequireRateLimiting("auth");

        api.MapPost("/auth/login", async (LoginRequest body, UserStore users, RoleStore roles,
            UserLimit limit, TwoFactorService twoFactor, AuditLog audit, HttpContext http) =>
        {
            // The name is trimmed for the lookup, but the failure audit below records the raw
            // value as it was sent.
            var user = users.FindByUsername(body.Username?.Trim() ?? "");
            var ip = ApiResults.ClientIp(http);
            // An unknown name still goes through hash verification against DummyHash, and a
            // disabled account fails here exactly like a wrong password.
            if (!CheckPassword(user, body.Password))
            {
                // Échec journalisé, même pour un pseudo inconnu.
                audit.Write(user?.Id, "auth.login_failed", body.Username, ip);
                return ApiResults.Error(401, "Identifiant ou mot de passe incorrect.");
            }

            // Plus de place pour cet utilisateur : refus honnête, le compte reste intact.
            if (limit.IsBlocked(user!))
            {
                audit.Write(user!.Id, "auth.login_blocked_license", null, ip);
                return ApiResults.Error(403, limit.Message);
            }

            // With 2FA on, no cookie is issued and no login is recorded yet. The Remember choice
            // travels inside the challenge to the second step.
            if (user!.TwoFactorEnabled)
                return Results.Ok(new { twoFactor = true, challenge = twoFactor.CreateChallenge(user, body.Remember) });

            audit.Write(user.Id, "auth.login", null, ip);
            users.RecordLogin(user.Id);
            await SignInAsync(http, user, body.Remember);
            return Results.Ok(ToDto(user, roles));
        }).RequireRateLimiting("auth");

        api.MapPost("/auth/login/2fa", async (TwoFactorLoginRequest body, UserStore users, RoleStore roles,
            UserLimit limit, TwoFactorService twoFactor, AuditLog audit, HttpContext http) =>
        {
            if (!twoFactor.TryReadChallenge(body.Challenge, out var userId, out var stamp, out var remember))
                return ApiResults.Error(401, "Session de connexion expirée, recommence.");

            var user = users.FindById(userId);
            // The challenge is void if the account was deleted or disabled, or if the stored
            // SecurityStamp changed between the two steps. All of these cases get the same expiry
            // message.
            if (user is null || user.Disabled || user.SecurityStamp != stamp)
                return ApiResults.Error(401, "Session de connexion expirée, recommence.");

            var ip = ApiResults.ClientIp(http);
            if (limit.IsBlocked(user))
                return ApiResults.Error(403, limit.Message);

            var result = twoFactor.Verify(user.Id, body.Code);
            if (result == TwoFactorCheck.Invalid)
            {
                audit.Write(user.Id, "auth.2fa_failed", null, ip);
                return ApiResults.Error(400, "Code incorrect.");
            }

            // Sign-ins that used a recovery code get their own audit event.
            audit.Write(user.Id, result == TwoFactorCheck.RecoveryCodeUsed ? "auth.login_recovery_code" : "auth.login", null, ip);
            users.RecordLogin(user.Id);
            await SignInAsync(http, user, remember);
            return Results.Ok(ToDto(user, roles));
        }).RequireRateLimiting("2fa");

        api.MapPost("/auth/logout", async (HttpContext http) =>
        {
            // No cookie is needed; signing out without one still answers 204.
            await http.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return Results.NoContent();
        });

        api.MapGet("/auth/me", (ClaimsPrincipal principal, UserStore users, RoleStore roles) =>
        {
            var user = CurrentUser(principal, users);
            return user is null ? Results.Unauthorized() : Results.Ok(ToDto(user, roles));
        }).RequireAuthorization();
    }

    /// <summary>Vérifie le mot de passe ; temps constant que l'utilisateur existe ou non.</summary>
    public static bool CheckPassword(User? user, string password)
        => PasswordHasher.Verify(password ?? "", user?.PasswordHash ?? DummyHash.Value) && user is not null && !user.Disabled;

    public static User? CurrentUser(ClaimsPrincipal principal, UserStore users)
    {
        // A missing or non-numeric id claim gives null without touching the store, and a numeric
        // id with no matching user also gives null.
        var raw = principal.FindFirstValue(ClaimTypes.NameIdentifier);
        return long.TryParse(raw, out var id) ? users.FindById(id) : null;
    }

    /// <summary>
    /// Valide chaque requête authentifiée : l'utilisateur doit encore exister et le
    /// <c>SecurityStamp</c> du cookie doit correspondre. C'est ce qui fait qu'une
    /// modification de rôle, un compte désactivé ou une déconnexion forcée prennent effet
    /// immédiatement, et non au prochain login.
    /// </summary>
    public static async Task ValidateSession(CookieValidatePrincipalContext context)
    {
        // Services are taken from RequestServices because this static callback gets no injected
        // parameters.
        var users = context.HttpContext.RequestServices.GetRequiredService<UserStore>();
        var user = context.Principal is { } principal ? CurrentUser(principal, users) : null;

        // Plus de place (licence rétrogradée) : cookie refusé.
        if (user is not null && context.HttpContext.RequestServices.GetRequiredService<UserLimit>().IsBlocked(user))
            user = null;

        // Any single mismatch ends the session. For example, if a user's role changes from id 2 to
        // id 3, the cookie still carries 2 and is rejected on the next request.
        if (user is null || user.Disabled
            || user.SecurityStamp != context.Principal?.FindFirstValue(StampClaim)
            || Perm.RoleId(context.Principal!) != user.RoleId)
        {
            // RejectPrincipal drops the identity for this request, and SignOutAsync also clears
            // the cookie in the response.
            context.RejectPrincipal();
            await context.HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        }
    }

    public static Task SignInAsync(HttpContext http, User user, bool persistent)
    {
        // Both the role name and the numeric role id are stored. ValidateSession compares the id
        // and the StampClaim value against the user record.
        var claims = new[]
        {
            new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new Claim(ClaimTypes.Name, user.Username),
            new Claim(ClaimTypes.Role, user.Role),
            new Claim("branerel:role", user.RoleId.ToString()),
            new Claim(StampClaim, user.SecurityStamp),
        };

        // With persistent set to false, the cookie only lasts for the browser session; with true,
        // it survives a browser restart.
        return http.SignInAsync(
            CookieAuthenticationDefaults.AuthenticationScheme,
            new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme)),
            new AuthenticationProperties { IsPersistent = persistent });
    }

    /// <summary>
    /// Returns the first problem as a user-facing message, checking the username before the
    /// password, or null when both pass.
    /// </summary>
    public static string? ValidateCredentials(string? username, string? password)
    {
        if (username is null || !UsernamePattern().IsMatch(username))
            return "L'identifiant doit faire 3 à 32 caractères (lettres, chiffres, . _ -).";
        if (password is null || password.Length < PasswordMinLength)
            return $"Le mot de passe doit contenir au moins {PasswordMinLength} caractères.";
        return null;
    }

    public static UserDto ToDto(User user, RoleStore roles)
    {
        // A user whose role id no longer exists is shown with the fallback role's name and
        // permissions.
        var role = roles.Get(user.RoleId) ?? roles.Get(RoleStore.FallbackRoleId)!;
        // Permission keys are listed in catalog order, keeping only those the role grants.
        List<string> granted = [.. Perm.Catalog.Where(p => role.Has(p.Key)).Select(p => p.Key)];
        return new UserDto(user.Id, user.Username, user.Role, user.LastLoginAt,
            user.TwoFactorEnabled, role.Name, granted);
    }
}
