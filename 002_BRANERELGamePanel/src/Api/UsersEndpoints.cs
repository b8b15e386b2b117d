/*
 * Exposes the user-management API under /api/users, gated by the "panel.users" policy, for
 * listing, creating, editing and deleting panel accounts. Each write runs its checks in order
 * (caller rank, licence seat count, keeping at least one active administrator, and instance scope)
 * and returns an error before any store is touched. Role, instance grants and licence-block state
 * are kept in separate stores, and ToDto joins them for each response. The create, update and
 * delete handlers each call UserLimit.Invalidate after a successful write and record an audit
 * entry with the caller's id and IP.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Instances;
using BRANEREL.GamePanel.Licensing;

namespace BRANEREL.GamePanel.Api;

public static class UsersEndpoints
{
    public static void MapUsersEndpoints(this WebApplication app)
    {
        var users = app.MapGroup("/api/users").RequireAuthorization(AuthPolicies.For("panel.users"));

        // The listing reports the licence seat limit and edition together with every user;
        // blockedByLicense is true for each user whose id appears in the set that
        // UserLimit.Blocked() returns.
        users.MapGet("/", (UserStore users, InstanceAccess access, RoleStore roles, ILicenseService license, UserLimit limit) =>
            Results.Ok(new
            {
                limit = license.Current.MaxUsers,
                edition = license.Current.Edition,
                items = users.List().Select(u => ToDto(u, roles, access.ForUser(u.Id), limit.Blocked().Contains(u.Id)))
            }));

        users.MapPost("/", (CreateUserRequest body, UserStore users, RoleStore roles, InstanceAccess access,
            InstanceStore instances, ILicenseService license, UserLimit limit, AuditLog audit,
            ClaimsPrincipal principal, HttpContext http) =>
        {
            // The username is trimmed before validation, and that same trimmed value is stored at
            // creation.
            var err = AuthEndpoints.ValidateCredentials(body.Username?.Trim(), body.Password);
            if (err != null) return ApiResults.Error(400, err);
            // A missing RoleId and an unknown RoleId both lead to the same 400 error.
            var role = body.RoleId is { } rid ? roles.Get(rid) : null;
            if (role == null) return ApiResults.Error(400, "Type d'utilisateur inconnu.");
            if (role.IsAdmin && !InstanceAccess.IsAdmin(principal))
                return ApiResults.Error(403, "Seul un administrateur peut créer un administrateur.");
            // The seat check counts all existing accounts, disabled ones included. With MaxUsers 5
            // and five users already stored, the sixth create is refused.
            if (users.List().Count >= license.Current.MaxUsers)
                return ApiResults.Error(400, $"Ta licence {license.Current.Edition} est limitée à {license.Current.MaxUsers} compte(s) utilisateur.");
            // Duplicate instance ids are collapsed first, so [3, 3, 5] is validated and stored as
            // [3, 5].
            var grant = (body.Instances ?? Array.Empty<long>()).Distinct().ToList();
            var scopeError = ValidateInstances(grant, instances, access, principal);
            if (scopeError != null) return scopeError;

            var user = users.Create(body.Username!.Trim(), body.Password!, role);
            // The store returns null when the username is already taken, which maps to a 409.
            if (user == null) return ApiResults.Error(409, "Cet identifiant existe déjà.");
            // Administrators get an empty grant list, and any instances in the request are dropped
            // for them.
            access.Replace(user.Id, role.IsAdmin ? new List<long>() : grant);
            limit.Invalidate();
            audit.Write(ApiResults.UserId(principal), "user.create", user.Username + " (" + role.Name + ")", ApiResults.ClientIp(http));
            return Results.Ok(ToDto(user, roles, access.ForUser(user.Id), false));
        });

        users.MapPut("/{id:long}", (long id, UpdateUserRequest body, UserStore users, RoleStore roles,
            InstanceAccess access, InstanceStore instances, UserLimit limit, AuditLog audit,
            ClaimsPrincipal principal, HttpContext http) =>
        {
            var target = users.FindById(id);
            if (target == null) return ApiResults.Error(404, "Utilisateur introuvable.");
            var callerIsAdmin = InstanceAccess.IsAdmin(principal);
            // If the user's role no longer exists, the fallback role stands in. The same rule
            // applies in the delete handler and in ToDto.
            var targetRole = roles.Get(target.RoleId) ?? roles.Get(RoleStore.FallbackRoleId)!;
            if (targetRole.IsAdmin && !callerIsAdmin)
                return ApiResults.Error(403, "Seul un administrateur peut modifier un administrateur.");

            // When no RoleId is sent, the current role is kept, so the later role comparisons see
            // no change.
            var newRole = body.RoleId is { } rid ? roles.Get(rid) : targetRole;
            if (newRole == null) return ApiResults.Error(400, "Type d'utilisateur inconnu.");
            if (newRole.IsAdmin && !callerIsAdmin)
                return ApiResults.Error(403, "Seul un administrateur peut donner le type Administrateur.");
            var disabled = body.Disabled ?? target.Disabled;
            var isSelf = ApiResults.UserId(principal) == id;

            // Users editing their own account may change only the password and, if they are
            // administrators, their instances.
            if (isSelf && (newRole.Id != targetRole.Id || disabled != target.Disabled))
                return ApiResults.Error(400, "Tu ne peux pas changer ton propre type ni désactiver ton propre compte.");
            if (isSelf && !callerIsAdmin && body.Instances != null)
                return ApiResults.Error(403, "Tu ne peux pas changer tes propres instances.");
            // This refuses any edit that would demote or disable the target while it is an active
            // administrator and CountActiveAdmins(id) returns zero.
            if (targetRole.IsAdmin && !target.Disabled && (!newRole.IsAdmin || disabled) && users.CountActiveAdmins(id) == 0)
                return ApiResults.Error(409, "Il doit rester au moins un administrateur actif.");
            // An empty or null password means the password is left unchanged; only a non-empty one
            // is checked against the minimum length.
            if (!string.IsNullOrEmpty(body.Password) && body.Password.Length < AuthEndpoints.PasswordMinLength)
                return ApiResults.Error(400, $"Le mot de passe doit contenir au moins {AuthEndpoints.PasswordMinLength} caractères.");

            List<long>? grant = null;
            // Grants are rewritten only when Instances is present and the resulting role is not an
            // administrator. Otherwise the stored grants are left as they are.
            if (body.Instances != null && !newRole.IsAdmin)
            {
                grant = body.Instances.Distinct().ToList();
                var scopeError = ValidateInstances(grant, instances, access, principal);
                if (scopeError != null) return scopeError;
                if (!callerIsAdmin)
                {
                    // Un délégué ne retire pas à un utilisateur les instances auxquelles lui-même n'a pas accès.
                    var visible = access.Accessible(principal) ?? new HashSet<long>();
                    // Grants that the caller cannot see are carried over. For example, if the user
                    // holds {1,2,3}, the caller sees {2,3,4} and the request is [4], the stored
                    // grant becomes [1,4].
                    grant = access.ForUser(id).Where(i => !visible.Contains(i)).Concat(grant).Distinct().ToList();
                }
            }

            // The user record is written only when the role or the disabled state actually
            // changes.
            if (newRole.Id != targetRole.Id || disabled != target.Disabled)
                users.Update(id, newRole, disabled);
            if (!string.IsNullOrEmpty(body.Password)) users.SetPassword(id, body.Password);
            if (grant != null) access.Replace(id, grant);
            limit.Invalidate();
            audit.Write(ApiResults.UserId(principal), "user.update", $"{target.Username} (type {newRole.Name}, {(disabled ? "désactivé" : "actif")})", ApiResults.ClientIp(http));
            // The user is read again so the response reflects the role and state that were just
            // written.
            var updated = users.FindById(id)!;
            return Results.Ok(ToDto(updated, roles, access.ForUser(id), false));
        });

        users.MapDelete("/{id:long}", (long id, UserStore users, RoleStore roles, UserLimit limit, AuditLog audit,
            ClaimsPrincipal principal, HttpContext http) =>
        {
            var target = users.FindById(id);
            if (target == null) return ApiResults.Error(404, "Utilisateur introuvable.");
            var targetIsAdmin = (roles.Get(target.RoleId) ?? roles.Get(RoleStore.FallbackRoleId)!).IsAdmin;
            if (targetIsAdmin && !InstanceAccess.IsAdmin(principal))
                return ApiResults.Error(403, "Seul un administrateur peut supprimer un administrateur.");
            if (ApiResults.UserId(principal) == id)
                return ApiResults.Error(400, "Tu ne peux pas supprimer ton propre compte.");
            // This is the same last-active-administrator rule as in the update handler; a disabled
            // administrator can always be deleted.
            if (targetIsAdmin && !target.Disabled && users.CountActiveAdmins(id) == 0)
                return ApiResults.Error(409, "Il doit rester au moins un administrateur actif.");
            users.Delete(id);
            limit.Invalidate();
            audit.Write(ApiResults.UserId(principal), "user.delete", target.Username, ApiResults.ClientIp(http));
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Instance ids are returned sorted. Callers that do not pass blockedByLicense get false, which
    /// is the case after create and update.
    /// </summary>
    private static object ToDto(User u, RoleStore roles, IReadOnlySet<long> instances, bool blockedByLicense = false)
    {
        var role = roles.Get(u.RoleId) ?? roles.Get(RoleStore.FallbackRoleId)!;
        return new
        {
            u.Id,
            u.Username,
            roleId = role.Id,
            role = role.Name,
            isAdmin = role.IsAdmin,
            u.Disabled,
            u.TwoFactorEnabled,
            u.LastLoginAt,
            u.CreatedAt,
            blockedByLicense,
            instances = instances.Order()
        };
    }

    /// <summary>Vérifie que les instances demandées existent et que l'appelant peut bien les attribuer.</summary>
    private static IResult? ValidateInstances(IReadOnlyList<long> wanted, InstanceStore instances, InstanceAccess access, ClaimsPrincipal principal)
    {
        // Unknown instance ids are rejected with a 400 before any scope check runs.
        var known = instances.List().Select(i => i.Id).ToHashSet();
        if (wanted.Any(id => !known.Contains(id)))
            return ApiResults.Error(400, "Instance inconnue dans les accès demandés.");
        // A null accessible set is treated as no restriction; otherwise every requested id must
        // already be accessible to the caller.
        var own = access.Accessible(principal);
        if (own != null && wanted.Any(id => !own.Contains(id)))
            return ApiResults.Error(403, "Tu ne peux attribuer que les instances auxquelles tu as toi-même accès.");
        return null;
    }
}
