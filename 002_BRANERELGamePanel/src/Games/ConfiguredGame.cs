using System.Diagnostics;
using Microsoft.Extensions.Logging;
using BRANEREL.GamePanel.Backups;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Base des jeux qui ne se pilotent pas par une console distante mais avec des
/// fichiers de configuration, la ligne de commande et un journal.
///
/// Sont offerts aux jeux par défaut :
/// - les ports dits par le jeu, choisis dans l'ordre des décalages, en sautant
///   les autres instances et les programmes déjà en place ;
/// - la détection de conflits (ports partagés ou hors de la plage permise) ;
/// - l'ouverture du pare-feu pour les rôles qui le demandent.
/// </summary>
public abstract class ConfiguredGame : GameDefinition
{
    /// <summary>
    /// Nombre de places essayées pour proposer des ports à une nouvelle instance.
    /// </summary>
    private const int SlotsTried = 100;

    /// <summary>
    /// Le port du jeu et l'écart entre les instances.
    /// </summary>
    protected abstract PortRole GameRole { get; }

    /// <summary>Port de requête, absent par défaut.</summary>
    protected virtual PortRole? QueryRole => null;

    /// <summary>Console distante, absente par défaut.</summary>
    protected virtual PortRole? RconRole => null;

    /// <summary>Ports propres au jeu, définis comme des écarts avec le port de jeu de l'instance.</summary>
    protected virtual IReadOnlyList<ExtraPort> ExtraPorts => Array.Empty<ExtraPort>();

    /// <summary>
    /// Noms que le formulaire donne aux ports ; un jeu peut les remplacer par
    /// ses propres mots.
    /// </summary>
    protected virtual string GameLabel => "Port de jeu";
    protected virtual string QueryLabel => "Port de requête";
    protected virtual string RconLabel => "Port de la console distante";

    /// <summary>
    /// Libellés des trois ports du jeu ; aucun pour un rôle que le jeu ne sert pas.
    /// </summary>
    public override PortLabels? PortLabels => new(GameLabel,
        QueryRole is null ? null : QueryLabel,
        RconRole is null ? null : RconLabel);

    public override bool NeedsSteamAccount => false;

    /// <summary>Le dossier maître, en _id-server.</summary>
    public override string DefaultMasterFolder => $"_{Id}-server";

    /// <summary>Dossiers de premier niveau à ne pas synchroniser, en plus de steamapps.</summary>
    protected virtual IReadOnlyList<string> SkipFolders => Array.Empty<string>();

    /// <summary>
    /// steamapps is always skipped; a game can only add folders to the list, not remove it.
    /// </summary>
    public sealed override IReadOnlyList<string> SyncSkipTop => ["steamapps", .. SkipFolders];

    /// <summary>Chemins à garder lors de la synchronisation, en plus des réglages,
    /// des données et des fichiers éditables.</summary>
    protected virtual IReadOnlyList<string> ExtraKeep => Array.Empty<string>();

    public sealed override IReadOnlyList<string> SyncKeep =>
    [
        .. ConfigFiles,
        .. ConfigDirs,
        .. PersistenceDirs,
        .. PersistenceFiles,
        .. EditableFiles.Select(f => f.Path ?? f.Name),
        .. ExtraKeep,
    ];

    /// <summary>
    /// Tries slots 0 to 99 in order. It returns the first slot where every owned port is in
    /// 1024–65535, is not used by another instance, is not repeated within the set, and is free
    /// according to PortAllocator. It returns null when all 100 slots fail.
    /// </summary>
    public override PortSet? NextPorts(IReadOnlyList<Instance> existing)
    {
        var used = PortsInUse(existing);
        for (var step = 0; step < SlotsTried; step++)
        {
            // Example: Base 27015 with Stride 1 at step 2 gives 27017; with Stride 3 it gives
            // 27021.
            int offset(PortRole role) => role.Base + (step * role.Stride);
            // Roles the game does not serve stay at 0. OwnedPorts leaves them out, so a 0 never
            // reaches the checks below.
            var set = new PortSet(offset(GameRole),
                QueryRole is { } q ? offset(q) : 0,
                RconRole is { } r ? offset(r) : 0);

            var needed = OwnedPorts(set).Select(p => p.Port).ToList();
            // The cheap checks run first, so PortAllocator is only asked about sets that already
            // pass them. Extra ports count too, so a large offset can push a slot out of range.
            if (needed.All(p => p is >= 1024 and <= 65535 && !used.Contains(p))
                && !HasDuplicates(OwnedPorts(set))
                && PortAllocator.ArePortsFree(needed))
            {
                return set;
            }
        }
        return null;
    }

    /// <summary>
    /// Vrai quand un même port figure deux fois dans un même protocole : un port UDP
    /// et un port TCP de même numéro sont deux écoutes distinctes.
    /// </summary>
    private static bool HasDuplicates(IReadOnlyList<GamePort> ports)
    {
        // A protocol the port does not use becomes the default tuple (0, null), which the filter
        // drops. UDP 27015 and TCP 27015 stay two distinct keys.
        var used = ports.SelectMany(p => new[] { (p.Udp ? (p.Port, "udp") : default), (p.Tcp ? (p.Port, "tcp") : default) })
            .Where(k => k.Item1 != 0).ToList();
        return used.Distinct().Count() != used.Count;
    }

    /// <summary>
    /// Returns a message for the form, or else whatever FindConflict reports against the other
    /// instances.
    /// </summary>
    public override string? ValidatePorts(PortSet set, IEnumerable<Instance> others)
    {
        // Les ports absents du formulaire arrivent à 0 : seuls ceux dits du jeu sont vérifiés.
        if (set.Game is < 1024 or > 65535)
        {
            return $"{GameLabel} : un numéro entre 1024 et 65535 est attendu.";
        }
        if (QueryRole is not null && set.Query is < 1024 or > 65535)
        {
            return $"{QueryLabel} : un numéro entre 1024 et 65535 est attendu.";
        }
        if (RconRole is not null && set.Rcon is < 1024 or > 65535)
        {
            return $"{RconLabel} : un numéro entre 1024 et 65535 est attendu.";
        }

        var used = OwnedPorts(set);
        // The three roles were range-checked above; this check catches extra ports, whose number
        // is the game port plus an offset.
        if (used.Any(p => p.Port > 65535) || HasDuplicates(used))
        {
            return "Les ports de l'instance doivent être tous différents (et rester sous 65535).";
        }
        return FindConflict(used, others);
    }

    public override IReadOnlyList<GamePort> OwnedPorts(PortSet set)
    {
        var ports = new List<GamePort> { new(set.Game, GameRole.Udp, GameRole.Tcp) };
        if (QueryRole is { } q)
        {
            ports.Add(new GamePort(set.Query, q.Udp, q.Tcp));
        }
        if (RconRole is { } r)
        {
            ports.Add(new GamePort(set.Rcon, r.Udp, r.Tcp));
        }
        // Extra ports follow the game port, so they shift with it from one instance to the next.
        ports.AddRange(ExtraPorts.Select(e => new GamePort(set.Game + e.Offset, e.Udp, e.Tcp)));
        return ports;
    }

    /// <summary>
    /// These are the same ports as OwnedPorts, minus any role or extra port marked Firewall false.
    /// </summary>
    public override IReadOnlyList<GamePort> FirewallPorts(PortSet set)
    {
        var ports = new List<GamePort>();
        if (GameRole.Firewall)
        {
            ports.Add(new GamePort(set.Game, GameRole.Udp, GameRole.Tcp));
        }
        if (QueryRole is { Firewall: true } q)
        {
            ports.Add(new GamePort(set.Query, q.Udp, q.Tcp));
        }
        if (RconRole is { Firewall: true } r)
        {
            ports.Add(new GamePort(set.Rcon, r.Udp, r.Tcp));
        }
        ports.AddRange(ExtraPorts.Where(e => e.Firewall)
            .Select(e => new GamePort(set.Game + e.Offset, e.Udp, e.Tcp)));
        return ports;
    }

    /// <summary>
    /// Rien à écrire à chaque démarrage pour les jeux de cette base : les
    /// réglages de jeu partent sur la ligne de commande. Le démarrage appelle
    /// tout de même ici, pour un jeu qui aurait un fichier à fixer.
    /// </summary>
    public override void ApplyConfig(Instance instance)
    {
    }

    public override void PrepareLaunch(Instance instance) => ApplyConfig(instance);

    /// <summary>
    /// Vrai quand le jeu s'arrête sur un ctrl+c envoyé à sa console.
    /// </summary>
    protected virtual bool StopWithCtrlC => false;

    /// <summary>
    /// Demande l'arrêt au jeu ; par défaut un ctrl+c quand le jeu l'accepte. Le
    /// résultat dit si la demande est partie : faux, l'arrêt propre est abandonné.
    /// </summary>
    protected virtual Task<bool> RequestStopAsync(Instance instance, Process process) =>
        Task.FromResult(StopWithCtrlC && ConsoleSignal.SendCtrlC(process.Id));

    /// <summary>
    /// Returns false at once when the game has no graceful stop or the request was not sent. It
    /// also returns false when the grace period runs out, and true only when the process exits
    /// within it.
    /// </summary>
    public override async Task<bool> StopGracefullyAsync(Instance instance, Process process, TimeSpan grace, ILogger logger)
    {
        if (!GracefulStop || !await RequestStopAsync(instance, process))
        {
            return false;
        }
        try
        {
            using var graceTimer = new CancellationTokenSource(grace);
            await process.WaitForExitAsync(graceTimer.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            logger.LogWarning("Instance {Name} : arrêt propre trop long (> {Seconds} s), arrêt forcé", instance.Name, grace.TotalSeconds);
            return false;
        }
    }

    protected virtual string LogFolder => "";
    protected virtual string LogPattern => "*.log";

    /// <summary>Faux quand le jeu ne tient pas de journal sur le disque : aucune
    /// source de journal n'est alors proposée.</summary>
    protected virtual bool HasLogFile => true;

    /// <summary>
    /// Un seul journal, les fichiers du jeu qui répondent à <see cref="LogPattern"/>.
    /// </summary>
    public override IReadOnlyList<LogSource> Logs =>
        HasLogFile ? new[] { new LogSource("log", "Journal du serveur", LogPattern) } : Array.Empty<LogSource>();

    /// <summary>
    /// An empty LogFolder means the logs sit at the root of the instance folder.
    /// </summary>
    public override string LogDir(Instance instance) => LogFolder.Length == 0 ? instance.Path : Path.Combine(instance.Path, LogFolder);

    // -----------------------------------------------------------------
    //  Configuration, persistance et sauvegardes
    // -----------------------------------------------------------------

    /// <summary>Données du serveur : mondes, inventaires, comptes... La matière des
    /// sauvegardes.</summary>
    protected abstract IReadOnlyList<string> PersistenceDirs { get; }

    /// <summary>Dossiers de réglages de l'instance.</summary>
    protected virtual IReadOnlyList<string> ConfigDirs => Array.Empty<string>();

    /// <summary>Réglages isolés dans un seul fichier.</summary>
    protected virtual IReadOnlyList<string> ConfigFiles => Array.Empty<string>();

    /// <summary>Fichiers de données du serveur, sauvegardés comme les dossiers.</summary>
    protected virtual IReadOnlyList<string> PersistenceFiles => Array.Empty<string>();

    public override List<BackupArchive.Item> SelectForBackup(Instance instance, string masterDir, out int skippedLinked) =>
        BackupArchive.SelectGeneric(instance.Path, ConfigDirs, PersistenceDirs, out skippedLinked, ConfigFiles, PersistenceFiles);

    /// <summary>
    /// Directories match as prefixes ending in a backslash, so "data" covers "data\world.bin" but
    /// not "database\x"; a trailing backslash in the setting is trimmed first. Files need an exact,
    /// case-insensitive match.
    /// </summary>
    public override IReadOnlyList<string> PersistenceRoots(IReadOnlyList<string> archivePaths) =>
        PersistenceDirs.Where(d => archivePaths.Any(p => p.StartsWith(d.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)))
            .Concat(PersistenceFiles.Where(f => archivePaths.Any(p => p.Equals(f, StringComparison.OrdinalIgnoreCase))))
            .ToList();

    // -----------------------------------------------------------------
    //  Utilitaires
    // -----------------------------------------------------------------

    /// <summary>Chemin d'un fichier en le rapportant au dossier de l'instance.</summary>
    protected static string Combine(Instance i, string relative) => Path.Combine(i.Path, relative);

    /// <summary>
    /// Un nom réduit à ce qu'un chemin ou une ligne de commande acceptent sans
    /// guillemets : ni espace ni accent.
    /// </summary>
    protected static string Plain(string text)
    {
        // Example: " Mon serveur ! " becomes "Mon-serveur". Accented letters are outside the
        // allowed set and turn into dashes.
        var safe = System.Text.RegularExpressions.Regex.Replace(text.Trim(), @"[^A-Za-z0-9_-]+", "-").Trim('-');
        // A name with no allowed character at all still yields a usable name.
        return safe.Length == 0 ? "serveur" : safe;
    }
}
