/*
 * Describes one game as an abstract contract that concrete games fill in. Each game supplies its
 * identity, executable, ports, launch arguments, config writing and backup selection. Optional
 * capabilities (maps, mods, announcements, graceful stop, player queries, editable files, logs)
 * are virtual members with inert defaults: false, null, empty lists, or an unchanged input. Port
 * handling spans all games: `PortsInUse` and `FindConflict` rebuild each other instance's ports by
 * looking up that instance's own game through the catalog, so instances of different games are
 * checked against each other.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using BRANEREL.GamePanel.Backups;
using BRANEREL.GamePanel.Instances;
using BRANEREL.GamePanel.Jobs;

namespace BRANEREL.GamePanel.Games;

/// <summary>Description d'un jeu : installation, ports, lancement, réglages gérés et fichiers sauvegardés.</summary>
public abstract class GameDefinition
{
    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract int SteamAppId { get; }
    public abstract string ExeName { get; }
    public abstract string DefaultMasterFolder { get; }
    public abstract PortLabels PortLabels { get; }
    public abstract PortSet NextPorts(IReadOnlyList<Instance> existing);
    public abstract string? ValidatePorts(PortSet set, IEnumerable<Instance> others);
    public abstract IReadOnlyList<GamePort> OwnedPorts(PortSet set);
    public abstract IReadOnlyList<GamePort> FirewallPorts(PortSet set);
    public abstract IEnumerable<string> Arguments(Instance instance, IReadOnlyList<ModLaunch> mods);
    public abstract void ApplyConfig(Instance instance);
    public abstract List<BackupArchive.Item> SelectForBackup(Instance instance, string masterDir, out int skippedLinked);
    public abstract IReadOnlyList<string> PersistenceRoots(IReadOnlyList<string> archivePaths);

    public virtual InstallKind Install => InstallKind.Steam;
    public virtual Task<bool> DownloadAsync(string masterDir, Job job, CancellationToken ct) => Task.FromResult(false);
    public virtual string? VersionOf(string masterDir) => null;
    public virtual string? ConsentText => null;
    public virtual string? ConsentUrl => null;
    public virtual string? ImportHelp => null;
    public virtual int MaxInstances => int.MaxValue;
    public virtual bool NeedsSteamAccount => true;

    /// <summary>
    /// Defaults to the single `ExeName`; games with alternative binaries override this list, and
    /// order matters because the first existing file wins.
    /// </summary>
    public virtual IReadOnlyList<string> ExeCandidates => [ExeName];

    /// <summary>
    /// Returns the first candidate present under `root`, else falls back to `ExeName` even when
    /// that file does not exist either, so the result may point at a missing file; use `HasExe` to
    /// check.
    /// </summary>
    public string ResolveExe(string root)
        => Path.Combine(root, ExeCandidates.FirstOrDefault(c => File.Exists(Path.Combine(root, c))) ?? ExeName);

    public bool HasExe(string root) => ExeCandidates.Any(c => File.Exists(Path.Combine(root, c)));

    /// <summary>
    /// Strips extensions so the names match running process names, and drops duplicates when
    /// several candidates share a base name.
    /// </summary>
    public IEnumerable<string> ProcessNames
        => ExeCandidates.Select(c => Path.GetFileNameWithoutExtension(c)).OfType<string>().Distinct();

    public virtual string MasterKey => Id + "_master_dir";
    public virtual IReadOnlyList<string> SyncSkipTop => ["steamapps"];
    public virtual IReadOnlyList<string> SyncCopyTop => [];
    public virtual IReadOnlyList<string> SyncKeep => [];
    /// <summary>
    /// Recomputed on every access, with copied top-level entries first and then kept entries.
    /// </summary>
    public IReadOnlyList<string> SyncKeepAll => [.. SyncCopyTop, .. SyncKeep];

    public virtual bool UsesMaps => false;
    public virtual bool SupportsMods => false;
    public virtual bool ManagesSettings => true;
    public virtual bool CanAnnounce => false;
    public virtual bool GracefulStop => false;
    public virtual bool ReportsPlayers => false;
    public virtual bool HasJoinPassword => true;
    public virtual string JoinPasswordLabel => "Mot de passe pour rejoindre";
    public virtual string AdminPasswordLabel => "Mot de passe administrateur";
    public virtual bool AdminAtCreate => false;

    public virtual string? ValidateSettings(string hostname, string joinPassword, string adminPassword, int slots) => null;

    public virtual int DefaultSlots => 4;
    public virtual int MaxSlots => 127;
    public virtual string? Notice => null;

    public virtual IReadOnlyList<MapInfo> Maps(string masterDir) => [];
    public virtual bool AllowCustomMap => false;
    public virtual IReadOnlyList<MapInfo> InstanceMaps(Instance instance, string masterDir) => Maps(masterDir);
    public virtual string? PreflightProblem(Instance instance) => null;
    public virtual IReadOnlyList<MapInfo> KnownMaps => [];
    public virtual string? DownloadSizeHint => null;

    /// <summary>
    /// Gathers every port owned by the given instances, each interpreted by its own game's
    /// `OwnedPorts`; an instance with an unknown game id is treated as DayZ by the catalog
    /// fallback.
    /// </summary>
    public static HashSet<int> PortsInUse(IEnumerable<Instance> instances)
        => instances.SelectMany(i => GameCatalog.Get(i.Game).OwnedPorts(new PortSet(i.GamePort, i.QueryPort, i.RconPort)))
                    .Select(p => p.Port)
                    .ToHashSet();

    /// <summary>
    /// Reports only the first conflicting instance, in enumeration order, or null when no port
    /// overlaps. Example: mine owns 2302 and 2303 while another instance owns 2303 and 2305, which
    /// gives "port 2303". Callers must exclude the instance being validated from `others`,
    /// otherwise it clashes with itself.
    /// </summary>
    protected static string? FindConflict(IEnumerable<GamePort> mine, IEnumerable<Instance> others)
    {
        HashSet<int> ports = mine.Select(p => p.Port).ToHashSet();
        foreach (Instance other in others)
        {
            List<int> clash = GameCatalog.Get(other.Game).OwnedPorts(new PortSet(other.GamePort, other.QueryPort, other.RconPort))
                                         .Select(p => p.Port)
                                         .Where(ports.Contains)
                                         .Distinct()
                                         .ToList();
            // Distinct clashing ports are joined with commas in the message, in the order the
            // other instance's game lists them.
            if (clash.Count > 0)
                return $"Conflit avec l'instance « {other.Name} » (port {string.Join(", ", clash)}).";
        }
        return null;
    }

    public virtual Task AfterStartAsync(Instance instance, Process process, ILogger logger, CancellationToken ct) => Task.CompletedTask;

    public virtual void PrepareLaunch(Instance instance) { }

    public virtual IReadOnlyDictionary<string, string> Environment(Instance instance) => new Dictionary<string, string>();

    public virtual Task<bool> StopGracefullyAsync(Instance instance, Process process, TimeSpan grace, ILogger logger) => Task.FromResult(false);

    public virtual Task<bool> SayAsync(Instance instance, string message) => Task.FromResult(false);

    public virtual Task<PlayerCount?> QueryPlayersAsync(Instance instance) => Task.FromResult<PlayerCount?>(null);

    public virtual IReadOnlyList<EditableFileDef> EditableFiles => [];

    /// <summary>
    /// Defaults to saving the content unchanged; overrides can rewrite an edited file before it is
    /// written.
    /// </summary>
    public virtual string TransformOnSave(Instance instance, string name, string content) => content;

    public virtual bool ToggleValue(Instance instance, string name) => false;

    public virtual void SetToggle(Instance instance, string name, bool enabled) { }

    public virtual IReadOnlyList<LogSource> Logs => [];

    /// <summary>
    /// By default logs are read from the instance's own folder.
    /// </summary>
    public virtual string LogDir(Instance instance) => instance.Path;

    /// <summary>
    /// Default keeps relative paths unchanged when persistence is moved between instances; games
    /// whose paths embed an instance id override this.
    /// </summary>
    public virtual string MapPersistencePath(string relative, long sourceInstanceId, long targetInstanceId) => relative;
}
