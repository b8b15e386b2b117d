/*
 * Request bodies for creating and updating users; most fields are nullable, so clients may omit
 * them.
 */
namespace BRANEREL.GamePanel.Api;

public sealed record CreateUserRequest(string Username, string Password, long? RoleId,
    IReadOnlyList<long>? Instances);

public sealed record UpdateUserRequest(long? RoleId, bool? Disabled, string? Password,
    IReadOnlyList<long>? Instances);
