using System.Security.Claims;

namespace BRANEREL.GamePanel.Api;

public static class ApiResults
{
    /// <summary>
    /// Uniform error envelope so every mutation endpoint answers failures as
    /// <c>{"error": "..."}</c>.
    /// </summary>
    public static IResult Error(int statusCode, string message) =>
        Results.Json(new { error = message }, statusCode: statusCode);

    /// <summary>
    /// This is the direct connection's address, and it is null when unknown.
    /// </summary>
    public static string? ClientIp(HttpContext http) => http.Connection.RemoteIpAddress?.ToString();

    /// <summary>
    /// Null when the NameIdentifier claim is missing or does not parse as a long.
    /// </summary>
    public static long? UserId(ClaimsPrincipal principal) =>
        long.TryParse(principal.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var id) ? id : null;
}
