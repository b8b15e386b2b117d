using System;
using System.IO;

namespace BRANEREL.Install;

/// <summary>
/// Désinstallation. Elle retire le service, les pare-feu, les raccourcis et l'entrée « Programmes et
/// fonctionnalités », puis supprime les dossiers du logiciel. Les serveurs de jeu installés par le
/// logiciel ne sont jamais supprimés : le logiciel est une enveloppe autour d'eux, pas leur propriétaire.
/// </summary>
public sealed class Uninstaller
{
    private readonly IHostOps _ops;
    private readonly Action<string> _log;
    public Uninstaller(IHostOps ops, Action<string> log)
    {
        _ops = ops;
        _log = log;
    }

    /// <summary>
    /// Null existing falls back to detection; returns false only when nothing is installed, true
    /// once every step has run, even if some files or folders were left in place.
    /// </summary>
    public bool Run(ExistingInstall? existing, bool removeData, string? runningExe = null)
    {
        existing ??= ExistingInstall.Detect();
        if (existing is null)
        {
            _log("BRANEREL GamePanel n'est pas installé.");
            return false;
        }

        // The service is stopped and deleted before any folder is touched, so its executable is no
        // longer locked when the install folder is emptied.
        _ops.StopService(_log);
        _ops.DeleteService(_log);
        _ops.RemoveFirewallRules(existing.InstallDir, _log);
        _ops.RemoveShortcut(_log);
        _ops.UnregisterUninstaller(_log);

        if (removeData)
            RemoveDataFolder(existing.DataDir);
        else
            _log("Données conservées : " + existing.DataDir);

        RemoveInstallFolder(existing.InstallDir, runningExe);

        _log("Les dossiers des serveurs de jeu n'ont pas été touchés.");
        _log("Désinstallation terminée.");
        return true;
    }

    private void RemoveDataFolder(string dataDir)
    {
        // A data folder is deleted only if it holds panel.db or certificate.pfx and is not a drive
        // root, so a wrong stored path never wipes a whole disk.
        var dir = InstallOptions.Normalize(dataDir);

        // On refuse tout ce qui n'est pas visiblement le dossier de données de BRANEREL GamePanel :
        // un mauvais chemin enregistré ne doit jamais faire disparaître le reste d'un disque.
        if (!(File.Exists(Path.Combine(dir, "panel.db")) || File.Exists(Path.Combine(dir, "certificate.pfx"))) ||
            (Path.GetPathRoot(dir) is { } root && InstallOptions.Same(dir, root)))
        {
            _log("Dossier de données non reconnu, laissé en place : " + dataDir);
            return;
        }

        try { Directory.Delete(dir, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log("Dossier de données non supprimé en entier : " + dataDir);
            return;
        }
        _log("Données supprimées : " + dataDir);
    }

    private void RemoveInstallFolder(string installDir, string? runningExe)
    {
        var dir = InstallOptions.Normalize(installDir);
        var windows = InstallOptions.Normalize(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        var programFiles = InstallOptions.Normalize(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));

        // Même prudence : on ne vide que ce qui ressemble à une installation de BRANEREL GamePanel.
        var looksRight = File.Exists(Path.Combine(dir, "BRANEREL_GamePanel.exe")) &&
            Path.GetPathRoot(dir) is { } drive && !InstallOptions.Same(dir, drive) &&
            !InstallOptions.Same(dir, programFiles) && !InstallOptions.Same(dir, windows) &&
            !InstallOptions.IsInside(dir, windows);
        if (!looksRight)
        {
            _log("Dossier d'installation non reconnu, laissé en place : " + installDir);
            return;
        }

        // Quand l'assistant est lancé depuis le dossier d'installation, l'exécutable ne peut pas être
        // supprimé tant qu'on tourne : on supprime le reste, puis on laisse un script nettoyer la coque.
        var runningHere = runningExe is not null && InstallOptions.IsInside(InstallOptions.Normalize(runningExe), dir);

        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            if (runningHere && InstallOptions.Same(file, InstallOptions.Normalize(runningExe!)))
                continue;
            // Locked or protected files are logged and skipped so one failure does not stop the
            // rest of the cleanup.
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log("Fichier laissé en place : " + file);
            }
        }

        // The running executable cannot delete itself, so a detached cmd waits roughly three
        // seconds (four pings, one second apart) for this process to exit, then removes the
        // folder.
        if (runningHere)
        {
            // ping fait office de attente, qui ne suppose pas de console allouée.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "cmd.exe", $"/c ping -n 4 127.0.0.1 >nul & rmdir /s /q \"{dir}\"")
            { UseShellExecute = false, CreateNoWindow = true });
            _log("Les derniers fichiers seront supprimés à la fermeture de ce programme.");
        }
        else
        {
            try { Directory.Delete(dir, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log("Dossier non supprimé en entier : " + installDir);
            }
        }

        _log("Logiciel supprimé : " + installDir);
    }
}
