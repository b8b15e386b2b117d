namespace BRANEREL.GamePanel.Backups;

/// <summary>L'instance sauvegardée, telle que le manifeste la décrit.</summary>
public sealed record BackupInstanceInfo(long Id, string Name, string Game, string Map, int MaxPlayers,
    string? Hostname, string? JoinPassword, string? AdminPassword);
