namespace BRANEREL.GamePanel.Auth;

/// <summary>Résultat de la vérification d'un code de double authentification.</summary>
public enum TwoFactorCheck
{
    Invalid,
    Valid,
    /// <summary>Accepté, et le code de récupération utilisé est désormais épuisé.</summary>
    RecoveryCodeUsed,
}
