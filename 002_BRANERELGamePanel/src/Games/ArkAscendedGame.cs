/*
 * Describes how the panel installs and runs an ARK: Survival Ascended server: Steam app,
 * executable path, slot limits, ports, log and save locations. Launch settings are packed into one
 * '?'-separated map URL that Arguments builds from the instance. Stopping, chat announcements and
 * player counts all go through RCon on the instance's RCon port, using the admin password.
 * ValidateSettings rejects passwords containing '?' so they cannot break that URL. Rates and other
 * game rules are not written by the panel; the two INI files are only exposed for manual editing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

public sealed class ArkAscendedGame : ConfiguredGame
{
    public override string Id => "asa";
    public override string Name => "ARK: Survival Ascended";
    public override int SteamAppId => 2430930;
    public override string ExeName => @"ShooterGame\Binaries\Win64\ArkAscendedServer.exe";
    public override string DownloadSizeHint => "environ 15 Go";
    /// <summary>
    /// ShooterGame\Saved is the folder that also holds the log folder, config folder, save folder
    /// and both editable files declared below.
    /// </summary>
    protected override IReadOnlyList<string> SkipFolders => new[] { @"ShooterGame\Saved" };
    public override bool UsesMaps => true;
    public override bool GracefulStop => true;
    public override bool CanAnnounce => true;
    public override bool ReportsPlayers => true;
    public override int DefaultSlots => 20;
    public override int MaxSlots => 70;
    public override string AdminPasswordLabel => "Mot de passe administrateur (aussi utilisé par la console distante)";
    public override string Notice =>
        "Ce serveur demande beaucoup de mémoire (12 Go ou plus par instance) et le premier démarrage est long. "
        + "Les taux de la partie (récolte, apprivoisement…) sont dans « GameUserSettings.ini » et « Game.ini » (bouton Fichiers) ; le panneau n'y modifie rien.";

    // Cartes connues, dans l'ordre fourni par le jeu (ajouter une ligne pour une extension).
    public override IReadOnlyList<MapInfo> KnownMaps { get; } = new[]
    {
        new MapInfo("TheIsland_WP", "The Island"),
        new MapInfo("ScorchedEarth_WP", "Scorched Earth"),
        new MapInfo("TheCenter_WP", "The Center"),
        new MapInfo("Aberration_WP", "Aberration"),
        new MapInfo("Extinction_WP", "Extinction")
    };

    /// <summary>
    /// The masterDir argument is ignored; the same fixed KnownMaps list is returned for every
    /// install.
    /// </summary>
    public override IReadOnlyList<MapInfo> Maps(string masterDir) => KnownMaps;

    // Ports : jeu UDP, requête UDP, RCon TCP.
    protected override PortRole GameRole => new(7777, Udp: true, Tcp: false, Firewall: true, Stride: 10);
    protected override PortRole QueryRole => new(27015, Udp: true, Tcp: false, Firewall: true, Stride: 10);
    /// <summary>
    /// RCon is the only TCP role and the only one with Firewall false, which matches its
    /// "local" label.
    /// </summary>
    protected override PortRole RconRole => new(27020, Udp: false, Tcp: true, Firewall: false, Stride: 10);
    protected override string GameLabel => "Port de jeu (UDP)";
    protected override string QueryLabel => "Port de requête (UDP)";
    protected override string RconLabel => "Port RCon (TCP, local)";

    /// <summary>
    /// An empty admin password is accepted; only lengths 1 to 3 are rejected. For example, "abc"
    /// fails while "" passes. Neither password may hold '?', which separates the options of the
    /// map URL in Arguments.
    /// </summary>
    public override string? ValidateSettings(string hostname, string joinPassword, string adminPassword, int slots)
        => adminPassword.Length is > 0 and < 4
            ? "Le mot de passe administrateur doit faire au moins 4 caractères."
            : (joinPassword + adminPassword).Contains('?')
                ? "Les mots de passe ne peuvent pas contenir de « ? »."
                : null;

    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods)
    {
        // A null or empty map falls back to The Island, the first entry of KnownMaps.
        var map = string.IsNullOrEmpty(i.Map) ? "TheIsland_WP" : i.Map;
        // The hostname goes through Safe, which drops quotes, backslashes and line breaks, and
        // then has each '?' turned into a space. Passwords are inserted as they are and rely on
        // ValidateSettings for the '?' check. For example, map "Aberration_WP" and hostname
        // "My?Srv" with ports 7777/27015/27020 give "Aberration_WP?listen?SessionName=My
        // Srv?Port=7777?QueryPort=27015?RCONEnabled=True?RCONPort=27020…". ServerPassword is
        // appended only when a join password is set.
        yield return $"{map}?listen?SessionName={ConfigEdit.Safe(i.Hostname).Replace('?', ' ')}" +
                     $"?Port={i.GamePort}?QueryPort={i.QueryPort}?RCONEnabled=True?RCONPort={i.RconPort}" +
                     $"?ServerAdminPassword={i.AdminPassword}?MaxPlayers={i.MaxPlayers}" +
                     (i.JoinPassword.Length > 0 ? $"?ServerPassword={i.JoinPassword}" : "");
        yield return "-log";
        yield return "-NoBattlEye";
    }

    /// <summary>
    /// The saveworld reply is awaited but not checked, so the save is always attempted first. Only
    /// a non-null DoExit result makes this return true.
    /// </summary>
    protected override async Task<bool> RequestStopAsync(Instance instance, Process process)
    {
        // Sauvegarde, puis arrêt propre.
        await SourceRcon.RunAsync(instance.RconPort, instance.AdminPassword, "saveworld", TimeSpan.FromSeconds(120));
        return (await SourceRcon.RunAsync(instance.RconPort, instance.AdminPassword, "DoExit", TimeSpan.FromSeconds(20))) != null;
    }

    public override async Task<bool> SayAsync(Instance instance, string message)
        => (await SourceRcon.RunAsync(instance.RconPort, instance.AdminPassword,
            "ServerChat " + ConfigEdit.Safe(message), TimeSpan.FromSeconds(8))) != null;

    /// <summary>
    /// A null RCon result gives a null count. Otherwise the number of matching reply lines is
    /// paired with the instance's slot count.
    /// </summary>
    public override async Task<PlayerCount?> QueryPlayersAsync(Instance instance)
    {
        var response = await SourceRcon.RunAsync(instance.RconPort, instance.AdminPassword,
            "ListPlayers", TimeSpan.FromSeconds(8));
        if (response == null) return null;
        // Empty entries are removed after trimming, so l[0] always exists. A line counts only if
        // it starts with a digit and contains a '.'; "0. Bob, 123" counts, while "No Players
        // Connected" does not.
        var count = System.Linq.Enumerable.Count(
            response.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            l => char.IsDigit(l[0]) && l.Contains('.'));
        return new PlayerCount(count, instance.MaxPlayers);
    }

    /// <summary>
    /// Both paths sit inside the single ConfigDirs folder, and neither file exists until the
    /// server's first start.
    /// </summary>
    public override IReadOnlyList<EditableFileDef> EditableFiles { get; } = new[]
    {
        new EditableFileDef("GameUserSettings.ini", "instance.config",
            "Réglages du serveur et de la partie (taux, difficulté…). Le fichier est créé au premier démarrage.",
            Path: @"ShooterGame\Saved\Config\WindowsServer\GameUserSettings.ini"),
        new EditableFileDef("Game.ini", "instance.config",
            "Réglages avancés (taux d'expérience, dinos…). Le fichier est créé au premier démarrage.",
            Path: @"ShooterGame\Saved\Config\WindowsServer\Game.ini")
    };

    protected override string LogFolder => @"ShooterGame\Saved\Logs";
    protected override string LogPattern => "ShooterGame*.log";
    protected override IReadOnlyList<string> ConfigDirs => new[] { @"ShooterGame\Saved\Config\WindowsServer" };
    protected override IReadOnlyList<string> PersistenceDirs => new[] { @"ShooterGame\Saved\SavedArks" };
}
