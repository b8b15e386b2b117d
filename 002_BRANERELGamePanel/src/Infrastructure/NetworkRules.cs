using System.Diagnostics.CodeAnalysis;

namespace BRANEREL.GamePanel.Infrastructure;

/// <summary>Adresses des serveurs que le panneau contacte (licences, mises à jour).</summary>
public static class NetworkRules
{
    /// <summary>
    /// Une adresse complète en https://. Un serveur sur cette machine (localhost, 127.0.0.1, ::1)
    /// passe aussi en http://.
    /// </summary>
    /// <param name="purpose">Ce que sert l'adresse, pour le message (« les mises à jour »).</param>
    public static bool TryValidateServerUrl(string url, string purpose,
        [NotNullWhen(true)] out Uri? uri, [NotNullWhen(false)] out string? problem)
    {
        uri = null;
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var parsed)
            || (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp)
            || parsed.Host.Length == 0)
        {
            problem = $"Adresse du serveur pour {purpose} invalide : indique une adresse complète (https://…).";
            return false;
        }
        if (parsed.Scheme == Uri.UriSchemeHttp && !parsed.IsLoopback)
        {
            problem = $"L'adresse du serveur pour {purpose} doit commencer par https:// (http:// n'est accepté que pour un serveur sur cette machine).";
            return false;
        }
        uri = parsed;
        problem = null;
        return true;
    }
}
