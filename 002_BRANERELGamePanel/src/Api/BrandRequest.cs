namespace BRANEREL.GamePanel.Api;

/// <summary>Panel branding update: name, logo, and whether to clear the current logo.</summary>
public sealed record BrandRequest(string? Name, string? Logo, bool? RemoveLogo);
