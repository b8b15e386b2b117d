/*
 * Maps the panel's system API: an open health probe that reports the version, and a status route
 * limited to the dashboard permission. The status route gathers panel uptime, host CPU, memory and
 * disk figures, licence data and any update worth announcing into one JSON payload. The version
 * and start time are static fields, set once when the class is first used, so panel uptime counts
 * from that moment. LicenseNotice turns the licence manager's state into an optional dashboard
 * notice.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Licensing;
using BRANEREL.GamePanel.Monitoring;
using BRANEREL.GamePanel.Updates;

namespace BRANEREL.GamePanel.Api;

public static class SystemEndpoints
{
    // Informational version of the assembly, without build metadata.
    public static readonly string Version = typeof(SystemEndpoints).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        .Split('+')[0]
        ?? "0.0.0";

    private static readonly DateTimeOffset StartedAt = DateTimeOffset.UtcNow;

    public static void MapSystemEndpoints(this WebApplication app)
    {
        // Unauthenticated liveness probe.
        app.MapGet("/api/health", () => Results.Ok(new { ok = true, version = Version }));

        // Every route in this group needs the panel.dashboard permission. The health route is
        // mapped on app directly, so it stays outside the group.
        var api = app.MapGroup("/api").RequireAuthorization(AuthPolicies.For("panel.dashboard"));

        api.MapGet("/system/status", (SystemMetrics metrics, ILicenseService license,
            LicenseManager licenses, UpdateService updates) =>
        {
            (ulong totalMemory, ulong freeMemory) = metrics.GetMemory();
            // Only ready, fixed NTFS or ReFS volumes are listed. The IsReady check keeps TotalSize
            // and AvailableFreeSpace from being read on drives that are not ready, where they
            // throw.
            var drives = DriveInfo.GetDrives()
                .Where(d => d is { DriveType: DriveType.Fixed, IsReady: true,
                                   DriveFormat: "NTFS" or "ReFS" })
                .Select(d => new { letter = d.Name,
                                   label = d.VolumeLabel,
                                   total = d.TotalSize,
                                   free = d.AvailableFreeSpace });
            return Results.Ok(new
            {
                panel = new
                {
                    version = Version,
                    startedAt = StartedAt,
                    uptimeSeconds = (long)(DateTimeOffset.UtcNow - StartedAt).TotalSeconds
                },
                host = new
                {
                    name = Environment.MachineName,
                    os = RuntimeInformation.OSDescription,
                    cpuCores = Environment.ProcessorCount,
                    cpuPercent = metrics.CpuPercent,
                    // Seconds since the system started.
                    uptimeSeconds = Environment.TickCount64 / 1000,
                    memory = new { total = totalMemory, used = totalMemory - freeMemory },
                    disks = drives
                },
                license = license.Current,
                licenseNotice = LicenseNotice(licenses),
                update = new { version = updates.NotifiableVersion() }
            });
        });
    }

    /// <summary>
    /// The licence notice for the dashboard: expired, expiring within 30 days,
    /// or null when none applies.
    /// </summary>
    private static object? LicenseNotice(LicenseManager licenses)
    {
        LicenseStatus status = licenses.Status();

        // An inactive licence is reported before any expiry check. The manager's own message wins
        // over the built-in text.
        if (status.State == "inactive")
        {
            return new { kind = "expired",
                         message = status.Message ??
                             "La licence n'est plus valide : le logiciel est " +
                             "revenu à l'édition Community." };
        }
        if (status.Current.ExpiresAt is { } end)
        {
            // Ceiling rounds partial days up: 2.1 days left gives 3. An expiry 5 hours ago gives
            // -0.2, which rounds to 0, and Max below clamps older expiries to 0.
            int days = (int)Math.Ceiling((end - DateTimeOffset.UtcNow).TotalDays);
            if (days <= 30)
            {
                return new { kind = "expiring", days = Math.Max(days, 0),
                             date = end };
            }
        }
        return null;
    }
}
