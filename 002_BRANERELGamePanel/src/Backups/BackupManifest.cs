namespace BRANEREL.GamePanel.Backups;

/// <summary>
/// Le manifeste rangé dans chaque archive (manifest.json) : ce qui a été sauvegardé, d'où et quand.
/// </summary>
/// <param name="Format">Toujours « BRANEREL-BACKUP-V1 ».</param>
/// <param name="PanelVersion">Version du panneau qui a écrit l'archive.</param>
/// <param name="Kind">manual ou safety.</param>
/// <param name="SharedSkipped">Fichiers partagés avec le serveur maître, laissés hors de l'archive.</param>
public sealed record BackupManifest(
    string Format,
    DateTime CreatedAt,
    string PanelVersion,
    string Kind,
    string Label,
    BackupInstanceInfo Instance,
    IReadOnlyList<BackupModInfo> Mods,
    IReadOnlyDictionary<string, CategoryStats> Categories,
    int SharedSkipped);
