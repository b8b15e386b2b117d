using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Serveur Unturned. La config de l'instance vit dans Servers\branerel, les cartes sont dans Maps.
/// La liste publique demande un jeton de connexion (GSLT) dans Commands.dat ; les administrateurs
/// se donnent par identifiant Steam, pas par un mot de passe admin. Pas de RCon.
/// </summary>
public sealed class UnturnedGame : ConfiguredGame
{
    /// <summary>
    /// This id names the Servers folder the launch argument selects. CommandsFile, ConfigDirs and
    /// PersistenceDirs repeat it and must change with it.
    /// </summary>
    private const string ServerId = "branerel";
    private const string CommandsFile = @"Servers\branerel\Server\Commands.dat";

    public override string Id => "unturned";
    public override string Name => "Unturned";
    public override int SteamAppId => 1110390;
    public override string ExeName => "Unturned.exe";
    public override string DownloadSizeHint => "environ 2 Go";

    // tronc partagé = le serveur lui-même ; les instances ont leur Servers\branerel et leurs Logs
    protected override IReadOnlyList<string> SkipFolders => ["Servers", "Logs"];
    public override bool UsesMaps => true;

    // arrêt propre par Ctrl+C
    public override bool GracefulStop => true;
    protected override bool StopWithCtrlC => true;

    public override int DefaultSlots => 16;
    public override int MaxSlots => 200;

    public override string Notice =>
        "Pour apparaître dans la liste des serveurs d'Unturned, il faut un jeton de connexion (GSLT) " +
        "à ajouter dans « Servers\\branerel\\Server\\Commands.dat » (ligne « GSLT … » de Commands.dat, bouton " +
        "Fichiers). Les administrateurs se donnent par identifiant Steam (ligne « Owner … » de " +
        "Commands.dat). Le serveur utilise le port de jeu et le suivant (UDP).";

    public override IReadOnlyList<MapInfo> KnownMaps => [new MapInfo("PEI", "PEI")];

    // les cartes présentes dans le dossier Maps, sauf le tutoriel
    public override IReadOnlyList<MapInfo> Maps(string masterDir)
    {
        var dir = Path.Combine(masterDir, "Maps");
        // Before the master is downloaded there is no Maps folder, so the fixed PEI entry is
        // offered. An existing but empty folder yields an empty list instead.
        if (!Directory.Exists(dir)) return KnownMaps;
        return Directory.EnumerateDirectories(dir).Select(Path.GetFileName).OfType<string>()
            .Where(n => n != "Tutorial").Order().Select(n => new MapInfo(n, n)).ToList();
    }

    // le jeu écoute en UDP sur le port de jeu et sur le port suivant (2 ports réservés)
    protected override PortRole GameRole => new(27015, Udp: true, Tcp: false, Stride: 10);
    protected override IReadOnlyList<ExtraPort> ExtraPorts => [new ExtraPort(1, true, false)];
    protected override string GameLabel => "Port de requête (UDP, le port suivant sert au jeu)";

    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods)
    {
        yield return "-batchmode";
        yield return "-nographics";
        yield return $"+InternetServer/{ServerId}";
    }

    public override IReadOnlyList<EditableFileDef> EditableFiles => new[]
    {
        new EditableFileDef("Commands.dat", "instance.config",
            "Commandes de démarrage, une par ligne (Owner <Steam64>, GSLT <jeton>, Cheats, " +
            "Perspective Both…). Le nom, le port, les places, la carte et le mot de passe sont " +
            "remis à leur valeur du panneau à l'enregistrement.", null, CommandsFile),
    };

    public override string TransformOnSave(Instance instance, string name, string content) =>
        name == "Commands.dat" ? ManagedCommands(instance, content) : content;

    public override void ApplyConfig(Instance instance)
    {
        var path = Path.Combine(instance.Path, CommandsFile);
        // A missing Commands.dat counts as empty, so only the managed lines are written.
        ConfigEdit.WriteAtomic(path, ManagedCommands(instance, File.Exists(path) ? File.ReadAllText(path) : ""));
    }

    // Les lignes du Commands.dat des valeurs du panneau (nom, port, places, carte) et du mot de
    // passe, remplacées ou ajoutées ; les autres (jeton, administrateurs, interrupteurs) sont intactes.
    private static string ManagedCommands(Instance instance, string existing)
    {
        // Keys are case-insensitive, so a user-typed "maxplayers" line is matched and replaced.
        var wanted = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Name"] = ConfigEdit.Safe(instance.Hostname),
            ["Port"] = instance.GamePort.ToString(),
            ["MaxPlayers"] = instance.MaxPlayers.ToString(),
            ["Map"] = string.IsNullOrEmpty(instance.Map) ? "PEI" : instance.Map,
        };
        if (instance.JoinPassword.Length > 0) wanted["Password"] = ConfigEdit.Safe(instance.JoinPassword);
        // Blank lines are dropped. The result always uses CRLF and ends with one.
        var lines = existing.Split(["\r\n", "\n"], StringSplitOptions.None)
            .Where(l => l.Length > 0).ToList();
        // A line is dropped when its first word matches a managed key in any case, so "port 27016"
        // goes too. With no join password, old "Password …" lines are also removed so no stale
        // password remains.
        lines.RemoveAll(l => wanted.Keys.Any(k => l.Split(' ', 2)[0].Equals(k, StringComparison.OrdinalIgnoreCase))
                             || (instance.JoinPassword.Length == 0
                                 && l.StartsWith("Password ", StringComparison.OrdinalIgnoreCase)));
        // Managed lines go on top and the other lines keep their order. For example, "GSLT abc"
        // plus "Port 1" with game port 27015 gives Name, Port 27015, MaxPlayers and Map lines,
        // then "GSLT abc".
        lines.InsertRange(0, wanted.Select(w => w.Key + " " + w.Value));
        return string.Join("\r\n", lines) + "\r\n";
    }

    protected override string LogFolder => "Logs";
    protected override string LogPattern => "Server_*.log";

    // la config vit dans Servers\branerel\Server ; les joueurs et Level sont persistants
    protected override IReadOnlyList<string> ConfigDirs => [@"Servers\branerel\Server"];
    protected override IReadOnlyList<string> PersistenceDirs => [@"Servers\branerel\Players", @"Servers\branerel\Level"];
}
