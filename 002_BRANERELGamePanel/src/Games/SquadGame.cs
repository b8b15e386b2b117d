/*
 * Describes how the panel runs a Squad dedicated server. The game, query and RCon ports, together
 * with the RCon password, go on the command line as key=value tokens. Only the server name and
 * slot count are written into Server.cfg. Managed supplies those two values to both ApplyConfig
 * and TransformOnSave, so the same values apply whether the panel prepares the file or the user
 * saves it from the file editor. Stopping goes through Ctrl+C rather than RCon.
 */
namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Squad (id 403240). Trois ports : jeu, requête (UDP) et RCon (TCP, local), passés en arguments.
/// Le panneau ne gère que le nom et les places dans Server.cfg ; l'arrêt passe par Ctrl+C.
/// </summary>
public sealed class SquadGame : ConfiguredGame
{
    /// <summary>
    /// Relative folder under the instance path that holds every .cfg file. ApplyConfig and
    /// ConfigDirs build on it, but EditableFiles repeats the same path literally, so a rename must
    /// touch both.
    /// </summary>
    private const string Config = @"SquadGame\ServerConfig";

    public override string Id => "squad";
    public override string Name => "Squad";
    public override int SteamAppId => 403240;
    public override string ExeName => @"SquadGame\Binaries\Win64\SquadGameServer.exe";
    /// <summary>
    /// The nested path under SquadGame\Binaries\Win64 is listed first, followed by the bare
    /// executable name.
    /// </summary>
    public override IReadOnlyList<string> ExeCandidates => [ExeName, "SquadGameServer.exe"];
    public override string? DownloadSizeHint => "environ 20 Go";
    protected override IReadOnlyList<string> SkipFolders => [@"SquadGame\Saved"];
    public override bool GracefulStop => true;
    protected override bool StopWithCtrlC => true;
    public override int DefaultSlots => 80;
    public override int MaxSlots => 100;
    public override string AdminPasswordLabel => "Mot de passe RCon";

    public override string Notice =>
        "Les rotations de cartes, les administrateurs (« Admins.cfg ») et les messages du serveur se règlent dans " +
        "les fichiers de configuration (bouton Fichiers) ; le panneau n'y modifie que le nom et les places. " +
        "Le serveur utilise le port de jeu, le port de requête et un port RCon local (TCP).";

    protected override PortRole GameRole => new(7787, Udp: true, Tcp: false, Firewall: true, 10);
    protected override PortRole QueryRole => new(27165, Udp: true, Tcp: false, Firewall: true, 10);
    protected override PortRole RconRole => new(21114, Udp: false, Tcp: true, Firewall: false, 10);
    protected override string GameLabel => "Port de jeu (UDP)";
    protected override string QueryLabel => "Port de requête (UDP)";
    protected override string RconLabel => "Port RCon (TCP, local)";

    public override IEnumerable<string> Arguments(Instances.Instance i, IReadOnlyList<ModLaunch> mods)
    {
        // Tokens have no leading dash, except -log. For ports 7787, 27165 and 21114 the command
        // line gets "Port=7787", "QueryPort=27165" and "RCONPORT=21114". The password is appended
        // as is.
        yield return $"Port={i.GamePort}";
        yield return $"QueryPort={i.QueryPort}";
        yield return $"RCONPORT={i.RconPort}";
        yield return "RCONPASSWORD=" + i.AdminPassword;  // mot de passe d'administration du panneau
        yield return "RANDOM=ALWAYS";
        yield return "-log";
    }

    /// <summary>
    /// The hostname goes through ConfigEdit.Safe and is then wrapped in double quotes, while the
    /// slot count stays bare. For example, "My Server" and 80 give ServerName="My Server" and
    /// MaxPlayers=80.
    /// </summary>
    private static Dictionary<string, string> Managed(Instances.Instance i) => new()
    {
        ["ServerName"] = "\"" + ConfigEdit.Safe(i.Hostname) + "\"",
        ["MaxPlayers"] = i.MaxPlayers.ToString(),
    };

    public override void ApplyConfig(Instances.Instance instance) =>
        ConfigEdit.IniSet(Path.Combine(instance.Path, Config, "Server.cfg"), null, Managed(instance), null);

    public override IReadOnlyList<EditableFileDef> EditableFiles =>
    [
        new("Server.cfg", "instance.config",
            "Réglages du serveur (visibilité, rotation, files d'attente…). Le nom et le nombre de places sont remis à leur valeur du panneau à l'enregistrement.",
            null, @"SquadGame\ServerConfig\Server.cfg"),
        new("Admins.cfg", "instance.control",
            "Groupes d'administrateurs et identifiants Steam64 (« Admin=<Steam64>:<groupe> »).",
            null, @"SquadGame\ServerConfig\Admins.cfg"),
        new("Bans.cfg", "instance.control",
            "Joueurs bannis (une ligne par joueur).",
            null, @"SquadGame\ServerConfig\Bans.cfg"),
        new("LayerRotation.cfg", "instance.config",
            "Rotation des cartes (une couche par ligne).",
            null, @"SquadGame\ServerConfig\LayerRotation.cfg"),
        new("MOTD.cfg", "instance.config",
            "Message affiché aux joueurs à leur arrivée.",
            null, @"SquadGame\ServerConfig\MOTD.cfg"),
    ];

    /// <summary>
    /// The comparison is an exact, case-sensitive match on the first field of the Server.cfg entry
    /// above. Every other file is returned unchanged.
    /// </summary>
    public override string TransformOnSave(Instances.Instance instance, string name, string content) =>
        name == "Server.cfg" ? ConfigEdit.IniSetText(content, null, Managed(instance)) : content;

    /// <summary>
    /// The -log argument is what makes the game write the SquadGame*.log files under this folder.
    /// </summary>
    protected override string? LogFolder => @"SquadGame\Saved\Logs";
    protected override string LogPattern => "SquadGame*.log";
    protected override IReadOnlyList<string> ConfigDirs => [Config];
    // Journaux, captures et sauvegardes d'événements vivent sous SquadGame\Saved, exclu de la
    // sauvegarde : aucun autre état à nommer.
    protected override IReadOnlyList<string> PersistenceDirs => [];
}
