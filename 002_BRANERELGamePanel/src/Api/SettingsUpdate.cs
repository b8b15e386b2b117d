namespace BRANEREL.GamePanel.Api;

/// <summary>
/// Settings body. ServersRoot may be null when the field is omitted.
/// </summary>
public sealed record SettingsUpdate(string? ServersRoot);
