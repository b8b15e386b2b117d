namespace BRANEREL.GamePanel.Api;

/// <summary>Change le dossier de sauvegardes.</summary>
public sealed record BackupFolderRequest(string Folder);
