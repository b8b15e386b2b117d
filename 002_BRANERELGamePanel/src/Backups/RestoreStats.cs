namespace BRANEREL.GamePanel.Backups;

/// <summary>Résultat d'une restauration.</summary>
/// <param name="FilesByCategory">Nombre de fichiers restaurés par catégorie</param>
public sealed record RestoreStats(IReadOnlyDictionary<string, int> FilesByCategory);
