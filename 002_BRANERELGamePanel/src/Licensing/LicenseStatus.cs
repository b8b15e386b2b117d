namespace BRANEREL.GamePanel.Licensing;

/// <summary>État exposé au tableau de bord.</summary>
public sealed record LicenseStatus(
    LicenseInfo Current,
    string State, // community | active | grace | inactive
    string? Message,
    string? MaskedKey,
    string? ServerUrl,
    DateTimeOffset? LastCheckAt,
    DateTimeOffset? ValidUntil,
    bool IsDefaultServer);
