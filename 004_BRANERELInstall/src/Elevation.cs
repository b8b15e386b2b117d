/*
 * Checks whether the current Windows identity holds the Administrator role and, when it doesn't,
 * starts the same executable again through the runas verb, waits for that elevated copy to exit
 * and hands back its exit code.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Security.Principal;

namespace BRANEREL.Install;

public static class Elevation
{
    public static bool IsAdmin()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Relance l'assistant en administrateur et renvoie le code de sortie de la copie élevée.
    /// </summary>
    public static int RelaunchAsAdmin(string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" };
            // Each argument passes through Quote, so --dir=C:\My Games arrives in the elevated
            // copy as one argument rather than two.
            psi.Arguments = string.Join(' ', args.Select(Quote));
            using var process = Process.Start(psi);
            process!.WaitForExit();
            return process.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // L'utilisateur a refusé l'invite UAC.
            return 1223;
        }
    }

    private static string Quote(string arg) =>
        arg.Length > 0 && arg.Any(c => c is ' ' or '\t' or '"')
            ? "\"" + arg.Replace("\"", "\\\"") + "\""
            : arg;
}
