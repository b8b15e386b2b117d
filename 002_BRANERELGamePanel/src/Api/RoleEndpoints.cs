/*
 * Maps role management routes through two groups that share the /api/roles prefix. Listing needs
 * the panel.users permission, while create, update and delete need the admin policy. Each change
 * is audited with the role name followed by its permissions in sorted order. Every role in a
 * response goes through ToDto.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Infrastructure;

namespace BRANEREL.GamePanel.Api;

public sealed record RoleRequest(string Name, IReadOnlyList<string> Permissions);

/// <summary>
/// Rôles et droits : lecture avec panel.users, modification réservée aux administrateurs.
/// </summary>
public static class RoleEndpoints
{
    public static void MapRoleEndpoints(this WebApplication app)
    {
        var viewGroup = app.MapGroup("/api/roles").RequireAuthorization(AuthPolicies.For("panel.users"));
        // Same prefix as viewGroup, so the HTTP method decides which policy applies.
        var adminGroup = app.MapGroup("/api/roles").RequireAuthorization("admin");

        // The whole permission catalog is sent with the roles, so a client can show the
        // permissions that are not granted too.
        viewGroup.MapGet("/", (RoleStore roles) => Results.Ok(new
        {
            permissions = Perm.Catalog,
            roles = roles.List().Select(r => ToDto(r, roles)),
        }));

        adminGroup.MapPost("/", (RoleRequest body, RoleStore roles, AuditLog audit,
            System.Security.Claims.ClaimsPrincipal principal, HttpContext http) =>
        {
            var (role, error) = roles.Create(body.Name, body.Permissions);
            // Create signals failure with a null role, and error is then set.
            if (role is null) return ApiResults.Error(400, error!);
            audit.Write(ApiResults.UserId(principal), "role.create",
                role.Name + ": " + string.Join(", ", role.Permissions.Order()), ApiResults.ClientIp(http));
            return Results.Ok(ToDto(role, roles));
        });

        adminGroup.MapPut("/{id:long}", (long id, RoleRequest body, RoleStore roles, AuditLog audit,
            System.Security.Claims.ClaimsPrincipal principal, HttpContext http) =>
        {
            var error = roles.Update(id, body.Name, body.Permissions);
            // A failed update on an id that doesn't exist becomes 404; any other failure is
            // treated as invalid input and gets 400.
            if (error != null) return ApiResults.Error(roles.Get(id) is null ? 404 : 400, error);
            // The role is read again so the audit entry and the response show the stored state
            // after the update.
            var role = roles.Get(id);
            audit.Write(ApiResults.UserId(principal), "role.update",
                role!.Name + ": " + string.Join(", ", role.Permissions.Order()), ApiResults.ClientIp(http));
            return Results.Ok(ToDto(role, roles));
        });

        adminGroup.MapDelete("/{id:long}", (long id, RoleStore roles, AuditLog audit,
            System.Security.Claims.ClaimsPrincipal principal, HttpContext http) =>
        {
            // The name is captured before deleting. It feeds the audit entry and picks the status:
            // no role gives 404, an existing role whose deletion is refused gives 409.
            var name = roles.Get(id)?.Name;
            var error = roles.Delete(id);
            if (error != null) return ApiResults.Error(name is null ? 404 : 409, error);
            audit.Write(ApiResults.UserId(principal), "role.delete", name, ApiResults.ClientIp(http));
            return Results.NoContent();
        });
    }

    private static object ToDto(Role r, RoleStore roles) => new
    {
        id = r.Id,
        name = r.Name,
        isAdmin = r.IsAdmin,
        permissions = Perm.Catalog.Where(p => r.Has(p.Key)).Select(p => p.Key),
        userCount = roles.UserCount(r.Id),
    };
}
