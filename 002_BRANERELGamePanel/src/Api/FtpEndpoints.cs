/*
 * Maps the FTP HTTP API as two route groups: server-wide settings, restricted by the
 * panel.settings policy, and per-instance account management, which needs only an authenticated
 * user but is checked per instance through InstanceEndpoints.Guard. Each mutating handler
 * validates its input and writes through FtpSettings or FtpAccountStore. It then makes FtpServer
 * act on the change (ApplyAsync after settings, KickAccount after account edits) and finally
 * writes an audit entry. The licence gate reads FtpServer.Licensed and blocks only enabling the
 * server and creating accounts. Responses go through Describe and ToDto, so each kind of response
 * keeps one shape.
 */
using System.Linq;
using System.Security.Claims;
using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Ftp;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Api;

public sealed record FtpAccountCreate(string? Username, string? Password, bool? ReadOnly);
public sealed record FtpAccountUpdate(string? Password, bool? ReadOnly, bool? Disabled);

public static class FtpEndpoints
{
    // Renvoyé quand le plan n'inclut pas l'option FTP.
    private const string NotLicensed = "L'accès FTP est une option de licence : elle n'est pas incluse dans ta licence actuelle. Demande-la pour pouvoir l'activer.";

    public static void MapFtpEndpoints(this WebApplication app)
    {
        var settings = app.MapGroup("/api").RequireAuthorization(AuthPolicies.For("panel.settings"));
        // This group has no policy of its own; each handler below calls Guard with the
        // "instance.ftp" permission before touching anything.
        var instances = app.MapGroup("/api").RequireAuthorization();

        // ---- Serveur FTP ----------------------------------------------

        settings.MapGet("/ftp", (FtpSettings settings, FtpServer server) =>
            Results.Ok(Describe(settings, server)));

        settings.MapPut("/ftp", async (FtpSettingsUpdate body, FtpSettings settings, FtpServer server,
            AuditLog audit, ClaimsPrincipal principal, HttpContext http) =>
        {
            // Activer le serveur est une fonction soumise à licence ;
            // l'arrêter, non (ainsi un plan expiré peut toujours être coupé).
            if (body.Enabled == true && !server.Licensed)
                return ApiResults.Error(403, NotLicensed);

            // The licence check runs before validation, so an unlicensed enable gets 403 even when
            // its values would also be invalid; on validation failure the problem text goes back
            // as a 400.
            if (!settings.TrySet(body, out var problem))
                return ApiResults.Error(400, problem);

            // Runs after TrySet so the server applies the values just stored.
            await server.ApplyAsync();

            // Read back after saving, so the audit line shows the stored values, e.g. enabled,
            // port 2121, range 50000-50100 gives "actif port 2121, passif 50000-50100".
            var cfg = settings.Get();
            audit.Write(ApiResults.UserId(principal), "ftp.settings",
                $"{(cfg.Enabled ? "actif" : "arrêté")} port {cfg.Port}, passif {cfg.PasvStart}-{cfg.PasvEnd}",
                ApiResults.ClientIp(http));

            return Results.Ok(Describe(settings, server));
        });

        // ---- Comptes, par instance ------------------------------------

        // Hôte annoncé : celui des réglages (adresse publique saisie), à
        // défaut l'hôte sous lequel ce panel est joint — c'est l'adresse du
        // serveur telle que l'utilisateur y accède.
        instances.MapGet("/instances/{id:long}/ftp", (long id, HttpContext http, InstanceStore store,
            InstanceAccess access, FtpAccountStore accounts, FtpSettings settings, FtpServer server,
            ClaimsPrincipal principal) =>
        {
            var guard = InstanceEndpoints.Guard(id, "instance.ftp", principal, store, access, out _);
            if (guard is not null) return guard;

            // The announced host is PublicHost when it is non-empty, otherwise the host name of
            // the current request.
            var cfg = settings.Get();
            var status = server.Status();
            return Results.Ok(new
            {
                server = new
                {
                    enabled = cfg.Enabled,
                    licensed = status.Licensed,
                    running = status.Running,
                    port = cfg.Port,
                    host = cfg.PublicHost.Length > 0 ? cfg.PublicHost : http.Request.Host.Host,
                    certificateSha256 = status.CertificateSha256,
                    error = status.Error,
                },
                accounts = accounts.ForInstance(id).Select(ToDto),
            });
        });

        instances.MapPost("/instances/{id:long}/ftp", (long id, FtpAccountCreate body, InstanceStore store,
            InstanceAccess access, FtpAccountStore accounts, FtpServer server,
            AuditLog audit, ClaimsPrincipal principal, HttpContext http) =>
        {
            // The instance from Guard is kept here only for its name in the audit detail.
            var guard = InstanceEndpoints.Guard(id, "instance.ftp", principal, store, access, out var instance);
            if (guard is not null) return guard;

            // Le serveur FTP non autorisé par le plan doit fermer l'accès aussi côté API.
            if (!server.Licensed)
                return ApiResults.Error(403, NotLicensed);

            // The || short-circuits, so the password is checked only after the username
            // normalizes; whichever check fails sets problem.
            if (!FtpAccountStore.TryNormalizeUsername(body.Username, out var username, out var problem)
                || !FtpAccountStore.TryValidatePassword(body.Password, out problem))
                return ApiResults.Error(400, problem);

            // username is non-null because normalization succeeded; a null account is answered as
            // 409, a conflict with existing state.
            var account = accounts.Create(id, username!, body.Password!, body.ReadOnly == true, out problem);
            if (account is null) return ApiResults.Error(409, problem);

            audit.Write(ApiResults.UserId(principal), "ftp.account_create",
                username + " → " + instance.Name, ApiResults.ClientIp(http));
            return Results.Ok(ToDto(account));
        });

        instances.MapPut("/instances/{id:long}/ftp/{accountId:long}", (long id, long accountId, FtpAccountUpdate body,
            InstanceStore store, InstanceAccess access, FtpAccountStore accounts, FtpServer server,
            AuditLog audit, ClaimsPrincipal principal, HttpContext http) =>
        {
            var guard = InstanceEndpoints.Guard(id, "instance.ftp", principal, store, access, out _);
            if (guard is not null) return guard;

            var account = accounts.Get(accountId);
            // The account must belong to the instance in the route; otherwise access to one
            // instance could edit another instance's accounts.
            if (account is null || account.InstanceId != id)
                return ApiResults.Error(404, "Compte FTP introuvable.");

            // An empty or missing password skips validation and is passed to Update as null.
            if (!string.IsNullOrEmpty(body.Password) && !FtpAccountStore.TryValidatePassword(body.Password, out var problem))
                return ApiResults.Error(400, problem);

            accounts.Update(accountId,
                string.IsNullOrEmpty(body.Password) ? null : body.Password,
                body.ReadOnly, body.Disabled);

            // Sessions déjà ouvertes coupées : elles reviennent avec les nouveaux droits.
            server.KickAccount(accountId);

            audit.Write(ApiResults.UserId(principal), "ftp.account_update", account.Username, ApiResults.ClientIp(http));
            // Fetched again so the response shows the values after Update.
            return Results.Ok(ToDto(accounts.Get(accountId)!));
        });

        instances.MapDelete("/instances/{id:long}/ftp/{accountId:long}", (long id, long accountId, InstanceStore store,
            InstanceAccess access, FtpAccountStore accounts, FtpServer server,
            AuditLog audit, ClaimsPrincipal principal, HttpContext http) =>
        {
            var guard = InstanceEndpoints.Guard(id, "instance.ftp", principal, store, access, out _);
            if (guard is not null) return guard;

            var account = accounts.Get(accountId);
            // Same ownership check as the update handler, with the same 404.
            if (account is null || account.InstanceId != id)
                return ApiResults.Error(404, "Compte FTP introuvable.");

            accounts.Delete(accountId);
            // Runs after Delete, so a kicked session cannot log back in with this account.
            server.KickAccount(accountId);

            audit.Write(ApiResults.UserId(principal), "ftp.account_delete", account.Username, ApiResults.ClientIp(http));
            // Success returns 204 with no body.
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Gives the settings UI the stored values, the built-in defaults to offer a reset, and the
    /// live server status.
    /// </summary>
    private static object Describe(FtpSettings settings, FtpServer server)
    {
        var cfg = settings.Get();
        return new
        {
            enabled = cfg.Enabled,
            port = cfg.Port,
            pasvStart = cfg.PasvStart,
            pasvEnd = cfg.PasvEnd,
            publicHost = cfg.PublicHost,
            defaults = new { port = FtpSettings.DefaultPort, pasvStart = FtpSettings.DefaultPasvStart, pasvEnd = FtpSettings.DefaultPasvEnd },
            status = server.Status(),
        };
    }

    // Le mot de passe n'est jamais renvoyé.
    private static object ToDto(FtpAccount a) => new
    {
        id = a.Id,
        username = a.Username,
        readOnly = a.ReadOnly,
        disabled = a.Disabled,
        createdAt = a.CreatedAt,
        lastLoginAt = a.LastLoginAt,
        lastLoginIp = a.LastLoginIp,
    };
}
