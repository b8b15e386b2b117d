using System.Text.RegularExpressions;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// 7 Days to Die (id 294420). Le serveur dédié se lance avec l'identifiant Steam du client dans
/// les variables d'environnement, et il s'arrête proprement par la console d'administration (telnet).
/// </summary>
public sealed class SevenDaysGame : ConfiguredGame
{
    /// <summary>
    /// The values below are read by the panel, so each one decides which features (maps, clean
    /// stop, announcements, player count) show up for this game.
    /// </summary>
    public override string Id => "sevendays";
    public override string Name => "7 Days to Die";
    public override int SteamAppId => 294420;
    public override string ExeName => "7DaysToDieServer.exe";
    public override string? DownloadSizeHint => "environ 17 Go";
    public override bool UsesMaps => true;
    public override bool GracefulStop => true;
    public override bool CanAnnounce => true;
    public override bool ReportsPlayers => true;
    public override int DefaultSlots => 8;
    public override int MaxSlots => 64;

    /// <summary>Les réglages de la partie (difficulté, hordes, zones de construction…) sont dans
    /// serverconfig.xml, que le panneau conserve hors paramètres gérés.</summary>
    public override string? Notice => "Le premier démarrage avec une carte aléatoire (« RWG ») génère le monde : compte plusieurs " +
        "minutes. Les autres réglages (difficulté, hordes, zones de construction…) sont dans serverconfig.xml (bouton Fichiers). " +
        "L'accès telnet est protégé par un mot de passe propre à l'instance et son port n'est pas ouvert sur le pare-feu.";

    protected override PortRole GameRole => new(26900, Udp: true, Tcp: true, Firewall: true, 10);

    /// <summary>7DTD utilise aussi les ports de jeu + 1 à + 3.</summary>
    protected override IReadOnlyList<ExtraPort> ExtraPorts =>
        [new(1, true, false, true), new(2, true, false, true), new(3, true, false, true)];

    protected override PortRole RconRole => new(8081, Udp: false, Tcp: true, Firewall: false, 1);
    protected override string GameLabel => "Port de jeu (UDP/TCP, +1 à +3 aussi utilisés)";
    protected override string RconLabel => "Port telnet (TCP, local)";

    /// <summary>Cartes connues : la carte fixe livrée avec le jeu et le monde aléatoire.</summary>
    public override IReadOnlyList<MapInfo> KnownMaps =>
    [
        new MapInfo("Navezgane", "Navezgane (carte fixe)"),
        new MapInfo("RWG", "Monde aléatoire (RWG)"),
    ];

    /// <summary>Les noms exacts des dossiers Data\Worlds, suivis du monde aléatoire.</summary>
    public override IReadOnlyList<MapInfo> Maps(string masterDir)
    {
        var dir = Path.Combine(masterDir, "Data", "Worlds");
        // Folder names are sorted with the default string comparer. A missing Data\Worlds folder
        // gives an empty list rather than an exception.
        var list = Directory.Exists(dir)
            ? Directory.EnumerateDirectories(dir).Select(Path.GetFileName).OfType<string>().Order()
                .Select(n => new MapInfo(n, n == "Navezgane" ? "Navezgane (carte fixe)" : n)).ToList()
            : [];
        // RWG is always appended last, so the list is never empty, even without a Data\Worlds
        // folder.
        list.Add(new MapInfo("RWG", "Monde aléatoire (RWG)"));
        return list;
    }

    /// <summary>
    /// The order is fixed by the game: the log path must directly follow -logfile.
    /// </summary>
    public override IEnumerable<string> Arguments(Instances.Instance i, IReadOnlyList<ModLaunch> mods)
    {
        yield return "-logfile";
        // This path must match LogFolder and LogPattern further down, so that output_log_dedi.txt
        // shows up in the log view.
        yield return Path.Combine(i.Path, "logs", "output_log_dedi.txt");
        yield return "-quit";
        yield return "-batchmode";
        yield return "-nographics";
        // This is a relative name. ConfigPath and ApplyConfig write serverconfig.xml at the
        // instance root, so both must refer to the same file.
        yield return "-configfile=serverconfig.xml";
        yield return "-dedicated";
        // Le port, le nom, les places, la carte, l'administration telnet et le mot de passe viennent tous de serverconfig.xml.
    }

    public override IReadOnlyDictionary<string, string> Environment(Instances.Instance instance) =>
        new Dictionary<string, string>
        {
            ["SteamAppId"] = "251570",     // le serveur dédié (Steam 294420) se lance sous l'identifiant du client, 251570
            ["SteamGameId"] = "251570",
        };

    private static string ConfigPath(Instances.Instance i) => Path.Combine(i.Path, "serverconfig.xml");

    public override void PrepareLaunch(Instances.Instance instance)
    {
        // The logs folder is created before launch because -logfile points inside it.
        Directory.CreateDirectory(Path.Combine(instance.Path, "logs"));
        // Managed values are rewritten before every launch, so panel settings win over any hand
        // edit of those keys.
        ApplyConfig(instance);
    }

    /// <summary>Le port de jeu, le nom, les places, la carte, l'administration telnet, le port telnet, son mot de passe propre et le dossier des données (UserData), propre à chaque instance.</summary>
    private static Dictionary<string, string> Managed(Instances.Instance instance)
    {
        // The same dictionary is used at launch and on save from the editor, so both paths reset
        // exactly the same keys.
        var managed = new Dictionary<string, string>
        {
            ["ServerName"] = instance.Hostname,
            ["ServerPassword"] = instance.JoinPassword,
            ["ServerPort"] = instance.GamePort.ToString(),
            ["ServerMaxPlayerCount"] = instance.MaxPlayers.ToString(),
            ["TelnetEnabled"] = "true",                               // le panneau s'y connecte pour diffuser, consulter les joueurs et arrêter proprement
            ["TelnetPort"] = instance.RconPort.ToString(),
            ["TelnetPassword"] = instance.RconPassword,               // mot de passe propre à l'instance
            ["TerminalWindowEnabled"] = "false",
            ["UserDataFolder"] = Path.Combine(instance.Path, "UserData"),    // propre à l'instance (le dossier du serveur est partagé)
            ["GameWorld"] = string.IsNullOrEmpty(instance.Map) ? "Navezgane" : instance.Map,
            ["GameName"] = "BRANEREL",                                     // nom de la sauvegarde
        };
        // Le monde aléatoire se génère au premier démarrage à partir de la graine (ici le nom de
        // l'instance : des instances différentes donnent des mondes différents) et de la taille en cases.
        if (instance.Map == "RWG")
        {
            // The seed and size are only written when Map is exactly "RWG" (case-sensitive). Fixed
            // maps leave any existing WorldGen keys untouched.
            managed["WorldGenSeed"] = Plain(instance.Name);
            managed["WorldGenSize"] = "6144";
        }
        return managed;
    }

    public override void ApplyConfig(Instances.Instance instance) =>
        ConfigEdit.XmlPropertySet(ConfigPath(instance), Managed(instance), null);

    public override IReadOnlyList<EditableFileDef> EditableFiles =>
    [
        new("serverconfig.xml", "instance.config",
            "Réglages du serveur et de la partie. Ceux que gère le panneau (nom, mot de passe, places, ports, carte, dossier des données) sont remis à leur valeur du panneau à l'enregistrement.",
            null, "serverconfig.xml"),
        new("serveradmin.xml", "instance.control",
            "Administrateurs, modérateurs, liste blanche et bannis (format XML d'origine du jeu). Le fichier n'existe qu'après le premier démarrage.",
            null, @"UserData\Saves\serveradmin.xml"),
    ];

    /// <summary>
    /// Only serverconfig.xml has its managed keys put back. serveradmin.xml is saved exactly as
    /// typed.
    /// </summary>
    public override string TransformOnSave(Instances.Instance instance, string name, string content) =>
        name == "serverconfig.xml" ? ConfigEdit.XmlPropertySetText(content, Managed(instance)) : content;

    // Arrêt propre par la commande shutdown de la console telnet.
    protected override async Task<bool> RequestStopAsync(Instances.Instance instance, System.Diagnostics.Process process)
    {
        // Any non-null reply counts as an accepted shutdown. A null result (no connection, bad
        // password or 20 s timeout) reports failure to the caller.
        return await TelnetConsole.RunAsync(instance.RconPort, instance.RconPassword, "shutdown", TimeSpan.FromSeconds(20)) != null;
    }

    public override async Task<bool> SayAsync(Instances.Instance instance, string message)
    {
        // The message goes through ConfigEdit.Safe and is then wrapped in double quotes, so it
        // reaches the console as one say argument.
        return await TelnetConsole.RunAsync(instance.RconPort, instance.RconPassword, "say \"" + ConfigEdit.Safe(message) + "\"", TimeSpan.FromSeconds(8)) != null;
    }

    public override async Task<PlayerCount?> QueryPlayersAsync(Instances.Instance instance)
    {
        var reply = await TelnetConsole.RunAsync(instance.RconPort, instance.RconPassword, "listplayers", TimeSpan.FromSeconds(8));
        // Null means the console could not be reached. That differs from a reply without a count,
        // which reports 0 players.
        if (reply == null)
        {
            return null;
        }

        var match = Regex.Match(reply, @"Total of (\d+) in the game");
        // For example, the reply "Total of 3 in the game" with MaxPlayers 8 gives 3/8. A reply
        // without that phrase gives 0/8.
        return new PlayerCount(match.Success ? int.Parse(match.Groups[1].Value) : 0, instance.MaxPlayers);
    }

    // le jeu écrit ses journaux output_log*.txt dans le dossier logs de l'instance
    protected override string LogFolder => "logs";
    protected override string LogPattern => "output_log*.txt";
    protected override IReadOnlyList<string> ConfigFiles => ["serverconfig.xml"];
    /// <summary>
    /// Both paths sit under UserData because Managed sets UserDataFolder to
    /// &lt;instance&gt;\UserData.
    /// </summary>
    protected override IReadOnlyList<string> PersistenceDirs => [@"UserData\Saves", @"UserData\GeneratedWorlds"];
}
