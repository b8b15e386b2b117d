using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BRANEREL.GamePanel.Instances;

/// <summary>
/// La mémoire propre d'un processus (« jeu de travail privé » du Gestionnaire des tâches) : les
/// pages en mémoire que le processus ne partage avec aucun autre.
/// </summary>
public static class ProcessMemory
{
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessMemoryCountersEx2
    {
        public uint Cb;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize;
        public nuint WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage;
        public nuint QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage;
        public nuint QuotaNonPagedPoolUsage;
        public nuint PagefileUsage;
        public nuint PeakPagefileUsage;
        public nuint PrivateUsage;
        public nuint PrivateWorkingSetSize;
        public ulong SharedCommitUsage;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool K32GetProcessMemoryInfo(IntPtr process, ref ProcessMemoryCountersEx2 counters, uint size);

    /// <summary>
    /// In bytes. Falls back to the whole working set when the private part cannot be read; a process
    /// that has exited throws InvalidOperationException, like the other Process properties.
    /// </summary>
    public static long PrivateWorkingSet(Process process)
    {
        if (OperatingSystem.IsWindows())
        {
            var counters = new ProcessMemoryCountersEx2 { Cb = (uint)Marshal.SizeOf<ProcessMemoryCountersEx2>() };
            if (K32GetProcessMemoryInfo(process.Handle, ref counters, counters.Cb) && counters.PrivateWorkingSetSize > 0)
                return (long)counters.PrivateWorkingSetSize;
            return process.WorkingSet64;
        }
        try
        {
            // smaps_rollup (Linux 4.14+) : Private_Clean + Private_Dirty ; sinon status : RssAnon.
            var rollup = $"/proc/{process.Id}/smaps_rollup";
            if (File.Exists(rollup))
                return SumKb(File.ReadLines(rollup), "Private_Clean:", "Private_Dirty:");
            return SumKb(File.ReadLines($"/proc/{process.Id}/status"), "RssAnon:");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            return process.WorkingSet64;
        }
    }

    /// <summary>Adds the "Key:   1234 kB" lines of the given keys, in bytes.</summary>
    private static long SumKb(IEnumerable<string> lines, params string[] keys)
    {
        long total = 0;
        var found = false;
        foreach (var line in lines)
        {
            if (!keys.Any(k => line.StartsWith(k, StringComparison.Ordinal))) continue;
            total += long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
            found = true;
        }
        return found ? total : throw new FormatException("Mémoire privée introuvable.");
    }
}
