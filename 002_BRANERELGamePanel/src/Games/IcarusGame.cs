/*
 * Defines a dedicated server that is launched by executable path. The server reads its settings
 * from ServerSettings.ini inside the instance folder. One key set, built by Managed, is written
 * both by ApplyConfig and when the file is saved from the panel editor. Because both use the same
 * set, the name, passwords and slots always match the panel. The rest of the file is left alone.
 * Log, config and persistence folders are declared so the base class can find logs and keep worlds
 * and player data.
 */
using BRANEREL.Install;

namespace BRANEREL.GamePanel.Games;

/// <summary>Icarus, serveur dédié.</summary>
public sealed class IcarusGame : ConfiguredGame
{
    /// <summary>
    /// The section header and relative path are shared by ApplyConfig, EditableFiles and
    /// TransformOnSave. If either changes, all three move together.
    /// </summary>
    private const string Section = "/Script/Icarus.DedicatedServerSettings";
    private const string SettingsFile = @"Icarus\Saved\Config\WindowsServer\ServerSettings.ini";

    public override string Id => "icarus";
    public override string Name => "Icarus";
    public override int SteamAppId => 2089300;
    // Nom d'origine du jeu ; l'ancien nom reste un repli.
    public override string ExeName => @"Icarus\Binaries\Win64\IcarusServer-Win64-Shipping.exe";
    /// <summary>
    /// ExeName comes first; the shorter name is listed as a fallback.
    /// </summary>
    public override IReadOnlyList<string> ExeCandidates => [ExeName, "IcarusServer.exe"];
    public override string DownloadSizeHint => "environ 5 Go";
    /// <summary>
    /// The Saved tree is excluded. It holds the config, logs and worlds that are declared per
    /// instance further down.
    /// </summary>
    protected override IReadOnlyList<string> SkipFolders { get; } = [@"Icarus\Saved"];
    public override bool GracefulStop => true; // Ctrl+C dans sa console, c'est le signal du jeu.
    protected override bool StopWithCtrlC => true;
    public override int DefaultSlots => 8;
    /// <summary>
    /// DefaultSlots equals MaxSlots, so every new instance starts at the 8-player ceiling.
    /// </summary>
    public override int MaxSlots => 8;
    public override string Notice => "Les joueurs créent ou reprennent une « expédition » depuis le jeu (menu du serveur, avec le mot de passe administrateur). " +
                                     "Le serveur ne s'arrête jamais de lui-même quand personne ne joue.";

    protected override PortRole GameRole => new(17777, true, false, true, 10);
    protected override PortRole QueryRole => new(27015, true, false, true, 10);
    protected override string GameLabel => "Port de jeu (UDP)";
    protected override string QueryLabel => "Port de requête (UDP)";

    /// <summary>
    /// Four arguments are built from the instance. The mods list is not read.
    /// </summary>
    public override IEnumerable<string> Arguments(Instances.Instance i, IReadOnlyList<ModLaunch> mods)
    {
        yield return "-log";
        yield return $"-Port={i.GamePort}";
        yield return $"-QueryPort={i.QueryPort}";
        yield return "-SteamServerName=" + i.Hostname;
    }

    /// <summary>Réglages gérés dans ServerSettings.ini : le reste (monde, expéditions…) appartient au jeu.</summary>
    private static Dictionary<string, string> Managed(Instances.Instance i) => new()
    {
        ["SessionName"] = i.Hostname,
        ["JoinPassword"] = i.JoinPassword,
        ["MaxPlayers"] = i.MaxPlayers.ToString(),
        ["AdminPassword"] = i.AdminPassword,
        ["ShutdownIfNotJoinedFor"] = "-1.000000", // le serveur ne se coupe jamais tout seul
        ["ShutdownIfEmpty"] = "False",
    };

    /// <summary>
    /// The managed keys are written into the file on disk under the instance path, inside Section
    /// only.
    /// </summary>
    public override void ApplyConfig(Instances.Instance instance)
        => ConfigEdit.IniSet(Path.Combine(instance.Path, SettingsFile), Section, Managed(instance));

    public override IReadOnlyList<EditableFileDef> EditableFiles =>
    [
        new("ServerSettings.ini", "instance.config", "Réglages du serveur. Le nom, les mots de passe et les places sont remis à leur valeur du panneau à l'enregistrement.", Path: SettingsFile),
    ];

    /// <summary>
    /// Only ServerSettings.ini is rewritten. Any other name is returned unchanged. A user edit to a
    /// managed key is replaced by the panel value before the file is stored.
    /// </summary>
    public override string TransformOnSave(Instances.Instance instance, string name, string content) => name switch
    {
        "ServerSettings.ini" => ConfigEdit.IniSetText(content, Section, Managed(instance)),
        _ => content,
    };

    protected override string LogFolder => @"Icarus\Saved\Logs";
    /// <summary>
    /// The wildcard picks up every log file whose name starts with Icarus in LogFolder.
    /// </summary>
    protected override string LogPattern => "Icarus*.log";
    protected override IReadOnlyList<string> ConfigDirs { get; } = [@"Icarus\Saved\Config\WindowsServer"];

    // Les mondes vivent par instance dans Icarus\Saved\Prospects.
    protected override IReadOnlyList<string> PersistenceDirs { get; } =
    [
        @"Icarus\Saved\PlayerData",
        @"Icarus\Saved\Prospects",
    ];
}
