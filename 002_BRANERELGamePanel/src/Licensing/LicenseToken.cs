namespace BRANEREL.GamePanel.Licensing;

/// <summary>
/// Licence reçue : les champs sont ceux signés côté serveur.
/// </summary>
public sealed record LicenseToken(
    string Key,
    string Edition,
    string Licensee,
    int MaxInstances,
    int MaxUsers,
    IReadOnlyList<string> Features,
    DateTimeOffset? ExpiresAt,
    string MachineId,
    DateTimeOffset IssuedAt,
    DateTimeOffset ValidUntil)
{
    /// <summary>Vrai tant que le jeton n'a dépassé ni sa validité ni l'échéance de la licence.</summary>
    public bool IsValidAt(DateTimeOffset now) => now < ValidUntil && (ExpiresAt is null || now < ExpiresAt);
}
