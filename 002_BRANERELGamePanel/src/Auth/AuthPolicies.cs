using Microsoft.AspNetCore.Authorization;

namespace BRANEREL.GamePanel.Auth;

/// <summary>
/// Les droits du panneau, d'après le rôle de l'utilisateur.
///
/// Chaque rôle porte ses droits.
///
/// Les droits qui concernent un serveur précis (<c>instance.start</c>,
/// <c>instance.edit.files</c>, ...) se vérifient dans les routes instance, via
/// <see cref="InstanceAccess"/> : c'est le rôle ET le serveur.
/// </summary>
public static class AuthPolicies {
    /// <summary>Ce qui demande d'être administrateur, quel que soit le rôle.</summary>
    public const string Admin = "admin";

    /// <summary>Les dossiers des serveurs.</summary>
    public const string Folders = "perm:folders";

    /// <summary>
    /// This builds a policy name from a permission key. For example, For("folders") gives
    /// "perm:folders", the same as Folders.
    /// </summary>
    public static string For(string permission) => "perm:" + permission;
}

/// <summary>Exige d'avoir l'un de ces droits dans le panneau.</summary>
public sealed class PermissionRequirement(IReadOnlyList<string> anyOf) : IAuthorizationRequirement {
    public IReadOnlyList<string> AnyOf => anyOf;
}

public sealed class PermissionHandler(RoleStore roles) : AuthorizationHandler<PermissionRequirement> {
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, PermissionRequirement requirement) {
        var role = roles.Get(Perm.RoleId(context.User));

        // The admin role passes every requirement, even with no role record. Otherwise one
        // permission from AnyOf is enough. Not calling Succeed leaves the requirement unmet
        // without failing other handlers.
        if (context.User.IsInRole("admin") || (role is not null && requirement.AnyOf.Any(role.Has)))
            context.Succeed(requirement);

        return Task.CompletedTask;
    }
}
