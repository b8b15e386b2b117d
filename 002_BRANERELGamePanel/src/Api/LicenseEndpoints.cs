/*
 * Maps the license REST routes under /api/license, all gated by the panel.license permission
 * policy. Every route answers with the same Describe snapshot: license status, instance and user
 * counts, machine name and the last usage send time. The activate, check and deactivate routes
 * first change or re-read the license through LicenseManager, then ask the FTP server to refresh
 * its license view, in that order. Activation, deactivation and server URL changes are also
 * written to the audit log.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Ftp;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Instances;
using BRANEREL.GamePanel.Licensing;

namespace BRANEREL.GamePanel.Api;

public sealed record LicenseKeyRequest(string Key);
public sealed record LicenseServerRequest(string Url);

public static class LicenseEndpoints
{
    public static void MapLicenseEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/license").RequireAuthorization(AuthPolicies.For("panel.license"));

        group.MapGet("/", (LicenseManager licenses, InstanceStore instances, UserStore users) =>
            Results.Ok(Describe(licenses, instances, users)));

        group.MapPost("/activate", async (
            LicenseKeyRequest body, LicenseManager licenses, InstanceStore instances, UserStore users, FtpServer ftp,
            AuditLog audit, System.Security.Claims.ClaimsPrincipal principal, HttpContext http, CancellationToken ct) =>
        {
            // ActivateAsync yields null on success or an error message; an error ends the request
            // as a 400, before any FTP refresh or audit entry.
            var error = await licenses.ActivateAsync(body.Key, ct);
            if (error != null) return ApiResults.Error(400, error);
            // The refresh runs only after activation succeeded, so it follows the updated license
            // state.
            await ftp.RefreshLicenseAsync();
            // The audit detail is the edition of the license that is now current.
            audit.Write(ApiResults.UserId(principal), "license.activate", licenses.Current.Edition, ApiResults.ClientIp(http));
            return Results.Ok(Describe(licenses, instances, users));
        });

        group.MapPost("/check", async (LicenseManager licenses, InstanceStore instances, UserStore users,
            FtpServer ftp, CancellationToken ct) =>
        {
            // A check is not audited.
            await licenses.CheckAsync(ct);
            await ftp.RefreshLicenseAsync();
            return Results.Ok(Describe(licenses, instances, users));
        });

        group.MapDelete("/", async (LicenseManager licenses, InstanceStore instances, UserStore users,
            FtpServer ftp, AuditLog audit, System.Security.Claims.ClaimsPrincipal principal, HttpContext http,
            CancellationToken ct) =>
        {
            // Deactivation returns an optional warning instead of an error, so this route always
            // answers 200 and sends the warning next to the snapshot.
            var warning = await licenses.DeactivateAsync(ct);
            await ftp.RefreshLicenseAsync();
            audit.Write(ApiResults.UserId(principal), "license.deactivate", null, ApiResults.ClientIp(http));
            return Results.Ok(new { license = Describe(licenses, instances, users), warning });
        });

        // Changing the server URL does not refresh the FTP server, unlike the other write routes.
        group.MapPut("/server", (LicenseServerRequest body, LicenseManager licenses, InstanceStore instances,
            UserStore users, AuditLog audit, System.Security.Claims.ClaimsPrincipal principal, HttpContext http) =>
        {
            var error = licenses.SetServerUrl(body.Url);
            if (error != null) return ApiResults.Error(400, error);
            audit.Write(ApiResults.UserId(principal), "license.server", licenses.ServerUrl, ApiResults.ClientIp(http));
            return Results.Ok(Describe(licenses, instances, users));
        });
    }

    /// <summary>
    /// All routes return this one anonymous shape, so clients can read the same fields after any
    /// call.
    /// </summary>
    private static object Describe(LicenseManager licenses, InstanceStore instances, UserStore users) => new
    {
        license = licenses.Status(),
        instanceCount = instances.Count(),
        userCount = users.List().Count,
        machine = MachineIdentity.Name,
        usageLastSentAt = licenses.UsageLastSentAt,
    };
}
