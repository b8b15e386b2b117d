namespace BRANEREL.GamePanel.Workshop;

/// <summary>Un élément du Workshop tel que Steam le décrit.</summary>
/// <param name="SizeBytes">Taille du contenu (0 pour une collection).</param>
/// <param name="TimeUpdated">Dernière mise à jour, en secondes Unix.</param>
/// <param name="Children">Les mods requis par l'élément (ses dépendances).</param>
public sealed record WorkshopItem(long Id, string Title, long SizeBytes, string PreviewUrl, long TimeUpdated,
    IReadOnlyList<long> Children);
