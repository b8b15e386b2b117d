using System.Reflection;
using BRANEREL.Install;

namespace BRANEREL.Setup;

/// <summary>
/// Point d'entrée de l'installateur : interface Windows Forms (assistant) ou mode silencieux
/// <c>/S</c> pour l'installation et la désinstallation automatisées, sur le même moteur
/// (<see cref="Installer"/>, <see cref="Uninstaller"/>) que l'assistant.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var cli = CommandLine.Parse(args);

        // L'installateur écrit dans Program Files et installe un service Windows :
        // s'il n'est pas déjà élevé, il se relance tout seul via UAC (sauf à simuler ou à capturer).
        if (!cli.DryRun && cli.Shots is null && !Elevation.IsAdmin())
        {
            return Elevation.RelaunchAsAdmin(args);
        }

        // Dry runs swap in a host that only simulates changes, which is why they need no
        // elevation.
        IHostOps ops = cli.DryRun ? new DryRunHostOps() : new RealHostOps();
        // The payload is opened lazily, so uninstall, screenshots and early failures never touch
        // the file or resource.
        Func<Stream> payload = () => OpenPayload(cli);

        // Ordre : la désinstallation l'emporte sur /S — les deux pourraient figurer sur la ligne
        // de commande (générateur d'arguments d'une CI) ; un silence par défaut lancerait une
        // installation quand l'appelant a demandé plutôt de retirer le logiciel.
        if (cli.Uninstall)
        {
            return RunUninstallSilently(cli, ops);
        }

        if (cli.Silent)
        {
            return RunSilently(cli, ops, payload);
        }

        ApplicationConfiguration.Initialize();
        using var form = new SetupForm(cli, ops, payload);
        if (cli.Shots is not null)
        {
            // Affichage fugace uniquement pour forcer la mesure aux tailles forcées,
            // puis écriture des PNG et sortie immédiate.
            form.Show();
            // Screenshots need one pump of the message loop so layout runs before the pages are
            // captured.
            Application.DoEvents();
            form.SaveScreenshots(cli.Shots);
            return 0;
        }

        Application.Run(form);
        return form.ExitCode;
    }

    private static Stream OpenPayload(CommandLine cli)
    {
        if (cli.Payload is not null)
        {
            return File.OpenRead(cli.Payload);
        }

        // A file given with /PAYLOAD takes precedence over the embedded resource; the stream is
        // returned unopened-for-disposal and the caller owns it.
        return Assembly.GetExecutingAssembly().GetManifestResourceStream("Payload.zip")
            ?? throw new InvalidOperationException(
                "Cet installateur est incomplet (le logiciel n'y est pas embarqué). Utilise scripts\\build-installer.ps1.");
    }

    /// <summary>
    /// Installation sans interface, sur le même moteur que l'assistant.
    /// Retour : 0 = installé, 2 = échec, 3 = mise à jour annulée.
    /// </summary>
    private static int RunSilently(CommandLine cli, IHostOps ops, Func<Stream> payload)
    {
        var lines = new List<string>();
        void Log(string line)
        {
            lines.Add(line);
            // The whole log is rewritten after every line, so the file is complete even if the
            // process dies midway.
            Flush(cli, lines);
        }

        try
        {
            var existing = ExistingInstall.Detect();

            // Precedence per setting is command line, then the detected installation, then the
            // default; for example "/PORT=9000" beats an existing port, and with neither the port
            // is 8443.
            var dir = cli.Dir ?? existing?.InstallDir ?? InstallConstants.DefaultInstallDir;
            var dataDir = cli.Data ?? existing?.DataDir ?? InstallConstants.DefaultDataDir;
            var serversRoot = cli.Servers ?? existing?.ServersRoot; // null : le moteur vide = Serveurs à côté du panneau
            var port = cli.Port ?? existing?.Port ?? 8443;

            var options = new InstallOptions(dir, dataDir, serversRoot, port);
            // The last argument is false in a dry run.
            var installer = new Installer(ops, payload, Log, !cli.DryRun);

            // Blocking on the task is acceptable here because the silent path has no UI thread to
            // deadlock.
            var result = installer.RunAsync(options, existing, CancellationToken.None)
                .GetAwaiter().GetResult();

            if (result.RolledBack)
            {
                // Le moteur a retiré la nouvelle version et remis la précédente — mais en
                // silencieux l'appelant doit le savoir : pas de boîte de dialogue pour le lui dire.
                Log("MISE À JOUR ANNULÉE : " + result.Message + " La version précédente a été remise"
                    + (result.PanelReachable ? "." : ", mais elle ne répond pas encore : vérifie le service « BRANEREL GamePanel »."));
                return 3;
            }

            // The token is only logged when the engine returned one.
            if (result.SetupToken is { } token)
            {
                Log("Jeton d'installation : " + token);
            }

            Log("Panneau : " + result.PanelUrl);
            return 0;
        }
        catch (Exception ex)
        {
            Log("ÉCHEC : " + ex.Message);
            return 2;
        }
    }

    /// <summary>
    /// Désinstallation sans interface. Retour : 0 = fait, 1 = non abouti, 2 = échec.
    /// Exemple : <c>SetupGamePanel.exe /S /UNINSTALL /REMOVEDATA /DIR="D:\Jeux\BRANEREL-GamePanel"</c>.
    /// </summary>
    private static int RunUninstallSilently(CommandLine cli, IHostOps ops)
    {
        var lines = new List<string>();
        void Log(string line)
        {
            lines.Add(line);
            Flush(cli, lines);
        }

        try
        {
            // Without /DIR the uninstaller gets null; with it, the install is described from the
            // command line alone, defaulting data to the standard folder and the port to 8443.
            ExistingInstall? staged = cli.Dir is null
                ? null
                : new ExistingInstall(cli.Dir, cli.Data ?? InstallConstants.DefaultDataDir,
                    null, 8443, null);

            var ok = new Uninstaller(ops, Log).Run(staged, cli.RemoveData);
            return ok ? 0 : 1;
        }
        catch (Exception ex)
        {
            Log("ÉCHEC : " + ex.Message);
            return 2;
        }
    }

    private static void Flush(CommandLine cli, List<string> lines)
    {
        if (cli.LogFile is not null)
        {
            // With no /LOG the lines are only collected and never written anywhere.
            File.WriteAllLines(cli.LogFile, lines);
        }
    }
}
