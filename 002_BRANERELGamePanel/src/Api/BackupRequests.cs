/*
 * Request bodies for creating and restoring an instance backup.
 */
namespace BRANEREL.GamePanel.Api;

public sealed record BackupCreateRequest(string? Label, int? WarnSeconds);
public sealed record BackupRestoreRequest(string? Scope, int? WarnSeconds);
