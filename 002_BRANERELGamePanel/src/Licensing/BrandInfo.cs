namespace BRANEREL.GamePanel.Licensing;

/// <summary>Identité affichée par le panel : nom du produit et logo.</summary>
public sealed record BrandInfo(string Name, string Logo, bool Custom);
