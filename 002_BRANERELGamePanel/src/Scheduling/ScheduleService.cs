/*
 * Runs the scheduler as a background loop that calls TickAsync with local time every 10 seconds.
 * For each enabled rule, TickAsync takes every occurrence reported by ScheduleMath.Due and claims
 * it once in _seen. It then either announces to players, when the occurrence carries warning
 * minutes, or, when the rule's persisted LastKey differs, records the key and launches the action
 * on a pool task. _running allows one scheduled action per instance at a time, and _seen and
 * _running share the lock _gate. Each step is written to ScheduleStore's event log, and NextOf
 * gives the earliest upcoming run.
 */
using Microsoft.Extensions.Logging;
using BRANEREL.GamePanel.Backups;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Scheduling;

/// <summary>
/// Moteur des planifications : toutes les 10 secondes, regarde ce qui est dû, annonce
/// aux joueurs, puis arrête / redémarre / démarre le serveur.
/// </summary>
public sealed class ScheduleService : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(10);
    private readonly ScheduleStore _store;
    private readonly InstanceStore _instances;
    private readonly InstanceSupervisor _supervisor;
    private readonly InstanceLocks _locks;
    private readonly TimeProvider _time;
    private readonly ILogger<ScheduleService> _log;

    /// <summary>
    /// One lock guards both _seen and _running, because the tick loop and the background action
    /// tasks both touch them.
    /// </summary>
    private readonly object _gate = new();
    // Clé « règle|occurrence » déjà traitée → date de traitement, pour éviter les doublons.
    private readonly Dictionary<string, DateTime> _seen = [];
    // Instances dont une action planifiée est en cours — on n'en lance pas deux à la fois.
    private readonly HashSet<long> _running = [];

    public ScheduleService(
        ScheduleStore store, InstanceStore instances, InstanceSupervisor supervisor,
        InstanceLocks locks, TimeProvider time, ILogger<ScheduleService> logger)
    {
        _store = store; _instances = instances; _supervisor = supervisor;
        _locks = locks; _time = time; _log = logger;
    }

    /// <summary>
    /// Rules are evaluated against local wall-clock time, not UTC, taken from the injected
    /// TimeProvider.
    /// </summary>
    public DateTime Now => _time.GetLocalNow().DateTime;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Hands control back to the host at once, so service startup does not wait on this loop.
        await Task.Yield();
        using var timer = new PeriodicTimer(Tick);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                // A failing tick is logged and swallowed so the loop keeps running. Cancellation
                // is not caught here and ends the loop through the outer catch.
                try { await TickAsync(Now); }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    _log.LogWarning(e, "Planificateur : erreur pendant la vérification");
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Traite les occurrences dues maintenant.</summary>
    public async Task TickAsync(DateTime now)
    {
        // Pruning runs first, so _seen stays bounded by the time window in Prune.
        Prune(now);
        foreach (var rule in _store.Enabled())
        {
            var instance = _instances.Get(rule.InstanceId);
            // Rules whose instance no longer exists are skipped without any event.
            if (instance is null) continue;

            foreach (var due in ScheduleMath.Due(rule, now))
            {
                // For example, rule 5 with occurrence key K gives "5|K", so two rules never
                // collide on the same occurrence.
                var seenKey = $"{rule.Id}|{due.Key}";
                lock (_gate)
                {
                    // TryAdd under the lock claims the occurrence, and later ticks that report the
                    // same occurrence skip it while the entry survives Prune. _seen is in memory
                    // only, so it is empty after a restart.
                    if (!_seen.TryAdd(seenKey, now)) continue;            // déjà traité
                }

                // An occurrence with WarnMinutes is a warning before the action, and one without
                // is the action itself.
                if (due.WarnMinutes is { } minutes)
                    await AnnounceAsync(instance, rule, minutes);
                else if (rule.LastKey != due.Key)
                {
                    // LastKey is persisted before the action starts. After a restart clears _seen,
                    // the same occurrence still fails the LastKey check and does not run twice.
                    _store.SetLastKey(rule.Id, due.Key);
                    StartAction(instance, rule);
                }
            }
        }
    }

    /// <summary>Prochaine date d'exécution toutes règles confondues, ou null.</summary>
    public (DateTime When, string Action)? NextOf(long instanceId, IEnumerable<ScheduleRule>? rules = null)
    {
        // The time is captured once, so every rule is compared against the same instant.
        var now = Now;
        (DateTime, string)? best = null;
        // A caller can pass rules it already loaded, and otherwise they are read from the store.
        // Disabled rules are ignored either way.
        foreach (var r in (rules ?? _store.ForInstance(instanceId)).Where(r => r.Enabled))
        {
            // Only a strictly earlier date replaces the best, so on a tie (two rules at the same
            // time) the first rule in the sequence wins.
            if (ScheduleMath.NextRun(r, now) is { } next && (best is null || next < best.Value.Item1))
                best = (next, r.Action);
        }
        return best;
    }

    /// <summary>Prévient les joueurs sur le jeu.</summary>
    private async Task AnnounceAsync(Instance instance, ScheduleRule rule, int minutes)
    {
        // When the server is stopped the announcement is dropped and no event is recorded.
        if (!_supervisor.IsRunning(instance.Id)) return;                  // rien à annoncer si déjà arrêté
        var ok = await _supervisor.SayAllAsync(instance, ScheduleMath.Announcement(rule, minutes));
        _store.AddEvent(instance.Id, rule.Id, "announce",
            ok ? $"Annonce envoyée aux joueurs ({minutes} min avant)." : $"Annonce impossible ({minutes} min avant) : RCon injoignable.");
    }

    /// <summary>
    /// Lance l'action dans son propre fil : arrêter le serveur prend du temps
    /// et ne doit jamais retarder le tick suivant.
    /// </summary>
    private void StartAction(Instance instance, ScheduleRule rule)
    {
        // The instance is claimed before the task starts. A second action for the same instance is
        // logged as skipped instead of running alongside.
        lock (_gate)
        {
            if (!_running.Add(instance.Id))
            {
                _store.AddEvent(instance.Id, rule.Id, "skipped", "Une autre action planifiée est déjà en cours sur cette instance.");
                return;
            }
        }

        // The task is not awaited, so TickAsync returns immediately. Its exceptions are caught
        // inside because nothing observes the task.
        _ = Task.Run(async () =>
        {
            try { await RunActionAsync(instance, rule); }
            catch (Exception e)
            {
                _log.LogWarning(e, "Planificateur : action {Action} sur {Name} échouée", rule.Action, instance.Name);
                _store.AddEvent(instance.Id, rule.Id, "error", e.Message);
            }
            finally
            {
                // The claim is released even when the action throws; without this, the instance
                // would refuse every later scheduled action.
                lock (_gate) _running.Remove(instance.Id);
            }
        });
    }

    private async Task RunActionAsync(Instance instance, ScheduleRule rule)
    {
        var id = instance.Id;

        // Jamais d'arrêt pendant une opération qui verrouille l'instance.
        if (_locks.Reason(id) is { } busy)
        {
            // The lock's reason text is embedded in the skipped event.
            _store.AddEvent(id, rule.Id, "skipped", $"{ScheduleAction.Label(rule.Action)} ignoré : {busy}.");
            return;
        }

        // Running state is read once, and the guards below compare each action against it.
        bool running = _supervisor.IsRunning(id);
        switch (rule.Action)
        {
            case ScheduleAction.Restart when !running:
                _store.AddEvent(id, rule.Id, "skipped", "Redémarrage ignoré : le serveur est arrêté."); return;
            case ScheduleAction.Stop when !running:
                _store.AddEvent(id, rule.Id, "skipped", "Arrêt ignoré : le serveur est déjà arrêté."); return;
            case ScheduleAction.Start when running:
                _store.AddEvent(id, rule.Id, "skipped", "Démarrage ignoré : le serveur tourne déjà."); return;
        }

        // Both Stop and Restart begin by stopping the server, with false passed as StopAsync's
        // second argument.
        if (rule.Action != ScheduleAction.Start)
        {
            _store.AddEvent(id, rule.Id, "stopping", "Arrêt propre du serveur…");
            await _supervisor.StopAsync(id, false);
        }

        if (rule.Action == ScheduleAction.Stop)
        {
            _store.AddEvent(id, rule.Id, "done", "Serveur arrêté comme prévu.");
            return;
        }

        // Only Restart waits 2 seconds between the stop and the new start.
        if (rule.Action == ScheduleAction.Restart)
            await Task.Delay(TimeSpan.FromSeconds(2));

        // The instance is re-read so the start uses its current record, falling back to the
        // captured one if it is no longer found.
        var (ok, error) = _supervisor.Start(_instances.Get(id) ?? instance);
        _store.AddEvent(id, rule.Id, ok ? "done" : "error",
            ok ? (rule.Action == ScheduleAction.Restart ? "Redémarrage effectué." : "Serveur démarré comme prévu.")
               : "Démarrage impossible : " + error);
    }

    private void Prune(DateTime now)
    {
        // Drops entries older than 3 hours, and entries dated more than 1 hour after now, as when
        // the clock moves back. At 10:00, an entry from 06:30 goes (3.5 h old) and one stamped
        // 11:30 goes too.
        lock (_gate)
            foreach (var key in _seen.Where(p => now - p.Value > TimeSpan.FromHours(3) || p.Value > now.AddHours(1))
                                     .Select(p => p.Key).ToList())
                _seen.Remove(key);
    }
}
