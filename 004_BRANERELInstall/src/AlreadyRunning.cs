using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace BRANEREL.Install;

/// <summary>
/// Relancer l'exe de l'installeur alors que BRANEREL GamePanel est déjà là ne doit pas le remplacer : il
/// doit ouvrir le panneau déjà installé.
///
/// On observe donc l'état <b>réel</b> de l'installation : l'exécutable en cours doit être celui de
/// l'installation connue, et le service doit tourner.
/// </summary>
public static class AlreadyRunning
{
    /// <summary>
    /// Ouvre le panneau déjà installé dans le navigateur. Renvoie <c>false</c> s'il n'y a rien à
    /// ouvrir proprement, afin que l'appelant retombe dans le chemin normal.
    ///
    /// Vrai seulement si l'exécutable en cours est bien celui de l'installation connue : un
    /// installeur déposé ailleurs ouvre une installation qui n'est pas celle de ce dossier.
    /// </summary>
    public static bool TryOpenPanel()
    {
        try
        {
            var found = ExistingInstall.Detect();
            // An empty ProcessPath makes GetFullPath throw; that lands in the catch below and
            // returns false.
            if (found is null || !string.Equals(
                    Path.GetFullPath(Environment.ProcessPath ?? ""),
                    Path.GetFullPath(Path.Combine(found.InstallDir, "BRANEREL_GamePanel.exe")),
                    StringComparison.OrdinalIgnoreCase))
                return false;

            // C'est le service qui fait foi, pas « un exe identique au répertoire » : un binaire peut
            // rester en place après un arrêt manuel du service. On ne l'ouvre que s'il tourne.
            using var service = new ServiceController("BRANEREL_GamePanel");
            // The service status is read here; a missing service throws InvalidOperationException,
            // which is caught below and returns false.
            if (service.Status != ServiceControllerStatus.Running)
                return false;

            // The panel is reached over HTTPS on localhost at the recorded port.
            Process.Start(new ProcessStartInfo($"https://localhost:{found.Port}") { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception
            or IOException or UnauthorizedAccessException)
        {
            // Any failure means falling back to the normal installer path rather than crashing.
            return false;
        }
    }
}
