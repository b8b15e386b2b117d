using System;

namespace BRANEREL.GamePanel.Instances;

/// <summary>État d'une instance en cours d'exécution (rien n'est persisté).</summary>
public sealed record InstanceStatus(
    string State,
    int? Pid,
    DateTimeOffset? StartedAt,
    double CpuPercent,
    long MemoryBytes,
    int Restarts,
    string? Note,
    int? Players,
    int? MaxPlayers);
