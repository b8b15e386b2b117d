using System.Runtime.InteropServices;

namespace BRANEREL.GamePanel.Monitoring;

/// <summary>
/// CPU et RAM de l'hôte, échantillonnés en arrière-plan.
/// API Win32 via P/Invoke, sans compteurs de performance.
/// </summary>
public sealed class SystemMetrics : BackgroundService
{
    private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(2);

    private double _cpuPercent;

    /// <summary>Charge CPU actuelle de l'hôte, en pourcent (0–100).</summary>
    public double CpuPercent => Volatile.Read(ref _cpuPercent);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first reading is only a baseline. If it fails the service ends, and CpuPercent stays
        // at 0.
        if (!GetSystemTimes(out var lastIdle, out var lastKernel, out var lastUser))
            return; // API indisponible : on laisse CpuPercent à 0 plutôt que de planter

        using var timer = new PeriodicTimer(SampleInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                // A failed reading keeps the previous baseline, so the next delta covers the
                // longer interval.
                if (!GetSystemTimes(out var idle, out var kernel, out var user)) continue;

                // GetSystemTimes rend les temps cumulés depuis le boot.
                // Le noyau les inclut dans le temps « kernel », idle compris, d'où la soustraction.
                var total = (kernel - lastKernel) + (user - lastUser);
                // For example, kernel +800, user +200 and idle +600 give total 1000 and used 400,
                // which is 40.0%.
                var used = total - (idle - lastIdle);
                // A zero delta keeps the previous value and avoids a division by zero.
                if (total > 0)
                    Volatile.Write(ref _cpuPercent, Math.Round(100.0 * used / total, 1));

                (lastIdle, lastKernel, lastUser) = (idle, kernel, user);
            }
        }
        catch (OperationCanceledException) { /* arrêt normal du service */ }
    }

    /// <summary>Mémoire physique totale et disponible, en octets.</summary>
    public (ulong TotalBytes, ulong AvailableBytes) GetMemory()
    {
        var status = new MemoryStatusEx();
        // Returns (0, 0) when the call fails.
        return GlobalMemoryStatusEx(status) ? (status.TotalPhys, status.AvailPhys) : (0, 0);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatusEx buffer);

    /// <summary>
    /// Field order and types must match the native MEMORYSTATUSEX layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private sealed class MemoryStatusEx
    {
        /// <summary>
        /// The native call requires Length to hold the structure size before it is called.
        /// </summary>
        public uint Length = (uint)Marshal.SizeOf<MemoryStatusEx>();
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }
}
