namespace BRANEREL.GamePanel.Updates;

/// <summary>Mise à jour annoncée par le manifeste HTTP.</summary>
public sealed record UpdateManifest(string Version, string? Released, string? Notes, string Url, long Size, string Sha256, string? Signature);

/// <summary>Annonce d'une version plus récente que celle installée (sans l'URL de téléchargement).</summary>
public sealed record UpdateAvailable(string Version, string? Released, string? Notes, long Size);

/// <summary>Une ligne de l'historique des mises à jour.</summary>
public sealed record UpdateHistoryEntry(DateTimeOffset At, string? From, string To, string Status, string? Message);
