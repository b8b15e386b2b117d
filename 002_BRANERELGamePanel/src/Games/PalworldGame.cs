using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Palworld. The server reads its settings from one Unreal INI file (<see cref="SettingsRelative"/>),
/// whose [/Script/Pal.PalGameWorldSettings] section carries everything the panel offers; when the
/// INI is missing, DefaultPalWorldSettings.ini serves as the starting point.
/// Remote console: Valve's Source RCon (TCP, password = the administrator password) —
/// announcements, shutdown and the player count all go through it.
/// </summary>
public sealed class PalworldGame : ConfiguredGame
{
    private const string SettingsRelative = @"Pal\Saved\Config\WindowsServer\PalWorldSettings.ini";
    private const string Section = "/Script/Pal.PalGameWorldSettings";

    public override string Id => "palworld";
    public override string Name => "Palworld";
    public override int SteamAppId => 2394010;           // "Palworld Dedicated Server"
    public override string ExeName => @"Pal\Binaries\Win64\PalServer-Win64-Shipping-Cmd.exe";
    /// <summary>PalServer.exe, the wrapper, is accepted too.</summary>
    public override IReadOnlyList<string> ExeCandidates => [ExeName, "PalServer.exe"];
    public override string DownloadSizeHint => "environ 6 Go";
    // The saved world, created by the server itself: left out here, captured by the backup
    // (PersistenceDirs) instead.
    protected override IReadOnlyList<string> SkipFolders { get; } = ["Pal\\Saved"];
    public override bool GracefulStop => true;
    public override bool CanAnnounce => true;
    public override bool ReportsPlayers => true;

    public override int DefaultSlots => 16;
    public override int MaxSlots => 32;
    public override string AdminPasswordLabel => "Mot de passe administrateur (aussi utilisé par la console distante)";
    public override string Notice => "Palworld demande beaucoup de mémoire (8 Go ou plus par serveur). Les règles de jeu (taux d'expérience, de capture, mort…) sont dans PalWorldSettings.ini (bouton Fichiers) ; le panneau n'y modifie que le nom, les mots de passe, les places et les ports.";

    // RCon is always on, gated by the administrator password, and only reachable locally.
    protected override PortRole GameRole { get; } = new(8211, Udp: true, Tcp: false, Firewall: true, Stride: 10);
    protected override PortRole RconRole { get; } = new(25575, Udp: false, Tcp: true, Firewall: false, Stride: 1);
    protected override string GameLabel => "Port de jeu (UDP)";
    protected override string RconLabel => "Port RCon (TCP, local)";

    /// <inheritdoc/> — and a too-short password is refused on the spot: it protects the remote console.
    public override string? ValidateSettings(string hostname, string joinPassword, string adminPassword, int slots) =>
        adminPassword.Length is > 0 and < 4
            ? "Palworld demande un mot de passe administrateur d'au moins 4 caractères (il protège la console distante)."
            : null;

    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods)
    {
        yield return "Pal";                               // the start map
        yield return $"-port={i.GamePort}";
        yield return "-useperfthreads";
        yield return "-NoAsyncLoadingThread";
        yield return "-UseMultithreadForDS";
        yield return "-log";                              // console output mirrored on stdout
    }

    // -log only mirrors the console into the process output; no log file of its own.
    protected override bool HasLogFile => false;

    /// <summary>
    /// One map feeds both ApplyConfig and TransformOnSave, so these keys always end up holding the
    /// panel's values, and a hand edit of them in the Files tab is overwritten on save. Strings are
    /// written in quotes; numbers and True are written bare.
    /// </summary>
    private static Dictionary<string, string> Managed(Instance instance) => new()
    {
        ["ServerName"] = $"\"{ConfigEdit.Safe(instance.Hostname)}\"",
        ["ServerPassword"] = $"\"{ConfigEdit.Safe(instance.JoinPassword)}\"",
        ["AdminPassword"] = $"\"{ConfigEdit.Safe(instance.AdminPassword)}\"",
        ["PublicPort"] = instance.GamePort.ToString(),
        ["ServerPlayerMaxNum"] = instance.MaxPlayers.ToString(),
        // The console the panel talks to: always on; the password is the instance's
        // administrator password.
        ["RCONEnabled"] = "True",
        ["RCONPort"] = instance.RconPort.ToString(),
    };

    /// <summary>
    /// The default INI serves only as the starting point, when PalWorldSettings.ini does not exist
    /// yet.
    /// </summary>
    public override void ApplyConfig(Instance instance) => ConfigEdit.OptionTupleSet(
        Path.Combine(instance.Path, SettingsRelative), Section, Managed(instance),
        Path.Combine(instance.Path, "DefaultPalWorldSettings.ini"));

    public override IReadOnlyList<EditableFileDef> EditableFiles { get; } =
    [
        new("PalWorldSettings.ini", "instance.config",
            "Règles du monde (taux d'expérience, de capture, mort, PvP…) sur une seule ligne « OptionSettings ». Le nom, les mots de passe, les places et les ports sont remis à leur valeur du panneau à l'enregistrement.",
            Path: SettingsRelative),
    ];

    /// <summary>
    /// Only the settings file is rewritten. The name must match the EditableFiles entry exactly, or
    /// the managed keys stop being enforced. Any other file is saved as typed.
    /// </summary>
    public override string? TransformOnSave(Instance instance, string name, string content) =>
        name == "PalWorldSettings.ini" ? ConfigEdit.OptionTupleSetText(content, Section, Managed(instance)) : content;

    // The world save first; Shutdown then ends the process — the panel only waits for it. A failed
    // save is not a reason to stop here (the common layer kills the process on timeout).
    protected override async Task<bool> RequestStopAsync(Instance instance, System.Diagnostics.Process process)
    {
        // The Save reply is ignored. Its 60 s timeout leaves room for a large world, and Shutdown
        // is tried whatever the outcome.
        await SourceRcon.RunAsync(instance.RconPort, instance.AdminPassword, "Save", TimeSpan.FromSeconds(60));
        return await SourceRcon.RunAsync(instance.RconPort, instance.AdminPassword, "Shutdown 1", TimeSpan.FromSeconds(20)) is not null;
    }

    public override async Task<bool> SayAsync(Instance instance, string message) =>
        // Palworld commands take one argument limited to a word — blanks are written as underscores.
        await SourceRcon.RunAsync(instance.RconPort, instance.AdminPassword, "Broadcast " + ConfigEdit.Safe(message).Replace(' ', '_'), TimeSpan.FromSeconds(8)) is not null;

    public override async Task<PlayerCount?> QueryPlayersAsync(Instance instance)
    {
        var reply = await SourceRcon.RunAsync(instance.RconPort, instance.AdminPassword, "ShowPlayers", TimeSpan.FromSeconds(8));
        if (reply is null) return null;
        // Header "name,playeruid,steamid" first, then one row per player.
        var players = reply.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Count(l => !l.StartsWith("name,", StringComparison.OrdinalIgnoreCase));
        // Every non-empty line except the header counts as a player: a header plus three rows
        // gives 3, and a header alone gives 0. A null reply stays null, so an unreachable console
        // never reads as an empty server.
        return new PlayerCount(players, instance.MaxPlayers);
    }

    // Palworld keeps its local settings and the world next to its binaries: captured as well.
    protected override IReadOnlyList<string> ConfigDirs { get; } = [@"Pal\Saved\Config\WindowsServer"];
    /// <summary>
    /// This folder and the ConfigDirs one both lie under Pal\Saved, which SkipFolders leaves out.
    /// These two lists are the only way they reach the backup.
    /// </summary>
    protected override IReadOnlyList<string> PersistenceDirs { get; } = [@"Pal\Saved\SaveGames"];
}
