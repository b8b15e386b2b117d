/*
 * Request body carrying a file's new content and optional whitelist flag.
 */
namespace BRANEREL.GamePanel.Api;

public sealed record FileSaveRequest(string? Content, bool? WhitelistEnabled);
