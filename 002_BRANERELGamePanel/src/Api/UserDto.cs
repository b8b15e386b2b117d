/*
 * User shape returned by the API, with role and permissions.
 */
namespace BRANEREL.GamePanel.Api;

public sealed record UserDto(long Id, string Username, string Role, DateTime? LastLoginAt,
    bool TwoFactorEnabled, string RoleName, IReadOnlyList<string> Permissions);
