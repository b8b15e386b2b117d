/*
 * Hosted service that, after a startup delay, pings the license server with the panel version, the
 * current license edition and the instance count, then repeats every Interval until the host
 * stops. A successful ping records its UTC time in the settings store. Failures other than
 * cancellation are logged at debug level and the loop carries on to the next tick.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using static BRANEREL.GamePanel.Api.SystemEndpoints;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Licensing;

/// <summary>
/// Signal d'usage auprès de l'éditeur, au plus une fois par intervalle :
/// version, licence, nombre d'instances. Aucun fichier joueur, aucune configuration.
/// </summary>
public sealed class UsageReporter : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(12);

    private readonly LicenseManager licenses;
    private readonly LicenseServerClient server;
    private readonly InstanceStore instances;
    private readonly SettingsStore store;
    private readonly IConfiguration config;
    private readonly ILogger<UsageReporter> logger;

    public UsageReporter(LicenseManager licenses, LicenseServerClient server,
                         InstanceStore instances, SettingsStore store, IConfiguration config,
                         ILogger<UsageReporter> logger)
    {
        this.licenses = licenses;
        this.server = server;
        this.instances = instances;
        this.store = store;
        this.config = config;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The delay defaults to 90 seconds and can be changed with
            // Panel:UsagePingDelaySeconds; a shutdown during it ends the method quietly through
            // the outer catch.
            await Task.Delay(TimeSpan.FromSeconds(config.GetValue("Panel:UsagePingDelaySeconds", 90)), stoppingToken);
            using var timer = new PeriodicTimer(Interval);
            // The do-while sends the first ping right after the startup delay instead of waiting a
            // full 12 hours for the first tick.
            do
            {
                try
                {
                    var ok = await server.PingAsync(licenses.ServerUrl, Api.SystemEndpoints.Version, licenses.Current.Edition,
                        instances.Count(), stoppingToken);
                    // "O" writes a round-trip ISO 8601 timestamp; a false result leaves the
                    // previously stored value unchanged.
                    if (ok) store.Set("usage_last_ping_at", DateTimeOffset.UtcNow.ToString("O"));
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "Signal d'usage non envoyé.");
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException)
        {
        }
    }
}
