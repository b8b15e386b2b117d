namespace BRANEREL.GamePanel.Backups;

/// <summary>Ce qu'une catégorie d'une sauvegarde contient : nombre de fichiers et octets avant compression.</summary>
public sealed record CategoryStats(int Files, long Bytes);
