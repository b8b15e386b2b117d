using System;
using Microsoft.Win32;

namespace BRANEREL.Install;

/// <summary>
/// Installation déjà présente, telle que l'a notée l'entrée « Programmes et fonctionnalités »
/// (<see cref="IHostOps.RegisterUninstaller"/>).
/// </summary>
public sealed record ExistingInstall(string InstallDir, string DataDir, string? ServersRoot, int Port, string? Version)
{
    internal const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BRANEREL_GamePanel";

    /// <summary>Null quand rien n'est installé, ou quand il n'y a pas de registre (hors Windows).</summary>
    public static ExistingInstall? Detect()
    {
#if NET
        if (!OperatingSystem.IsWindows()) return null;
#endif
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(UninstallKey);
            if (key?.GetValue("InstallLocation") is not string dir || dir.Length == 0)
                return null;
            return new ExistingInstall(dir,
                key.GetValue("DataDir") as string ?? InstallConstants.DefaultDataDir,
                key.GetValue("ServersRoot") is string s && s.Length > 0 ? s : null,
                key.GetValue("Port") is int port ? port : 8443,
                key.GetValue("DisplayVersion") as string);
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or NullReferenceException or
            System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException or NotImplementedException)
        {
            return null;
        }
    }

    public InstallOptions ToOptions() => new(InstallDir, DataDir, ServersRoot, Port);
}
