namespace BRANEREL.GamePanel.Backups;

/// <summary>Une sauvegarde enregistrée.</summary>
/// <param name="Id">Clé primaire</param>
/// <param name="FileName">Nom du fichier d'archive</param>
/// <param name="InstanceId">Id de l'instance sauvegardée, peut être nul</param>
/// <param name="InstanceName">Nom de l'instance sauvegardée</param>
/// <param name="Kind">Type de sauvegarde</param>
/// <param name="Label">Note de l'utilisateur</param>
/// <param name="Map">Carte</param>
/// <param name="CreatedAt">Date de création</param>
/// <param name="SizeBytes">Taille de l'archive (octets)</param>
/// <param name="Categories">Statistiques par catégorie</param>
public sealed record BackupRecord(
    long Id,
    string FileName,
    long? InstanceId,
    string InstanceName,
    string Kind,
    string Label,
    string Map,
    DateTime CreatedAt,
    long SizeBytes,
    IReadOnlyDictionary<string, CategoryStats> Categories);
