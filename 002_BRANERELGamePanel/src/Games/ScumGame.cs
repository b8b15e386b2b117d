using Microsoft.Extensions.Logging;
using BRANEREL.GamePanel.Backups;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// SCUM (Steam 3792580, anonyme) — serveur Win64, port de jeu par défaut 7777. Le nom,
/// le mot de passe et le nombre de places de l'instance sont inscrits dans
/// ServerSettings.ini (créé à partir d'un modèle si absent). MaxPlayers est aussi
/// passé en ligne de commande (-MaxPlayers=N).
/// </summary>
public sealed class ScumGame : ConfiguredGame
{
    /// <summary>
    /// Relative to the instance folder. Settings, admin, ban and whitelist files all live here.
    /// </summary>
    private const string Config = @"SCUM\Saved\Config\WindowsServer";

    public override string Id => "scum";
    public override string Name => "SCUM";
    public override int SteamAppId => 3792580;
    public override string ExeName => @"SCUM\Binaries\Win64\SCUMServer.exe";
    public override string DownloadSizeHint => "environ 15 Go";
    protected override IReadOnlyList<string> SkipFolders => [@"SCUM\Saved"]; // fichiers générés localement : pas de synchro des maîtres
    public override bool GracefulStop => true;
    protected override bool StopWithCtrlC => true;

    public override int DefaultSlots => 32;
    public override int MaxSlots => 128;

    public override string? Notice =>
        "Au tout premier démarrage SCUM crée ses fichiers et garde ses valeurs d'origine (nom " +
        "« SCUM Server ») : redémarre l'instance une fois, le nom, le mot de passe et les places " +
        "du panneau sont alors pris en compte. Les règles du jeu (loot, animaux, PvP…) sont dans " +
        "« ServerSettings.ini » (bouton Fichiers) ; le panneau n'y modifie que le nom, le mot de " +
        "passe et les places. Le serveur utilise le port de jeu et les deux suivants (UDP).";

    protected override PortRole GameRole => new(Base: 7777, Udp: true, Tcp: false, Firewall: true, Stride: 10);
    /// <summary>
    /// Offsets from the game port. Game port 7777 also occupies 7778 and 7779, UDP only.
    /// </summary>
    protected override IReadOnlyList<ExtraPort> ExtraPorts =>
        [new ExtraPort(1, true, false, true), new ExtraPort(2, true, false, true)]; // ports +1 et +2 (UDP)
    /// <summary>
    /// The default of 27015 is separate from the game port range. It is UDP only.
    /// </summary>
    protected override PortRole QueryRole => new(Base: 27015, Udp: true, Tcp: false, Firewall: true, Stride: 10); // Steam query
    protected override string GameLabel => "Port de jeu (UDP, +1 et +2 aussi utilisés)";
    protected override string QueryLabel => "Port de requête (UDP)";

    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods)
    {
        yield return "-log"; // console du moteur, double journalisation dans Saved\Logs\SCUM.log
        yield return $"-port={i.GamePort}"; // port de jeu (le serveur prend aussi +1/+2)
        yield return $"-QueryPort={i.QueryPort}"; // port des requêtes publiques Steam
        yield return $"-MaxPlayers={i.MaxPlayers}"; // places (remplace la valeur d'ini au démarrage)
    }

    /// <summary>
    /// Lance le serveur sans demande d'élévation (couche de compatibilité RunAsInvoker).
    /// </summary>
    public override IReadOnlyDictionary<string, string>? Environment(Instance instance) =>
        new Dictionary<string, string> { ["__COMPAT_LAYER"] = "RunAsInvoker" };

    /// <summary>Réglages du panneau dans ServerSettings.ini.</summary>
    private static Dictionary<string, string> Managed(Instance instance) => new()
    {
        ["scum.ServerName"] = instance.Hostname,
        ["scum.ServerPassword"] = instance.JoinPassword, // vide = serveur public
        ["scum.MaxPlayers"] = instance.MaxPlayers.ToString(),
    };

    public override void ApplyConfig(Instance instance)
    {
        var config = Path.Combine(instance.Path, Config, "ServerSettings.ini");
        // The template is written only when the file is missing, so an existing file keeps every
        // key except the managed ones.
        if (!File.Exists(config))
        {
            // The name must match the embedded resource exactly. If it is not found, nothing is
            // written before IniSet runs.
            using var stream = typeof(ScumGame).Assembly.GetManifestResourceStream(
                "BRANEREL.GamePanel.Games.Templates.ScumServerSettings.ini");
            if (stream != null)
            {
                using var reader = new StreamReader(stream);
                ConfigEdit.WriteAtomic(config, reader.ReadToEnd());
            }
        }
        // Runs on every apply, so the panel's name, password and slots overwrite any hand edits of
        // those keys in [General].
        ConfigEdit.IniSet(config, "General", Managed(instance));
    }

    public override IReadOnlyList<EditableFileDef> EditableFiles =>
    [
        new("ServerSettings.ini", "instance.config", "Règles du serveur (loot, animaux, PvP, durée du jour…). Le nom, le mot de passe et les places sont remis à leur valeur du panneau à l'enregistrement.", null, @"SCUM\Saved\Config\WindowsServer\ServerSettings.ini"),
        new("AdminUsers.ini", "instance.control", "Un identifiant Steam64 par ligne : administrateurs du serveur.", null, @"SCUM\Saved\Config\WindowsServer\AdminUsers.ini"),
        new("BannedUsers.ini", "instance.control", "Un identifiant Steam64 par ligne : joueurs bannis.", null, @"SCUM\Saved\Config\WindowsServer\BannedUsers.ini"),
        new("WhitelistedUsers.ini", "instance.control", "Un identifiant Steam64 par ligne : si la liste n'est pas vide, seuls ces joueurs peuvent rejoindre.", null, @"SCUM\Saved\Config\WindowsServer\WhitelistedUsers.ini"),
    ];

    /// <summary>
    /// Only ServerSettings.ini is rewritten on save. The admin, ban and whitelist files are stored
    /// exactly as entered.
    /// </summary>
    public override string TransformOnSave(Instance instance, string name, string content)
        => name != "ServerSettings.ini" ? content : ConfigEdit.IniSetText(content, "General", Managed(instance));

    // ----------------------------------------------------------------- journaux

    protected override string LogFolder => @"SCUM\Saved\Logs";
    protected override string LogPattern => "SCUM*.log";

    // --------------------------------------------------------- sauvegardes / persistance

    protected override IReadOnlyList<string> ConfigDirs => [Config];
    /// <summary>
    /// Holds the world and player bases. It is kept apart from ConfigDirs for backup and restore.
    /// </summary>
    protected override IReadOnlyList<string> PersistenceDirs => [@"SCUM\Saved\SaveFiles"]; // monde + bases joueurs
}
