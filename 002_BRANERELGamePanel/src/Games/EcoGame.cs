using System.Collections.Generic;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Eco (Strange Loop Games), serveur dédié installable automatiquement (app Steam
/// 739590). Les ports de jeu, du site web, de la console distante et le secret RCon sont
/// écrits dans Configs\Network.eco à chaque démarrage.
/// </summary>
public sealed class EcoGame : ConfiguredGame
{
    /// <summary>
    /// NetworkFile is both the file patched in ApplyConfig and the path of the editable Network.eco
    /// entry. The template passed to JsonSet is this same path with ".template" added, so change
    /// them together.
    /// </summary>
    private const string NetworkFile = @"Configs\Network.eco";

    public override string Id => "eco";
    public override string Name => "Eco";
    public override int SteamAppId => 739590;
    public override string ExeName => "EcoServer.exe";
    public override string DownloadSizeHint => "environ 2 Go";
    protected override IReadOnlyList<string> SkipFolders => ["Storage", "Logs"];
    public override bool GracefulStop => true;
    protected override bool StopWithCtrlC => true;

    /// <summary>20 joueurs par défaut, jusqu'à 100.</summary>
    public override int DefaultSlots => 20;
    public override int MaxSlots => 100;

    public override string Notice => "Le serveur démarre en mode « hors ligne » (sans compte " +
        "Strange Loop) : il n'apparaît pas dans la liste publique, les joueurs se connectent par " +
        "adresse IP et port. Le serveur utilise quatre ports : jeu (UDP), site web de gestion " +
        "(TCP), console distante (TCP) et Steam (UDP). Les règles du monde (difficulté, " +
        "météorite, économie…) sont dans les fichiers « *.eco » (bouton Fichiers) ; les " +
        "administrateurs se donnent dans « Users.eco ».";

    protected override PortRole GameRole => new(3000, true, false, true, 10);
    protected override string GameLabel => "Port de jeu (UDP ; le port +3 sert à Steam)";

    // ---- Le site de gestion occupe le port de requête. ----
    protected override PortRole QueryRole => new(3001, false, true, true, 10);
    protected override string QueryLabel => "Port du site web (TCP)";

    // ---- La console distante occupe le port RCon. ----
    protected override PortRole RconRole => new(3002, false, true, false, 10);
    protected override string RconLabel => "Port RCon (TCP, local)";

    /// <summary>
    /// The extra port is 3 above the game port. This is the same offset as SteamServerPort in
    /// Managed and in the game label. With the defaults 3000, 3001 and 3002, it lands on 3003.
    /// Change all three together.
    /// </summary>
    protected override IReadOnlyList<ExtraPort> ExtraPorts =>
    [
        new ExtraPort(3, true, false, true),
    ];

    /// <summary>
    /// "-offline" goes with PublicServer = false in Managed. The notice relies on both: the server
    /// stays off the public list and players join by address and port.
    /// </summary>
    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods) =>
        ["-nogui", "-offline"];

    /// <summary>
    /// Les réglages gérés du fichier « Network.eco » : nom, mots de passe, ports et secret
    /// RCon du panneau. Les autres champs ne sont pas touchés.
    /// </summary>
    private static Dictionary<string, object?> Managed(Instance i) => new()
    {
        ["Name"] = i.Hostname,
        ["Password"] = i.JoinPassword,
        ["PublicServer"] = false,
        ["GameServerPort"] = i.GamePort,
        ["WebServerPort"] = i.QueryPort,
        ["RconServerPort"] = i.RconPort,
        ["RconPassword"] = i.RconPassword,
        ["SteamServerPort"] = i.GamePort + 3,
        ["UPnPEnabled"] = false,
    };

    /// <summary>
    /// Only the keys listed in Managed are rewritten. Every other field of Network.eco keeps its
    /// value from one start to the next.
    /// </summary>
    public override void ApplyConfig(Instance instance) =>
        ConfigEdit.JsonSet(Path.Combine(instance.Path, NetworkFile), Managed(instance),
            Path.Combine(instance.Path, @"Configs\Network.eco.template"));

    /// <summary>Les fichiers de configuration édités depuis l'interface web.</summary>
    public override IReadOnlyList<EditableFileDef> EditableFiles =>
    [
        new("Network.eco", "instance.config",
            "Réseau et nom du serveur. Le nom, le mot de passe, les ports et le " +
                "mot de passe RCon sont remis à leur valeur du panneau à l'enregistrement.",
            null, NetworkFile),
        new("Difficulty.eco", "instance.config",
            "Difficulté du monde.", null, @"Configs\Difficulty.eco"),
        new("Users.eco", "instance.control",
            "Administrateurs, liste blanche et bannis (format JSON d'origine du jeu).",
            null, @"Configs\Users.eco"),
    ];

    /// <summary>Garde les ports, le nom, le mot de passe et le mot de passe RCon du panneau.</summary>
    public override string TransformOnSave(Instance instance, string name, string content) =>
        name == "Network.eco" ? ConfigEdit.JsonSetText(content, Managed(instance)) : content;

    // ---- Suivi des joueurs : les journaux Logs\log_*.log. ----
    protected override string LogFolder => "Logs";
    protected override string LogPattern => "log_*.log";

    // ---- Sauvegardes : la configuration et les données du monde. ----
    protected override IReadOnlyList<string> ConfigDirs => ["Configs"];
    protected override IReadOnlyList<string> PersistenceDirs => ["Storage"];
}
