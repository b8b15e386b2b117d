/*
 * Immutable records carrying Steam setup status and account details; the password appears only as
 * a presence flag.
 */
namespace BRANEREL.GamePanel.Steam;

public sealed record SteamStatusDto(bool Installed, string SteamCmdDir, bool IsDefaultDir, SteamAccountDto Account, bool HasApiKey);
public sealed record SteamAccountDto(string Username, bool HasPassword, DateTimeOffset? VerifiedAt);
