using System.Text.Json;

namespace BRANEREL.GamePanel.Instances;

/// <summary>
/// Synchronisation d'une instance avec le serveur maître :
/// - fichiers d'au moins 1 Mo, sur le même disque : liens durs (aucun espace disque) ;
/// - plus petits fichiers, autre disque, ou fichiers des dossiers conservés (ex. la whitelist) : copiés ;
/// - fichier d'un dossier conservé déjà présent : jamais remplacé ;
/// - copie modifiée localement depuis la dernière synchro : gardée, jamais remplacée ;
/// - copie intacte mais différente du maître : remplacée, l'ancien exemplaire étant sauvegardé s'il fait au plus 8 Mo.
/// </summary>
public static class InstanceFiles
{
    public const string Marker = ".branerel-instance";
    public const string ManifestName = ".branerel-sync.json";
    private const string BackupFolder = ".branerel-sync";

    /// <summary>À partir d'1 Mo, sur le même disque que le maître, les fichiers sont liés plutôt que copiés.</summary>
    internal const long LinkMinBytes = 1024 * 1024;

    /// <summary>Au-delà, l'ancien exemplaire d'un fichier remplacé n'est pas sauvegardé.</summary>
    private const long BackupMaxBytes = 8 * 1024 * 1024;

    private const string VersionName = ".branerel-sync-version";

    /// <summary>Trace, pour chaque fichier copié, ce qui a été rendu et d'après quel fichier du maître.</summary>
    public sealed class SyncManifest
    {
        /// <summary>File version du serveur maître quand l'instance est à jour.</summary>
        public string? MasterVersion { get; set; }

        /// <summary>copie : (longueur de la copie, date UTC de la copie, longueur du maître, date UTC du maître).</summary>
        public Dictionary<string, long[]> Copies { get; set; } = [];
    }

    /// <summary>
    /// Returns null if the manifest is missing, unreadable or not valid JSON. Sync then starts from
    /// an empty manifest, and no copy is recognised as locally modified.
    /// </summary>
    public static SyncManifest? ReadManifest(string instanceDir)
    {
        try
        {
            var file = Path.Combine(instanceDir, ManifestName);
            if (!File.Exists(file)) return null;
            return JsonSerializer.Deserialize<SyncManifest>(File.ReadAllText(file));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null; // pas de manifeste : la synchro se fera sans filet
        }
    }

    private static void WriteManifest(string instanceDir, SyncManifest manifest)
    {
        var file = Path.Combine(instanceDir, ManifestName);
        var tmp = file + ".branerel-tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(manifest));
        File.Move(tmp, file, overwrite: true);
        // Le repère de version en clair, lu par IsBehind sans rouvrir le manifeste.
        if (manifest.MasterVersion is { Length: > 0 } version)
            File.WriteAllText(Path.Combine(instanceDir, VersionName), version);
    }

    /// <summary>
    /// L'instance est en retard si son repère de version est absent ou diffère de celle du maître.
    /// </summary>
    public static bool IsBehind(string instanceDir, string? masterVersion)
    {
        // Without a master version there is nothing to compare against, so the instance is never
        // reported as behind.
        if (string.IsNullOrEmpty(masterVersion)) return false;
        try
        {
            var file = Path.Combine(instanceDir, VersionName);
            return !File.Exists(file) || File.ReadAllText(file).Trim() != masterVersion;
        }
        catch (IOException)
        {
            return false; // repère illisible : considérée à jour
        }
    }

    public static SyncResult Sync(string master, string dest, IReadOnlyList<string> skipTop,
        IReadOnlyList<string> keep, string? masterVersion, Action<string> log, Action<double> progress, CancellationToken ct)
    {
        // masterVersion : la version du jeu de ce serveur maître, notée dans l'instance
        // quand tout a été mis à jour, pour que IsBehind sache si elle est en retard.
        var files = Directory.EnumerateFiles(master, "*", SearchOption.AllDirectories)
            .Select(f => (Full: f, Rel: Path.GetRelativePath(master, f)))
            .Where(f => !skipTop.Any(s => IsUnder(f.Rel, s))).ToList();

        // Hard links only work within one volume. Comparing path roots ("C:\" against "D:\")
        // decides whether linking is tried at all.
        var sameDisk = string.Equals(Path.GetPathRoot(master), Path.GetPathRoot(dest), StringComparison.OrdinalIgnoreCase);
        log(sameDisk
            ? $"{files.Count} fichiers : les gros fichiers seront des liens (aucun espace en plus)."
            : $"{files.Count} fichiers : le dossier est sur un autre disque que le serveur maître, tout sera copié (plus long, plus lourd).");

        var manifest = ReadManifest(dest);
        manifest ??= new SyncManifest();

        // The stamp "yyyyMMdd-HHmmss" sorts chronologically as text, which PruneBackups relies on.
        var backups = Path.Combine(dest, BackupFolder, "replaced-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        int linked = 0, copied = 0, skipped = 0, updated = 0, done = 0, failed = 0;
        long bytes = 0;
        var kept = new List<string>();

        foreach (var (full, rel) in files)
        {
            ct.ThrowIfCancellationRequested();
            var target = Path.Combine(dest, rel);
            var src = new FileInfo(full);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                var keeping = keep.Any(k => IsUnder(rel, k));
                // Files in kept folders are always copied, never linked, so an edit in the
                // instance cannot reach the master through shared bytes.
                var copy = !sameDisk || src.Length < LinkMinBytes || keeping;

                if (File.Exists(target))
                {
                    var existing = new FileInfo(target);
                    // A file's identity is its length plus its UTC write time. CopyWithDate stamps
                    // the master's time on each copy so that an untouched copy matches.
                    var unchanged = existing.Length == src.Length && existing.LastWriteTimeUtc == src.LastWriteTimeUtc;

                    // Dossier conservé tel quel (ex. la whitelist, si le maître en a une différente)
                    // ou fichier déjà identique : on ne touche à rien.
                    if (keeping || unchanged)
                    {
                        // Only copies are recorded. A matching link is the master file itself and
                        // needs no entry.
                        if (unchanged && copy) Record(manifest, rel, existing, src);
                        skipped++;
                        Report(++done, files.Count, progress);
                        continue;
                    }

                    if (copy)
                    {
                        // Copie modifiée localement depuis la dernière synchro : gardée.
                        // Signalée seulement si le maître a changé lui aussi.
                        if (manifest.Copies.TryGetValue(rel, out var rec) && !Matches(existing, rec[0], rec[1]))
                        {
                            // rec[2] and rec[3] describe the master at that time. If the master
                            // still matches them, keeping the local copy hides no update, so it is
                            // not reported.
                            if (!Matches(src, rec[2], rec[3]))
                                kept.Add(rel);
                            skipped++;
                            Report(++done, files.Count, progress);
                            continue;
                        }

                        // Copie intacte mais périmée : l'ancien exemplaire est mis de côté, puis remplacé.
                        if (existing.Length <= BackupMaxBytes)
                        {
                            var backup = Path.Combine(backups, rel);
                            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                            File.Copy(target, backup, overwrite: true);
                        }
                        // CopyWithDate copies without overwrite, so the target must be removed
                        // first.
                        File.Delete(target);
                        CopyWithDate(full, target, src);
                        Record(manifest, rel, new FileInfo(target), src);
                        updated++;
                        bytes += src.Length;
                        Report(++done, files.Count, progress);
                        continue;
                    }

                    // Lien cassé (fichier remplacé par un éditeur) ou écrasé : on remet le lien.
                    File.Delete(target);
                }

                // If the link cannot be created, the file falls back to a copy and is recorded
                // like one.
                if (!copy && HardLinks.TryCreate(target, full))
                {
                    linked++;
                }
                else
                {
                    CopyWithDate(full, target, src);
                    Record(manifest, rel, new FileInfo(target), src);
                    copied++;
                    bytes += src.Length;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Fichier verrouillé par le serveur : on le signale (plus bas) et on continue.
                failed++;
                log.Invoke($"Impossible de mettre à jour {rel} : {ex.Message}");
            }
            Report(++done, files.Count, progress);
        }

        // Tant qu'un fichier n'a pas pu être mis à jour, la cible n'est pas considérée à jour.
        manifest.MasterVersion = failed == 0
            ? masterVersion
            : manifest.MasterVersion;
        // The manifest is written even when files failed, so copies made in this run are
        // recognised next time.
        WriteManifest(dest, manifest);
        PruneBackups(Path.Combine(dest, BackupFolder));
        log($"Terminé : {linked} liens, {copied} copies ({bytes / (1024 * 1024)} Mo), {updated} fichiers du jeu remplacés, {skipped} inchangés.");
        if (updated > 0) log($"Les anciens exemplaires des fichiers remplacés sont dans « {BackupFolder}\\{Path.GetFileName(backups)} ».");
        if (kept.Count > 0) log($"{kept.Count} fichier(s) que tu as modifiés ont aussi changé dans le serveur maître : les tiens sont gardés ({string.Join(", ", kept.Take(10))}{(kept.Count > 10 ? "…" : "")}).");
        // The exception comes only after the manifest and backups have been handled, so work
        // already done is not lost.
        if (failed > 0) throw new IOException($"{failed} fichier(s) n'ont pas pu être mis à jour (fichier ouvert par un programme ? arrête le serveur) : relance la mise à jour.");
        return new SyncResult(linked, copied, skipped, bytes, updated, kept);
    }

    /// <summary>
    /// Copie puis recolle la date de modification du maître — la longueur + la date sont l'identité d'une copie.
    /// </summary>
    private static void CopyWithDate(string source, string target, FileInfo info)
    {
        File.Copy(source, target);
        File.SetLastWriteTimeUtc(target, info.LastWriteTimeUtc);
    }

    private static void Record(SyncManifest manifest, string rel, FileInfo copy, FileInfo master)
        => manifest.Copies[rel] = [copy.Length, copy.LastWriteTimeUtc.Ticks, master.Length, master.LastWriteTimeUtc.Ticks];

    private static bool Matches(FileInfo file, long length, long ticks)
        => file.Length == length && file.LastWriteTimeUtc.Ticks == ticks;

    /// <summary>Garde les trois dernières itérations de sauvegarde : assez pour revenir en arrière, pas de quoi remplir un disque.</summary>
    private static void PruneBackups(string folder)
    {
        if (!Directory.Exists(folder)) return;
        // Folder names carry the timestamp, so text order is chronological. All but the three most
        // recent are deleted. One that cannot be deleted is left for a later run.
        foreach (var old in Directory.EnumerateDirectories(folder, "replaced-*").Order().SkipLast(3))
            try { Directory.Delete(old, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Matches the folder itself or anything beneath it: "mods" matches "mods\a.jar" but not
    /// "modsold\a.jar". Separators around the setting are ignored.
    /// </summary>
    private static bool IsUnder(string relative, string folder)
        => relative.Equals(folder.Trim('\\', '/'), StringComparison.OrdinalIgnoreCase)
           || relative.StartsWith(folder.Trim('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private static void Report(int done, int total, Action<double> progress)
    {
        // Reports every 50 files and on the last one. Math.Max avoids dividing by zero when the
        // master is empty.
        if (done % 50 == 0 || done == total) progress(100.0 * done / Math.Max(total, 1));
    }
}

public sealed record SyncResult(int Linked, int Copied, int Skipped, long CopiedBytes, int Updated = 0, IReadOnlyList<string>? Kept = null);
