using System.Text.Json;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Rust. Settings go through startup arguments (seed, size, hostname, passwords…), then through
/// the server's own files under server/&lt;identity&gt;/ (<see cref="ConfigDirs"/>: cfg\server.cfg for
/// startup commands, cfg\users.cfg for the administrators — both edited through the Files tab).
/// Console access is WebRcon: a WebSocket on the instance's RCon port, local-only, sending and
/// receiving JSON messages.
/// </summary>
public sealed class RustGame : ConfiguredGame
{
    /// <summary>Fixed: the config folder and the backup (cfg\users.cfg plus the save) all derive
    /// from it — one per instance folder.</summary>
    private const string Identity = "branerel";

    public override string Id => "rust";
    public override string Name => "Rust";
    public override int SteamAppId => 258550;          // "Rust Dedicated Server"
    public override string ExeName => "RustDedicated.exe";
    public override string DownloadSizeHint => "environ 6 Go";
    public override bool UsesMaps => true;
    public override bool GracefulStop => true;
    public override bool CanAnnounce => true;
    public override bool ReportsPlayers => true;

    public override int DefaultSlots => 50;
    public override int MaxSlots => 500;
    public override string AdminPasswordLabel => "Mot de passe RCon / administrateur";
    public override string Notice => "Le premier démarrage génère la carte (plusieurs minutes) et demande 6 Go de mémoire ou plus. La taille de la carte se choisit à la création et ne change plus ensuite. Les administrateurs se donnent par identifiant Steam (fichier users.cfg, bouton Fichiers).";

    // Defaults: game 28015, RCon game + 1, query game + 2.
    protected override PortRole GameRole { get; } = new(28015, Udp: true, Tcp: false, Firewall: true, Stride: 10);
    protected override PortRole QueryRole { get; } = new(28017, Udp: true, Tcp: false, Firewall: true, Stride: 10);
    protected override PortRole RconRole { get; } = new(28016, Udp: false, Tcp: true, Firewall: false, Stride: 10);
    protected override string GameLabel => "Port de jeu (UDP)";
    protected override string QueryLabel => "Port de requête (UDP)";
    protected override string RconLabel => "Port RCon (TCP, local)";

    /// <inheritdoc/> — and a too-short password is refused on the spot.
    public override string? ValidateSettings(string hostname, string joinPassword, string adminPassword, int slots) =>
        adminPassword.Length is > 0 and < 4
            ? "Rust demande un mot de passe RCon d'au moins 4 caractères."
            : null;

    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods)
    {
        yield return "-batchmode";
        yield return "-nographics";
        yield return "-logfile"; yield return Path.Combine(i.Path, "logs", "rust.log");
        yield return "+server.ip"; yield return "0.0.0.0";
        yield return "+server.port"; yield return i.GamePort.ToString();
        yield return "+server.queryport"; yield return i.QueryPort.ToString();
        // RCon console: localhost only, WebSocket flavour, password = the instance's
        // administrator password. app.port disabled: one less open port.
        yield return "+rcon.ip"; yield return "127.0.0.1";
        yield return "+rcon.port"; yield return i.RconPort.ToString();
        yield return "+rcon.password"; yield return i.AdminPassword;
        yield return "+rcon.web"; yield return "1";
        yield return "+app.port"; yield return "-1";
        yield return "+server.hostname"; yield return i.Hostname;
        yield return "+server.maxplayers"; yield return i.MaxPlayers.ToString();
        // Fixed identity: each instance has its own folder, so server\branerel is never shared.
        yield return "+server.identity"; yield return Identity;
        // Procedural map: worldsize (Petite 3000, Standard 3500, Grande 4000, Minuscule 2000);
        // a seed computed from the instance id so every server gets a different world.
        yield return "+server.level"; yield return "Procedural Map";
        // Map holds a KnownMaps id, passed verbatim as the world size. An instance with no map
        // gets 3000.
        yield return "+server.worldsize"; yield return string.IsNullOrEmpty(i.Map) ? "3000" : i.Map;
        // The seed is deterministic, so a restart brings back the same world. Id 1 gives 7919 +
        // 1000 = 8919. Id 300 gives 2 375 700 % 2 000 000 + 1000 = 376 700. The result always lies
        // between 1000 and 2 000 999, and the long arithmetic keeps large ids from overflowing
        // int.
        yield return "+server.seed"; yield return (i.Id * 7919L % 2_000_000L + 1000L).ToString();
        // The map is saved every 5 minutes.
        yield return "+server.saveinterval"; yield return "300";
    }

    public override void PrepareLaunch(Instance instance) =>
        // The folder of the -logfile target must exist before the process starts.
        Directory.CreateDirectory(Path.Combine(instance.Path, "logs"));

    /// <summary>
    /// Tries an orderly close through WebRcon: "server.save" flushes the world first (it can take
    /// a while on a big map), then "quit" asks Rust to exit. Returns false on a WebRcon failure:
    /// the common stop code then checks the process exit itself and kills on timeout.
    /// </summary>
    protected override async Task<bool> RequestStopAsync(Instance instance, System.Diagnostics.Process process)
    {
        // Its result is ignored, and a failed save does not prevent "quit".
        await WebRcon.RunAsync(instance.RconPort, instance.AdminPassword, "server.save", TimeSpan.FromSeconds(60));
        // WebRcon turns a failure after sending "quit" into "", so a server that drops the socket
        // while exiting still counts as having been asked to stop.
        return await WebRcon.RunAsync(instance.RconPort, instance.AdminPassword, "quit", TimeSpan.FromSeconds(20)) is not null;
    }

    public override async Task<bool> SayAsync(Instance instance, string message) =>
        // A command argument that carries blanks must be enclosed in straight double quotes.
        await WebRcon.RunAsync(instance.RconPort, instance.AdminPassword, "say \"" + ConfigEdit.Safe(message) + "\"", TimeSpan.FromSeconds(8)) is not null;

    public override async Task<PlayerCount?> QueryPlayersAsync(Instance instance)
    {
        var reply = await WebRcon.RunAsync(instance.RconPort, instance.AdminPassword, "serverinfo", TimeSpan.FromSeconds(8));
        // Null (a failure) and "" (a close frame, or a reply without body) both mean no count.
        if (string.IsNullOrEmpty(reply)) return null;
        try
        {
            // The reply's Message is itself a JSON object.
            using var info = JsonDocument.Parse(reply);
            // Unlike Palworld, the maximum comes from the server's own reply rather than the
            // instance settings.
            return new PlayerCount(info.RootElement.GetProperty("Players").GetInt32(),
                                   info.RootElement.GetProperty("MaxPlayers").GetInt32());
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { return null; }
    }

    // The -logfile target: logs\rust.log.
    protected override string? LogFolder => "logs";
    /// <summary>
    /// This pattern matches the rust.log written through -logfile.
    /// </summary>
    protected override string? LogPattern => "rust*.log";
    // Rust keeps its entire server identity — world, administrators — in these folders of the
    // instance (server\<identity>…): captured as a whole by the panel's backup.
    protected override IReadOnlyList<string> PersistenceDirs { get; } = [@"server\" + Identity];
    /// <summary>
    /// This lies inside the persistence folder above. Identity ties together this folder, the
    /// +server.identity argument and the EditableFiles paths, and all of them move together if it
    /// changes.
    /// </summary>
    protected override IReadOnlyList<string> ConfigDirs { get; } = [@"server\" + Identity + @"\cfg"];

    public override IReadOnlyList<EditableFileDef> EditableFiles { get; } =
    [
        new("server.cfg", "instance.config",
            "Commandes exécutées au démarrage (une par ligne, par exemple « server.description \"...\" » ou « decay.scale 0.5 »). Le fichier n'existe qu'après le premier démarrage.",
            Path: @"server\" + Identity + @"\cfg\server.cfg"),
        new("users.cfg", "instance.control",
            "Administrateurs et modérateurs : « ownerid <Steam64> \"nom\" » ou « moderatorid <Steam64> \"nom\" », un par ligne.",
            Path: @"server\" + Identity + @"\cfg\users.cfg"),
    ];

    /// <summary>The same fixed list for every install.</summary>
    public override IReadOnlyList<MapInfo> Maps(string masterDir) => KnownMaps;

    /// <summary>
    /// World sizes. A seed is enough, the map is then generated server side.
    /// </summary>
    public override IReadOnlyList<MapInfo> KnownMaps { get; } =
    [
        new("3000", "Petite (3000)"),
        new("3500", "Standard (3500)"),
        new("4000", "Grande (4000)"),
        new("2000", "Minuscule (2000)"),
    ];
}
