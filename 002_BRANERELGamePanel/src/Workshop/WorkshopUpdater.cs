using Microsoft.Extensions.Logging;
using BRANEREL.GamePanel.Games;
using BRANEREL.GamePanel.Instances;
using BRANEREL.GamePanel.Jobs;
using BRANEREL.GamePanel.Steam;

namespace BRANEREL.GamePanel.Workshop;

/// <summary>L'instantané des mises à jour connues : les mods à mettre à jour, le numéro de build du
/// serveur installé et le dernier publié, ainsi que la date du contrôle.</summary>
public sealed record UpdateCheck(
    IReadOnlyList<Mod> ModUpdates, string? InstalledBuild, string? LatestBuild,
    bool ServerUpdateAvailable, DateTimeOffset CheckedAt);

/// <summary>Suit les mises à jour du Workshop et du serveur DayZ et, quand les réglages le demandent, les applique.
///
/// Quand une mise à jour <b>s'applique</b>, les instances touchées sont prévenues en jeu (avec le compte
/// à rebours), arrêtées puis redémarrées.
///
/// Les deux chemins — touche «mettre à jour maintenant» du panneau et contrôle automatique — passent par le
/// même verrou : jamais deux opérations sur le même jeu dans les mêmes fichiers.</summary>
public sealed class WorkshopUpdater : BackgroundService
{
    /// <summary>Délai du premier contrôle après le démarrage : laisser la console monter d'abord.</summary>
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(60);

    /// <summary>Durée maximale de suivi d'un travail de téléchargement ou d'installation.</summary>
    private static readonly TimeSpan MaxWait = TimeSpan.FromHours(4);

    private readonly WorkshopService _workshop;
    private readonly WorkshopSettings _settings;
    private readonly SteamService _steam;
    private readonly GameServerService _gameServers;
    private readonly InstanceStore _instances;
    private readonly InstanceSupervisor _supervisor;
    private readonly ModStore _mods;
    private readonly ILogger<WorkshopUpdater> _logger;

    /// <summary>Verrou unique des mises à jour : le panneau et le contrôle automatique attendent l'un l'autre,
    /// et le compte à rebours annoncé aux joueurs garde le verrou aussi.</summary>
    private readonly SemaphoreSlim _busy = new(1, 1);

    public WorkshopUpdater(WorkshopService workshop, WorkshopSettings settings, SteamService steam,
        GameServerService gameServers, InstanceStore instances, InstanceSupervisor supervisor,
        ModStore mods, ILogger<WorkshopUpdater> logger)
    {
        _workshop = workshop;
        _settings = settings;
        _steam = steam;
        _gameServers = gameServers;
        _instances = instances;
        _supervisor = supervisor;
        _mods = mods;
        _logger = logger;
    }

    /// <summary>Dernier résultat de contrôle, nul tant qu'aucun n'a encore eu lieu.</summary>
    public UpdateCheck? LastCheck { get; private set; }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(FirstCheckDelay, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                // Any failure other than cancellation is logged and the loop keeps going, so one
                // bad pass does not end the service.
                try { await RunAutomaticAsync(stoppingToken); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Vérification automatique des mises à jour échouée");
                }
                // The interval is read again on each pass, so a settings change applies from the
                // next wait.
                await Task.Delay(TimeSpan.FromMinutes(_settings.Get().CheckMinutes), stoppingToken);
            }
        }
        catch (OperationCanceledException) { /* arrêt du panneau */ }
    }

    /// <summary>Contrôle les mods et le numéro de build du serveur, sans rien appliquer : le résultat sert
    /// à l'indicateur du panneau comme au contrôle automatique.</summary>
    public async Task<UpdateCheck> CheckAsync(CancellationToken ct)
    {
        // Failures of the Workshop refresh are not caught here and reach the caller.
        var mods = await _workshop.RefreshAsync(ct);

        // Sonder le numéro de build ne doit pas empêcher de publier le contrôle : un échec est
        // journalisé et le dernier build reste inconnu, sans le remplacer par une valeur bidon
        // (aucune mise à jour du serveur n'est alors signalée).
        string? latest = null;
        try { latest = await _steam.LatestBuildIdAsync(GameCatalog.Dayz.SteamAppId, ct); }
        catch (Exception ex) when (ex is System.IO.IOException or System.ComponentModel.Win32Exception
                                       or InvalidOperationException)
        {
            _logger.LogInformation("Numéro de build DayZ indisponible : {Message}", ex.Message);
        }

        var installed = _gameServers.BuildId(GameCatalog.Dayz);
        // A server update is flagged only when DayZ is installed and both builds are known and
        // differ.
        var check = new UpdateCheck(mods, installed, latest,
            _gameServers.IsInstalled(GameCatalog.Dayz) && latest is not null && installed is not null && latest != installed,
            DateTimeOffset.UtcNow);
        LastCheck = check;
        return check;
    }

    /// <summary>Un passage du contrôle automatique : applique ce que les réglages autorisent.</summary>
    private async Task RunAutomaticAsync(CancellationToken ct)
    {
        var options = _settings.Get();
        var check = await CheckAsync(ct);

        // The server is updated before the mods. Each step takes the lock on its own, so a manual
        // update can run between them.
        if (options.AutoUpdateServer && check.ServerUpdateAvailable)
        {
            var error = await UpdateServerAsync(msg => Report(msg), ct);
            if (error is not null) _logger.LogWarning("Mise à jour du serveur DayZ : {Error}", error);
        }
        if (options.AutoUpdateMods && check.ModUpdates.Count > 0)
        {
            var error = await UpdateModsAsync(check.ModUpdates.Select(m => m.Id).ToList(), msg => Report(msg), ct);
            if (error is not null) _logger.LogWarning("Mise à jour des mods : {Error}", error);
        }
    }

    /// <summary>Télécharge les mods réclamés, puis applique : les instances concernées qui tournent sont
    /// prévenues, arrêtées et redémarrées.</summary>
    /// <returns>Le message d'erreur, ou nul si tout s'est bien passé.</returns>
    public async Task<string?> UpdateModsAsync(IReadOnlyList<long> ids, Action<string> log,
        CancellationToken ct)
    {
        // If waiting is cancelled, the lock was never taken, so no release is needed.
        await _busy.WaitAsync(ct);
        try
        {
            var (job, error) = _workshop.StartInstall(ids);
            // A null job means the install could not start; its error is passed on as it is.
            if (job is null) return error;
            await WaitAsync(job, log, ct);
            if (job.State != JobState.Succeeded) return job.Message ?? "Le téléchargement a échoué.";

            var options = _settings.Get();
            // Mods without a stored title are left out of the list.
            var titles = string.Join(", ", ids.Select(id => _mods.Get(id)?.Title).Where(t => t is not null));
            // Instances are picked after the download, by whether they use any of the requested
            // mods.
            var instances = _instances.List().Where(i => _mods.ForInstance(i.Id).Any(m => ids.Contains(m.ModId))).ToList();
            log($"Mods à jour : {titles}.");
            // Countdowns for all running instances run in parallel, and the lock is held until the
            // last one ends.
            await Task.WhenAll(instances.Where(i => _supervisor.IsRunning(i.Id)).Select(async instance =>
            {
                if (!options.RestartRunning)
                {
                    log($"« {instance.Name} » garde l'ancienne version jusqu'à son prochain redémarrage.");
                    return;
                }
                // The instance is restarted only when its stop is confirmed.
                if (await AnnounceThenStopAsync(instance, options.ModNotice, titles, "", options, log, ct))
                    _supervisor.Start(instance);
            }));
            return null;
        }
        finally { _busy.Release(); }
    }

    /// <summary>Met les fichiers DayZ à jour (une seule install physique), puis recopie contenu et config dans
    /// toutes les instances DayZ. Les instances qui tournent sont prévenues puis arrêtées : mettre DayZ à jour
    /// sans les arrêter copierait des fichiers dans le dossier d'un serveur vivant.</summary>
    /// <returns>Le message d'erreur, ou nul.</returns>
    public async Task<string?> UpdateServerAsync(Action<string> log, CancellationToken ct)
    {
        await _busy.WaitAsync(ct);
        try
        {
            var options = _settings.Get();
            // This list is taken before anything is stopped. Exactly these instances are restarted
            // afterwards.
            var running = _instances.List().Where(i => i.Game == GameCatalog.Dayz.Id && _supervisor.IsRunning(i.Id)).ToList();
            if (running.Count > 0)
            {
                if (!options.RestartRunning)
                    return "Des instances tournent et le redémarrage automatique est désactivé : mise à jour reportée.";

                // The build comes from the last check. It is empty when no check has seen one.
                var latest = LastCheck?.LatestBuild ?? "";
                var stopped = await Task.WhenAll(running.Select(i =>
                    AnnounceThenStopAsync(i, options.ServerNotice, "", latest, options, log, ct)));
                // The install never starts unless every running instance has stopped; those that did
                // stop are started again.
                if (!stopped.All(ok => ok))
                {
                    foreach (var i in running) _supervisor.Start(i);
                    return "Une instance n'a pas pu être arrêtée : mise à jour annulée.";
                }
            }

            var (job, error) = _gameServers.StartMasterInstall(GameCatalog.Dayz, null);
            if (job is null)
            {
                // Install refusée : les instances arrêtées repartent, comme après un échec.
                foreach (var i in running) _supervisor.Start(i);
                return error;
            }
            await WaitAsync(job, log, ct);
            if (job.State != JobState.Succeeded)
            {
                // Mise à jour ratée : rendre la main aux instances arrêtées, rien n'a bougé sur disque.
                foreach (var i in running) _supervisor.Start(i);
                return job.Message ?? "La mise à jour du serveur a échoué.";
            }

            // Une seule install physique : recopier contenu et config dans chaque instance DayZ.
            foreach (var instance in _instances.List().Where(i => i.Game == GameCatalog.Dayz.Id))
            {
                log($"Mise à jour des fichiers de « {instance.Name} »…");
                // Progress from the copy is discarded; only one line per instance is logged.
                _gameServers.SyncNow(instance, _ => { });
            }

            // Only instances that were running before the update are restarted. Stopped ones stay
            // stopped.
            foreach (var instance in running) _supervisor.Start(instance);
            log($"Serveur DayZ à jour (build {_gameServers.BuildId(GameCatalog.Dayz)}).");
            return null;
        }
        finally { _busy.Release(); }
    }

    /// <summary>Prévient les joueurs présents par un compte à rebours, puis arrête l'instance.</summary>
    /// <returns>Vrai si l'instance est arrêtée.</returns>
    private async Task<bool> AnnounceThenStopAsync(Instance instance, string template, string modsText,
        string version, WorkshopSettingsDto options, Action<string> log, CancellationToken ct)
    {
        // A countdown runs only when players are connected; an unknown player count counts as
        // zero, so an empty server is stopped at once.
        var remaining = _supervisor.StatusOf(instance.Id).Players.GetValueOrDefault() > 0 ? options.GraceSeconds : 0;
        while (remaining > 0)
        {
            await _supervisor.SayAllAsync(instance,
                WorkshopSettings.Fill(template, WorkshopSettings.FormatCountdown(remaining), modsText, version));
            log($"« {instance.Name} » : annonce aux joueurs ({WorkshopSettings.FormatCountdown(remaining)}).");
            // Each step is capped at what remains. With GraceSeconds 300 and NotifySeconds 60,
            // players see notices at 300, 240, 180, 120 and 60 seconds, then the stop comes.
            var wait = Math.Min(options.NotifySeconds, remaining);
            await Task.Delay(TimeSpan.FromSeconds(wait), ct);
            remaining -= wait;
            // If the server went down during the countdown, it counts as stopped and StopAsync is
            // skipped.
            if (!_supervisor.IsRunning(instance.Id)) return true;
        }
        log($"« {instance.Name} » : arrêt du serveur.");
        await _supervisor.StopAsync(instance.Id, false);
        // Success is judged by whether the instance is still running afterwards, not by the stop
        // call itself.
        return !_supervisor.IsRunning(instance.Id);
    }

    /// <summary>Suit un travail jusqu'à sa fin (ou <see cref="MaxWait"/>) en relayant ses lignes de journal.</summary>
    private static async Task WaitAsync(Job job, Action<string> log, CancellationToken ct)
    {
        // Offset into the job's log, so each line is relayed once.
        var after = 0;
        var deadline = DateTime.UtcNow + MaxWait;
        // When MaxWait runs out, this returns without an error. The caller then sees a job that is
        // still Running and treats it as a failure.
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            var (next, lines) = job.Read(after);
            foreach (var line in lines) log(line);
            after = next;
            // The state is checked after relaying lines, so the job's last lines still reach the
            // log.
            if (job.State != JobState.Running) return;
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
    }

    private void Report(string message) => _logger.LogInformation("{Message}", message);
}
