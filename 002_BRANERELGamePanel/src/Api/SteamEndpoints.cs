using System.Security.Claims;
using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Steam;

namespace BRANEREL.GamePanel.Api;

/// <summary>Steam page bodies; missing JSON members bind as null.</summary>
public sealed record SteamDirRequest(string? Path);
public sealed record SteamAccountRequest(string? Username, string? Password);
public sealed record SteamLoginTestRequest(string? GuardCode);
public sealed record SteamApiKeyRequest(string? Key);

/// <summary>Page Steam : SteamCMD, compte Steam du panneau et clé d'API Web.</summary>
public static class SteamEndpoints
{
    public static void MapSteamEndpoints(this WebApplication app)
    {
        var steam = app.MapGroup("/api/steam").RequireAuthorization(AuthPolicies.For("panel.steam"));

        steam.MapGet("/", (SteamService steam) => Results.Ok(steam.Describe()));

        // Un chemin vide revient au dossier par défaut du panneau.
        steam.MapPut("/dir", (SteamDirRequest body, SteamService steam, AuditLog audit,
            ClaimsPrincipal principal, HttpContext http) =>
        {
            if (!steam.TrySetDir(body.Path, out var error)) return ApiResults.Error(400, error);
            audit.Write(ApiResults.UserId(principal), "steam.dir", steam.SteamCmdDir, ApiResults.ClientIp(http));
            return Results.Ok(steam.Describe());
        });

        steam.MapPost("/install", (SteamService steam, AuditLog audit, ClaimsPrincipal principal, HttpContext http) =>
        {
            var job = steam.StartInstall();
            audit.Write(ApiResults.UserId(principal), "steam.install", steam.SteamCmdDir, ApiResults.ClientIp(http));
            return Results.Ok(new { jobId = job.Id });
        });

        // Mot de passe vide : le mot de passe enregistré est gardé.
        steam.MapPut("/account", (SteamAccountRequest body, SteamService steam, AuditLog audit,
            ClaimsPrincipal principal, HttpContext http) =>
        {
            var username = body.Username?.Trim();
            if (string.IsNullOrEmpty(username)) return ApiResults.Error(400, "Indique l'identifiant du compte Steam.");
            steam.SaveAccount(username, body.Password);
            audit.Write(ApiResults.UserId(principal), "steam.account", username, ApiResults.ClientIp(http));
            return Results.Ok(steam.Describe());
        });

        steam.MapDelete("/account", (SteamService steam, AuditLog audit, ClaimsPrincipal principal, HttpContext http) =>
        {
            steam.RemoveAccount();
            audit.Write(ApiResults.UserId(principal), "steam.account_remove", null, ApiResults.ClientIp(http));
            return Results.Ok(steam.Describe());
        });

        steam.MapPost("/account/test", (SteamLoginTestRequest body, SteamService steam, AuditLog audit,
            ClaimsPrincipal principal, HttpContext http) =>
        {
            var job = steam.StartLoginTest(body.GuardCode?.Trim());
            audit.Write(ApiResults.UserId(principal), "steam.login_test", steam.Username, ApiResults.ClientIp(http));
            return Results.Ok(new { jobId = job.Id });
        });

        steam.MapPut("/apikey", (SteamApiKeyRequest body, SteamService steam, AuditLog audit,
            ClaimsPrincipal principal, HttpContext http) =>
        {
            var key = body.Key?.Trim();
            if (string.IsNullOrEmpty(key)) return ApiResults.Error(400, "Indique la clé d'API Steam.");
            steam.SaveApiKey(key);
            audit.Write(ApiResults.UserId(principal), "steam.apikey", null, ApiResults.ClientIp(http));
            return Results.Ok(steam.Describe());
        });

        steam.MapDelete("/apikey", (SteamService steam, AuditLog audit, ClaimsPrincipal principal, HttpContext http) =>
        {
            steam.RemoveApiKey();
            audit.Write(ApiResults.UserId(principal), "steam.apikey_remove", null, ApiResults.ClientIp(http));
            return Results.Ok(steam.Describe());
        });
    }
}
