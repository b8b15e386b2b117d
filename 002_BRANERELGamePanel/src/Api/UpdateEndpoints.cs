/*
 * Exposes update management under /api/update, limited to the panel.settings permission: reading
 * status, running a check, starting an install, saving mode, time window and server URL, and
 * dismissing a version. Each action route returns the refreshed status, so the client needs no
 * second request. Checks and settings changes are written to the audit log with the caller's user
 * id and IP.
 */
using System.Security.Claims;
using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Updates;

namespace BRANEREL.GamePanel.Api;

public sealed record UpdateSettingsRequest(string Mode, int? WindowStart, int? WindowEnd, string Url);

public sealed record UpdateDismissRequest(string Version);

public static class UpdateEndpoints
{
    public static void MapUpdateEndpoints(this WebApplication app)
    {
        var updates = app.MapGroup("/api/update").RequireAuthorization(AuthPolicies.For("panel.settings"));

        updates.MapGet("/", (UpdateService updates) => Results.Ok(updates.Status()));

        updates.MapPost("/check", async (UpdateService updates, AuditLog audit,
            ClaimsPrincipal principal, HttpContext http, CancellationToken ct) =>
        {
            await updates.CheckAsync(ct);
            // The audited detail is the version the check found, or null when none is available.
            audit.Write(ApiResults.UserId(principal), "update.check",
                updates.Status().Available?.Version, ApiResults.ClientIp(http));
            return Results.Ok(updates.Status());
        });

        updates.MapPost("/install", (UpdateService updates, ClaimsPrincipal principal,
            HttpContext http) =>
        {
            try
            {
                // The install runs as a job and the client receives only its id. An
                // UpdateException becomes a 400 carrying its message.
                Jobs.Job job = updates.StartInstall(
                    ApiResults.UserId(principal), ApiResults.ClientIp(http));
                return Results.Ok(new { jobId = job.Id });
            }
            catch (UpdateException ex) { return ApiResults.Error(400, ex.Message); }
        });

        updates.MapPut("/settings", (UpdateSettingsRequest body, UpdateService updates,
            AuditLog audit, ClaimsPrincipal principal, HttpContext http) =>
        {
            // A missing window bound falls back to the current value, so a body with only
            // WindowStart keeps the existing WindowEnd.
            string? error = updates.SaveSettings(body.Mode,
                body.WindowStart ?? updates.WindowStart,
                body.WindowEnd ?? updates.WindowEnd, body.Url);
            if (error is not null) return ApiResults.Error(400, error);
            // The audit entry is written only after SaveSettings reports no error, and it logs the
            // values read back from the service.
            audit.Write(ApiResults.UserId(principal), "update.settings",
                $"{updates.Mode} {updates.WindowStart}-{updates.WindowEnd} {updates.ServerUrl}",
                ApiResults.ClientIp(http));
            return Results.Ok(updates.Status());
        });

        updates.MapPost("/dismiss", (UpdateDismissRequest body, UpdateService updates) =>
        {
            updates.Dismiss(body.Version);
            return Results.Ok(updates.Status());
        });
    }
}
