using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace BRANEREL.Install;

/// <summary>
/// Le mode <c>--uninstall</c>, en fenêtre graphique.
///
/// L'entrée « Programmes et fonctionnalités » lance l'<b>exe de l'installeur</b> avec ce paramètre :
/// Windows 11 ne sait pas qu'il existe une installation, alors il relance simplement l'exe qu'il connaît
/// avec la commande notée à l'enregistrement.
/// </summary>
public static class UninstallCommand
{
    /// <summary>
    /// These values are the Win32 MessageBox type flags and return codes, combined with | when a
    /// dialog is shown.
    /// </summary>
    private const uint YesNo = 0x00000004;
    private const uint OkCancel = 0x00000001;
    private const uint IconQuestion = 0x00000020;
    private const uint IconInfo = 0x00000040;
    private const uint IconError = 0x00000010;
    private const int IdYes = 6;
    private const int IdOk = 1;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    public static int Run(string[] args)
    {
        var silent = args.Contains("--silent", StringComparer.OrdinalIgnoreCase);
        var removeData = args.Contains("--remove-data", StringComparer.OrdinalIgnoreCase);
        var dryRun = args.Contains("--dry-run", StringComparer.OrdinalIgnoreCase);

        // L'entrée de désinstallation enregistrée est : installeur.exe --uninstall --dir="<dossier>".
        // Le dossier est lu sur la ligne de commande ; sans lui, on retombe sur le registre.
        var installDir = Arg(args, "--dir");
        // With --dir given, port 8443 and the default data folder stand in for the registry
        // values; without it, Uninstaller falls back to ExistingInstall.Detect.
        var existing = installDir is null
            ? null
            : new ExistingInstall(installDir, Arg(args, "--data") ?? InstallConstants.DefaultDataDir, null, 8443, null);

        // A dry run needs no elevation because DryRunHostOps is used; otherwise the elevated
        // copy's exit code is returned as-is.
        if (!dryRun && !Elevation.IsAdmin())
            return Elevation.RelaunchAsAdmin(args);

        if (!silent)
        {
            if (MessageBoxW(0,
                    "Désinstaller BRANEREL GamePanel ?\n\n" +
                    "Les dossiers de tes serveurs de jeu ne seront jamais supprimés.",
                    "BRANEREL GamePanel", OkCancel | IconQuestion) != IdOk)
                return 1;
            // Conserver les comptes, les réglages et la licence est le défaut : on ne supprime qu'à la
            // demande explicite, parce que l'inverse ne se rattrape pas.
            removeData = MessageBoxW(0,
                "Supprimer aussi les données du panneau (comptes, licence, réglages, base de données) ?\n\n" +
                "« Non » les conserve : une réinstallation les retrouvera.",
                "BRANEREL GamePanel", YesNo | IconQuestion) == IdYes;
        }

        var log = new System.Collections.Generic.List<string>();
        try
        {
            IHostOps ops = dryRun ? new DryRunHostOps() : new RealHostOps();
            new Uninstaller(ops, log.Add).Run(existing, removeData, Environment.ProcessPath);
        }
        catch (Exception ex)
        {
            if (!silent)
                MessageBoxW(0, "La désinstallation a échoué :\n" + ex.Message,
                    "BRANEREL GamePanel", IconError);
            // Exit codes: 0 success, 1 cancelled, 2 failure; the UAC refusal code comes from
            // RelaunchAsAdmin.
            return 2;
        }

        if (!silent)
            MessageBoxW(0, "BRANEREL GamePanel a été désinstallé.",
                "BRANEREL GamePanel", IconInfo);
        return 0;
    }

    private static string? Arg(string[] args, string name)
    {
        var prefix = name + "=";
        // Matching is case-insensitive and the first hit wins; surrounding quotes are trimmed,
        // e.g. --dir="C:\P" gives C:\P.
        return args.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            is { } hit ? hit[prefix.Length..].Trim('"') : null;
    }
}
