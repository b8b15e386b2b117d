using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// DayZ Vanilla (serveur dédié via SteamCMD, appid 223350, une instance du
/// panneau = un serveur DayZ, maps livrées avec le jeu). RCon BattlEye au port
/// RCon (UDP) ; requête d'état (A2S) au port de requête (UDP). L'arrêt propre
/// passe par la commande RCon Shutdown.
/// Configuration :
/// - serverDZ.cfg : nom, mot de passe, places et chemins sont gérés par le
///   panneau (« Réglages ») et réécrits à chaque enregistrement ; le reste du
///   fichier (difficulté, maxPing, etc.) est conservé.
/// - Le panneau ajoute lui-même « -dologs -adminlog -netlog -freezeCheck ».
/// </summary>
public sealed partial class DayzGame : GameDefinition
{
    /// <summary>App Steam du serveur dédié DayZ.</summary>
    public const int ServerAppId = 223350;

    /// <summary>
    /// Bounds the RCon connection attempt for both the shutdown and the Say command.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(3);

    public override string Id => "dayz";
    public override string Name => "DayZ";
    public override int SteamAppId => ServerAppId;
    public override string ExeName => "DayZServer_x64.exe";
    public override string DefaultMasterFolder => "_dayz-server";

    // Copie de _dayz-server : on exclut ce que le serveur génère lui-même.
    public override IReadOnlyList<string> SyncSkipTop => ["profiles", "steamapps", "docs", "server_manager"];
    // Dossiers toujours copiés depuis _dayz-server.
    public override IReadOnlyList<string> SyncCopyTop => ["mpmissions", "keys"];
    // Toujours conservés côté instance (config, listes blanche/noire).
    public override IReadOnlyList<string> SyncKeep => ["serverDZ.cfg", "whitelist.txt", "ban.txt"];

    // Vanilla : cartes dans mpmissions (le choix d'une carte change le paramètre template).
    public override bool UsesMaps => true;
    // Mods Workshop : -mod (et -serverMod pour les mods serveur seulement).
    public override bool SupportsMods => true;
    // La commande RCon Say prévient les joueurs avant un redémarrage.
    public override bool CanAnnounce => true;
    // Arrêt propre : commande RCon Shutdown + attente de fermeture du processus.
    public override bool GracefulStop => true;
    // Les joueurs se lisent via la requête A2S (port de requête).
    public override bool ReportsPlayers => true;

    public override int DefaultSlots => 60;

    // Cartes livrées avec le serveur vanilla (mpmissions).
    public override IReadOnlyList<MapInfo> KnownMaps =>
    [
        new("dayzOffline.chernarusplus", "Chernarus"),
        new("dayzOffline.enoch", "Livonia"),
        new("dayzOffline.sakhal", "Sakhal"),
        new("dayzOffline.nasdara", "Nasdara"),
    ];

    /// <summary>
    /// Maps outside the list are accepted; PreflightProblem then checks that the mission folder
    /// exists.
    /// </summary>
    public override bool AllowCustomMap => true;

    public override string DownloadSizeHint => "plusieurs Go";

    /// <summary>Missions d'un dossier mpmissions (nom de dossier + nom affiché).</summary>
    private static List<MapInfo> MissionsIn(string missionsDir)
    {
        // A master not yet downloaded has no mpmissions; that gives an empty list rather than an
        // error.
        if (!Directory.Exists(missionsDir))
        {
            return [];
        }
        // A folder counts as a mission if it is named dayzOffline.* or holds an init.c, so other
        // folders stay out of the list.
        return new DirectoryInfo(missionsDir).EnumerateDirectories()
            .Where(d => d.Name.StartsWith("dayzOffline.", StringComparison.OrdinalIgnoreCase)
                        || File.Exists(Path.Combine(d.FullName, "init.c")))
            .Select(d => d.Name)
            .OrderBy(name => name)
            .Select(id => new MapInfo(id, MapLabel(id)))
            .ToList();
    }

    public override IReadOnlyList<MapInfo> Maps(string masterDir) =>
        MissionsIn(Path.Combine(masterDir, "mpmissions"));

    /// <summary>
    /// Master missions come first, so on a case-insensitive id clash the master spelling is kept;
    /// instance-only missions are added after.
    /// </summary>
    public override IReadOnlyList<MapInfo> InstanceMaps(Instance instance, string masterDir) =>
        Maps(masterDir).Concat(MissionsIn(Path.Combine(instance.Path, "mpmissions")))
            .GroupBy(m => m.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .OrderBy(m => m.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static string MapLabel(string id)
    {
        // The label comes from the text after the first dot: dayzOffline.enoch gives enoch, then
        // Livonia.
        var tail = id.Contains('.') ? id[(id.IndexOf('.') + 1)..] : id;
        var label = tail.ToLowerInvariant() switch
        {
            "chernarusplus" => "Chernarus",
            "enoch" => "Livonia",
            "sakhal" => "Sakhal",
            "nasdara" => "Nasdara",
            "banov" => "Banov",
            _ => tail.Length > 0 ? char.ToUpperInvariant(tail[0]) + tail[1..] : id
        };
        // The id is appended for custom missions and when capitalising changed nothing: myMission
        // gives "MyMission (myMission)", dayzOffline.Foo gives "Foo (dayzOffline.Foo)",
        // dayzOffline.enoch gives just "Livonia".
        if (!id.StartsWith("dayzOffline.", StringComparison.OrdinalIgnoreCase) || label == tail)
        {
            return label + " (" + id + ")";
        }
        return label;
    }

    /// <summary>Mission du serveur = dossier dans mpmissions (dayzOffline.x ou personnalisée).</summary>
    public override string? PreflightProblem(Instance instance)
    {
        // Looks in the instance's own mpmissions, not the master's, so a map listed from the
        // master fails here until it is in the instance.
        var mission = Path.Combine(instance.Path, "mpmissions", instance.Map);
        if (!Directory.Exists(mission) || !File.Exists(Path.Combine(mission, "init.c")))
        {
            return "La mission « " + instance.Map + " » est introuvable dans le dossier " +
                   "« mpmissions » de l'instance. Dépose le dossier de la carte (avec son init.c) " +
                   "par FTP dans mpmissions, ou choisis une autre carte dans les réglages de l'instance.";
        }
        // Null means no problem was found.
        return null;
    }

    public override PortLabels PortLabels => new(
        "Port de jeu (+3 utilisés)",
        "Port de requête Steam",
        "Port RCon");

    public override PortSet NextPorts(IReadOnlyList<Instance> existing) =>
        PortAllocator.Next(PortsInUse(existing));

    /// <summary>
    /// The shape check runs first; conflicts with other instances are only looked for when it
    /// returns null.
    /// </summary>
    public override string? ValidatePorts(PortSet set, IEnumerable<Instance> others) =>
        PortAllocator.ValidateShape(set) ?? FindConflict(OwnedPorts(set), others);

    public override IReadOnlyList<GamePort> OwnedPorts(PortSet set) =>
        PortAllocator.Ports(set).Select(p => new GamePort(p)).ToList();
    /// <summary>
    /// Opens four UDP ports from the game port plus the query port: game 2302 and query 27016 give
    /// 2302 to 2305 and 27016. The RCon port is not in this list.
    /// </summary>
    public override IReadOnlyList<GamePort> FirewallPorts(PortSet set) =>
        Enumerable.Range(set.Game, 4).Append(set.Query)
            .Select(p => new GamePort(p, Tcp: false)).ToList();

    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods)
    {
        // Only the game port is on the command line; the query and RCon ports are not passed here.
        yield return "-config=serverDZ.cfg";
        yield return $"-port={i.GamePort}";
        yield return "-profiles=profiles";
        yield return "-BEpath=battleye";
        // Logs joueurs actifs par défaut + détection de gel serveur.
        foreach (var option in new[] { "-dologs", "-adminlog", "-netlog", "-freezeCheck" })
        {
            yield return option;
        }
        // Server-only mods go to -serverMod and the rest to -mod, each joined with ';' in the
        // given order and left out when empty: @A and @B give -mod=@A;@B.
        var clientMods = mods.Where(m => !m.ServerOnly).Select(m => m.Folder).ToList();
        var serverMods = mods.Where(m => m.ServerOnly).Select(m => m.Folder).ToList();
        if (clientMods.Count > 0)
        {
            yield return "-mod=" + string.Join(';', clientMods);
        }
        if (serverMods.Count > 0)
        {
            yield return "-serverMod=" + string.Join(';', serverMods);
        }
    }

    public override void PrepareLaunch(Instance instance) => DayzConfig.WriteBattleye(instance);

    public override async Task<bool> StopGracefullyAsync(Instance instance, System.Diagnostics.Process process,
        TimeSpan grace, Microsoft.Extensions.Logging.ILogger logger)
    {
        // Null means RCon could not be reached; false reports that the graceful stop did not
        // happen.
        using var rcon = await BattlEyeClient.ConnectAsync(instance.RconPort, instance.RconPassword, CommandTimeout);
        if (rcon == null)
        {
            logger.LogInformation("Instance {Name} : RCon injoignable, arrêt immédiat", instance.Name);
            return false;
        }
        // After Shutdown is sent, the process has the grace time to exit before cancellation ends
        // the wait.
        await rcon.ShutdownAsync();
        try
        {
            using var graceTimer = new CancellationTokenSource(grace);
            await process.WaitForExitAsync(graceTimer.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            // The process is still running here; false reports the stop as not graceful.
            logger.LogWarning("Instance {Name} : arrêt propre trop long (> {Seconds} s), arrêt forcé",
                instance.Name, grace.TotalSeconds);
            return false;
        }
    }

    /// <summary>Avertit les joueurs connectés via RCon (Say).</summary>
    public override async Task<bool> SayAsync(Instance instance, string message)
    {
        using var rcon = await BattlEyeClient.ConnectAsync(instance.RconPort, instance.RconPassword, CommandTimeout);
        if (rcon == null)
        {
            return false;
        }
        // True once SayAllAsync completes; it says nothing about who received the message.
        await rcon.SayAllAsync(message);
        return true;
    }

    /// <summary>Nombre de joueurs via la requête Steam (port de requête A2S).</summary>
    public override async Task<PlayerCount?> QueryPlayersAsync(Instance instance)
    {
        // No answer within 2 s gives null, not a zero count, so an unreachable server is not shown
        // as empty.
        var info = await A2sQuery.QueryAsync(instance.QueryPort, TimeSpan.FromSeconds(2));
        return info == null ? null : new PlayerCount(info.Players, info.MaxPlayers);
    }

    /// <summary>Écrit serverDZ.cfg (les champs gérés viennent de l'instance).</summary>
    public override void ApplyConfig(Instance instance) => DayzConfig.Apply(instance);

    /// <summary>serverDZ.cfg dans l'éditeur ; listes blanche/noire via les interrupteurs spécifiques.</summary>
    public override IReadOnlyList<EditableFileDef> EditableFiles =>
    [
        new EditableFileDef("serverDZ.cfg", "instance.config",
            "Configuration du serveur. Les réglages gérés par le panneau (nom, mots de passe, " +
            "places, ports, carte) sont toujours remis à leur valeur du panneau à l'enregistrement : " +
            "modifie-les depuis « Réglages »."),
        new EditableFileDef("whitelist.txt", "instance.control",
            "Un identifiant Steam64 par ligne (17 chiffres). N'a d'effet que si la liste blanche est activée ci-dessous.",
            ToggleLabel: "Activer la liste blanche (seuls les joueurs listés peuvent rejoindre)"),
        new EditableFileDef("ban.txt", "instance.control",
            "Un identifiant Steam64 par ligne : ces joueurs ne peuvent plus rejoindre le serveur."),
    ];

    /// <summary>
    /// Only serverDZ.cfg gets the managed values reapplied, on an exact case-sensitive name match;
    /// other files are saved unchanged.
    /// </summary>
    public override string TransformOnSave(Instance instance, string name, string content) =>
        name == "serverDZ.cfg" ? DayzConfig.ApplyManaged(content, instance) : content;

    /// <summary>
    /// Only whitelist.txt has a toggle; every other name reads as off.
    /// </summary>
    public override bool ToggleValue(Instance instance, string name) =>
        name == "whitelist.txt" && DayzConfig.IsWhitelistEnabled(instance);

    public override void SetToggle(Instance instance, string name, bool enabled)
    {
        if (name == "whitelist.txt")
        {
            DayzConfig.SetWhitelistEnabled(instance, enabled);
        }
    }

    // Le serveur écrit RPT et ADM dans le dossier des profils.
    public override IReadOnlyList<LogSource> Logs =>
    [
        new LogSource("rpt", "RPT (serveur)", "*.RPT"),
        new LogSource("adm", "ADM (joueurs)", "*.ADM"),
        new LogSource("script", "Script", "script*.log"),
    ];

    /// <summary>
    /// RPT, ADM and script logs are read from the profiles folder, not the instance root.
    /// </summary>
    public override string LogDir(Instance instance) => instance.ProfilesDir;

    /// <summary>
    /// The current map and the instance-only missions are passed to the selection along with the
    /// instance folder.
    /// </summary>
    public override List<Backups.BackupArchive.Item> SelectForBackup(Instance instance, string masterDir,
        out int skippedLinked) =>
        Backups.BackupArchive.Select(instance.Path, instance.Map, CustomMissions(instance, masterDir), out skippedLinked);

    /// <summary>Missions propres à l'instance : dans son mpmissions mais absentes de _dayz-server.</summary>
    private static List<string> CustomMissions(Instance instance, string masterDir)
    {
        var master = Path.Combine(masterDir, "mpmissions");
        var instanceMissions = Path.Combine(instance.Path, "mpmissions");
        // If either folder is missing the result is empty; with no master folder, no mission
        // counts as custom.
        if (!Directory.Exists(master) || !Directory.Exists(instanceMissions))
        {
            return [];
        }
        var known = Directory.EnumerateDirectories(master).Select(Path.GetFileName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Directory.EnumerateDirectories(instanceMissions).Select(Path.GetFileName)
            .Where(n => n != null && !known.Contains(n!)).Select(n => n!).ToList();
    }

    // Racines de persistance : mpmissions/<carte>/storage_<id>.
    [System.Text.RegularExpressions.GeneratedRegex(@"^(mpmissions\\[^\\]+\\storage_[^\\]+)\\", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex StorageRoot();

    /// <summary>
    /// Keeps each storage folder once, case-insensitively: mpmissions\x\storage_1\data\a.bin gives
    /// mpmissions\x\storage_1. A path must go below the storage folder to match.
    /// </summary>
    public override IReadOnlyList<string> PersistenceRoots(IReadOnlyList<string> archivePaths) =>
        archivePaths.Select(p => StorageRoot().Match(p)).Where(m => m.Success)
            .Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public override string? MapPersistencePath(string relative, long sourceInstanceId, long targetInstanceId) =>
        Backups.BackupArchive.MapStorage(relative, sourceInstanceId, targetInstanceId);
}
