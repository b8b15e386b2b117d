namespace BRANEREL.Install;

/// <summary>
/// Issue d'une installation. SetupToken n'est rempli que sur une première installation ; RolledBack
/// signale une mise à jour qui ne répondait pas et dont la version précédente a été remise.
/// </summary>
public sealed record InstallResult(bool PanelReachable, string? SetupToken, string PanelUrl, bool RolledBack, string? Message);
