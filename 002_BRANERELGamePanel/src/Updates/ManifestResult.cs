namespace BRANEREL.GamePanel.Updates;

/// <summary>Résultat de la lecture du manifeste de mise à jour : le manifeste, ou le message d'erreur ;
/// les deux sont nuls quand aucun manifeste n'est disponible.</summary>
public sealed record ManifestResult(UpdateManifest? Manifest, string? Error)
{
    /// <summary>Aucun manifeste, sans erreur.</summary>
    public static ManifestResult None => new(null, null);

    /// <summary>Échec, avec son message.</summary>
    public static ManifestResult Fail(string error) => new(null, error);
}
