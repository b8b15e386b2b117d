using System.Text.RegularExpressions;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Base commune aux serveurs dédiés du moteur Source : arguments -xxx et +xxx, réglages sous
/// &lt;dossier du jeu&gt;/cfg, cartes tirées des .bsp du dossier maps/. La console RCon écoute sur le
/// numéro du port de jeu en TCP : elle sert à l'arrêt propre, aux annonces et au nombre de joueurs.
/// </summary>
public abstract class SourceGame : ConfiguredGame
{
    /// <summary>Dossier du jeu sous le dossier du serveur partagé (argument -game).</summary>
    protected abstract string GameFolder { get; }

    /// <summary>Carte lancée quand l'instance n'en a pas choisi.</summary>
    protected abstract string DefaultMap { get; }

    /// <summary>Arguments propres au jeu, placés entre le port et les réglages +xxx.</summary>
    protected virtual IEnumerable<string> GameArguments(Instances.Instance instance) => [];

    public override string ExeName => "srcds.exe";
    public override bool UsesMaps => true;
    public override bool GracefulStop => true;
    public override bool CanAnnounce => true;        // say du RCon (serveur Source)
    public override bool ReportsPlayers => true;     // status du RCon, ligne « players »
    public override string AdminPasswordLabel => "Mot de passe RCon / administrateur"; // le RCon est protégé par ce mot de passe

    public override int DefaultSlots => 16;
    public override int MaxSlots => 100;

    /// <summary>
    /// RCon has no port role of its own here. It always follows the game port number (extra port at
    /// offset 0).
    /// </summary>
    protected override PortRole GameRole => new(27015, Udp: true, Tcp: false, Firewall: true, 10);

    // La console RCon : même numéro que le port de jeu, en TCP, en local.
    protected override IReadOnlyList<ExtraPort> ExtraPorts => [new(0, false, true, false)];

    protected override string GameLabel => "Port de jeu (UDP ; la console RCon utilise le même numéro en TCP, en local)";

    // Un mot de passe RCon de moins de 4 caractères est refusé.
    public override string? ValidateSettings(string hostname, string joinPassword, string adminPassword, int slots) =>
        adminPassword.Length is > 0 and < 4 ? "Le mot de passe RCon doit faire au moins 4 caractères." : null;

    /// <summary>Cartes tirées des .bsp du dossier maps/ du jeu ; les fonds de l'écran d'attente et
    /// les cartes de test restent absents de la liste. À défaut, les cartes connues.</summary>
    public override IReadOnlyList<MapInfo> Maps(string masterDir)
    {
        var dir = Path.Combine(masterDir, this.GameFolder, "maps");
        var list = Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, "*.bsp").Select(f => Path.GetFileNameWithoutExtension(f))
                .Where(n => !n.StartsWith("background", StringComparison.OrdinalIgnoreCase)
                         && !n.StartsWith("test_", StringComparison.OrdinalIgnoreCase))
                .Order().Select(n => new MapInfo(n, n)).ToList()
            : [];
        // An empty result, whether from a missing folder or because every .bsp was filtered out,
        // falls back to KnownMaps.
        return list is [_, ..] ? list : KnownMaps;
    }

    /// <summary>
    /// The order matters: the -xxx options come first, then the game's own arguments, then the +xxx
    /// settings.
    /// </summary>
    public override IEnumerable<string> Arguments(Instances.Instance i, IReadOnlyList<ModLaunch> mods)
    {
        yield return "-console";              // sortie de la console dans le journal du panneau
        yield return "-condebug";             // console.log (onglet Journal du panneau)
        yield return "-game";
        yield return this.GameFolder;
        yield return "-ip";
        yield return "0.0.0.0";
        yield return "-port";                 // port UDP du jeu (requête et connexions client) ; RCon reste sur le même numéro en TCP
        yield return i.GamePort.ToString();
        // Subclass arguments are inserted here, after -port and before +maxplayers.
        foreach (var x in this.GameArguments(i))
        {
            yield return x;
        }
        yield return "+maxplayers";
        yield return i.MaxPlayers.ToString();
        yield return "+map";                  // carte de l'instance, sinon celle par défaut du jeu
        yield return string.IsNullOrEmpty(i.Map) ? this.DefaultMap : i.Map;
        yield return "+hostname";
        yield return i.Hostname;
        if (i.JoinPassword.Length > 0)
        {
            yield return "+sv_password";      // omis si vide : serveur ouvert à tous
            yield return i.JoinPassword;
        }
        yield return "+rcon_password";        // console RCon : arrêt propre, annonces et nombre de joueurs
        // This is always passed, even when empty. RequestStopAsync, SayAsync and QueryPlayersAsync
        // use the same password.
        yield return i.AdminPassword;
    }

    private string ServerCfg => Path.Combine(this.GameFolder, "cfg", "server.cfg");

    public override void PrepareLaunch(Instances.Instance instance)
    {
        // cfg/server.cfg est créé s'il manque ou s'il est vide, pour l'éditeur de fichiers ;
        // un fichier déjà rempli n'est jamais écrasé.
        var path = Path.Combine(instance.Path, this.ServerCfg);
        // A zero-length file counts as missing. Any file with content is left as it is.
        if (!File.Exists(path) || new FileInfo(path).Length == 0)
        {
            ConfigEdit.WriteAtomic(path, "// Réglages propres à cette instance (le nom, les places, les mots de passe et la carte viennent du panneau).\r\n");
        }
    }

    // Fichiers modifiables depuis le panneau : server.cfg est exécuté à chaque changement de carte,
    // les bannis et la suite des cartes sont à côté, sous cfg/.
    public override IReadOnlyList<EditableFileDef> EditableFiles =>
    [
        new("server.cfg", "instance.config",
            "Commandes exécutées à chaque changement de carte (une par ligne : sv_cheats 0, mp_friendlyfire 1…). Le nom, les places, les mots de passe et la carte viennent du panneau.",
            null, ServerCfg),
        new("banned_user.cfg", "instance.control",
            "Joueurs bannis : une ligne « banid 0 <SteamID> » par joueur.",
            null, Path.Combine(this.GameFolder, "cfg", "banned_user.cfg")),
        new("mapcycle.txt", "instance.config",
            "Cartes jouées à la suite, une par ligne.",
            null, Path.Combine(this.GameFolder, "cfg", "mapcycle.txt")),
    ];

    // Arrêt propre par la commande quit de la console RCon.
    protected override async Task<bool> RequestStopAsync(Instances.Instance instance, System.Diagnostics.Process process)
    {
        // RCon is reached on the game port number over TCP. A null reply (no connection, bad
        // password or 15 s timeout) reports failure.
        return await SourceRcon.RunAsync(instance.GamePort, instance.AdminPassword, "quit", TimeSpan.FromSeconds(15)) != null;
    }

    public override async Task<bool> SayAsync(Instances.Instance instance, string message)
    {
        return await SourceRcon.RunAsync(instance.GamePort, instance.AdminPassword, "say " + ConfigEdit.Safe(message), TimeSpan.FromSeconds(8)) != null;
    }

    public override async Task<PlayerCount?> QueryPlayersAsync(Instances.Instance instance)
    {
        var reply = await SourceRcon.RunAsync(instance.GamePort, instance.AdminPassword, "status", TimeSpan.FromSeconds(8));
        // Null means RCon could not be reached. A reply without a players line reports 0.
        if (reply == null)
        {
            return null;
        }

        // La ligne « players : X humans, Y bots (Z max) ».
        var match = Regex.Match(reply, @"players\s*:\s*(\d+)\s*(?:humans?|\()");
        return new PlayerCount(match.Success ? int.Parse(match.Groups[1].Value) : 0, instance.MaxPlayers);
    }

    /// <summary>
    /// This is relative to the instance, so the log is read from
    /// &lt;instance&gt;\&lt;GameFolder&gt;\console.log.
    /// </summary>
    protected override string? LogFolder => this.GameFolder; // -condebug écrit <dossier du jeu>/console.log (onglet Journal du panneau)
    protected override string LogPattern => "console.log";
    protected override IReadOnlyList<string> ConfigFiles => [this.ServerCfg];
}
