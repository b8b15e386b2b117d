namespace BRANEREL.GamePanel.Auth;

/// <summary>Un droit du panneau : sa clé, son groupe, son libellé et son aide.</summary>
public sealed record PermissionInfo(string Key, string Group, string Label, string Help);
