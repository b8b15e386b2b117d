using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using BRANEREL.GamePanel.Infrastructure;

namespace BRANEREL.GamePanel.Ftp;

/// <summary>
/// Changements à apporter à la configuration FTP. Les propriétés nulles leur laissent leur valeur actuelle.
/// <see cref="PublicHost"/> n'a pas de sens « absent » : la chaîne vide (ou blanche) l'efface.
/// </summary>
public sealed record FtpSettingsUpdate(
    bool? Enabled,
    int? Port,
    int? PasvStart,
    int? PasvEnd,
    string? PublicHost);

/// <summary>
/// Configuration du serveur FTP embarqué, stockée dans la base du panneau (table <c>settings</c>).
/// </summary>
/// <remarks>
/// Le serveur n'a pas nécessairement redémarré depuis la dernière modification (il ne lit la
/// configuration qu'au démarrage) : cette classe lit donc bien la base, et pas une copie en mémoire.
/// </remarks>
public sealed partial class FtpSettings
{
    /// <summary>Port de commande par défaut. Au-dessus des ports privilégiés, comme celui du panneau.</summary>
    public const int DefaultPort = 2121;

    /// <summary>Premier port de la plage passive par défaut.</summary>
    public const int DefaultPasvStart = 50000;

    /// <summary>Dernier port de la plage passive par défaut.</summary>
    public const int DefaultPasvEnd = 50099;

    /// <summary>Taille minimale de la plage passive : assez de ports pour plusieurs transferts simultanés.</summary>
    private const int MinPasvPorts = 10;

    // Clés de la table settings
    private const string EnabledKey = "ftp_enabled";
    private const string PortKey = "ftp_port";
    private const string PasvStartKey = "ftp_pasv_start";
    private const string PasvEndKey = "ftp_pasv_end";
    private const string PublicHostKey = "ftp_public_host";

    // Un nom d'hôte (les étiquettes séparées par des points)
    [GeneratedRegex(@"^[A-Za-z0-9]([A-Za-z0-9.-]{0,251}[A-Za-z0-9])?$")]
    private static partial Regex HostPattern();

    private readonly SettingsStore store;
    private readonly IConfiguration config;

    public FtpSettings(SettingsStore store, IConfiguration config)
    {
        this.store = store;
        this.config = config;
    }

    /// <summary>La configuration, avec les valeurs par défaut là où l'administrateur n'a rien réglé.</summary>
    public FtpConfig Get()
        => new(store.Get(EnabledKey) == "1",
               Number(PortKey, DefaultPort),
               Number(PasvStartKey, DefaultPasvStart),
               Number(PasvEndKey, DefaultPasvEnd),
               store.Get(PublicHostKey) ?? "");

    /// <summary>
    /// Applique un changement après en avoir validé l'ensemble : impossible, par exemple, d'enregistrer
    /// un port FTP déjà utilisé par le panneau. Rien n'est écrit si le changement est jugé invalide.
    /// Le serveur FTP ne s'ouvre (ou ne se ferme) réellement qu'au prochain démarrage du panneau.
    /// </summary>
    public bool TrySet(FtpSettingsUpdate update, out string error)
    {
        // Start from the stored values, with defaults, so a partial update is validated together
        // with the fields it leaves unchanged. A whitespace-only PublicHost trims to empty and
        // clears it.
        var current = Get();
        var next = current with
        {
            Enabled = update.Enabled ?? current.Enabled,
            Port = update.Port ?? current.Port,
            PasvStart = update.PasvStart ?? current.PasvStart,
            PasvEnd = update.PasvEnd ?? current.PasvEnd,
            PublicHost = update.PublicHost?.Trim() ?? current.PublicHost
        };
        // Falls back to 8443 when Panel:Port is not configured. The clash checks below compare
        // against this value.
        var panelPort = config.GetValue("Panel:Port", 8443);

        // Ranges are checked first, so the port count below only sees values within 1024–65535 and
        // cannot overflow. Example: 50000–50099 gives 100 ports, while 50000–50008 gives 9 and
        // fails. A reversed range gives a count below 10 and is rejected too.
        if (next.Port is < 1024 or > 65535)
            error = "Le port FTP doit être compris entre 1024 et 65535.";
        else if (next.PasvStart is < 1024 or > 65535 || next.PasvEnd is < 1024 or > 65535)
            error = "Les ports passifs doivent être compris entre 1024 et 65535.";
        else if (next.PasvEnd - next.PasvStart + 1 < MinPasvPorts)
            error = $"Prévois au moins {MinPasvPorts} ports passifs (un par transfert simultané).";
        else if (next.Port == panelPort || panelPort >= next.PasvStart && panelPort <= next.PasvEnd)
            error = $"Le port {panelPort} est celui du panneau : choisis-en d'autres pour le FTP.";
        else if (next.Port >= next.PasvStart && next.Port <= next.PasvEnd)
            error = "Le port FTP ne doit pas faire partie des ports passifs.";
        else if (next.PublicHost.Length > 0 && !HostPattern().IsMatch(next.PublicHost) && !IsIPv4(next.PublicHost))
            error = "Adresse publique invalide : indique une adresse IPv4 (ex. 203.0.113.10) ou un nom (ex. ftp.exemple.fr).";
        else error = "";

        if (error.Length > 0)
            return false;

        // Reached only when every check passed. All four values are written, so defaults that Get
        // supplied become stored values after the first save.
        store.Set(EnabledKey, next.Enabled ? "1" : "0");
        store.Set(PortKey, next.Port.ToString());
        store.Set(PasvStartKey, next.PasvStart.ToString());
        store.Set(PasvEndKey, next.PasvEnd.ToString());
        // Get reads a missing key back as an empty host.
        if (next.PublicHost.Length == 0)
            store.Remove(PublicHostKey);
        else
            store.Set(PublicHostKey, next.PublicHost);
        return true;
    }

    private static bool IsIPv4(string text)
        => System.Net.IPAddress.TryParse(text, out var address)
           && address.AddressFamily == AddressFamily.InterNetwork;

    /// <summary>
    /// A missing or non-numeric stored value yields the fallback. Stored numbers are not
    /// range-checked when read.
    /// </summary>
    private int Number(string key, int fallback)
        => int.TryParse(store.Get(key), out var value) ? value : fallback;
}
