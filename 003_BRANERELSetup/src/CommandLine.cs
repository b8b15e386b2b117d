namespace BRANEREL.Setup;

/// <summary>
/// Options de ligne de commande de l'installateur :
/// <c>SetupGamePanel.exe /S /DIR=... /DATA=... /SERVERS=... /PORT=... /PAYLOAD=... /DRYRUN /UNINSTALL /REMOVEDATA /LOG=... /SHOTS=dossier</c>.
/// Le switch NSIS <c>/R</c> (redémarrer après installation) n'est pas repris.
/// </summary>
internal sealed class CommandLine
{
    public bool Silent;
    public bool DryRun;
    public bool Uninstall;
    public bool RemoveData;
    public string? Dir;
    public string? Data;
    public string? Servers;
    public int? Port;
    /// <summary>Emplacement de secours de la charge utile (sans le chemin embarqué).</summary>
    public string? Payload;
    public string? LogFile;
    /// <summary>Dossier où enregistrer les captures des pages de l'assistant.</summary>
    public string? Shots;

    public static CommandLine Parse(string[] args)
    {
        var cli = new CommandLine();

        foreach (var raw in args)
        {
            // Both "/" and "-" prefixes are accepted, so "-port=80" and "/PORT=80" parse the same;
            // only the key is upper-cased, so values keep their case.
            var a = raw.TrimStart('/', '-');
            var eq = a.IndexOf('=');
            var key = (eq < 0 ? a : a[..eq]).ToUpperInvariant();
            // Only the first "=" splits, so a value may itself contain "=". A bare switch gives a
            // null value, and surrounding quotes are dropped.
            var val = eq < 0 ? null : a[(eq + 1)..].Trim('"');

            switch (key)
            {
                // Unknown keys fall through silently, and a later duplicate overwrites an earlier
                // one.
                case "S" or "SILENT":
                    cli.Silent = true;
                    break;
                case "DRYRUN":
                    cli.DryRun = true;
                    break;
                case "UNINSTALL":
                    cli.Uninstall = true;
                    break;
                case "REMOVEDATA":
                    cli.RemoveData = true;
                    break;
                case "DIR":
                    cli.Dir = val;
                    break;
                case "DATA":
                    cli.Data = val;
                    break;
                case "SERVERS":
                    cli.Servers = val;
                    break;
                case "PORT":
                    // A missing or non-numeric port yields null rather than an error, so the
                    // caller falls back to the existing or default port.
                    cli.Port = int.TryParse(val, out var p) ? p : null;
                    break;
                case "PAYLOAD":
                    cli.Payload = val;
                    break;
                case "LOG":
                    cli.LogFile = val;
                    break;
                case "SHOTS":
                    cli.Shots = val;
                    break;
            }
        }

        return cli;
    }
}
