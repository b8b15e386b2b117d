/*
 * Exposes the Workshop mod library over HTTP: adding mods from free-form input, installing and
 * removing them, the library folder, tracking settings, update checks, and the mod list of each
 * instance. Library routes require the "panel.workshop" policy. The instance mod routes only
 * require an authenticated user and then pass through InstanceEndpoints.Guard with
 * "instance.config". Installs and updates run as background jobs, so those handlers return a job
 * id straight away, and their audit entries are written when the job starts rather than when it
 * finishes.
 */
using System.Collections.Generic;
using System.Security.Claims;
using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Instances;
using BRANEREL.GamePanel.Jobs;
using BRANEREL.GamePanel.Workshop;

namespace BRANEREL.GamePanel.Api;

/// <summary>
/// Install asks the add endpoint to start downloading the resolved mods straight away.
/// </summary>
public sealed record WorkshopAddRequest(string? Input, bool? Install);
public sealed record WorkshopIdsRequest(IReadOnlyList<long>? Ids);
/// <summary>
/// When Server is true, the server itself is updated and Ids is ignored.
/// </summary>
public sealed record WorkshopUpdateRequest(IReadOnlyList<long>? Ids, bool? Server);
public sealed record WorkshopDirRequest(string? Path);
/// <summary>
/// ServerOnly is stored with each mod on an instance's list.
/// </summary>
public sealed record InstanceModEntry(long ModId, bool ServerOnly);
public sealed record InstanceModsRequest(IReadOnlyList<InstanceModEntry>? Mods);

/// <summary>
/// Page Workshop (panel.workshop) : bibliothèque de mods, dossier, réglages du suivi et mises à
/// jour ; les mods d'une instance relèvent de « instance.config ».
/// </summary>
public static class WorkshopEndpoints
{
    public static void MapWorkshopEndpoints(this WebApplication app)
    {
        var workshop = app.MapGroup("/api/workshop").RequireAuthorization(AuthPolicies.For("panel.workshop"));
        // This group checks only that the user is signed in; permission for each instance is
        // checked inside the handlers.
        var api = app.MapGroup("/api").RequireAuthorization();

        workshop.MapGet("/mods", (ModStore mods) => Results.Ok(mods.List()));

        // Liens, identifiants ou collections ; Install lance aussitôt le téléchargement.
        workshop.MapPost("/mods", async (WorkshopAddRequest body, WorkshopService workshop, AuditLog audit,
            ClaimsPrincipal principal, HttpContext http, CancellationToken ct) =>
        {
            AddResult result;
            // A null input is passed on as an empty string. An ArgumentException becomes a 400,
            // and an HttpRequestException from Steam becomes a 502.
            try { result = await workshop.AddAsync(body.Input ?? "", ct); }
            catch (ArgumentException e) { return ApiResults.Error(400, e.Message); }
            catch (HttpRequestException e) { return ApiResults.Error(502, "Steam Workshop injoignable : " + e.Message); }
            // The add is audited before any install starts, so if StartInstall fails the mods stay
            // added and the response is still a 400.
            audit.Write(ApiResults.UserId(principal), "workshop.add", string.Join(", ", result.Added), ApiResults.ClientIp(http));
            string? jobId = null;
            if (body.Install == true)
            {
                var (job, error) = workshop.StartInstall(result.Ids);
                if (job is null) return ApiResults.Error(400, error!);
                jobId = job.Id;
            }
            return Results.Ok(new { result, jobId });
        });

        workshop.MapPost("/install", (WorkshopIdsRequest body, WorkshopService workshop, AuditLog audit,
            ClaimsPrincipal principal, HttpContext http) =>
        {
            // A null Ids is passed on as an empty list, and StartInstall decides whether that is
            // an error.
            var (job, error) = workshop.StartInstall(body.Ids ?? []);
            if (job is null) return ApiResults.Error(400, error!);
            audit.Write(ApiResults.UserId(principal), "workshop.install", string.Join(", ", body.Ids!), ApiResults.ClientIp(http));
            return Results.Ok(new { jobId = job.Id });
        });

        workshop.MapDelete("/mods/{id:long}", (long id, WorkshopService workshop, AuditLog audit,
            ClaimsPrincipal principal, HttpContext http) =>
        {
            var error = workshop.Remove(id);
            // Only the exact "Mod introuvable." message maps to 404; every other removal error is
            // reported as a 409 conflict.
            if (error is not null) return ApiResults.Error(error == "Mod introuvable." ? 404 : 409, error);
            audit.Write(ApiResults.UserId(principal), "workshop.remove", id.ToString(), ApiResults.ClientIp(http));
            return Results.NoContent();
        });

        workshop.MapGet("/folder", (WorkshopLibrary library) =>
            Results.Ok(new { path = library.Dir, isDefault = library.IsDefault }));

        workshop.MapPut("/folder", (WorkshopDirRequest body, WorkshopLibrary library, ModStore mods, AuditLog audit,
            ClaimsPrincipal principal, HttpContext http) =>
        {
            // TrySetDir is told whether any mod is currently installed, so that it can take that
            // into account when deciding whether to allow the change.
            if (!library.TrySetDir(body.Path, mods.List().Any(m => m.IsInstalled), out var error))
                return ApiResults.Error(400, error);
            audit.Write(ApiResults.UserId(principal), "workshop.folder", library.Dir, ApiResults.ClientIp(http));
            return Results.Ok(new { path = library.Dir, isDefault = library.IsDefault });
        });

        workshop.MapGet("/settings", (WorkshopSettings settings) => Results.Ok(settings.Get()));

        workshop.MapPut("/settings", (WorkshopSettingsDto body, WorkshopSettings settings, AuditLog audit,
            ClaimsPrincipal principal, HttpContext http) =>
        {
            // Settings.Save returns an error message or null; on success the stored settings are
            // returned as they are after saving.
            var error = settings.Save(body);
            if (error is not null) return ApiResults.Error(400, error);
            audit.Write(ApiResults.UserId(principal), "workshop.settings", null, ApiResults.ClientIp(http));
            return Results.Ok(settings.Get());
        });

        // Dernier contrôle connu (null tant qu'aucun n'a eu lieu) ; POST en lance un.
        workshop.MapGet("/check", (WorkshopUpdater updater) => Results.Ok(updater.LastCheck));

        workshop.MapPost("/check", async (WorkshopUpdater updater, CancellationToken ct) =>
        {
            try { return Results.Ok(await updater.CheckAsync(ct)); }
            catch (HttpRequestException e) { return ApiResults.Error(502, "Steam Workshop injoignable : " + e.Message); }
        });

        // Server = true : met DayZ à jour ; sinon les mods demandés (par défaut ceux qui ont une mise à jour).
        workshop.MapPost("/update", (WorkshopUpdateRequest body, WorkshopUpdater updater, ModStore mods,
            JobManager jobs, AuditLog audit, ClaimsPrincipal principal, HttpContext http) =>
        {
            var server = body.Server == true;
            // A null Ids means every mod flagged UpdateAvailable, while an explicit empty list
            // stays empty and is refused unless Server is true.
            var ids = body.Ids ?? mods.List().Where(m => m.UpdateAvailable).Select(m => m.Id).ToList();
            if (!server && ids.Count == 0) return ApiResults.Error(400, "Aucun mod à mettre à jour.");
            var job = jobs.Start("workshop-update", server ? "Mise à jour du serveur DayZ" : "Mise à jour des mods",
                async (job, ct) =>
                {
                    // A non-null error marks the job Failed with the message; the job may run for
                    // up to four hours.
                    var error = server ? await updater.UpdateServerAsync(job.Log, ct) : await updater.UpdateModsAsync(ids, job.Log, ct);
                    if (error is not null) job.Finish(JobState.Failed, "update", error);
                }, maxDuration: TimeSpan.FromHours(4));
            audit.Write(ApiResults.UserId(principal), "workshop.update", server ? "serveur" : string.Join(", ", ids), ApiResults.ClientIp(http));
            return Results.Ok(new { jobId = job.Id });
        });

        api.MapGet("/instances/{id:long}/mods", (long id, InstanceStore store, InstanceAccess access, ModStore mods,
            ClaimsPrincipal principal) =>
        {
            // Guard returns null when access is allowed, and otherwise the error result to send
            // back.
            var guard = InstanceEndpoints.Guard(id, "instance.config", principal, store, access, out _);
            return guard ?? Results.Ok(mods.ForInstance(id));
        });

        api.MapPut("/instances/{id:long}/mods", (long id, InstanceModsRequest body, InstanceStore store, InstanceAccess access,
            ModStore mods, AuditLog audit, ClaimsPrincipal principal, HttpContext http) =>
        {
            var guard = InstanceEndpoints.Guard(id, "instance.config", principal, store, access, out var instance);
            if (guard is not null) return guard;
            // DistinctBy keeps the first entry for each ModId, so [(7,false),(7,true)] becomes
            // [(7,false)].
            var wanted = (body.Mods ?? []).DistinctBy(m => m.ModId).ToList();
            // Every id must exist in the library before the instance's list is replaced, so an
            // unknown id changes nothing.
            if (wanted.Any(m => mods.Get(m.ModId) is null))
                return ApiResults.Error(400, "Mod inconnu dans la bibliothèque.");
            mods.ReplaceForInstance(id, wanted.Select(m => (m.ModId, m.ServerOnly)).ToList());
            audit.Write(ApiResults.UserId(principal), "instance.mods", $"{instance!.Name} ({wanted.Count} mod(s))", ApiResults.ClientIp(http));
            return Results.Ok(mods.ForInstance(id));
        });
    }
}
