using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using BRANEREL.GamePanel.Api;
using BRANEREL.GamePanel.Games;
using BRANEREL.GamePanel.Instances;
using BRANEREL.GamePanel.Jobs;
using BRANEREL.GamePanel.Workshop;

namespace BRANEREL.GamePanel.Backups;

/// <summary>
/// Porte les deux opérations : <em>sauvegarder</em> (instance → archive) et <em>restaurer</em>
/// (archive → instance, ou création d'une nouvelle instance à partir d'une archive).
///
/// Le serveur est arrêté pendant l'opération (après une annonce aux joueurs connectés), puis
/// redémarré à la fin s'il tournait. L'instance est verrouillée le temps de l'opération : une
/// autre opération sur elle est refusée jusqu'à ce qu'elle soit terminée.
///
/// <para>Pour restaurer, on produit d'abord une sauvegarde de sécurité de l'état actuel : une
/// restauration est la seule opération qui peut faire du mal sans retour en arrière.</para>
/// </summary>
public sealed partial class BackupService
{
    private readonly BackupStore _store;
    private readonly BackupSettings _settings;
    private readonly InstanceStore _instances;
    private readonly InstanceSupervisor _supervisor;
    private readonly InstanceLocks _locks;
    private readonly JobManager _jobs;
    private readonly ModStore _mods;
    private readonly GameServerService _servers;
    private readonly Ftp.FtpServer _ftp;
    private readonly ILogger<BackupService> _logger;

    private readonly object _reconcileGate = new();

    /// <summary>Un verrou par envoi en cours, pour éviter que deux morceaux concurrents écrivent
    /// dans le même fichier.</summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _uploadGates = new(StringComparer.Ordinal);

    /// <summary>Taille maximale d'une sauvegarde envoyée : 50 Go.</summary>
    public const long MaxUploadBytes = 50L * 1024 * 1024 * 1024;

    /// <summary>Marge gardée libre sur le dossier des sauvegardes quand on vérifie la place.</summary>
    private const long SpaceMargin = 512L * 1024 * 1024;

    /// <summary>Plafond d'une sauvegarde ou d'une restauration : ces opérations attendent l'arrêt du
    /// serveur, puis archivent ou extraient de nombreux fichiers.</summary>
    private static readonly TimeSpan LongJob = TimeSpan.FromHours(8);

    /// <summary>Un envoi interrompu depuis plus longtemps est jeté : il ne reviendra pas.</summary>
    private static readonly TimeSpan StaleUpload = TimeSpan.FromHours(24);

    public BackupService(
        BackupStore store, BackupSettings settings, InstanceStore instances,
        InstanceSupervisor supervisor, InstanceLocks locks, JobManager jobs,
        ModStore mods, GameServerService servers, Ftp.FtpServer ftp, ILogger<BackupService> logger)
    {
        _store = store;
        _settings = settings;
        _instances = instances;
        _supervisor = supervisor;
        _locks = locks;
        _jobs = jobs;
        _mods = mods;
        _servers = servers;
        _ftp = ftp;
        _logger = logger;
    }

    /// <summary>Chemin complet d'une sauvegarde, avec — défense en profondeur — la contrainte de
    /// rester dans le dossier des sauvegardes.</summary>
    public string PathOf(BackupRecord backup) =>
        Path.Combine(_settings.Folder, Path.GetFileName(backup.FileName));

    /// <summary>Vrai si l'instance d'origine existe encore (pour dire si une restauration se fera
    /// sur place ou en recréant l'instance).</summary>
    public bool InstanceExists(BackupRecord backup) =>
        backup.InstanceId is { } id && _instances.Get(id) is not null;

    // -------- Consultation --------

    public IReadOnlyList<BackupRecord> List(long? instanceId = null)
    {
        // Every listing first brings the store into line with the folder contents.
        Reconcile();
        return _store.List(instanceId);
    }

    /// <summary>Remet la base dans l'état du dossier : enregistre les dépôts manuels, retire les
    /// sauvegardes dont le fichier a été supprimé à la main, jette les envois abandonnés.</summary>
    private void Reconcile()
    {
        // Serialises reconciliation so two listings can't register the same new file twice.
        lock (_reconcileGate)
        {
            var folder = _settings.Folder;
            // Keyed by bare file name, case-insensitively, to match BackupRecord.FileName. A
            // missing folder counts as empty, so every record becomes an orphan.
            var files = Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "*.zip", SearchOption.TopDirectoryOnly)
                    .ToDictionary(f => Path.GetFileName(f), f => f, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var known = _store.List();
            // Records whose zip is no longer in the folder are removed from the store.
            foreach (var orphan in known.Where(r => !files.ContainsKey(r.FileName)))
            {
                _store.Delete(orphan.Id);
            }

            var knownNames = known.Select(r => r.FileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, file) in files.Where(f => !knownNames.Contains(f.Key)))
            {
                var manifest = BackupArchive.ReadManifest(file, out _);
                // An archive whose manifest can't be read is left in the folder unregistered and
                // is tried again on the next listing.
                if (manifest is null)
                {
                    continue;
                }

                var instance = _instances.Get(manifest.Instance.Id);
                // The archive is attached to an instance only if both the id and the name match.
                // If the id was reused by another instance, the record stays unowned.
                var owner = instance is not null
                            && instance.Name.Equals(manifest.Instance.Name, StringComparison.OrdinalIgnoreCase)
                    ? instance
                    : null;
                _store.Insert(new BackupRecord(
                    0, name, owner?.Id,
                    manifest.Instance.Name,
                    manifest.Kind == "safety" ? "safety" : "manual",
                    manifest.Label, manifest.Instance.Map,
                    manifest.CreatedAt, new FileInfo(file).Length, manifest.Categories));
            }

            // Les envois abandonnés ne traînent pas indéfiniment.
            var uploadsDir = Path.Combine(folder, ".uploads");
            if (Directory.Exists(uploadsDir))
            {
                // A part file untouched for more than 24 hours is deleted; active uploads keep
                // refreshing their write time.
                foreach (var part in Directory.EnumerateFiles(uploadsDir, "*.part")
                             .Where(p => DateTime.UtcNow - File.GetLastWriteTimeUtc(p) > StaleUpload))
                {
                    BackupArchive.TryDeleteFile(part);
                }
            }
        }
    }

    // -------- Sauvegarde --------

    /// <summary>Prépare et démarre une sauvegarde manuelle. Retourne la tâche ou le motif du
    /// refus (instance occupée, réglages invalides…).</summary>
    public (Job? Job, string? Error) StartBackup(Instance instance, string label, int warnSeconds)
    {
        var problem = _settings.Check();
        if (problem is not null)
        {
            return (null, problem);
        }

        if (!_locks.TryAcquire(instance.Id, "sauvegarde en cours", out var busy))
        {
            return (null, "Une opération est déjà en cours sur cette instance (" + busy + ").");
        }

        // The warning is clamped to 0–600 s, for example 900 becomes 600 and -5 becomes 0 (no
        // announcement).
        var warn = Math.Clamp(warnSeconds, 0, 600);
        try
        {
            var cleanLabel = CleanLabel(label);
            var job = _jobs.Start(
                $"backup-instance-{instance.Id}-{Guid.NewGuid():N}",
                "Sauvegarde de « " + instance.Name + " »",
                async (job, ct) =>
                {
                    string? result = null;
                    await RunWhileStoppedAsync(instance, warn, job, ct, async () =>
                    {
                        // CreateBackup is synchronous, so it runs on the thread pool to keep the
                        // job's async flow free.
                        var record = await Task.Run(() => CreateBackup(instance, "manual", cleanLabel,
                            job.Log, job.SetProgress, ct), ct);
                        job.Log($"Sauvegarde terminée : {record.FileName} ({BackupArchive.FormatBytes(record.SizeBytes)}).");
                        result = record.Id.ToString();
                    });
                    // Reached only if the operation did not throw; otherwise the exception escapes
                    // the job delegate.
                    job.Finish(JobState.Succeeded, result, null);
                },
                LongJob);
            return (job, null);
        }
        catch
        {
            // The lock is released here only if the job could not be started. Once it starts,
            // RunWhileStoppedAsync releases it when the job ends.
            _locks.Release(instance.Id);
            throw;
        }
    }

    /// <summary>Lit l'instance, choisit les fichiers, vérifie la place, puis archive avec le
    /// manifeste.</summary>
    private BackupRecord CreateBackup(Instance instance, string kind, string label,
        Action<string> log, Action<double> progress, CancellationToken ct)
    {
        var folder = _settings.Folder;
        Directory.CreateDirectory(folder);

        var game = GameCatalog.Get(instance.Game);
        var items = game.SelectForBackup(instance, _servers.MasterDir(game), out var shared);
        // An instance with nothing to archive fails the job instead of producing an empty archive.
        if (items.Count == 0)
        {
            throw new IOException("Aucun fichier à sauvegarder pour cette instance (elle n'a pas encore créé de partie ni de réglages).");
        }

        var stats = BackupArchive.Stats(items);
        var totalSize = items.Sum(i => i.Length);
        log($"{items.Count} fichiers à sauvegarder ({BackupArchive.FormatBytes(totalSize)} avant compression)"
            + (shared > 0 ? $", {shared} fichiers partagés avec le serveur maître ignorés." : "."));

        // The size checked is before compression, plus a 512 MiB margin. Example: 3 GiB of files
        // needs at least 3.5 GiB free.
        var free = new DriveInfo(folder).AvailableFreeSpace;
        if (free < totalSize + SpaceMargin)
        {
            throw new IOException($"Espace disque insuffisant dans le dossier des sauvegardes : {BackupArchive.FormatBytes(totalSize)} à archiver, {BackupArchive.FormatBytes(free)} libres.");
        }

        var createdAt = DateTime.UtcNow;
        var manifest = new BackupManifest(
            BackupArchive.Format, createdAt, SystemEndpoints.Version, kind, label,
            new BackupInstanceInfo(instance.Id, instance.Name, instance.Game, instance.Map,
                instance.MaxPlayers, instance.Hostname, instance.JoinPassword, instance.AdminPassword),
            _mods.ForInstance(instance.Id).Select(entry => (entry, mod: _mods.Get(entry.ModId)))
                .Where(x => x.mod is not null)
                .Select(x => new BackupModInfo(x.mod!.Id, x.mod.Title, x.mod.FolderName, x.entry.ServerOnly))
                .ToList(),
            stats, shared);

        // The file name uses local time, while the record and manifest keep createdAt in UTC.
        var baseName = UniqueFileName(folder,
            Slug(instance.Name) + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss")
            + (kind == "safety" ? "_securite" : ""));
        var size = BackupArchive.Create(Path.Combine(folder, baseName), manifest, items, progress, ct);
        return _store.Insert(new BackupRecord(
            0, baseName, instance.Id, instance.Name, kind, label, instance.Map,
            createdAt, size, stats));
    }

    // -------- Restauration --------

    /// <summary>Prépare et démarre une restauration sur une instance existante. Le serveur est
    /// arrêté pendant l'opération, puis redémarré s'il tournait.</summary>
    public (Job? Job, string? Error) StartRestore(BackupRecord backup, Instance instance, string scope, int warnSeconds)
    {
        var problem = _settings.Check();
        if (problem is not null)
        {
            return (null, problem);
        }

        if (!File.Exists(PathOf(backup)))
        {
            return (null, "Le fichier de cette sauvegarde est introuvable.");
        }

        var manifest = BackupArchive.ReadManifest(PathOf(backup), out var readError);
        if (manifest is null)
        {
            return (null, readError);
        }

        var categories = Categories(scope, manifest, out var scopeError);
        if (categories is null)
        {
            return (null, scopeError);
        }

        // La mission et la persistance désignent des fichiers liés à UNE carte précise : mélanger
        // la mission d'une carte avec la persistance d'une autre donnerait un serveur inconsistant.
        if ((categories.Contains(BackupCategory.Mission) || categories.Contains(BackupCategory.Persistence))
            && !manifest.Instance.Map.Equals(instance.Map, StringComparison.OrdinalIgnoreCase))
        {
            return (null, "Cette sauvegarde vient d'une instance sur une autre carte (" + manifest.Instance.Map
                          + ") : seule la configuration peut être restaurée ici.");
        }

        if (!_locks.TryAcquire(instance.Id, "restauration en cours", out var busy))
        {
            return (null, "Une opération est déjà en cours sur cette instance (" + busy + ").");
        }

        var warn = Math.Clamp(warnSeconds, 0, 600);
        var path = PathOf(backup);
        // With no label, the local creation time stands in for it in the safety backup's label.
        var shown = string.IsNullOrWhiteSpace(backup.Label)
            ? backup.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
            : backup.Label;
        try
        {
            var job = _jobs.Start(
                $"restore-instance-{instance.Id}-{Guid.NewGuid():N}",
                "Restauration de « " + instance.Name + " »",
                async (job, ct) =>
                {
                    await RunWhileStoppedAsync(instance, warn, job, ct, async () =>
                    {
                        // Sauvegarde de sécurité de l'état actuel d'abord : c'est ce qui permet de
                        // revenir, et c'est ce qui évite de perdre de vraies heures de jeu si la
                        // sauvegarde restaurée s'avère insuffisante.
                        job.Log("Sauvegarde de sécurité de l'état actuel…");
                        BackupRecord safety;
                        try
                        {
                            // The progress callback is dropped so the bar tracks the restore
                            // alone; it is reset to 0 once the safety archive exists.
                            safety = await Task.Run(() => CreateBackup(instance, "safety", "Avant la restauration de « " + shown + " »",
                                job.Log, _ => { }, ct), ct);
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            // At this point nothing has been extracted yet, so the message can
                            // truthfully say nothing was changed. Other exception types pass
                            // through unchanged.
                            throw new IOException("Sauvegarde de sécurité impossible, restauration annulée (rien n'a été modifié) : " + ex.Message);
                        }

                        job.Log($"Sécurité enregistrée : {safety.FileName}. Tu pourras revenir en arrière avec elle.");
                        job.Log("Restauration : " + string.Join(", ", categories.Select(BackupCategory.Label).Select(l => l.ToLowerInvariant())) + "…");
                        job.SetProgress(0);
                        var result = await Task.Run(() => BackupArchive.ExtractAndApply(path, manifest, instance.Path, categories,
                            instance.Id, job.Log, job.SetProgress, ct,
                            GameCatalog.Get(instance.Game)), ct);

                        // Panel state is reapplied only when config was among the restored
                        // categories.
                        if (categories.Contains(BackupCategory.Config))
                        {
                            ApplyConfigState(instance, manifest, applySettings: true, job.Log);
                        }

                        job.Log("Restauration terminée : " + string.Join(", ",
                            result.FilesByCategory.Select(f => $"{BackupCategory.Label(f.Key).ToLowerInvariant()} {f.Value} fichiers")) + ".");
                    });
                    job.Finish(JobState.Succeeded, "ok", null);
                },
                LongJob);
            return (job, null);
        }
        catch
        {
            _locks.Release(instance.Id);
            throw;
        }
    }

    /// <summary>Quelles parties restaurer pour le choix « tout / config seule / mission seule /
    /// persistance seule » : la liste des catégories, ou le motif du refus.</summary>
    private static List<string>? Categories(string scope, BackupManifest manifest, out string? error)
    {
        error = null;
        // Any scope other than the four listed values is rejected.
        var wanted = scope switch
        {
            "all" => BackupCategory.All.ToList(),
            "config" => new List<string> { BackupCategory.Config },
            "mission" => new List<string> { BackupCategory.Mission },
            "persistence" => new List<string> { BackupCategory.Persistence },
            _ => null,
        };
        if (wanted is null)
        {
            error = "Choix de restauration inconnu (all, config, mission, persistence).";
            return null;
        }

        // Only categories holding at least one file are kept. Example: "all" on an archive with
        // config only yields just ["config"].
        var available = wanted.Where(c => manifest.Categories.TryGetValue(c, out var s) && s.Files > 0).ToList();
        if (available.Count == 0)
        {
            error = scope == "all"
                ? "Cette sauvegarde est vide."
                : "Cette sauvegarde ne contient pas de " + BackupCategory.Label(scope).ToLowerInvariant() + ".";
            return null;
        }

        return available;
    }

    /// <summary>Arrête le serveur (avec l'annonce et le délai prévus), puis garantit qu'il est bien
    /// coupé.</summary>
    private async Task StopForOperationAsync(Instance instance, int warnSeconds, Action<string> log, CancellationToken ct)
    {
        var players = _supervisor.StatusOf(instance.Id).Players;
        // A null player count (status unknown) skips the announcement and the delay.
        if (warnSeconds > 0 && players is > 0)
        {
            log($"{players} joueur(s) connecté(s) : annonce dans le jeu, arrêt dans {warnSeconds} s…");
            var sent = await _supervisor.SayAllAsync(instance,
                $"Sauvegarde du serveur dans {warnSeconds} secondes : il va redémarrer.");
            if (!sent)
            {
                log("Annonce impossible (ce jeu ne le permet pas, ou le serveur ne répond pas).");
            }

            // Cancelling during the warning delay throws here, before the server is stopped.
            await Task.Delay(TimeSpan.FromSeconds(warnSeconds), ct);
        }

        log(GameCatalog.Get(instance.Game).GracefulStop
            ? "Arrêt propre du serveur (il enregistre sa partie)…"
            : "Arrêt du serveur…");
        // This is a non-forced stop. If the server is still running afterwards, the operation is
        // aborted rather than touching files in use.
        await _supervisor.StopAsync(instance.Id, force: false);
        if (_supervisor.IsRunning(instance.Id))
        {
            throw new IOException("Le serveur ne s'est pas arrêté : opération annulée.");
        }

        // A fixed 1.5 s pause after the stop, before the operation runs; it honours cancellation.
        await Task.Delay(1500, ct);
        log("Serveur arrêté.");
    }

    /// <summary>Réapplique l'état du panneau à partir d'un manifeste : hostname, mots de passe,
    /// nombre de joueurs (si <paramref name="applySettings"/>), configuration du jeu, liste de
    /// mods.</summary>
    private void ApplyConfigState(Instance instance, BackupManifest manifest, bool applySettings, Action<string> log)
    {
        // L'instance a pu changer pendant l'opération : on repart de la dernière version connue,
        // pas de l'instantané du début.
        var current = _instances.Get(instance.Id) ?? instance;
        var info = manifest.Instance;

        if (applySettings)
        {
            // Hostname/mots de passe affichés à l'écran donc texte libre du panneau : on ne les
            // prend pas d'une archive sans les revalider (IsSafeText), sinon elle permettrait
            // d'injecter des lignes arbitraires dans ces fichiers.
            var applicable = !string.IsNullOrWhiteSpace(info.Hostname)
                && GameServerService.IsSafeText(info.Hostname)
                && GameServerService.IsSafeText(info.JoinPassword ?? "")
                && !string.IsNullOrEmpty(info.AdminPassword) && GameServerService.IsSafeText(info.AdminPassword)
                && info.MaxPlayers >= 1 && info.MaxPlayers <= Math.Min(127, GameCatalog.Get(current.Game).MaxSlots);
            if (applicable)
            {
                // The record copy is updated, and current is reused below, so ApplyConfig sees the
                // restored values.
                current = current with
                {
                    Hostname = info.Hostname!,
                    JoinPassword = info.JoinPassword ?? "",
                    AdminPassword = info.AdminPassword!,
                    MaxPlayers = info.MaxPlayers,
                };
                _instances.Update(current);
            }
            else
            {
                log("Réglages du serveur de la sauvegarde ignorés (valeurs non valides) : ceux du panneau sont conservés.");
            }
        }

        // Runs even when the settings above were skipped or disabled, so the game files follow the
        // instance as stored.
        GameCatalog.Get(current.Game).ApplyConfig(current);

        if (!GameCatalog.Get(current.Game).SupportsMods)
        {
            return;
        }

        var restoredList = manifest.Mods.Where(m => _mods.Get(m.Id) is not null).ToList();
        // The instance's mod list is replaced, not merged. Mods missing from the library are
        // dropped and reported one by one.
        _mods.ReplaceForInstance(current.Id, restoredList.Select(m => (m.Id, m.ServerOnly)).ToList());
        foreach (var missing in manifest.Mods.Where(m => _mods.Get(m.Id) is null))
        {
            log($"Mod absent de la bibliothèque, non remis : « {missing.Title} » ({missing.Id}). Ajoute-le depuis la page Workshop.");
        }

        if (manifest.Mods.Count > 0)
        {
            log($"Liste des mods remise : {restoredList.Count} sur {manifest.Mods.Count}.");
        }
    }

    // -------- Clonage --------

    /// <summary>Crée une instance (le même moteur de création que le bouton « Installer une
    /// nouvelle instance ») puis y déverse le contenu de la sauvegarde. L'instance est créée au
    /// chemin donné, jamais à celui de l'instance d'origine, et les réglages du serveur de la
    /// sauvegarde ne lui sont pas réappliqués.</summary>
    public (Job? Job, string? Error) StartClone(BackupRecord backup, string name, string path)
    {
        var file = PathOf(backup);
        if (!File.Exists(file))
        {
            return (null, "Le fichier de cette sauvegarde est introuvable.");
        }

        var manifest = BackupArchive.ReadManifest(file, out var readError);
        if (manifest is null)
        {
            return (null, readError);
        }

        // A clone always takes every category present in the archive.
        var categories = Categories("all", manifest, out var scopeError);
        if (categories is null)
        {
            return (null, scopeError);
        }

        var info = manifest.Instance;
        var request = new CreateInstanceRequest(name, info.Map,
            info.MaxPlayers, info.Hostname, info.JoinPassword, path,
            Game: info.Game);
        var game = GameCatalog.Get(info.Game);

        return _servers.StartCreate(
            request,
            afterProvision: async (created, job, ct) =>
            {
                job.Log("Remise en place de la sauvegarde dans la nouvelle instance…");
                job.SetProgress(0);
                var result = await Task.Run(() => BackupArchive.ExtractAndApply(file, manifest, created.Path,
                    categories, created.Id, job.Log, job.SetProgress, ct, game), ct);
                // No settings are applied here, because the creation request already carried the
                // manifest's map, slots, hostname and join password.
                ApplyConfigState(created, manifest, applySettings: false, job.Log);
                job.Log("Contenu restauré : " + string.Join(", ",
                    result.FilesByCategory.Select(f => $"{BackupCategory.Label(f.Key).ToLowerInvariant()} {f.Value} fichiers")) + ".");
            });
    }

    // -------- Suppression & réception --------

    /// <summary>Supprime le fichier et l'entrée. Null si tout s'est bien passé, sinon le motif du
    /// refus — l'entrée est alors laissée telle quelle.</summary>
    public string? Delete(BackupRecord backup)
    {
        var file = PathOf(backup);
        try
        {
            if (File.Exists(file))
            {
                // If the file is already gone, only the record is removed.
                File.Delete(file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "Impossible de supprimer le fichier (utilisé par un autre programme ?).";
        }

        // Reached only once the file is gone; on failure the record stays, so it still points to
        // the file.
        _store.Delete(backup.Id);
        return null;
    }

    /// <summary>Reçoit un morceau d'une sauvegarde envoyée depuis une autre machine. Le fichier est
    /// assemblé dans <c>.uploads</c> tant qu'il n'est pas complet, validé, puis déplacé dans le
    /// dossier des sauvegardes et inscrit. Une coupure réseau ne perd que les secondes en cours :
    /// les morceaux déjà reçus restent, l'envoi reprend à l'octet indiqué par la réponse.</summary>
    public async Task<UploadResult> ReceiveChunkAsync(Instance instance, string uploadId, long total,
        long offset, Stream body, CancellationToken ct)
    {
        // The id becomes part of the temporary file path, so it must match the pattern before any
        // path is built.
        if (!UploadIdPattern().IsMatch(uploadId))
        {
            return Failure(StatusCodes.Status400BadRequest, "Identifiant d'envoi invalide.");
        }

        // Allowed total is 1 byte to 50 GiB. An offset must fall inside [0, total).
        if (total < 1 || total > MaxUploadBytes)
        {
            return Failure(StatusCodes.Status400BadRequest, "Taille invalide (50 Go au maximum).");
        }

        if (offset < 0 || offset >= total)
        {
            return Failure(StatusCodes.Status400BadRequest, "Position d'envoi invalide.");
        }

        var problem = _settings.Check();
        if (problem is not null)
        {
            return Failure(StatusCodes.Status400BadRequest, problem);
        }

        var folder = _settings.Folder;
        var uploads = Path.Combine(folder, ".uploads");
        Directory.CreateDirectory(uploads);
        var part = Path.Combine(uploads, uploadId + ".part");

        // One semaphore per upload id serialises chunks of the same upload while other uploads
        // proceed in parallel.
        var gate = _uploadGates.GetOrAdd(uploadId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            // A chunk at offset 0 starts the upload over: free space is checked only then, and any
            // previous part file with this id is discarded.
            if (offset == 0)
            {
                var free = new DriveInfo(folder).AvailableFreeSpace;
                if (free < total + SpaceMargin)
                {
                    return Failure(StatusCodes.Status400BadRequest, $"Espace disque insuffisant : {BackupArchive.FormatBytes(total)} à recevoir, {BackupArchive.FormatBytes(free)} libres.");
                }

                BackupArchive.TryDeleteFile(part);
            }

            var have = File.Exists(part) ? new FileInfo(part).Length : 0L;
            // A mismatch is not treated as fatal. The client gets 409 with the byte count actually
            // held and resumes from there, for example after a lost response.
            if (have != offset)
            {
                // Reprise décalée (le client a raté une réponse) : le serveur dit où il en est.
                return new UploadResult(StatusCodes.Status409Conflict, false, Received: have,
                    Error: "Position inattendue : reprends à l'octet indiqué.");
            }

            var written = 0L;
            await using (var file = new FileStream(part, FileMode.Append, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await body.ReadAsync(buffer, ct)) > 0)
                {
                    written += read;
                    // The size is checked before each write, so an oversized body never lands on
                    // disk. Example: total 100, have 90, an incoming 20 bytes gives 110 > 100, and
                    // the part file is deleted.
                    if (have + written > total)
                    {
                        // The stream is opened with FileShare.None, so it must be closed before
                        // the part file can be deleted.
                        file.Close();
                        BackupArchive.TryDeleteFile(part);
                        return Failure(StatusCodes.Status400BadRequest, "Le fichier reçu est plus grand que prévu : envoi annulé.");
                    }

                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                }
            }

            have += written;
            if (have < total)
            {
                // Incomplete upload: the byte count returned is the offset of the next chunk.
                return new UploadResult(StatusCodes.Status200OK, false, have);
            }

            // The archive is validated only once all bytes are in; an invalid archive is deleted
            // rather than kept.
            var manifest = BackupArchive.Validate(part, out var error);
            if (manifest is null)
            {
                BackupArchive.TryDeleteFile(part);
                return Failure(StatusCodes.Status400BadRequest, error ?? "Archive refusée.");
            }

            // Nommé par le panneau, pas par l'expéditeur : le nom du fichier ne vient jamais de l'envoi.
            var baseName = UniqueFileName(folder, Slug(instance.Name) + "_envoi-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            // The part file is moved under a name built from the receiving instance, so the sender
            // never chooses the final name.
            File.Move(part, Path.Combine(folder, baseName));
            var label = string.IsNullOrWhiteSpace(manifest.Label)
                ? "Envoyée (venait de « " + manifest.Instance.Name + " »)" : manifest.Label;
            // The upload is recorded under the receiving instance with kind "upload", whatever
            // instance the manifest names.
            var record = _store.Insert(new BackupRecord(
                0, baseName, instance.Id, instance.Name, "upload",
                CleanLabel(label), manifest.Instance.Map,
                manifest.CreatedAt, new FileInfo(Path.Combine(folder, baseName)).Length,
                manifest.Categories));
            _logger.LogInformation("Sauvegarde reçue pour l'instance {Name} : {File}", instance.Name, baseName);
            return new UploadResult(StatusCodes.Status200OK, true, have, record);
        }
        finally
        {
            gate.Release();
        }
    }

    // -------- Utilitaires --------

    /// <summary>Exécute l'opération <paramref name="work"/> pendant que l'instance est arrêtée
    /// puis, quelle que soit l'issue, redémarre le serveur s'il tournait et relâche l'instance ;
    /// l'erreur éventuelle de l'opération est relancée à la fin.</summary>
    private async Task RunWhileStoppedAsync(Instance instance, int warnSeconds, Job job,
        CancellationToken ct, Func<Task> work)
    {
        // Captured before stopping, so only a server that was running beforehand is restarted
        // afterwards.
        var wasRunning = _supervisor.IsRunning(instance.Id);
        System.Runtime.ExceptionServices.ExceptionDispatchInfo? failure = null;
        try
        {
            if (wasRunning)
            {
                await StopForOperationAsync(instance, warnSeconds, job.Log, ct);
            }

            // Les sessions FTP ouvertes sur l'instance sont coupées avant de toucher aux fichiers.
            _ftp.KickInstance(instance.Id);

            await work();
        }
        catch (Exception ex)
        {
            // ExceptionDispatchInfo keeps the original stack trace, so the rethrow at the end
            // reports where the operation actually failed.
            failure = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex);
        }

        try
        {
            if (wasRunning)
            {
                job.Log("Redémarrage du serveur…");
                // The instance is read again because a restore may have just rewritten its hostname,
                // passwords or slot count; the snapshot is only a fallback if the instance is gone.
                var (started, detail) = _supervisor.Start(_instances.Get(instance.Id) ?? instance, lockHeld: true);
                job.Log(started ? "Serveur redémarré." : "Redémarrage impossible : " + detail);
            }
        }
        finally
        {
            // The lock is released in finally, after the restart, so the next operation on this
            // instance sees the restarted server, and a failed operation never leaves the instance
            // locked. The restart still runs after a failure, and the captured error is rethrown
            // only once it is done.
            _locks.Release(instance.Id);
        }

        failure?.Throw();
    }

    /// <summary>Résultat « refusé » d'un envoi.</summary>
    internal static UploadResult Failure(int status, string message) => new(status, false, 0, null, message);

    /// <summary>Forme admise d'un identifiant d'envoi : 16 à 64 caractères hexadécimaux
    /// minuscules, rien d'autre. Le chemin du fichier temporaire est composé à partir de
    /// l'identifiant : la protection contre la sortie du dossier repose sur cette forme.</summary>
    [GeneratedRegex("^[a-f0-9]{16,64}$")]
    private static partial Regex UploadIdPattern();

    private static string UniqueFileName(string folder, string baseName)
    {
        var candidate = baseName + ".zip";
        var n = 2;
        // A name is also skipped when a matching ".part" exists. Example: if "x.zip" is taken, the
        // next tries are "x-2.zip", then "x-3.zip", and so on.
        while (File.Exists(Path.Combine(folder, candidate)) || File.Exists(Path.Combine(folder, candidate + ".part")))
        {
            candidate = $"{baseName}-{n}.zip";
            n++;
        }

        return candidate;
    }

    private static string Slug(string name)
    {
        // Example: "Mon Serveur #1" becomes "mon-serveur-1". Accented letters count as separators,
        // so "Été 2" becomes "t-2", and a name with nothing left becomes "instance".
        var slug = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        return slug.Length > 0 ? slug : "instance";
    }

    /// <summary>Retire les caractères de contrôle d'un libellé LIBRE de l'utilisateur
    /// (<see cref="BackupRecord.Label"/>) avant persistance et réaffichage :
    /// chaîne vide si rien de propre ne reste, plafonnée à 100 caractères.</summary>
    private static string CleanLabel(string label)
    {
        // Control characters are removed before trimming, and the result is cut to 100 characters.
        // A null label gives an empty string.
        var clean = new string((label ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return clean.Length <= 100 ? clean : clean[..100];
    }
}
