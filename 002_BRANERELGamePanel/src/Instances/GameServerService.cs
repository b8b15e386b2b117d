using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BRANEREL.GamePanel.Backups;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Jobs;
using BRANEREL.GamePanel.Steam;
using BRANEREL.GamePanel.Games;
using BRANEREL.GamePanel.Licensing;

namespace BRANEREL.GamePanel.Instances;

/// <summary>
/// Orchestre le serveur maître (un serveur téléchargé une fois par jeu) et les instances qui en
/// dérivent, chacune avec sa propre copie sur disque.
/// </summary>
public sealed partial class GameServerService
{
    private readonly SettingsStore _store;
    private readonly PanelSettings _settings;
    private readonly PanelPaths _paths;
    private readonly SteamService _steam;
    private readonly JobManager _jobs;
    private readonly InstanceStore _instances;
    private readonly InstanceSupervisor _supervisor;
    private readonly FirewallService _firewall;
    private readonly ILicenseService _license;
    private readonly InstanceLocks _locks;
    private readonly object _gate = new();
    private readonly List<Instance> _pending = new();

    public GameServerService(SettingsStore store, PanelSettings settings, PanelPaths paths, SteamService steam,
        JobManager jobs, InstanceStore instances, InstanceSupervisor supervisor, FirewallService firewall,
        ILicenseService license, InstanceLocks locks)
    {
        _store = store;
        _settings = settings;
        _paths = paths;
        _steam = steam;
        _jobs = jobs;
        _instances = instances;
        _supervisor = supervisor;
        _firewall = firewall;
        _license = license;
        _locks = locks;
    }

    private const int MaxSlotsLimit = 127;
    /// <summary>
    /// A letter or digit first, then 1 to 39 letters, digits, spaces, '-' or '_': 2 to 40
    /// characters in all, so "A" fails and "A1" passes.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9 _-]{1,39}$")]
    private static partial Regex NamePattern();
    /// <summary>
    /// Refuses double quotes, backslashes, semicolons and control characters 0x00-0x1F, up to 100
    /// characters. An empty string matches, so callers that need a value check its length
    /// separately.
    /// </summary>
    [GeneratedRegex("^[^\"\\\\;\\x00-\\x1f]{0,100}$")]
    private static partial Regex SafeTextPattern();
    /// <summary>
    /// Starts with a letter or digit, at most 80 characters, no ".." anywhere and no slash or
    /// backslash, so the value is a single folder name, never a path.
    /// </summary>
    [GeneratedRegex(@"^(?!.*\.\.)[A-Za-z0-9][A-Za-z0-9._-]{0,79}$")]
    private static partial Regex CustomMapPattern();

    /// <summary>
    /// Carte choisie dans la liste du jeu (les cartes installées du maître + la base du jeu) ; un jeu
    /// avec carte libre (<see cref="GameDefinition.AllowCustomMap"/>) accepte aussi le nom exact d’un
    /// dossier de mission, qui reste un nom simple — pas de chemin.
    /// </summary>
    private static MapInfo? ResolveMap(GameDefinition game, IReadOnlyList<MapInfo> available, string requested)
    {
        // An exact, case-sensitive match on a listed id wins; only otherwise is a typed folder
        // name considered.
        var known = available.FirstOrDefault(m => m.Id == requested);
        if (known is not null) return known;
        // Nom de dossier de mission saisi à la main : autorisé seulement si le jeu l’établit.
        return game.AllowCustomMap && requested is not null && CustomMapPattern().IsMatch(requested)
            ? new MapInfo(requested, requested)
            : null;
    }
    /// <summary>
    /// Captures the digits of the "buildid" entry in the Steam app manifest, e.g. "buildid"
    /// "12345678" gives 12345678.
    /// </summary>
    [GeneratedRegex(@"""buildid""\s+""(\d+)""")]
    private static partial Regex BuildIdPattern();

    public static bool IsSafeText(string value) => SafeTextPattern().IsMatch(value);

    // ------------------------------------------------------------------ serveur maître

    /// <summary>Le dossier du serveur maître d’un jeu (réglé dans les paramètres, défaut ServersRoot\&lt;MasterKey&gt;).</summary>
    public string MasterDir(GameDefinition game)
    {
        var custom = _store.Get(game.MasterKey);
        // A null or empty stored value falls back to ServersRoot plus the game's default folder.
        return custom is { Length: > 0 } ? custom : Path.Combine(_settings.ServersRoot, game.DefaultMasterFolder);
    }

    public bool IsInstalled(GameDefinition game) => game.HasExe(MasterDir(game));

    /// <summary>
    /// Cartes proposées dans l’interface : celles téléchargées dans le serveur maître du jeu
    /// (la vraie source) avec, à défaut, celles que le jeu annonce connaître.
    /// </summary>
    public IReadOnlyList<MapInfo> Maps(GameDefinition game) => game.Maps(MasterDir(game));

    /// <summary>Tous les dossiers maîtres (un par jeu) : base des contrôles de sécurité des dossiers d’instance.</summary>
    public IEnumerable<string> AllMasterDirs() => GameCatalog.All.Select(MasterDir);

    public MasterStatus Describe(GameDefinition game)
    {
        var problem = AccountProblem(game);
        // The fifth argument is true when no folder is stored and the default path is in use.
        return new MasterStatus(game.Id, game.Name, IsInstalled(game), MasterDir(game),
            _store.Get(game.MasterKey) is not { Length: > 0 }, game.Install == InstallKind.Steam ? BuildId(game) : game.VersionOf(MasterDir(game)), Maps(game),
            problem is null, problem);
    }

    /// <summary>
    /// A missing password or username is reported before an unverified account.
    /// </summary>
    public string? AccountProblem(GameDefinition game) => !game.NeedsSteamAccount ? null
        : !_steam.HasPassword || _steam.Username is null
            ? "Aucun compte Steam enregistré : ce jeu demande ton compte Steam (page Steam)."
            : !_steam.IsAccountVerified
                ? "La connexion du compte Steam n'a pas encore été testée (page Steam)."
                : null;

    private readonly Dictionary<string, SemaphoreSlim> _masterGates = new();
    private SemaphoreSlim GateOf(GameDefinition game)
    {
        // One single-slot semaphore per game id, created on first use and kept for the life of the
        // service; different games can still download in parallel.
        lock (_masterGates) return _masterGates.TryGetValue(game.Id, out var gate) ? gate : _masterGates[game.Id] = new(1, 1);
    }

    private async Task<bool> InstallMasterAsync(GameDefinition game, Job job, bool onlyIfMissing, CancellationToken ct)
    {
        // Un même jeu ne se télécharge jamais deux fois en parallèle (double clic, traitement simultané).
        var gate = GateOf(game);
        // Wait(0) tries without blocking, so the waiting message is logged only when another
        // download really holds the gate.
        if (!gate.Wait(0))
        {
            job.Log($"Un téléchargement du serveur {game.Name} est déjà en cours : attente…");
            await gate.WaitAsync(ct);
        }
        try
        {
            // Vérifié quand le verrou est acquis : un second traitement patiente, puis ne re-télécharge pas ce qui l'est déjà.
            if (onlyIfMissing && IsInstalled(game)) return true;
            job.Log($"{(IsInstalled(game) ? "Mise à jour" : "Téléchargement")} du serveur {game.Name}{(game.DownloadSizeHint is null ? "" : $" ({game.DownloadSizeHint})")}…");
            if (game.Install == InstallKind.Download)
            {
                if (!await game.DownloadAsync(MasterDir(game), job, ct)) return false; // DownloadAsync a fini le job en échec
                if (!IsInstalled(game))
                {
                    job.Finish(JobState.Failed, "download",
                        $"Le téléchargement du serveur {game.Name} s'est terminé sans fournir le programme attendu.");
                    return false;
                }
                return true;
            }
            if (game.Install == InstallKind.Import) // le jeu se met à jour lui-même (pas de téléchargement)
            {
                job.Finish(JobState.Failed, "import", $"{game.Name} n'est pas téléchargé par le panneau : choisis le dossier où le jeu est installé.");
                return false;
            }
            return await _steam.UpdateAppAsync(job, game.SteamAppId, MasterDir(game), () => IsInstalled(game), game.NeedsSteamAccount, game.Name, game.Id, ct);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Imported games have no build number, so the exe's size and last-write ticks serve as a
    /// version: a 2048000-byte exe gives "2048000-" followed by its ticks. Null when the exe is
    /// missing.
    /// </summary>
    public string? MasterVersion(GameDefinition game) => game.Install switch
    {
        InstallKind.Steam => BuildId(game),
        InstallKind.Download => game.VersionOf(MasterDir(game)),
        _ => new FileInfo(game.ResolveExe(MasterDir(game))) is { Exists: true } exe
            ? $"{exe.Length}-{exe.LastWriteTimeUtc.Ticks}" : null,
    };

    /// <summary>
    /// An instance is never reported as behind while the master is absent.
    /// </summary>
    public bool IsBehind(Instance instance) => IsInstalled(GameCatalog.Get(instance.Game))
        && InstanceFiles.IsBehind(instance.Path, MasterVersion(GameCatalog.Get(instance.Game)));

    /// <summary>Numéro de build Steam du serveur maître d’un jeu (≠ version du jeu), ou null.</summary>
    public string? BuildId(GameDefinition game)
    {
        var manifest = Path.Combine(MasterDir(game), "steamapps", $"appmanifest_{game.SteamAppId}.acf");
        return File.Exists(manifest)
            && BuildIdPattern().Match(File.ReadAllText(manifest)) is { Success: true } m
                ? m.Groups[1].Value
                : null;
    }

    /// <summary>Copie sur disque les fichiers du maître vers l’instance.</summary>
    public SyncResult SyncNow(Instance instance, Action<string> log) =>
        Sync(instance, log, _ => { }, CancellationToken.None);

    private SyncResult Sync(Instance instance, Action<string> log, Action<double> progress, CancellationToken ct)
    {
        var game = GameCatalog.Get(instance.Game);
        return InstanceFiles.Sync(MasterDir(game), instance.Path, game.SyncSkipTop, game.SyncKeepAll,
            MasterVersion(game), log, progress, ct);
    }

    // ------------------------------------------------------------------ actions panel

    public (Job? Job, string? Error) StartMasterInstall(GameDefinition game, string? requestedDir)
    {
        // L'import ne télécharge rien (pas de dossier à choisir) : un éventuel « se mettre à jour » vient du jeu lui-même.
        if (game.Install == InstallKind.Import)
            return (null, $"{game.Name} se met à jour avec le jeu lui-même (lance-le puis éteins-le). Ensuite « Mettre à jour les fichiers » sur l'instance reprend la nouvelle version.");

        if (IsInstalled(game) && _instances.List().Any(i => i.Game == game.Id && _supervisor.IsRunning(i.Id)))
            return (null, "Arrête d'abord tes instances de ce jeu : leurs fichiers sont partagés avec le serveur maître.");
        // Any backup or restore in progress blocks this, not only those of this game's instances.
        if (_locks.Any()) return (null, "Une sauvegarde ou une restauration est en cours : attends sa fin.");

        // Changer de dossier du serveur maître = le prochain téléchargement y va (le précédent reste
        // en place, à effacer toi-même s’il ne sert à rien — il ne l’est plus pour le panel).
        if (!string.IsNullOrWhiteSpace(requestedDir))
        {
            if (!FolderRules.TryValidateInstallFolder(requestedDir, _paths, out var dir, out var folderError))
                return (null, folderError);
            _store.Set(game.MasterKey, dir);
        }

        // Le compte Steam s'enregistre sur la page « Steam », jamais dans les paramètres : un mot de passe tapé en clair dans une URL.
        if (AccountProblem(game) is { } problem) return (null, problem);

        var verb = IsInstalled(game) ? "Mise à jour" : "Installation";
        // Un seul téléchargement pour toutes les instances du jeu.
        var job = _jobs.Start(game.Id + "-master", $"{verb} du serveur {game.Name}", async (j, ct) =>
        {
            await InstallMasterAsync(game, j, false, ct);
        }, maxDuration: TimeSpan.FromHours(4));
        return (job, null);
    }

    public (Job? Job, string? Error) StartCreate(CreateInstanceRequest request,
        Func<Instance, Job, CancellationToken, Task>? afterProvision = null)
    {
        // A null game id means DayZ; an unknown id gives null.
        var game = GameCatalog.Find(request.Game ?? GameCatalog.Dayz.Id);
        if (game is null) return (null, "Jeu inconnu.");
        var name = request.Name?.Trim() ?? "";
        if (!NamePattern().IsMatch(name))
            return (null, "Nom invalide : 2 à 40 caractères (lettres, chiffres, espace, - et _).");
        if (game.ConsentText is not null && !request.AcceptTerms)
            return (null, "Coche la case d'acceptation de l'accord de licence du jeu pour créer l'instance.");

        // Import games are never downloaded; they need an existing installation folder instead.
        var needsMasterDownload = !IsInstalled(game) && game.Install != InstallKind.Import;
        string? newMasterDir = null;
        if (game.Install == InstallKind.Import && !IsInstalled(game))
        {
            // Jeu installé chez un autre hébergeur : le serveur maître s'importe depuis son dossier (sans copie).
            if (string.IsNullOrWhiteSpace(request.MasterDir))
                return (null, $"Choisis le dossier où {game.Name} est installé (celui qui contient « {game.ExeName} »).");
            if (!FolderRules.TryValidateImportFolder(request.MasterDir, _paths, out var dir, out var folderError))
                return (null, $"Dossier du jeu : {folderError}");
            if (!game.HasExe(dir))
                return (null, $"Ce dossier ne contient pas « {game.ExeName} » : choisis le dossier d'installation de {game.Name}.");
            newMasterDir = dir;
        }

        if (needsMasterDownload)
        {
            // Le compte Steam doit être en place avant de créer : sans code Guard, sans mot de passe ou avec un code toujours
            // invalide, le téléchargement en fond ne peut pas aboutir et l'instance resterait coupée du serveur maître.
            if (AccountProblem(game) is { } accountProblem) return (null, accountProblem);
            // Nouveau dossier maître accepté à ce stade : il ne sera utilisé qu’une fois la création aboutie.
            if (!string.IsNullOrWhiteSpace(request.MasterDir))
            {
                if (!FolderRules.TryValidateInstallFolder(request.MasterDir, _paths, out var dir, out var folderError))
                    return (null, $"Dossier du serveur de base : {folderError}");
                newMasterDir = dir;
            }
        }

        var map = "";
        if (game.UsesMaps)
        {
            // Sans maître à disposition, les cartes connues du jeu servent de liste.
            var available = (!IsInstalled(game) && newMasterDir is null) || needsMasterDownload ? game.KnownMaps : game.Maps(newMasterDir ?? MasterDir(game));
            if (ResolveMap(game, available, request.Map) is not { } chosenMap)
                return (null, game.AllowCustomMap
                    ? "Carte invalide : choisis-en une dans la liste, ou tape le nom exact du dossier de la mission (lettres, chiffres, point, tiret)."
                    : "Carte inconnue : choisis-en une dans la liste.");
            map = chosenMap.Id;
        }

        // A missing count takes the game default; the upper bound is the smaller of the game's
        // maximum and 127.
        var slots = request.MaxPlayers ?? game.DefaultSlots;
        var slotsLimit = Math.Min(game.MaxSlots, MaxSlotsLimit);
        if (slots is < 1 || slots > slotsLimit)
            return (null, $"Le nombre de places doit être compris entre 1 et {slotsLimit}.");
        // An empty hostname takes the instance name. Empty passwords stay empty here, whereas
        // UpdateAsync refuses an empty admin password.
        var hostname = string.IsNullOrWhiteSpace(request.Hostname) ? name : request.Hostname.Trim();
        var joinPassword = request.JoinPassword?.Trim() ?? "";
        var adminPassword = request.AdminPassword?.Trim() ?? "";
        if (!SafeTextPattern().IsMatch(hostname) || !SafeTextPattern().IsMatch(joinPassword) || !SafeTextPattern().IsMatch(adminPassword))
            return (null, "Le nom du serveur et les mots de passe ne peuvent pas contenir de guillemets, de \\ ou de ;.");
        if (game.ValidateSettings(hostname, joinPassword, adminPassword, slots) is { } settingsError)
            return (null, settingsError);

        // The default folder is ServersRoot plus the slug of the name, e.g. "My Server #2" becomes
        // "my-server-2".
        var path = string.IsNullOrWhiteSpace(request.Path) ? Path.Combine(_settings.ServersRoot, Slug(name)) : request.Path!;
        if (!FolderRules.TryValidateInstallFolder(path, _paths, out var folder, out var error)) return (null, error);
        // Un dossier d’instance dans un serveur maître (ou l’inverse) détruirait ses fichiers.
        if (AllMasterDirs().Concat([newMasterDir ?? ""]).Where(m => m.Length > 0).Any(m => FolderRules.IsInside(folder, m) || FolderRules.IsInside(m, folder)))
            return (null, "Le dossier de l'instance ne peut pas contenir ni être dans le dossier d'un serveur maître.");
        // A missing or empty folder is accepted; any existing entry refuses it.
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
            return (null, "Ce dossier n'est pas vide : choisis un dossier vide ou inexistant.");

        // Limit checks and the reservation in _pending happen under one lock. Two creations
        // started together therefore see each other and cannot both take the last licence slot,
        // the same name or the same ports.
        lock (_gate)
        {
            var existing = _instances.List().Concat(_pending).ToList();
            if (existing.Count(i => i.Game == game.Id) >= game.MaxInstances)
                return (null, $"{game.Name} n'autorise qu'une instance par machine (une licence du jeu est nécessaire par serveur).");
            if (existing.Count >= _license.Current.MaxInstances)
                return (null, $"Ta licence {_license.Current.Edition} est limitée à {_license.Current.MaxInstances} instance(s).");
            if (existing.Any(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                return (null, "Une instance porte déjà ce nom.");
            if (existing.Any(i => FolderRules.IsInside(folder, i.Path) || FolderRules.IsInside(i.Path, folder)))
                return (null, "Ce dossier chevauche celui d'une autre instance.");
            // Ports are chosen against existing and pending instances, so a creation still in
            // progress keeps its ports.
            var ports = game.NextPorts(existing);
            if (ports is null) return (null, "Aucun port libre trouvé pour cette instance.");

            // Id 0 marks a draft not yet stored; the real id comes from Insert. An empty admin
            // password is replaced by a random one.
            var draft = new Instance(0, name, game.Id, folder, ports.Game, ports.Query, ports.Rcon,
                RandomPassword(), hostname, joinPassword, adminPassword.Length > 0 ? adminPassword : RandomPassword(), slots,
                map, true, false, DateTime.UtcNow);
            _pending.Add(draft);
            var job = _jobs.Start($"create-instance-{Slug(name)}", $"Création de l'instance « {name} »", async (job, ct) =>
            {
                try
                {
                    // Checked again when the job runs, since the master may have been installed
                    // between validation and start.
                    if (!IsInstalled(game))
                    {
                        // The chosen master folder is stored only now, when the job runs and the
                        // master is still missing.
                        if (newMasterDir is not null) _store.Set(game.MasterKey, newMasterDir); // le dossier retenu porte le maître
                        if (game.Install == InstallKind.Import)
                        {
                            if (!IsInstalled(game))
                            {
                                job.Finish(JobState.Failed, "import", $"Le dossier choisi ne contient pas « {game.ExeName} ».");
                                return;
                            }
                        }
                        else if (!await InstallMasterAsync(game, job, true, ct)) return; // InstallMasterAsync a fini le job en échec
                        // La carte retenue doit exister dans le serveur obtenu.
                        if (game.UsesMaps && !game.AllowCustomMap && Maps(game).All(m => m.Id != map))
                        {
                            job.Finish(JobState.Failed, "map", $"La carte « {map} » n'existe pas dans le serveur téléchargé.");
                            return;
                        }
                    }
                    await Provision(job, game, draft, afterProvision, ct);
                }
                finally
                {
                    // The reservation is released whatever the outcome, so a failed or cancelled
                    // creation frees its name, folder and ports.
                    lock (_gate) _pending.Remove(draft);
                }
            }, maxDuration: TimeSpan.FromHours(4)); // le serveur maître peut se télécharger dans ce travail
            return (job, null);
        }
    }

    private async Task Provision(Job job, GameDefinition game, Instance draft,
        Func<Instance, Job, CancellationToken, Task>? afterProvision, CancellationToken ct)
    {
        // Taken before CreateDirectory below; otherwise the rollback could not tell a folder made
        // here from one that already existed.
        var existedBefore = Directory.Exists(draft.Path);
        long insertedId = 0;
        try
        {
            job.Log("Dossier : " + draft.Path);
            Directory.CreateDirectory(draft.Path);
            // DeleteAsync checks for this marker before removing files, so a folder without it is
            // never deleted when an instance is removed.
            await File.WriteAllTextAsync(Path.Combine(draft.Path, InstanceFiles.Marker),
                "Dossier géré par BRANEREL GamePanel.\n", ct);

            job.Log("Copie du serveur maître…");
            await Task.Run(() => InstanceFiles.Sync(MasterDir(game), draft.Path, game.SyncSkipTop,
                game.SyncKeepAll, MasterVersion(game), job.Log, job.SetProgress, ct), ct);

            // La ligne est créée après la copie, ensuite seulement les ports s’ouvrent dans le pare-feu : un
            // échec en route ne laisse ni ligne ni port ouvert.
            insertedId = _instances.Insert(draft);
            var created = draft with { Id = insertedId };
            job.Log("Configuration du serveur…");
            game.ApplyConfig(created);
            if (afterProvision is not null) await afterProvision(created, job, ct);

            // Des droits administrateur manquants ne font pas échouer l'instance.
            job.Log("Ouverture des ports dans le pare-feu Windows…");
            await _firewall.OpenAsync(created, job.Log);

            job.Log($"Instance créée ({PortsText(game, created)}).");
            job.Finish(JobState.Succeeded, insertedId.ToString());
        }
        catch
        {
            // An id of 0 means no row was inserted yet, so there is neither a row nor a firewall
            // rule to undo.
            if (insertedId != 0)
            {
                await _firewall.CloseAsync(insertedId);
                _instances.Delete(insertedId);
            }
            // Ne pas effacer ce qui existait avant la création (un dossier choisi par l’utilisateur peut n’être pas vide).
            if (!existedBefore && Directory.Exists(draft.Path)) await TryDeleteAsync(draft.Path);
            // Rethrown after cleanup so the job still ends as failed.
            throw;
        }
    }

    private static string PortsText(GameDefinition game, Instance i)
    {
        var labels = game.PortLabels;
        var parts = new List<string>();
        if (labels.Game is not null) parts.Add($"jeu {i.GamePort}");
        if (labels.Query is not null) parts.Add($"requête {i.QueryPort}");
        // Only DayZ labels the third port RCon; other games call it complementary.
        if (labels.Rcon is not null) parts.Add($"{(game.Id == "dayz" ? "RCon" : "complémentaire")} {i.RconPort}");
        return "ports " + string.Join(", ", parts);
    }

    public (Job? Job, string? Error) StartSync(Instance instance)
    {
        var game = GameCatalog.Get(instance.Game);
        if (_supervisor.IsRunning(instance.Id)) return (null, "Arrête le serveur avant d'appliquer la mise à jour.");
        if (_locks.Reason(instance.Id) is { } busy) return (null, $"Une opération est en cours sur cette instance ({busy}) : attends sa fin.");
        if (!IsInstalled(game)) return (null, "Le serveur maître n'est pas installé.");

        var job = _jobs.Start($"sync-instance-{instance.Id}", $"Mise à jour des fichiers de « {instance.Name} »", (job, ct) =>
        {
            job.Log($"Synchronisation depuis le serveur maître (build {BuildId(game) ?? "inconnu"})…");
            // The copy runs synchronously, so Task.Run keeps it off the calling thread.
            return Task.Run(() => Sync(instance, job.Log, job.SetProgress, ct), ct);
        });
        return (job, null);
    }

    public async Task<UpdateResult> UpdateAsync(Instance current, UpdateInstanceRequest request)
    {
        if (_locks.Reason(current.Id) is { } busy) return Fail($"Une opération est en cours sur cette instance ({busy}) : attends sa fin pour la modifier.");
        var game = GameCatalog.Get(current.Game);
        // A null field keeps the current value. An empty string counts as a value, so an empty
        // join password clears it, while an empty hostname or admin password is refused below.
        var name = request.Name?.Trim() ?? current.Name;
        var hostname = request.Hostname?.Trim() ?? current.Hostname;
        var joinPassword = request.JoinPassword?.Trim() ?? current.JoinPassword;
        var adminPassword = request.AdminPassword?.Trim() ?? current.AdminPassword;
        var slots = request.MaxPlayers ?? current.MaxPlayers;
        var slotsLimit = Math.Min(game.MaxSlots, MaxSlotsLimit);
        var map = current.Map;
        // The map is validated only when it changes, so the current map stays accepted even if it
        // is no longer listed.
        if (request.Map is { Length: > 0 } requestedMap && requestedMap != current.Map)
        {
            if (!game.UsesMaps) return Fail("Ce jeu n'a pas de choix de carte.");
            // La liste des cartes du jeu : fichiers + base connue + celles déjà en service sur cette instance.
            if (ResolveMap(game, game.InstanceMaps(current, MasterDir(game)), requestedMap) is not { } chosenMap)
                return Fail("Carte invalide : choisis-en une dans la liste, ou tape le nom exact du dossier de la mission.");
            map = chosenMap.Id;
        }

        if (!NamePattern().IsMatch(name))
            return Fail("Nom invalide : 2 à 40 caractères (lettres, chiffres, espace, - et _).");
        // Pending creations count too: their name is taken as soon as they are accepted.
        bool nameTaken;
        lock (_gate) nameTaken = _instances.List().Concat(_pending).Any(i => i.Id != current.Id && i.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (nameTaken)
            return Fail("Une instance porte déjà ce nom.");
        if (slots is < 1 || slots > slotsLimit)
            return Fail($"Le nombre de places doit être compris entre 1 et {slotsLimit}.");
        if (hostname.Length == 0 || !SafeTextPattern().IsMatch(hostname) || !SafeTextPattern().IsMatch(joinPassword) || !SafeTextPattern().IsMatch(adminPassword) || adminPassword.Length == 0)
            return Fail("Nom du serveur et mots de passe : pas de guillemets, de \\ ni de ;, et l'administrateur ne peut pas être vide.");
        if (game.ValidateSettings(hostname, joinPassword, adminPassword, slots) is { } settingsError)
            return Fail(settingsError);

        var currentPorts = new PortSet(current.GamePort, current.QueryPort, current.RconPort);
        var requestedPorts = new PortSet(request.GamePort ?? current.GamePort, request.QueryPort ?? current.QueryPort,
            request.RconPort ?? current.RconPort);
        // The running check and the port checks apply only when at least one port differs.
        var portsChanged = requestedPorts != currentPorts;
        if (portsChanged)
        {
            if (_supervisor.IsRunning(current.Id)) return Fail("Arrête le serveur avant de changer ses ports.");
            List<Instance> others;
            // Pending creations are included so that ports held by a creation still running count
            // as taken.
            lock (_gate) others = _instances.List().Concat(_pending).Where(i => i.Id != current.Id).ToList();
            if (game.ValidatePorts(requestedPorts, others) is { } portsError) return Fail(portsError);
            // Beyond other instances, the ports must also be free on this machine.
            if (!PortAllocator.ArePortsFree(game.OwnedPorts(requestedPorts).Select(p => p.Port)))
                return Fail("Un de ces ports est déjà utilisé par un autre programme de cette machine.");
        }

        var updated = current with { Name = name, Hostname = hostname, JoinPassword = joinPassword,
            AdminPassword = adminPassword, MaxPlayers = slots, Map = map,
            AutoRestart = request.AutoRestart ?? current.AutoRestart, StartWithPanel = request.StartWithPanel ?? current.StartWithPanel,
            GamePort = requestedPorts.Game, QueryPort = requestedPorts.Query, RconPort = requestedPorts.Rcon };
        // The row is saved first. A firewall failure afterwards comes back as a warning, not an
        // error, and the change stays saved.
        _instances.Update(updated);
        game.ApplyConfig(updated); // configuration réécrite depuis les paramètres et ports
        string? firewallWarning = null;
        // The firewall is updated only when ports changed.
        if (portsChanged && !await _firewall.OpenAsync(updated, _ => { }))
            firewallWarning = $"Règle du pare-feu non mise à jour (droits administrateur requis) : ouvre toi-même ces ports : {FirewallPortsText(game, requestedPorts)}.";
        return new UpdateResult(null, updated, firewallWarning);
    }

    public static string FirewallPortsText(GameDefinition game, PortSet ports) =>
        string.Join(" ; ", FirewallService.Rules(game.FirewallPorts(ports)).Select(r => r.Protocol + " " + r.Ports));

    private static UpdateResult Fail(string error) => new(error, null, null);

    /// <returns>Null si tout va bien, sinon une raison d'erreur.</returns>
    public async Task<string?> DeleteAsync(Instance instance, bool deleteFiles)
    {
        if (_supervisor.IsRunning(instance.Id)) return "Arrête le serveur avant de le supprimer.";
        if (_locks.Reason(instance.Id) is { } busy) return $"Une opération est en cours sur cette instance ({busy}) : attends sa fin.";

        // Firewall rules and the row are removed before the files, so a failed file deletion still
        // leaves the instance removed.
        await _firewall.CloseAsync(instance.Id);
        _instances.Delete(instance.Id);
        _supervisor.Forget(instance.Id);

        // N'efface qu'un dossier marqué comme géré par le panel.
        if (deleteFiles && File.Exists(Path.Combine(instance.Path, InstanceFiles.Marker))) await TryDeleteAsync(instance.Path);
        return null;
    }

    private static async Task TryDeleteAsync(string path)
    {
        // Up to 8 attempts with 500 ms after each failure, about 4 seconds of waiting at most;
        // other exception types propagate.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            try
            {
                Directory.Delete(path, recursive: true);
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Stops as soon as the folder is gone, even if the call threw.
                if (!Directory.Exists(path)) break;
                await Task.Delay(500);
            }
        }
        // Si la suppression échoue malgré tout, l’instance reste supprimée : les fichiers seront nettoyés à la main.
    }

    /// <summary>
    /// Lowercases, turns each run of other characters into one '-' and trims dashes at both ends;
    /// names differing only in case or punctuation give the same slug.
    /// </summary>
    private static string Slug(string name) =>
        Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');

    /// <summary>
    /// 16 characters from 56 symbols that leave out l, o, I, O, 0 and 1, about 93 bits of
    /// randomness.
    /// </summary>
    private static string RandomPassword() =>
        RandomNumberGenerator.GetString("abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789", 16);
}
