namespace BRANEREL.GamePanel.Licensing;

/// <summary>
/// Licence BRANEREL GamePanel.
/// </summary>
/// <param name="Edition">Édition de la licence.</param>
/// <param name="Licensee">Titulaire.</param>
/// <param name="MaxInstances">Nombre d'instances supervisées.</param>
/// <param name="ExpiresAt">Date d'expiration (null = indéfinie).</param>
/// <param name="Features">Modules activés.</param>
/// <param name="MaxUsers">Comptes admin du panel (défaut 1).</param>
public sealed record LicenseInfo(
    string Edition,
    string Licensee,
    int MaxInstances,
    DateTimeOffset? ExpiresAt,
    IReadOnlyList<string> Features,
    int MaxUsers = 1);
