/*
 * Maps the backup HTTP API onto three route groups with different authorization: the
 * panel.settings policy for the backup folder, the admin policy for listing every backup and
 * cloning, and plain authentication for per-instance routes, which are then checked by
 * InstanceEndpoints.Guard or GuardBackup. Mutating handlers follow one order: authorize, load the
 * record or instance, call BackupService, turn a failure into an error status, write an AuditLog
 * entry only on success, then respond. Backup, clone and restore reply with the id of the job
 * BackupService starts. Backups leave the API only through the ToDto projection.
 */
using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Backups;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Api;

/// <summary>
/// Sauvegardes & clonage. Trois périmètres, trois autorisations :
/// <list type="bullet">
/// <item><c>/api/backups/settings</c> (panel.settings) : le dossier de sauvegardes ;</item>
/// <item><c>/api/backups</c> (admin) : lister toutes les sauvegardes &amp; cloner ;</item>
/// <item><c>/api/instances/{id}/backups</c> : sauvegarder, lister &amp; déposer une sauvegarde d'instance ;</item>
/// <item><c>/api/backups/{id}</c> : restaurer, supprimer &amp; télécharger une sauvegarde.</item>
/// </list>
/// </summary>
public static class BackupEndpoints
{
    public static void MapBackupEndpoints(this WebApplication app)
    {
        // Both groups share the /api/backups prefix; each route's policy depends on the group it
        // is mapped on, not on its path.
        var admin = app.MapGroup("/api/backups").RequireAuthorization("admin");
        var settings = app.MapGroup("/api/backups").RequireAuthorization(AuthPolicies.For("panel.settings"));
        // Only authentication is required here; per-instance rights are enforced inside each
        // handler.
        var instanceAuthed = app.MapGroup("/api").RequireAuthorization();

        settings.MapGet("/settings", (BackupSettings settings, BackupService backups) =>
        {
            backups.List();
            return Results.Ok(settings.Describe());
        });
        settings.MapPut("/settings", (BackupFolderRequest body, BackupSettings settings,
            BackupService backups, AuditLog audit, System.Security.Claims.ClaimsPrincipal principal, HttpContext http) =>
        {
            // An invalid folder returns 400 with the message from TrySet, and nothing is audited.
            if (!settings.TrySet(body.Folder, out var error))
            {
                return ApiResults.Error(400, error!);
            }
            // Logs settings.Folder, the value after TrySet accepted it, not the raw request text.
            audit.Write(ApiResults.UserId(principal), "backup.folder", settings.Folder, ApiResults.ClientIp(http));
            backups.List();
            return Results.Ok(settings.Describe());
        });

        // Unlike the instance-scoped list, each item carries a real instanceExists flag, so
        // orphaned backups can be spotted.
        admin.MapGet("", (BackupService backups) => Results.Ok(backups.List()
            .Select(b => ToDto(b, backups.InstanceExists(b)))));

        admin.MapPost("/{id:long}/clone", (long id, BackupCloneRequest body, BackupStore store, BackupService backups,
            AuditLog audit, System.Security.Claims.ClaimsPrincipal principal, HttpContext http) =>
        {
            var record = store.Get(id);
            if (record is null)
            {
                return NotFoundBackup();
            }
            // StartClone returns either a job or an error message; a null job means the error is
            // set.
            var (job, error) = backups.StartClone(record, body.Name, body.Path);
            if (job is null)
            {
                return ApiResults.Error(400, error!);
            }
            // Audit detail reads like "backup.zip -> NewName".
            audit.Write(ApiResults.UserId(principal), "backup.clone", record.FileName + " -> " + body.Name, ApiResults.ClientIp(http));
            return Results.Ok(new { job = job.Id });
        });

        instanceAuthed.MapGet("/instances/{id:long}/backups", (long id, InstanceStore instances, InstanceAccess access,
            BackupService backups, System.Security.Claims.ClaimsPrincipal principal) =>
        {
            // Guard returns null when access is granted, otherwise the error response to send.
            var guard = InstanceEndpoints.Guard(id, "instance.backup", principal, instances, access, out _);
            // ToDto's instanceExists defaults to true, which holds because Guard has just found
            // the instance.
            return guard ?? Results.Ok(backups.List(id).Select(b => ToDto(b)));
        });

        instanceAuthed.MapPost("/instances/{id:long}/backups", (long id, BackupCreateRequest body, InstanceStore instances,
            InstanceAccess access, BackupService backups, AuditLog audit, System.Security.Claims.ClaimsPrincipal principal, HttpContext http) =>
        {
            var guard = InstanceEndpoints.Guard(id, "instance.backup", principal, instances, access, out var instance);
            if (guard is not null)
            {
                return guard;
            }
            // WarnSeconds falls back to 30 when omitted; a refused start becomes 409 Conflict.
            var (job, error) = backups.StartBackup(instance!, body.Label, body.WarnSeconds ?? 30);
            if (job is null)
            {
                return ApiResults.Error(409, error!);
            }
            audit.Write(ApiResults.UserId(principal), "backup.create", instance!.Name, ApiResults.ClientIp(http));
            return Results.Ok(new { job = job.Id });
        });

        instanceAuthed.MapPost("/backups/{id:long}/restore", (long id, BackupRestoreRequest body, BackupStore store,
            InstanceStore instances, InstanceAccess access, BackupService backups, AuditLog audit,
            System.Security.Claims.ClaimsPrincipal principal, HttpContext http) =>
        {
            // GuardBackup can succeed with a null instance when an admin targets a backup whose
            // instance was deleted.
            var guard = GuardBackup(id, "instance.backup_manage", principal, store, instances, access, out var record, out var instance);
            if (guard is not null)
            {
                return guard;
            }
            // Restoring needs a target instance, so an orphaned backup gets 409 and the client is
            // pointed to cloning.
            if (instance is null)
            {
                return ApiResults.Error(409, "L'instance de cette sauvegarde n'existe plus : crée une nouvelle instance avec « Cloner ».");
            }
            // Scope falls back to "all"; the same fallback is repeated in the audit text below.
            var (job, error) = backups.StartRestore(record!, instance, body.Scope ?? "all", body.WarnSeconds ?? 30);
            if (job is null)
            {
                return ApiResults.Error(409, error!);
            }
            audit.Write(ApiResults.UserId(principal), "backup.restore", $"{instance.Name} <- {record!.FileName} ({body.Scope ?? "all"})", ApiResults.ClientIp(http));
            return Results.Ok(new { job = job.Id });
        });

        instanceAuthed.MapDelete("/backups/{id:long}", (long id, BackupStore store, InstanceStore instances, InstanceAccess access,
            BackupService backups, AuditLog audit, System.Security.Claims.ClaimsPrincipal principal, HttpContext http) =>
        {
            // The instance is discarded, so an admin can delete an orphaned backup.
            var guard = GuardBackup(id, "instance.backup_manage", principal, store, instances, access, out var record, out _);
            if (guard is not null)
            {
                return guard;
            }
            // Delete returns null on success or an error message, which becomes 409.
            var error = backups.Delete(record!);
            if (error is not null)
            {
                return ApiResults.Error(409, error);
            }
            audit.Write(ApiResults.UserId(principal), "backup.delete", record!.FileName, ApiResults.ClientIp(http));
            return Results.NoContent();
        });

        // Téléchargement direct d'un fichier de sauvegarde (même habilitation que restore/delete).
        instanceAuthed.MapGet("/backups/{id:long}/download", (long id, BackupStore store, InstanceStore instances, InstanceAccess access,
            BackupService backups, AuditLog audit, System.Security.Claims.ClaimsPrincipal principal, HttpContext http) =>
        {
            var guard = GuardBackup(id, "instance.backup_manage", principal, store, instances, access, out var record, out _);
            if (guard is not null)
            {
                return guard;
            }
            // The record can outlive its file on disk, so existence is checked before auditing or
            // streaming.
            var path = backups.PathOf(record!);
            if (!System.IO.File.Exists(path))
            {
                return ApiResults.Error(404, "Le fichier de cette sauvegarde est introuvable.");
            }
            audit.Write(ApiResults.UserId(principal), "backup.download", record!.FileName, ApiResults.ClientIp(http));
            // Opened read-only with FileShare.Read so other readers are not blocked; range
            // processing lets clients resume or fetch part of the archive.
            return Results.File(new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                    System.IO.FileShare.Read, 81920, System.IO.FileOptions.SequentialScan),
                "application/zip", record.FileName, enableRangeProcessing: true);
        });

        // Dépôt d'une sauvegarde par morceaux (en-têtes X-Upload-Id, X-Upload-Total, X-Upload-Offset).
        instanceAuthed.MapPost("/instances/{id:long}/backups/upload", async (long id, HttpRequest request,
            InstanceStore instances, InstanceAccess access, BackupService backups, AuditLog audit,
            System.Security.Claims.ClaimsPrincipal principal, HttpContext http) =>
        {
            var guard = InstanceEndpoints.Guard(id, "instance.backup_manage", principal, instances, access, out var instance);
            if (guard is not null)
            {
                return guard;
            }
            // Total and offset must both parse as long, otherwise 400 before any body is read.
            if (!long.TryParse(request.Headers["X-Upload-Total"], out var total)
                || !long.TryParse(request.Headers["X-Upload-Offset"], out var offset))
            {
                return ApiResults.Error(400, "En-têtes d'envoi manquants.");
            }
            // The request's abort token is passed so a dropped connection cancels receiving the
            // chunk.
            var result = await backups.ReceiveChunkAsync(instance!,
                request.Headers["X-Upload-Id"].ToString(), total, offset,
                request.Body, http.RequestAborted);
            if (result.Error is not null)
            {
                // Errors use the status chosen by BackupService and include the received count so
                // the client can see how far the server got.
                return Results.Json(new { error = result.Error, received = result.Received }, statusCode: result.Status);
            }
            // Only the final chunk, which completes the backup, is audited; Done is expected to
            // come with a non-null Backup.
            if (result.Done)
            {
                audit.Write(ApiResults.UserId(principal), "backup.upload", instance!.Name + "/" + result.Backup!.FileName,
                    ApiResults.ClientIp(http));
            }
            // Intermediate chunks answer with backup null and the running received count.
            return Results.Ok(new { done = result.Done, received = result.Received, backup = result.Backup is null ? null : ToDto(result.Backup) });
        });
    }

    /// <summary>
    /// Charge une sauvegarde et contrôle les droits de son instance. Une sauvegarde dont
    /// l'instance n'existe plus n'appartient plus à personne : seul un administrateur peut la gérer.
    /// </summary>
    private static IResult? GuardBackup(long id, string permission, System.Security.Claims.ClaimsPrincipal principal,
        BackupStore store, InstanceStore instances, InstanceAccess access, out BackupRecord? backup, out Instance? instance)
    {
        // Both out values are assigned before any early return, so callers get the record even
        // when access is refused.
        var record = store.Get(id);
        backup = record;
        instance = record?.InstanceId is { } instanceId ? instances.Get(instanceId) : null;
        if (record is null)
        {
            return NotFoundBackup();
        }
        // A backup without a live instance belongs to no one: admins pass, others get 404 rather
        // than 403, hiding that it exists.
        if (instance is null)
        {
            return InstanceAccess.IsAdmin(principal) ? null : NotFoundBackup();
        }
        // Otherwise the usual instance permission check applies, using the backup's instance id.
        return InstanceEndpoints.Guard(instance.Id, permission, principal, instances, access, out _);
    }

    /// <summary>
    /// Shared by the clone route and GuardBackup so every missing-backup case returns the same 404
    /// message.
    /// </summary>
    private static IResult NotFoundBackup() => ApiResults.Error(404, "Sauvegarde introuvable.");

    /// <summary>
    /// Anonymous projection returned to clients; the file name is exposed under "file".
    /// </summary>
    private static object ToDto(BackupRecord b, bool instanceExists = true) => new
    {
        id = b.Id,
        instanceId = b.InstanceId,
        instanceName = b.InstanceName,
        instanceExists,
        kind = b.Kind,
        label = b.Label,
        map = b.Map,
        createdAt = b.CreatedAt,
        sizeBytes = b.SizeBytes,
        file = b.FileName,
        categories = b.Categories
    };
}
