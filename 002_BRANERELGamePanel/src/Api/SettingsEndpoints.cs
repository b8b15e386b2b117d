/*
 * Serves the panel settings (the servers root folder) and a folder picker that lists drives and
 * subfolders and creates folders on the host. The two route groups use separate authorization
 * policies. Client paths go through FolderRules.TryNormalize before any disk access, and the
 * folder list is capped at MaxFolders with a Truncated flag. Changes to the root and new folders
 * are written to the audit log.
 */
using System.Security.Claims;
using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Infrastructure;

namespace BRANEREL.GamePanel.Api;

public sealed record SettingsUpdate(string? ServersRoot);

/// <summary>
/// Réglages du panneau (dossier des serveurs) et sélecteur de dossiers partagé par les pages
/// Réglages, Steam et Workshop.
/// </summary>
public static class SettingsEndpoints
{
    /// <summary>Au-delà, le listage s'arrête et <c>Truncated</c> le signale.</summary>
    private const int MaxFolders = 500;

    public static void MapSettingsEndpoints(this WebApplication app)
    {
        var settings = app.MapGroup("/api/settings").RequireAuthorization(AuthPolicies.For("panel.settings"));
        var folders = app.MapGroup("/api/folders").RequireAuthorization(AuthPolicies.Folders);

        settings.MapGet("/", (PanelSettings settings) => Results.Ok(Describe(settings)));

        settings.MapPut("/", (SettingsUpdate body, PanelSettings settings, AuditLog audit,
            ClaimsPrincipal principal, HttpContext http) =>
        {
            // PanelSettings does the validation, and the audit entry records the value read back
            // from it after the change.
            if (!settings.TrySetServersRoot(body.ServersRoot, out var error))
                return ApiResults.Error(400, error);
            audit.Write(ApiResults.UserId(principal), "settings.servers_root", settings.ServersRoot, ApiResults.ClientIp(http));
            return Results.Ok(Describe(settings));
        });

        // Sans chemin : seulement les lecteurs. Avec un chemin : ses sous-dossiers.
        folders.MapGet("/", (string? path) =>
        {
            // Drives are read on every call, even when the path is then rejected, so every
            // successful listing includes the drive list.
            var drives = Drives();
            if (string.IsNullOrWhiteSpace(path))
                return Results.Ok(new BrowseResult("", null, drives, [], false));
            if (!FolderRules.TryNormalize(path, out var full, out var error))
                return ApiResults.Error(400, error);
            if (!Directory.Exists(full))
                return ApiResults.Error(404, "Dossier introuvable.");
            // One entry beyond MaxFolders is read so truncation is detected without walking a
            // whole large folder: with 600 subfolders, 501 are read, 500 are returned and
            // Truncated is true. Enumeration is lazy, so read errors surface inside this try.
            try
            {
                // Default options skip hidden/system folders and those we cannot read.
                var found = Directory.EnumerateDirectories(full, "*", new EnumerationOptions())
                    .Take(MaxFolders + 1).ToList();
                // Sorting happens after the cut, so a truncated list holds the first folders
                // enumerated, put in case-insensitive name order, not the alphabetically first
                // ones.
                var list = found.Take(MaxFolders)
                    .Select(d => new FolderEntry(Path.GetFileName(d), d))
                    .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
                // At a root, GetParent returns null, so Parent is null and the UI has no level to
                // go up to.
                return Results.Ok(new BrowseResult(full, Directory.GetParent(full)?.FullName, drives, list,
                    found.Count > MaxFolders));
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException)
            {
                return ApiResults.Error(403, "Impossible de lire ce dossier : " + e.Message);
            }
        });

        folders.MapPost("/", (MkdirRequest body, AuditLog audit, ClaimsPrincipal principal, HttpContext http) =>
        {
            if (!FolderRules.TryNormalize(body.Parent ?? "", out var parent, out var error))
                return ApiResults.Error(400, error);
            if (!Directory.Exists(parent))
                return ApiResults.Error(404, "Dossier introuvable.");
            var name = body.Name?.Trim() ?? "";
            // Slash, backslash and colon are rejected explicitly because on Linux the invalid-name
            // set lacks backslash and colon, and the name must not reach into another folder; "."
            // and ".." are refused for the same reason.
            if (name.Length == 0 || name is "." or ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || name.IndexOfAny(['\\', '/', ':']) >= 0)
                return ApiResults.Error(400, "Nom de dossier invalide.");
            var full = Path.Combine(parent, name);
            // An existing file with that name also counts as a conflict, because the directory
            // could not be created over it.
            if (Directory.Exists(full) || File.Exists(full))
                return ApiResults.Error(409, "Ce dossier existe déjà.");
            try { Directory.CreateDirectory(full); }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException)
            {
                return ApiResults.Error(403, "Impossible de créer ce dossier : " + e.Message);
            }
            // The audit entry is written only after the folder has been created.
            audit.Write(ApiResults.UserId(principal), "folder.create", full, ApiResults.ClientIp(http));
            return Results.Ok(new FolderEntry(name, full));
        });
    }

    private static object Describe(PanelSettings settings) => new { serversRoot = settings.ServersRoot };

    /// <summary>Lecteurs prêts (sous Linux : « / » et les points de montage de disques).</summary>
    private static List<DriveEntry> Drives()
    {
        var list = new List<DriveEntry>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // Only ready fixed, removable or network drives are kept; each drive has its own
                // try, so one that fails while being read is skipped without losing the others.
                if (d is not { IsReady: true, DriveType: DriveType.Fixed or DriveType.Removable or DriveType.Network })
                    continue;
                list.Add(new DriveEntry(d.Name, d.RootDirectory.FullName, d.VolumeLabel, d.TotalSize, d.AvailableFreeSpace));
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException) { }
        }
        return list;
    }
}
