using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Abiotic Factor (serveur dédié, app Steam 2857200). Tout passe par la ligne de commande ; pas de
/// RCon : l'arrêt propre passe par ctrl+c, les joueurs ne peuvent pas être prévenus.
/// </summary>
public sealed class AbioticGame : ConfiguredGame
{
    private const string Saves = @"AbioticFactor\Saved\SaveGames\Server";
    /// <summary>Nom de sauvegarde du monde, celui que le jeu donne par défaut.</summary>
    private const string World = "Cascade";

    public override string Id => "abiotic";
    public override string Name => "Abiotic Factor";
    public override int SteamAppId => 2857200;
    public override string ExeName => @"AbioticFactor\Binaries\Win64\AbioticFactorServer-Win64-Shipping.exe";
    public override string DownloadSizeHint => "environ 4 Go";
    public override bool GracefulStop => true;
    protected override bool StopWithCtrlC => true; // le serveur sauvegarde le monde en quittant
    public override int DefaultSlots => 6;
    public override int MaxSlots => 32;
    protected override IReadOnlyList<string> SkipFolders => [@"AbioticFactor\Saved"];
    public override string Notice =>
        "Les règles du monde sont dans « SandboxSettings.ini » et les modérateurs dans « Admin.ini » (bouton Fichiers), " +
        "créés au premier démarrage. Les joueurs ne peuvent pas être prévenus dans le jeu.";

    protected override PortRole GameRole => new(7777, Udp: true, Tcp: false, Firewall: true, Stride: 10);
    protected override PortRole QueryRole => new(27015, Udp: true, Tcp: false, Firewall: true, Stride: 10);
    protected override string GameLabel => "Port de jeu (UDP)";
    protected override string QueryLabel => "Port de requête (UDP)";

    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods)
    {
        yield return "-log";
        yield return $"-PORT={i.GamePort}";
        yield return $"-QueryPort={i.QueryPort}";
        yield return $"-MaxServerPlayers={i.MaxPlayers}";
        // Sans mot de passe, le serveur est ouvert à tous.
        if (i.JoinPassword.Length > 0) yield return $"-ServerPassword={i.JoinPassword}";
        yield return $"-SteamServerName={i.Hostname}";
        yield return $"-WorldSaveName={World}";
    }

    public override IReadOnlyList<EditableFileDef> EditableFiles =>
    [
        new("SandboxSettings.ini", "instance.config",
            "Règles du monde (dégâts, faim, réapparition des ennemis…). Le fichier n'existe qu'après le premier démarrage.",
            null, $@"{Saves}\Worlds\{World}\SandboxSettings.ini"),
        new("Admin.ini", "instance.control",
            "Modérateurs : une ligne « Moderator=<Steam64> » par joueur sous [Moderators]. Le fichier n'existe qu'après le premier démarrage.",
            null, $@"{Saves}\Admin.ini"),
    ];

    protected override string LogFolder => @"AbioticFactor\Saved\Logs";
    protected override string LogPattern => "AbioticFactor*.log";
    protected override IReadOnlyList<string> ConfigDirs => [@"AbioticFactor\Saved\Config\WindowsServer"];
    /// <summary>The worlds and Admin.ini.</summary>
    protected override IReadOnlyList<string> PersistenceDirs => [Saves];
}
