namespace BRANEREL.GamePanel.Backups;

/// <summary>Un mod de l'instance au moment de la sauvegarde.</summary>
public sealed record BackupModInfo(long Id, string Title, string FolderName, bool ServerOnly);
