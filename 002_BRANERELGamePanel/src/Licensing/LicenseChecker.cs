using BRANEREL.GamePanel.Infrastructure;

namespace BRANEREL.GamePanel.Licensing;

/// <summary>
/// Vérifie la licence périodiquement : le jeton est renouvelé (pour rester
/// signé du jour) et le serveur peut retirer la licence à distance.
/// </summary>
public sealed class LicenseChecker : BackgroundService
{
    private static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    private readonly LicenseManager licenses;
    private readonly ILogger<LicenseChecker> logger;

    public LicenseChecker(LicenseManager licenses, ILogger<LicenseChecker> logger)
    {
        this.licenses = licenses;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Laisse démarrer le panel avant la première visite.
            await Task.Delay(FirstDelay, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Checks run every 6 hours. The wait starts after each check finishes, so the real period
        // is 6 hours plus the check time.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await licenses.CheckAsync(stoppingToken);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                logger.LogWarning(error, "Vérification de la licence échouée");
            }

            try
            {
                await Task.Delay(Interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // A stop request during the wait ends the service without an error.
                return;
            }
        }
    }
}
