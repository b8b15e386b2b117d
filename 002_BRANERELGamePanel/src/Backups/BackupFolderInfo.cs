namespace BRANEREL.GamePanel.Backups;

/// <summary>
/// L'état du dossier des sauvegardes, tel qu'on le montre dans les réglages.
/// On renseigne l'espace libre et total du disque quand on peut les lire.
/// </summary>
public sealed record BackupFolderInfo(string Folder, bool IsDefault, string DefaultFolder, long? FreeBytes, long? TotalBytes, int Count, long UsedBytes);
