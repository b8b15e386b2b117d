/*
 * Runs as a hosted background service that supervises game server processes. At startup it takes
 * over servers that are already running when their executable path matches a registered instance,
 * then starts the instances flagged to start with the panel. After that it samples CPU, memory and
 * player counts every three seconds. Per-instance state lives in Run objects keyed by instance id,
 * and every read or write of that state happens under a single lock. Slow work such as graceful
 * stops, post-start tuning, player queries and delayed relaunches runs outside the lock. A process
 * exit that nobody requested is recorded as a crash and may trigger an automatic Start after a
 * delay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BRANEREL.GamePanel.Backups;
using BRANEREL.GamePanel.Games;
using BRANEREL.GamePanel.Licensing;
using BRANEREL.GamePanel.Workshop;

namespace BRANEREL.GamePanel.Instances;

/// <summary>
/// Supervise les serveurs : démarre / arrête les serveurs de jeu, relève CPU / RAM toutes les quelques
/// secondes, et reprend en main un serveur déjà lancé au démarrage du panneau.
/// </summary>
public sealed class InstanceSupervisor : BackgroundService
{
    /// <summary>
    /// After this delay the relaunch task checks the run again, so a StopAsync that lands in the
    /// meantime cancels the relaunch.
    /// </summary>
    private static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Used with CrashWindow: crashes at minutes 0, 1, 2, 3 and 4 are counts 1 to 5 and each one
    /// relaunches, but a crash at minute 5 makes the count 6, so auto-restart is abandoned.
    /// </summary>
    private const int MaxCrashesInWindow = 5;

    private static readonly TimeSpan CrashWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Sampling ticks every 3 s, so after a query the next one starts on the tick at +12 s, the
    /// first tick at least 10 s later.
    /// </summary>
    private static readonly TimeSpan PlayerQueryInterval = TimeSpan.FromSeconds(10);

    /// <summary>Délai accordé à l'arrêt propre (sauvegarde du monde) avant le kill.</summary>
    private static readonly TimeSpan GracePeriod = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Guards _runs and every Run field, because Process.Exited handlers, timer ticks and Task.Run
    /// continuations all touch them from different threads.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Entries are created lazily by GetRun and removed only by Forget, so a stopped instance keeps
    /// its restart count and note.
    /// </summary>
    private readonly Dictionary<long, Run> _runs = new();
    private readonly InstanceStore _store;
    private readonly ModStore _mods;
    private readonly ModDeployer _deployer;
    private readonly ILicenseService _license;
    private readonly InstanceLocks _locks;
    private readonly ILogger<InstanceSupervisor> _logger;

    public InstanceSupervisor(InstanceStore store, ModStore mods, ModDeployer deployer, ILicenseService license, InstanceLocks locks, ILogger<InstanceSupervisor> logger)
    {
        _store = store;
        _mods = mods;
        _deployer = deployer;
        _license = license;
        _locks = locks;
        _logger = logger;
    }

    /// <summary>
    /// Task.Yield lets host startup continue before the synchronous work below. Adopt runs before
    /// autostart so that an adopted server counts as running and is not launched a second time.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Yield();
        Adopt();

        foreach (var instance in _store.List().Where(i => i.StartWithPanel))
        {
            if (!IsRunning(instance.Id)) Start(instance);
        }
        // Cancelling stoppingToken makes WaitForNextTickAsync throw, which ends the loop quietly.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken)) Sample();
        }
        catch (OperationCanceledException) { }
    }

    #region gestion des process

    /// <summary>Démarre le serveur. Renvoie (ok, raison) — raison est null si le démarrage a réussi.
    /// <paramref name="lockHeld"/> : l'appelant tient l'instance (sauvegarde, restauration) et la redémarre.</summary>
    public (bool Ok, string? Reason) Start(Instance instance, bool lockHeld = false)
    {
        // Example: with MaxInstances 2 and instance ids 3, 7 and 9, only 3 and 7 may start, and 9
        // is refused.
        var license = _license.Current;
        // Les premières instances sont les plus anciennes : ce sont elles qui restent actives.
        if (!_store.List().OrderBy(i => i.Id).Take(license.MaxInstances).Any(i => i.Id == instance.Id))
            return (false, $"Ta licence {license.Edition} autorise {license.MaxInstances} instance(s) : celle-ci dépasse la limite. Passe à une licence supérieure ou supprime une instance.");

        // Pas de démarrage pendant une sauvegarde ou une restauration, sauf par l'opération elle-même.
        if (!lockHeld && _locks.Reason(instance.Id) is { } busy)
            return (false, $"Opération en cours sur cette instance ({busy}) : réessaie à la fin.");

        // Les mods ne concernent que les jeux qui les prennent en charge ; le contrôle de conflits
        // intervient au démarrage d'un serveur arrêté.
        var game = GameCatalog.Get(instance.Game);
        // This check runs outside _gate. Prepare returns a conflict message or null, and it is
        // skipped when the server is already running.
        if (game.SupportsMods && !IsRunning(instance.Id))
        {
            var conflict = _deployer.Prepare(instance);
            if (conflict is not null) return (false, conflict);
        }

        // Checking for a live process and launching happen under one lock, so two concurrent Start
        // calls cannot both launch the same instance.
        lock (_gate)
        {
            var run = GetRun(instance.Id);
            if (run.Process is { HasExited: false })
                return (false, "Le serveur est déjà en cours d'exécution.");

            if (!game.HasExe(instance.Path))
                return (false, $"{game.ExeName} est introuvable dans le dossier de l'instance.");

            if (game.PreflightProblem(instance) is { } missing)
                return (false, missing);

            // Only the ports the game actually uses are checked, and every one of them must be
            // free.
            var ports = game.OwnedPorts(new PortSet(instance.GamePort, instance.QueryPort, instance.RconPort));
            if (!PortAllocator.ArePortsFree(ports.Select(p => p.Port)))
                return (false, "Un des ports de l'instance est déjà utilisé par un autre programme.");

            game.PrepareLaunch(instance);

            var psi = new ProcessStartInfo(instance.ExePath)
            {
                WorkingDirectory = instance.Path,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList and Environment only take effect with UseShellExecute false. Each
            // argument is added separately so it is quoted on its own.
            foreach (var argument in game.Arguments(instance, ModsOf(instance, game))) psi.ArgumentList.Add(argument);
            foreach (var (name, value) in game.Environment(instance)) psi.Environment[name] = value;

            Process process;
            try
            {
                process = new Process { StartInfo = psi, EnableRaisingEvents = true };
                // The handler is attached before Start so that an immediate exit is still seen. It
                // captures this process so OnExited can ignore exits from replaced processes.
                process.Exited += (_, _) => OnExited(instance.Id, process);
                process.Start();
                // If Start throws, Attach is never reached and the run keeps its previous process
                // and state.
                Attach(run, process, "running", DateTimeOffset.UtcNow);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                return (false, "Démarrage impossible : " + ex.Message);
            }

            // Clearing StopRequested makes the next unrequested exit count as a crash, and
            // clearing Note drops any earlier crash message.
            run.StopRequested = false;
            run.Note = null;
            // Réglages après démarrage en tâche de fond : le démarrage n'attend pas.
            var started = run.Process;
            // Fire-and-forget task: AfterStartAsync gets at most ten minutes, and a failure is
            // only logged, never turned into a failed start.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
                    await game.AfterStartAsync(instance, started, _logger, cts.Token);
                }
                catch (Exception ex)
                {
                    _logger.LogInformation("Instance {Name} : réglage après démarrage impossible ({Message})", instance.Name, ex.Message);
                }
            });
            _logger.LogInformation("Instance {Name} démarrée (PID {Pid})", instance.Name, run.Process!.Id);
            return (true, null);
        }
    }

    /// <summary>Arrête le serveur. Le jeu propose d'abord un arrêt propre (sauvegarde du monde), le kill ensuite.</summary>
    public async Task<bool> StopAsync(long id, bool force = false)
    {
        Process? process;
        lock (_gate)
        {
            var run = GetRun(id);
            process = run.Process;
            // No live process means there is nothing to kill and the method returns false. For a
            // crashed run the flag is still set so the pending relaunch check sees it.
            if (process is null || process.HasExited)
            {
                // Un serveur planté en attente de relance automatique : l'arrêt annule la relance.
                if (run.State == "crashed") run.StopRequested = true;
                return false;
            }
            // Setting this before killing makes OnExited record "stopped" instead of a crash.
            run.StopRequested = true;
            run.State = "stopping";
        }

        // Hors verrou : le jeu peut mettre jusqu'à GracePeriod, on ne bloque pas les autres actions.
        if (!force && _store.Get(id) is { } i && GameCatalog.Get(i.Game) is { GracefulStop: true } g)
        {
            // A successful graceful stop returns without killing. A failed one falls through to
            // the kill below.
            if (await g.StopGracefullyAsync(i, process, GracePeriod, _logger)) return true;
        }

        try
        {
            // Kills the whole process tree and waits up to 15 s. An exited process, a timeout or
            // access denied are all ignored, and the method still returns true.
            process.Kill(entireProcessTree: true);
            using var killTimer = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await process.WaitForExitAsync(killTimer.Token);
        }
        catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException or System.ComponentModel.Win32Exception) { }
        return true;
    }

    /// <summary>Envoie un message à tous les joueurs.</summary>
    public Task<bool> SayAllAsync(Instance instance, string message)
        => GameCatalog.Get(instance.Game).SayAsync(instance, message);

    public bool IsRunning(long id)
    {
        // True only when a run exists and its process has not exited.
        lock (_gate) return _runs.TryGetValue(id, out var run) && run.Process is { HasExited: false };
    }

    public bool AnyRunning()
    {
        lock (_gate) return _runs.Values.Any(run => run.Process is { HasExited: false });
    }

    /// <summary>
    /// With no run, the result is an all-zero "stopped" status. For a dead process, "running" and
    /// "stopping" are reported as "stopped", while "crashed" is kept. Live-only fields are nulled
    /// or zeroed, but Restarts and Note always carry over.
    /// </summary>
    public InstanceStatus StatusOf(long id)
    {
        lock (_gate)
        {
            if (!_runs.TryGetValue(id, out var run))
                return new InstanceStatus("stopped", null, null, 0, 0, 0, null, null, null);

            var alive = run.Process is { HasExited: false };
            var state = alive ? run.State : run.State is "running" or "stopping" ? "stopped" : run.State;
            return new InstanceStatus(
                state,
                alive ? run.Process!.Id : null,
                alive ? run.StartedAt : null,
                alive ? run.Cpu : 0,
                alive ? run.Memory : 0,
                run.Restarts,
                run.Note,
                alive ? run.Players : null,
                alive ? run.MaxPlayers : null);
        }
    }

    /// <summary>
    /// Drops the crash history and restart count too. If the process is still alive, its Exited
    /// handler will find no run and return.
    /// </summary>
    public void Forget(long id)
    {
        lock (_gate) _runs.Remove(id);
    }

    /// <summary>
    /// Mod entries whose mod can no longer be found are skipped rather than failing the launch.
    /// </summary>
    private List<ModLaunch> ModsOf(Instance i, GameDefinition game)
    {
        if (!game.SupportsMods) return new();
        return _mods.ForInstance(i.Id)
            .Select(entry => new { entry, mod = _mods.Get(entry.ModId) })
            .Where(x => x.mod is not null)
            .Select(x => new ModLaunch(x.mod!.FolderName, x.entry.ServerOnly))
            .ToList();
    }

    /// <summary>
    /// The caller must hold _gate, because this can add to _runs.
    /// </summary>
    private Run GetRun(long id)
    {
        if (!_runs.TryGetValue(id, out var run)) _runs[id] = run = new Run();
        return run;
    }

    /// <summary>
    /// Resets the live stats. LastPlayerQuery at MinValue makes the first sample query players at
    /// once, and LastCpu is the baseline for the first CPU delta.
    /// </summary>
    private static void Attach(Run run, Process process, string state, DateTimeOffset startedAt)
    {
        run.Process = process;
        run.State = state;
        run.StartedAt = startedAt;
        run.Cpu = 0;
        run.Memory = 0;
        run.Players = null;
        run.MaxPlayers = null;
        run.LastPlayerQuery = DateTime.MinValue;
        run.LastSample = DateTime.UtcNow;
        try { run.LastCpu = process.TotalProcessorTime; }
        catch (InvalidOperationException) { run.LastCpu = TimeSpan.Zero; }
    }

    /// <summary>
    /// À l'ouverture du panneau : un serveur déjà lancé (instance enregistrée reconnue par son chemin
    /// d'exécutable) est repris en main plutôt que relancé en double.
    /// </summary>
    private void Adopt()
    {
        // Every distinct process name across all games is scanned. A process is adopted only when
        // its full executable path matches an instance, compared case-insensitively. If reading
        // MainModule throws, that process is skipped.
        var instances = _store.List();
        foreach (var name in GameCatalog.All.SelectMany(g => g.ProcessNames).Distinct())
        foreach (var process in Process.GetProcessesByName(name))
        {
            try
            {
                var path = process.MainModule?.FileName;
                var instance = instances.FirstOrDefault(i =>
                    string.Equals(i.ExePath, path, StringComparison.OrdinalIgnoreCase));
                if (instance is null) continue;

                lock (_gate)
                {
                    var run = GetRun(instance.Id);
                    process.EnableRaisingEvents = true;
                    process.Exited += (_, _) => OnExited(instance.Id, process);
                    // StartTime is local time, and the DateTimeOffset constructor takes the
                    // machine offset for it.
                    Attach(run, process, "running", new DateTimeOffset(process.StartTime));
                    run.Note = "Serveur déjà lancé, repris par le panneau.";
                }
                _logger.LogInformation("Instance {Name} reprise (PID {Pid})", instance.Name, process.Id);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }
    }

    private void OnExited(long id, Process process)
    {
        // The instance is read before taking the lock. A null here means the instance was deleted,
        // and the exit is then treated as a stop.
        var instance = _store.Get(id);
        var restart = false;
        lock (_gate)
        {
            // Ignores exits from a process that is no longer the run's current one, for example
            // the old handler after a relaunch.
            if (!_runs.TryGetValue(id, out var run) || run.Process != process) return;

            int? code = null;
            try { code = process.ExitCode; } catch (InvalidOperationException) { }

            if (run.StopRequested || instance is null)
            {
                run.State = "stopped";
                run.Note = null;
                return;
            }

            var now = DateTimeOffset.UtcNow;
            // Sliding window: crash times older than CrashWindow are dropped before the new one is
            // counted.
            run.Crashes.RemoveAll(t => now - t > CrashWindow);
            run.Crashes.Add(now);
            run.State = "crashed";
            run.Note = $"Arrêt inattendu (code {code?.ToString() ?? "?"}).";

            if (instance.AutoRestart && run.Crashes.Count <= MaxCrashesInWindow)
            {
                run.Restarts++;
                run.Note += " Relance automatique…";
                restart = true;
            }
            else if (instance.AutoRestart)
            {
                run.Note += $" Trop de plantages ({MaxCrashesInWindow} en {CrashWindow.TotalMinutes:0} min) : relance automatique abandonnée.";
            }
            _logger.LogWarning("Instance {Name} arrêtée sans demande : {Note}", instance.Name, run.Note);
        }

        if (restart && instance is not null)
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(RestartDelay);
                bool relaunch;
                // Rechecks after the delay that the run is still crashed and no stop was
                // requested, since a manual Start or StopAsync may have happened meanwhile.
                lock (_gate) relaunch = _runs.TryGetValue(id, out var r) && r.State == "crashed" && !r.StopRequested;
                if (relaunch && _store.Get(id) is { } target && Start(target) is (false, var reason))
                {
                    // Rewrites the note in place. If the note no longer contains the relaunch
                    // text, Replace leaves it unchanged.
                    lock (_gate) if (_runs.TryGetValue(id, out var failed)) failed.Note = failed.Note?.Replace("Relance automatique…", "Relance automatique impossible : " + reason);
                    _logger.LogWarning("Instance {Name} : relance automatique impossible : {Reason}", target.Name, reason);
                }
            });
        }
    }

    /// <summary>
    /// CPU percent is the CPU time delta divided by wall time times core count. Example: 6 s of CPU
    /// over 3 s on 4 cores gives 100 × 6 / (3 × 4) = 50.0.
    /// </summary>
    private void Sample()
    {
        var toQuery = new List<long>();
        lock (_gate)
        {
            foreach (var (id, run) in _runs)
            {
                var process = run.Process;
                if (process is null || process.HasExited) continue;
                try
                {
                    var cpu = process.TotalProcessorTime;
                    var now = DateTime.UtcNow;
                    var elapsed = (now - run.LastSample).TotalSeconds;
                    if (elapsed > 0)
                        run.Cpu = Math.Round(100.0 * (cpu - run.LastCpu).TotalSeconds / (elapsed * Environment.ProcessorCount), 1);
                    run.LastCpu = cpu;
                    run.LastSample = now;
                    // This and TotalProcessorTime can throw InvalidOperationException once the
                    // process has exited. The catch skips that run until its exit is handled.
                    run.Memory = ProcessMemory.PrivateWorkingSet(process);

                    // Les requêtes de joueurs partent hors verrou.
                    if (!run.PlayerQueryRunning && now - run.LastPlayerQuery >= PlayerQueryInterval)
                    {
                        // The flag blocks overlapping queries for the same run until
                        // QueryPlayersAsync clears it.
                        run.PlayerQueryRunning = true;
                        run.LastPlayerQuery = now;
                        toQuery.Add(id);
                    }
                }
                catch (InvalidOperationException) { }
            }
        }

        // Started after the lock is released and not awaited, so a slow query never delays
        // sampling.
        foreach (var id in toQuery) _ = QueryPlayersAsync(id);
    }

    /// <summary>
    /// The finally clears PlayerQueryRunning even when the query throws, so queries resume on later
    /// ticks. A null result clears the player counts.
    /// </summary>
    private async Task QueryPlayersAsync(long id)
    {
        PlayerCount? info = null;
        try
        {
            if (_store.Get(id) is { } instance)
                info = await GameCatalog.Get(instance.Game).QueryPlayersAsync(instance);
        }
        finally
        {
            lock (_gate)
            {
                if (_runs.TryGetValue(id, out var run))
                {
                    run.Players = info?.Players;
                    run.MaxPlayers = info?.MaxPlayers;
                    run.PlayerQueryRunning = false;
                }
            }
        }
    }

    #endregion

    /// <summary>
    /// Mutable per-instance state, touched only under _gate. State takes the values "stopped",
    /// "running", "stopping" or "crashed".
    /// </summary>
    private sealed class Run
    {
        public Process? Process;
        public string State = "stopped";
        public DateTimeOffset? StartedAt;
        public bool StopRequested;
        public string? Note;
        public int Restarts;
        /// <summary>
        /// Times of unrequested exits, trimmed to CrashWindow in OnExited and compared against
        /// MaxCrashesInWindow.
        /// </summary>
        public readonly List<DateTimeOffset> Crashes = new();
        public TimeSpan LastCpu;
        public DateTime LastSample;
        public double Cpu;
        public long Memory;
        public int? Players;
        public int? MaxPlayers;
        public DateTime LastPlayerQuery;
        public bool PlayerQueryRunning;
    }
}
