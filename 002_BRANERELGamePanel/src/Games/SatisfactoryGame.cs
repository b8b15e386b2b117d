/*
 * Describes the Satisfactory dedicated server to the panel: where its executable, logs and saves
 * live, and how each instance's two ports are chosen and checked. Starting, stopping and player
 * counts go through SatisfactoryApi on the game port. After start, the server is polled until
 * healthy, then logged into (claiming it if unclaimed), its join password is reapplied, and a
 * first game is created if none runs. A graceful stop saves a running game, asks the server to
 * shut down, drops the cached token and waits up to the grace period for the process to exit.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using BRANEREL.GamePanel.Backups;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Satisfactory Dedicated Server (Steam 1690800, anonyme). Premier lancement : réclamation
/// automatique du serveur et création d'une première partie.
/// </summary>
public sealed class SatisfactoryGame : GameDefinition
{
    /// <summary>
    /// Slot n gets game port 7777+n and reliable port 8888+n, so slot 3 is 7780/8891; with at most
    /// 100 slots the game ports stay within 7777–7876 and never reach the reliable range.
    /// </summary>
    private const int FirstGamePort = 7777;
    private const int FirstReliablePort = 8888;
    private const int MaxInstances = 100;
    /// <summary>
    /// Map path sent in the CreateNewGame request when the panel creates the first game on an empty
    /// server.
    /// </summary>
    private const string NewGameMap = "/Game/FactoryGame/Map/GameLevel01/Persistent_Level";

    public override string Id => "satisfactory";
    public override string Name => "Satisfactory";
    public override int SteamAppId => 1690800;
    public override bool NeedsSteamAccount => false;
    public override string ExeName => @"Engine\Binaries\Win64\FactoryServer-Win64-Shipping-Cmd.exe";
    public override IReadOnlyList<string> ExeCandidates => [ExeName, @"FactoryGame\Binaries\Win64\FactoryServer-Win64-Shipping-Cmd.exe", "FactoryServer.exe"];
    public override string DefaultMasterFolder => "_satisfactory-server";
    public override IReadOnlyList<string> SyncSkipTop => ["steamapps", @"FactoryGame\Saved", @"FactoryGame\.sentry-native"];
    public override string DownloadSizeHint => "environ 14 Go";
    public override bool GracefulStop => true;
    public override bool ReportsPlayers => true;

    public override int DefaultSlots => 4;
    public override int MaxSlots => MaxInstances;
    public override string JoinPasswordLabel => "Mot de passe des joueurs";

    public override string? Notice =>
        "Au premier démarrage, le panneau réclame le serveur avec le nom et le mot de passe " +
        "administrateur de l'instance. Sur un serveur neuf, le panneau crée la première " +
        "partie (au nom de l'instance, sans l'introduction du jeu) ; pour en charger une autre, " +
        "utilise le menu « Server Manager » du jeu avec l'adresse de ce PC et le port de jeu. " +
        "L'arrêt est propre (sauvegarde puis arrêt par l'API du serveur) ; les annonces aux " +
        "joueurs ne sont pas possibles. Chaque instance garde ses réglages et ses parties dans " +
        "son propre dossier.";

    public override PortLabels PortLabels => new("Port de jeu (UDP/TCP, API)", null, "Port fiable (TCP)");

    public override PortSet? NextPorts(IReadOnlyList<Instance> existing)
    {
        var used = PortsInUse(existing);
        for (int slot = 0; slot < MaxInstances; slot++)
        {
            // The middle field is set to 0 and has no label in PortLabels; the reliable port is
            // carried in the Rcon field.
            var ports = new PortSet(FirstGamePort + slot, 0, FirstReliablePort + slot);
            // A slot qualifies only if neither of its ports belongs to an existing instance and
            // both are also free on this machine; the first qualifying slot wins.
            if (OwnedPorts(ports).All(p => !used.Contains(p.Port))
                && PortAllocator.ArePortsFree(OwnedPorts(ports).Select(p => p.Port)))
                return ports;
        }
        // All 100 slots rejected: no port pair can be proposed.
        return null;
    }

    public override string? ValidatePorts(PortSet set, IEnumerable<Instance> others)
    {
        // The checks run in order and only the first failure message is returned.
        if (set.Game is < 1024 or > 65535)
            return "Le port de jeu doit être compris entre 1024 et 65535.";
        if (set.Rcon is < 1024 or > 65535)
            return "Le port fiable doit être compris entre 1024 et 65535.";
        if (set.Game == set.Rcon)
            return "Le port de jeu et le port fiable doivent être différents.";
        // Only after both ports pass the range and distinctness checks are they compared with the
        // other instances.
        return FindConflict(OwnedPorts(set), others);
    }

    /// <summary>
    /// The game port is opened for UDP and TCP because the HTTPS API listens on it as well; the
    /// reliable port is TCP only.
    /// </summary>
    public override IReadOnlyList<GamePort> OwnedPorts(PortSet set) =>
        [new GamePort(set.Game, Udp: true, Tcp: true), new GamePort(set.Rcon, Udp: false, Tcp: true)];

    public override IReadOnlyList<GamePort> FirewallPorts(PortSet set) => OwnedPorts(set);

    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods)
    {
        yield return "FactoryGame";   // jeu nommé explicitement
        yield return "-log";          // console du serveur, double journalisation (FactoryGame*.log)
        yield return "-unattended";   // mode sans opérateur : pas de boîte de dialogue de plantage
        yield return $"-Port={i.GamePort}";           // port de jeu (UDP + TCP, API HTTPS)
        yield return $"-ReliablePort={i.RconPort}";   // port fiable (TCP, connexions des clients)
        // Capacité pour TOUTES les parties hébergées par l'instance, pas seulement la première :
        yield return $"-ini:Game:[/Script/Engine.GameSession]:MaxPlayers={i.MaxPlayers}";
        yield return "-SavesUseProjectSavedDir"; // garde les parties dans FactoryGame\Saved\SaveGames
    }

    public override async Task AfterStartAsync(Instance instance, Process process, ILogger logger, CancellationToken ct)
    {
        // Drops any token cached for this instance so that login targets the newly started
        // process.
        SatisfactoryApi.Forget(instance.Id);
        // Polls the health check every 5 seconds for up to 8 minutes, which is about 96 attempts;
        // cancelling ct interrupts the delay with an exception.
        var until = DateTime.UtcNow.AddMinutes(8);
        while (!process.HasExited && DateTime.UtcNow < until)
        {
            if (await SatisfactoryApi.IsHealthyAsync(instance.GamePort, ct)) break;
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
        }
        // Nothing further is done if the process died or the server never answered before the
        // deadline.
        if (process.HasExited || DateTime.UtcNow >= until) return;

        // With claimIfNeeded, a refused password falls back to a passwordless login and a
        // ClaimServer call using the instance's hostname and admin password.
        var token = await SatisfactoryApi.LoginAsync(instance, claimIfNeeded: true, ct);
        if (token == null)
        {
            logger.LogInformation("Instance {Name} : le serveur Satisfactory refuse le mot de passe administrateur du panneau (déjà réclamé avec un autre ?)", instance.Name);
            return;
        }
        // Mot de passe paramétré sur l'instance : le remettre à chaque démarrage.
        if (!string.IsNullOrEmpty(instance.JoinPassword))
            await SatisfactoryApi.CallAsync(instance.GamePort, "SetClientPassword", new { password = instance.JoinPassword }, token, ct);

        // A new game is created only when isGameRunning is explicitly JSON false; a failed query
        // or a missing field leaves the server as it is.
        var state = await SatisfactoryApi.CallAsync(instance.GamePort, "QueryServerState", null, token, ct);
        if (state.Ok && state.Data.ValueKind == JsonValueKind.Object
            && state.Data.TryGetProperty("serverGameState", out var gs)
            && gs.TryGetProperty("isGameRunning", out var running) && running.ValueKind == JsonValueKind.False)
        {
            // Serveur vierge : il faut une partie pour que les joueurs puissent se connecter.
            var created = await SatisfactoryApi.CallAsync(instance.GamePort, "CreateNewGame", new
            {
                NewGameData = new
                {
                    SessionName = instance.Name,
                    MapName = NewGameMap,
                    StartingLocation = "Grass Fields",
                    SkipOnboarding = true,
                },
            }, token, ct);
            // On success created.Error is null, and the success message uses only the instance
            // name.
            logger.LogInformation(created.Ok
                ? "Instance {Name} : première partie créée automatiquement"
                : "Instance {Name} : création de la première partie refusée par le serveur ({Error})",
                instance.Name, created.Error);
        }
    }

    public override async Task<bool> StopGracefullyAsync(Instance instance, Process process, TimeSpan grace, ILogger logger)
    {
        // A single 30-second budget covers login, the state query, the save and the shutdown
        // request; the wait for exit has its own timer.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var token = await SatisfactoryApi.LoginAsync(instance, claimIfNeeded: false, cts.Token);
        if (token == null)
        {
            logger.LogInformation("Instance {Name} : API Satisfactory injoignable, arrêt immédiat", instance.Name);
            return false;
        }
        // The save is requested only if isGameRunning is JSON true; its result is not checked, and
        // Shutdown is sent either way.
        var state = await SatisfactoryApi.CallAsync(instance.GamePort, "QueryServerState", null, token, cts.Token);
        if (state.Ok && state.Data.ValueKind == JsonValueKind.Object
            && state.Data.TryGetProperty("serverGameState", out var gs)
            && gs.TryGetProperty("isGameRunning", out var running) && running.ValueKind == JsonValueKind.True)
            await SatisfactoryApi.CallAsync(instance.GamePort, "SaveGame", new { SaveName = "BRANEREL_avant_arret" }, token, cts.Token);
        var shutdown = await SatisfactoryApi.CallAsync(instance.GamePort, "Shutdown", null, token, cts.Token);
        // The token is dropped whatever Shutdown returned, because the session ends with the
        // process.
        SatisfactoryApi.Forget(instance.Id);
        // A refused Shutdown returns false immediately, without waiting for the process.
        if (!shutdown.Ok) return false;
        try
        {
            // The grace period starts only after Shutdown was accepted; when it elapses
            // WaitForExitAsync throws, and that is reported as false.
            using var graceTimer = new CancellationTokenSource(grace);
            await process.WaitForExitAsync(graceTimer.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            logger.LogWarning("Instance {Name} : arrêt propre trop long (> {Seconds} s), arrêt forcé",
                instance.Name, grace.TotalSeconds);
            return false;
        }
    }

    public override async Task<PlayerCount?> QueryPlayersAsync(Instance instance)
    {
        // Caps the whole query, including a possible fresh login, at 8 seconds; on timeout or
        // error SatisfactoryApi returns null.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        return await SatisfactoryApi.QueryPlayersAsync(instance, cts.Token);
    }

    // Pas de fichier de config du panneau : les réglages se font dans le jeu
    // (Server Manager), une fois connecté.
    public override void ApplyConfig(Instance instance) { }

    public override IReadOnlyList<LogSource> Logs => [new LogSource("log", "Journal du serveur", "FactoryGame*.log")];

    /// <summary>
    /// Matches the FactoryGame*.log pattern declared in Logs.
    /// </summary>
    public override string LogDir(Instance instance) =>
        Path.Combine(instance.Path, "FactoryGame", "Saved", "Logs");

    public override List<BackupArchive.Item> SelectForBackup(Instance instance, string masterDir, out int skippedLinked)
    {
        // Selects the server's WindowsServer config folder and the SaveGames folder; skippedLinked
        // is passed through from SelectGeneric.
        return BackupArchive.SelectGeneric(instance.Path, ["FactoryGame\\Saved\\Config\\WindowsServer"], ["FactoryGame\\Saved\\SaveGames"], out skippedLinked);
    }

    /// <summary>
    /// The prefix ends with a backslash and ignores case, so only entries inside SaveGames count; a
    /// sibling such as SaveGamesOld does not.
    /// </summary>
    public override IReadOnlyList<string> PersistenceRoots(IReadOnlyList<string> archivePaths) =>
        archivePaths.Any(p => p.StartsWith(@"FactoryGame\Saved\SaveGames\", StringComparison.OrdinalIgnoreCase))
            ? [@"FactoryGame\Saved\SaveGames"] : [];
}
