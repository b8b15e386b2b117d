namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Sons of the Forest (id 2465200). Trois ports UDP : jeu, requête et synchronisation (Blob Sync).
/// Le panneau n'utilise pas de console d'administration : l'arrêt passe par Ctrl+C.
/// </summary>
public sealed class SonsOfTheForestGame : ConfiguredGame
{
    public override string Id => "sotf";
    public override string Name => "Sons of the Forest";
    public override int SteamAppId => 2465200;
    public override string ExeName => "SonsOfTheForestDS.exe";
    public override string? DownloadSizeHint => "environ 3,5 Go";
    public override bool GracefulStop => true;
    protected override bool StopWithCtrlC => true;
    public override int DefaultSlots => 8;
    /// <summary>
    /// The default and the maximum are both 8, so the slot count cannot be raised above the game's
    /// own limit.
    /// </summary>
    public override int MaxSlots => 8;
    public override string JoinPasswordLabel => "Mot de passe pour rejoindre";

    public override string? Notice => "Le jeu limite le serveur à 8 joueurs. Les règles de la partie (difficulté, mode) sont dans " +
        "« dedicatedserver.cfg » (bouton Fichiers). Trois ports UDP sont utilisés : jeu, requête et synchronisation.";

    protected override PortRole GameRole => new(8766, Udp: true, Tcp: false, Firewall: true, 10);
    protected override PortRole QueryRole => new(27016, Udp: true, Tcp: false, Firewall: true, 10);
    /// <summary>
    /// The sync port takes the RCon role, so it gets its own reserved and configurable number, even
    /// though no RCon console is used.
    /// </summary>
    protected override PortRole RconRole => new(9700, Udp: true, Tcp: false, Firewall: true, 10); // Blob Sync
    protected override string GameLabel => "Port de jeu (UDP)";
    protected override string QueryLabel => "Port de requête (UDP)";
    protected override string RconLabel => "Port de synchronisation (UDP)";

    public override IEnumerable<string> Arguments(Instances.Instance i, IReadOnlyList<ModLaunch> mods)
    {
        yield return "-userdatapath";                                 // données de l'instance (réglages, sauvegardes, journaux)
        // Config, whitelist, logs and saves all live under this folder. The paths in
        // PrepareLaunch, ApplyConfig, EditableFiles and the log and save settings must keep using
        // "userdata".
        yield return System.IO.Path.Combine(i.Path, "userdata");      // dossier propre à l'instance
        yield return "-batchmode";                                    // sans fenêtre
        yield return "-nographics";
        // Les ports, le mot de passe et le nom viennent tous de dedicatedserver.cfg.
    }

    public override IReadOnlyDictionary<string, string> Environment(Instances.Instance instance) =>
        new Dictionary<string, string>
        {
            ["SteamAppId"] = "1326470",   // le serveur dédié (Steam 2465200) se lance sous l'identifiant du client, 1326470
            ["SteamGameId"] = "1326470",
        };

    public override void PrepareLaunch(Instances.Instance instance)
    {
        var appId = Path.Combine(instance.Path, "steam_appid.txt");
        // The file is written only when missing, so an existing steam_appid.txt is never
        // overwritten. Its value matches the environment variables above.
        if (!File.Exists(appId))
        {
            File.WriteAllText(appId, "1326470"); // identifiant Steam du client, lu par steam_api
        }

        var whitelist = Path.Combine(instance.Path, "userdata", "ownerswhitelist.txt");
        // The empty whitelist is created only once. Later admin edits survive every launch.
        if (!File.Exists(whitelist))
        {
            // This also guarantees that the userdata folder exists before ApplyConfig writes
            // dedicatedserver.cfg into it.
            Directory.CreateDirectory(Path.GetDirectoryName(whitelist)!);
            File.WriteAllText(whitelist, ""); // fichier vide créé avant le premier démarrage
        }

        // This runs last, after the userdata folder is known to exist.
        ApplyConfig(instance);
    }

    /// <summary>
    /// Values keep their types (int, bool, string), so ports and flags are not all passed as
    /// strings.
    /// </summary>
    private static Dictionary<string, object> Managed(Instances.Instance instance) => new()
    {
        ["IpAddress"] = "0.0.0.0",
        ["GamePort"] = instance.GamePort,
        ["QueryPort"] = instance.QueryPort,
        ["BlobSyncPort"] = instance.RconPort,               // réservé (et ouvert) comme port RCon, Blob Sync n'en est pas un
        ["ServerName"] = instance.Hostname,
        ["MaxPlayers"] = instance.MaxPlayers,
        ["Password"] = instance.JoinPassword,
        ["LanOnly"] = false,                                // sans cela le serveur n'apparaît pas dans la liste « Internet »
        ["SkipNetworkAccessibilityTest"] = true,           // le test d'accessibilité réseau peut bloquer le démarrage
        ["LogFilesEnabled"] = true,                        // les journaux (Logs) restent activés, écrits sous userdata\logs
    };

    public override void ApplyConfig(Instances.Instance instance)
    {
        // Seuls les ports, le nom, les places et le mot de passe sont gérés : toutes les autres
        // règles de la partie restent dans le fichier (éditeur de fichiers du panneau).
        ConfigEdit.JsonSet(Path.Combine(instance.Path, "userdata", "dedicatedserver.cfg"), Managed(instance), null);
    }

    public override IReadOnlyList<EditableFileDef> EditableFiles =>
    [
        new("dedicatedserver.cfg", "instance.config",
            "Réglages du serveur et de la partie (mode, sauvegarde, intervalle…). Le nom, les ports, les places et le mot de passe sont remis à leur valeur du panneau à l'enregistrement.",
            null, @"userdata\dedicatedserver.cfg"),
        new("ownerswhitelist.txt", "instance.control",
            "Un identifiant Steam64 par ligne : propriétaires (administrateurs) du serveur.",
            null, @"userdata\ownerswhitelist.txt"),
    ];

    /// <summary>
    /// Only dedicatedserver.cfg gets the managed values back. The whitelist is saved as typed.
    /// </summary>
    public override string TransformOnSave(Instances.Instance instance, string name, string content) =>
        name == "dedicatedserver.cfg" ? ConfigEdit.JsonSetText(content, Managed(instance)) : content;

    protected override string? LogFolder => @"userdata\logs"; // le jeu écrit sous userdata\logs\sotf_log*.txt
    protected override string LogPattern => "sotf_log*.txt";
    protected override IReadOnlyList<string> ConfigFiles => [@"userdata\dedicatedserver.cfg"];
    protected override IReadOnlyList<string> PersistenceDirs => [@"userdata\Saves"];
}
