using System.Text.RegularExpressions;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Project Zomboid (serveur dédié, app Steam 380870, connexion anonyme). Lancé par
/// StartServer64.bat ; ses données (réglages, sauvegardes, journaux) vont dans le dossier
/// « Zomboid » de l'instance (-cachedir), sous le nom de serveur par défaut « servertest ».
/// La console RCon Source (TCP, locale) sert à l'arrêt propre, aux annonces et au nombre de joueurs.
/// </summary>
public sealed class ZomboidGame : ConfiguredGame
{
    private const string DataFolder = "Zomboid";
    private const string ServerIni = @"Zomboid\Server\servertest.ini";

    public override string Id => "zomboid";
    public override string Name => "Project Zomboid";
    public override int SteamAppId => 380870;
    public override string ExeName => "StartServer64.bat";
    public override string DownloadSizeHint => "environ 3 Go";
    public override bool GracefulStop => true;
    public override bool CanAnnounce => true;
    public override bool ReportsPlayers => true;
    public override int DefaultSlots => 16;
    public override int MaxSlots => 100;
    public override string Notice =>
        "Les règles de la partie (zombies, loot, durée des jours…) sont dans « servertest_SandboxVars.lua » et les " +
        "réglages du serveur dans « servertest.ini » (bouton Fichiers). Le compte « admin » du jeu prend le mot de " +
        "passe administrateur de l'instance au premier démarrage. Le serveur utilise le port de jeu et le suivant (UDP).";

    // Port de jeu (DefaultPort) et port suivant (UDPPort) en UDP ; RCon en TCP, en local.
    protected override PortRole GameRole => new(16261, Udp: true, Tcp: false, Firewall: true, Stride: 10);
    protected override IReadOnlyList<ExtraPort> ExtraPorts => [new ExtraPort(1, true, false)];
    protected override PortRole RconRole => new(27015, Udp: false, Tcp: true, Firewall: false, Stride: 10);
    protected override string GameLabel => "Port de jeu (UDP, le port suivant est aussi utilisé)";
    protected override string RconLabel => "Port RCon (TCP, local)";

    /// <summary>
    /// -cachedir comes first: it keeps each instance's data in its own folder.
    /// </summary>
    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods)
    {
        yield return "-cachedir=" + Path.Combine(i.Path, DataFolder);
        yield return "-adminpassword";
        yield return i.AdminPassword;
    }

    /// <summary>Les réglages gérés de servertest.ini ; le RCon prend le mot de passe propre à l'instance.</summary>
    private static Dictionary<string, string> Managed(Instance i) => new()
    {
        ["PublicName"] = i.Hostname,
        ["Password"] = i.JoinPassword,
        ["MaxPlayers"] = i.MaxPlayers.ToString(),
        ["DefaultPort"] = i.GamePort.ToString(),
        ["UDPPort"] = (i.GamePort + 1).ToString(),
        ["RCONPort"] = i.RconPort.ToString(),
        ["RCONPassword"] = i.RconPassword,
    };

    public override void ApplyConfig(Instance instance) =>
        ConfigEdit.IniSet(Combine(instance, ServerIni), null!, Managed(instance));

    public override IReadOnlyList<EditableFileDef> EditableFiles =>
    [
        new("servertest.ini", "instance.config",
            "Réglages du serveur. Le nom, le mot de passe, les places et les ports sont remis à leur valeur du panneau à l'enregistrement.",
            null, ServerIni),
        new("servertest_SandboxVars.lua", "instance.config",
            "Règles de la partie (zombies, loot, durée des jours…). Le fichier est créé au premier démarrage.",
            null, @"Zomboid\Server\servertest_SandboxVars.lua"),
    ];

    public override string TransformOnSave(Instance instance, string name, string content) =>
        name == "servertest.ini" ? ConfigEdit.IniSetText(content, null, Managed(instance)) : content;

    // Arrêt propre : « quit » sauvegarde le monde puis ferme le serveur.
    protected override async Task<bool> RequestStopAsync(Instance instance, System.Diagnostics.Process process) =>
        await SourceRcon.RunAsync(instance.RconPort, instance.RconPassword, "quit", TimeSpan.FromSeconds(30)) != null;

    public override async Task<bool> SayAsync(Instance instance, string message) =>
        await SourceRcon.RunAsync(instance.RconPort, instance.RconPassword,
            "servermsg \"" + ConfigEdit.Safe(message) + "\"", TimeSpan.FromSeconds(8)) != null;

    public override async Task<PlayerCount?> QueryPlayersAsync(Instance instance)
    {
        var reply = await SourceRcon.RunAsync(instance.RconPort, instance.RconPassword, "players", TimeSpan.FromSeconds(8));
        if (reply == null) return null;
        // « Players connected (3): » puis un joueur par ligne.
        var match = Regex.Match(reply, @"Players connected \((\d+)\)");
        return new PlayerCount(match.Success ? int.Parse(match.Groups[1].Value) : 0, instance.MaxPlayers);
    }

    protected override string LogFolder => DataFolder;
    protected override string LogPattern => "server-console*.txt";
    protected override IReadOnlyList<string> ConfigDirs => [@"Zomboid\Server"];
    /// <summary>The world and the player database (accounts, admins, whitelist).</summary>
    protected override IReadOnlyList<string> PersistenceDirs => [@"Zomboid\Saves", @"Zomboid\db"];
}
