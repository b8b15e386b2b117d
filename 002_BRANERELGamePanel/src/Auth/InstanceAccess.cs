using System.Security.Claims;

using BRANEREL.GamePanel.Infrastructure;

namespace BRANEREL.GamePanel.Auth;

/// <summary>
/// Le filtre par instance, pour qu'un membre qui n'a pas admin ne voie que ses
/// serveurs.
///
/// Un membre ne doit jamais compter ni recevoir des informations sur un
/// serveur d'un autre.
///
/// Les serveurs d'un membre sont ceux qu'on lui a donnés, dans la table
/// <c>instance_grants</c>.
/// </summary>
public sealed class InstanceAccess(Database db, RoleStore roles) {
    public static bool IsAdmin(ClaimsPrincipal principal) => principal.IsInRole("admin");

    /// <summary>Les instances qu'on peut voir, ou <c>null</c> pour tout voir.</summary>
    public IReadOnlySet<long>? Accessible(ClaimsPrincipal principal) {
        // null means unrestricted. Callers must treat null differently from an empty set, which
        // means nothing.
        if (principal.IsInRole("admin"))
            return null;

        var role = roles.Get(Perm.RoleId(principal));

        // Pas de rôle, pas de droit, pas de serveur.
        if (role is null || !role.Has(Perm.View))
            return new HashSet<long>();

        // A missing or non-numeric NameIdentifier claim gives no instances rather than an error.
        return long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? ForUser(id) : new HashSet<long>();
    }

    /// <summary>Les droits par serveur que ce rôle a (et qu'il pourra donner).</summary>
    public IReadOnlyList<string> InstancePermissions(ClaimsPrincipal principal) {
        // Admins are reported with AdminRole's instance permissions. If no role is found, the
        // result is an empty list.
        var role = principal.IsInRole("admin") ? roles.AdminRole : RoleOf(principal);

        return role is null ? [] : Perm.Catalog.Where(p => Perm.IsInstance(p.Key) && role.Has(p.Key)).Select(p => p.Key).ToList();
    }

    // ------------------------------------------------------- droits par serveur

    /// <summary>
    /// Ce principal a-t-il ce droit sur ce serveur ?
    ///
    /// Un administrateur a tout. Un membre doit avoir le droit dans son rôle ET se
    /// voir attribuer le serveur.
    /// </summary>
    public bool Has(ClaimsPrincipal principal, long instanceId, string permission) {
        if (principal.IsInRole("admin"))
            return true;

        // Unlike Accessible, this does not require instance.view; only the permission passed in is
        // tested.
        var role = roles.Get(Perm.RoleId(principal));

        if (role is null || !role.Has(permission))
            return false;

        // Both the role permission and a grant row are required. An unparsable user id denies
        // access.
        return long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var userId) && IsGranted(userId, instanceId);
    }

    /// <summary>Ce rôle a-t-il ce droit ? Pas de rôle, pas de droit.</summary>
    public bool HasPermission(ClaimsPrincipal principal, string permission) =>
        principal.IsInRole("admin") || (RoleOf(principal)?.Has(permission) ?? false);

    /// <summary>Le rôle de ce principal.</summary>
    public Role? RoleOf(ClaimsPrincipal principal) => roles.Get(Perm.RoleId(principal));

    public bool IsGranted(long userId, long instanceId) {
        using var conn = db.Open();

        // Scalar gives null when no row matches, so any returned value means the grant exists.
        return conn.Scalar("SELECT 1 FROM instance_grants WHERE user_id = $u AND instance_id = $i;",
                ("$u", userId), ("$i", instanceId)) is not null;
    }

    /// <summary>Les instances données à un utilisateur.</summary>
    public IReadOnlySet<long> ForUser(long userId) {
        using var conn = db.Open();
        using var cmd = conn.CreateCommand();

        cmd.CommandText = "SELECT instance_id FROM instance_grants WHERE user_id = $u;";
        cmd.Parameters.AddWithValue("$u", userId);

        using var r = cmd.ExecuteReader();
        var set = new HashSet<long>();

        while (r.Read()) set.Add(r.GetInt64(0));

        return set;
    }

    /// <summary>Remplace les instances données à un utilisateur.</summary>
    public void Replace(long userId, IEnumerable<long> instanceIds) {
        using var conn = db.Open();
        using var tx = conn.BeginTransaction();

        // The delete and the inserts share one transaction, so a failure leaves the previous
        // grants in place.
        tx.Execute("DELETE FROM instance_grants WHERE user_id = $u;", ("$u", userId));

        // Distinct keeps one row per user and instance pair. An empty list leaves the user with no
        // grants.
        foreach (var id in instanceIds.Distinct())
            tx.Execute("INSERT INTO instance_grants (user_id, instance_id) VALUES ($u, $i);", ("$u", userId), ("$i", id));

        tx.Commit();
    }
}
