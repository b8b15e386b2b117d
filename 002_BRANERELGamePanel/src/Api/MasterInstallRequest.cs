/*
 * Request body naming the directory for a master installation.
 */
namespace BRANEREL.GamePanel.Api;

public sealed record MasterInstallRequest(string? Dir);
