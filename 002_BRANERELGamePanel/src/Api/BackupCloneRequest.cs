namespace BRANEREL.GamePanel.Api;

/// <summary>Clone une sauvegarde vers une nouvelle instance (nom et chemin de la nouvelle instance).</summary>
public sealed record BackupCloneRequest(string Name, string Path);
