using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BRANEREL.GamePanel.Backups;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>Serveur StarRupture : un exécutable en ligne de commande, sans panneau technique.</summary>
public sealed class StarRuptureGame : GameDefinition
{
    // Le jeu écoute en UDP sur le port de -port= (un seul port par instance) et ouvre aussi le
    // port 30020 en TCP ("Remote Control" dans UE) qui n'est PAS modifiable en ligne de commande :
    // deux instances se battraient pour ce port 30020.
    private const int FirstGamePort = 7777;
    private const int SlotsTried = 100;

    public override string Id => "starrupture";
    public override string Name => "StarRupture";
    public override int SteamAppId => 3809400;
    public override bool NeedsSteamAccount => false; // l'appId public suffit, pas de jeton
    public override string ExeName => @"StarRupture\Binaries\Win64\StarRuptureServerEOS-Win64-Shipping.exe";

    public override IReadOnlyList<string> ExeCandidates =>
    [
        ExeName,
        "StarRuptureServerEOS.exe",
    ];
    public override string DefaultMasterFolder => "_starrupture-server";
    /// <summary>
    /// Saved data, logs and Steam metadata are left out of the sync from the master copy, so each
    /// instance keeps its own.
    /// </summary>
    public override IReadOnlyList<string> SyncSkipTop => ["steamapps", @"StarRupture\Saved", @"Engine\Saved"];
    public override string DownloadSizeHint => "environ 20 Go";
    public override bool ManagesSettings => false;

    // Pas de réglages de partie : le mot de passe, le nom et le nombre de places se règlent
    // dans le jeu ("Gérer le serveur", mot de passe admin vide à la première connexion).
    public override int DefaultSlots => 4;
    public override int MaxSlots => 16;
    public override string Notice =>
        "Ce serveur n'a pas d'accès distant documenté : l'arrêt coupe le processus (le jeu sauvegarde de lui-même " +
        "environ toutes les 5 minutes, on peut donc perdre quelques minutes), les joueurs ne peuvent pas être " +
        "prévenus dans le jeu et leur nombre n'est pas affiché. Nom, mot de passe et places se règlent dans le " +
        "jeu (« Gérer le serveur »). Le serveur ouvre aussi un accès « Remote Control » sur le port 30020 qui " +
        "ne peut pas être déplacé : une seule instance StarRupture à la fois est conseillée, et ce port ne doit " +
        "pas être ouvert sur ta box.";

    public override PortLabels PortLabels => new("Port de jeu (UDP)", null, null);

    /// <summary>
    /// Picks the first game port from 7777 upward that no instance uses and the OS reports free.
    /// With instances on 7777 and 7778 it returns 7779. The other two ports stay 0 because the game
    /// has only one port.
    /// </summary>
    public override PortSet NextPorts(IReadOnlyList<Instance> existing)
    {
        var used = PortsInUse(existing);
        for (var n = 0; n < SlotsTried; n++)
        {
            var set = new PortSet(FirstGamePort + n, 0, 0);
            if (OwnedPorts(set).All(p => !used.Contains(p.Port)) &&
                PortAllocator.ArePortsFree(OwnedPorts(set).Select(p => p.Port)))
                return set;
        }
        // Null once all 100 candidates, 7777 to 7876, are taken.
        return null;
    }

    public override string ValidatePorts(PortSet set, IEnumerable<Instance> others)
    {
        // The range is checked before conflicts, so an out-of-range port reports only the range
        // message.
        if (set.Game is < 1024 or > 65535) return "Le port de jeu doit être compris entre 1024 et 65535.";
        return FindConflict(OwnedPorts(set), others);
    }

    public override IReadOnlyList<GamePort> OwnedPorts(PortSet set) =>
        [new GamePort(set.Game, Udp: true, Tcp: true)];

    /// <summary>
    /// Unlike OwnedPorts, the firewall rule sets Tcp to false and opens the port for internet
    /// UDP only.
    /// </summary>
    public override IReadOnlyList<GamePort> FirewallPorts(PortSet set) =>
        [new GamePort(set.Game, Udp: true, Tcp: false)];

    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods)
    {
        // The map name is positional and goes before the options.
        yield return "StarRupture"; // carte (unique pour l'instant, comme exigé par le jeu)
        yield return "-Log";         // console dans la fenêtre (capturée par le panneau)
        yield return $"-port={i.GamePort}";
    }

    public override void ApplyConfig(Instance instance)
    {
        // Aucun réglage jeu à appliquer.
    }

    public override IReadOnlyList<LogSource> Logs =>
        [new LogSource("log", "Journal du serveur", "StarRupture*.log")];

    public override string LogDir(Instance instance) =>
        Path.Combine(instance.Path, @"StarRupture\Saved\Logs");

    public override List<BackupArchive.Item> SelectForBackup(Instance instance, string masterDir, out int skippedLinked) =>
        BackupArchive.SelectGeneric(instance.Path, [@"StarRupture\Saved\Config"], [@"StarRupture\Saved\SaveGames"],
            out skippedLinked);

    /// <summary>
    /// The trailing backslash makes only entries inside SaveGames count, compared
    /// case-insensitively. An archive holding only config yields no persistence root.
    /// </summary>
    public override IReadOnlyList<string> PersistenceRoots(IReadOnlyList<string> archivePaths) =>
        archivePaths.Any(p => p.StartsWith(@"StarRupture\Saved\SaveGames\", StringComparison.OrdinalIgnoreCase))
            ? [@"StarRupture\Saved\SaveGames"]
            : [];
}
