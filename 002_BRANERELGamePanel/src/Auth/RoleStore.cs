using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using BRANEREL.GamePanel.Infrastructure;

namespace BRANEREL.GamePanel.Auth;

/// <summary>
/// A named set of permissions assigned to panel accounts. The administrator type owns IsAdmin and
/// always carries every permission (it cannot be edited, see RoleStore). Normalizing a set keeps
/// instance rights anchored: `instance.backup_manage` implies `instance.backup`, and any instance
/// right adds the ability to see instances.
/// </summary>
public sealed record Role(
    long Id,
    string Name,
    bool IsAdmin,
    IReadOnlySet<string> Permissions)
{
    /// <summary>
    /// An administrator passes every check whatever its stored set holds.
    /// </summary>
    public bool Has(string permission) => IsAdmin || Permissions.Contains(permission);
}

/// <summary>
/// Panel types: named sets of permissions assigned to accounts, editable from the panel
/// administration. In-memory cache invalidated on every change; reads go through Load().
/// </summary>
public sealed partial class RoleStore
{
    /// <summary>
    /// AdminRole indexes by this id and throws KeyNotFoundException if the row is missing.
    /// </summary>
    public const long AdminRoleId = 1;    // fixed id of the seeded Administrator type
    public const long FallbackRoleId = 4;

    private readonly Database db;
    private readonly object _gate = new();
    private Dictionary<long, Role>? _cache;

    public RoleStore(Database db) => this.db = db;

    /// <summary>
    /// Ordering by !IsAdmin puts the administrator first, since false sorts before true. The rest
    /// follow by name, ignoring case.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<Role> List() =>
        Load().Values.OrderBy(r => !r.IsAdmin).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    public Role? Get(long id) => Load().GetValueOrDefault(id);

    public Role AdminRole => Load()[AdminRoleId];

    /// <summary>Number of accounts using the type.</summary>
    public int UserCount(long roleId)
    {
        using var conn = db.Open();
        // SQLite returns COUNT as a 64-bit integer.
        return Convert.ToInt32(conn.Scalar("SELECT COUNT(*) FROM users WHERE role_id = $r;", ("$r", roleId)));
    }

    /// <summary>Validates and normalizes a requested set (trim, dedupe, implications); error is null on success.</summary>
    public static IReadOnlySet<string>? Normalize(IEnumerable<string>? permissions, out string? error)
    {
        error = null;
        // A null list counts as empty, and blank entries are dropped. An empty result is valid and
        // gives a type with no rights.
        var set = (permissions ?? System.Array.Empty<string>()).Select(p => p?.Trim() ?? "").Where(p => p.Length > 0).ToHashSet();
        var unknown = set.FirstOrDefault(p => !Perm.Keys.Contains(p));
        if (unknown is not null) { error = "Droit inconnu : " + unknown + "."; return null; }
        // The implications run in this order. For example, {instance.backup_manage} becomes
        // {instance.backup_manage, instance.backup, instance.view}.
        if (set.Contains(Perm.BackupManage)) set.Add(Perm.Backup);
        if (set.Any(Perm.IsInstance)) set.Add(Perm.View);
        return set;
    }

    public static string? ValidateName(string? name, out string cleaned)
    {
        cleaned = name?.Trim() ?? "";
        return NamePattern().IsMatch(cleaned) ? null
            : "Nom invalide : 2 à 40 caractères (lettres, chiffres, espace, - _ ' .).";
    }

    /// <summary>
    /// The first character is a letter or digit, followed by 1 to 39 more, so 2 to 40 in all after
    /// trimming.
    /// </summary>
    [GeneratedRegex(@"^[\p{L}\p{N}][\p{L}\p{N} _'.-]{1,39}$")]
    private static partial Regex NamePattern();

    /// <summary>Creates a type; on failure Role is null and error carries the reason.</summary>
    public (Role? Role, string? Error) Create(string? name, IEnumerable<string>? permissions)
    {
        if (ValidateName(name, out var cleaned) is { } nameError) return (null, nameError);
        if (Normalize(permissions, out var setError) is not { } set) return (null, setError);
        // Names are unique ignoring case, so "Admins" clashes with "admins".
        if (Load().Values.Any(r => r.Name.Equals(cleaned, StringComparison.CurrentCultureIgnoreCase)))
            return (null, "Un type porte déjà ce nom.");

        using (var conn = db.Open())
        using (var tx = conn.BeginTransaction())
        {
            tx.Execute("INSERT INTO roles (name, is_admin, created_at) VALUES ($n, 0, $at);",
                ("$n", cleaned), ("$at", DateTime.UtcNow.ToString("O")));
            foreach (var permission in set)
                tx.Execute("INSERT INTO role_permissions (role_id, permission) SELECT id, $p FROM roles WHERE name = $n;",
                    ("$p", permission), ("$n", cleaned));
            tx.Commit();
        }
        // The cache is dropped first so the Load below sees the new row.
        Invalidate();
        return (Load().Values.First(r => r.Name.Equals(cleaned, StringComparison.CurrentCultureIgnoreCase)), null);
    }

    /// <summary>Renames and replaces the full set (the admin type's set is locked). Null on success.</summary>
    public string? Update(long id, string? name, IEnumerable<string>? permissions)
    {
        if (Get(id) is not { } existing) return "Type introuvable.";
        // This is checked before any validation, so the administrator's name and set are never
        // touched.
        if (existing.IsAdmin) return "Le type Administrateur ne peut pas être modifié.";
        if (ValidateName(name, out var cleaned) is { } nameError) return nameError;
        if (Normalize(permissions, out var setError) is not { } set) return setError;
        if (Load().Values.Any(r => r.Id != id && r.Name.Equals(cleaned, StringComparison.CurrentCultureIgnoreCase)))
            return "Un type porte déjà ce nom.";

        using (var conn = db.Open())
        using (var tx = conn.BeginTransaction())
        {
            tx.Execute("UPDATE roles SET name = $n WHERE id = $id;", ("$n", cleaned), ("$id", id));
            // This fully replaces the set inside the transaction, so readers of the database see
            // either the old set or the new one.
            tx.Execute("DELETE FROM role_permissions WHERE role_id = $id;", ("$id", id));
            foreach (var permission in set)
                tx.Execute("INSERT INTO role_permissions (role_id, permission) VALUES ($r, $p);", ("$r", id), ("$p", permission));
            tx.Commit();
        }
        Invalidate();
        return null;
    }

    /// <summary>Null on success, a reason otherwise (admin type protected, accounts still assigned).</summary>
    public string? Delete(long id)
    {
        if (Get(id) is not { } existing) return "Type introuvable.";
        if (existing.IsAdmin) return "Le type Administrateur ne peut pas être supprimé.";
        var users = UserCount(id);
        // Deletion is refused while accounts still point at the type.
        if (users > 0) return $"Ce type est utilisé par {users} compte(s) : change d'abord leur type.";
        using (var conn = db.Open())
            conn.Execute("DELETE FROM roles WHERE id = $id;", ("$id", id));
        Invalidate();
        return null;
    }

    /// <summary>
    /// Taking the same lock as Load means a reset cannot interleave with a load in progress.
    /// </summary>
    private void Invalidate() { lock (_gate) _cache = null; }

    private Dictionary<long, Role> Load()
    {
        // Concurrent first callers run the queries once. All callers share the returned
        // dictionary.
        lock (_gate)
        {
            if (_cache is not null) return _cache;
            var permissions = new Dictionary<long, HashSet<string>>();
            var rows = new List<(long Id, string Name, bool IsAdmin)>();
            using (var conn = db.Open())
            {
                using (var cmdP = conn.CreateCommand())
                {
                    cmdP.CommandText = "SELECT role_id, permission FROM role_permissions;";
                    using var r = cmdP.ExecuteReader();
                    while (r.Read())
                    {
                        if (!permissions.TryGetValue(r.GetInt64(0), out var set)) permissions[r.GetInt64(0)] = set = [];
                        set.Add(r.GetString(1));
                    }
                }
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT id, name, is_admin FROM roles;";
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) rows.Add((rd.GetInt64(0), rd.GetString(1), rd.GetInt64(2) == 1));
            }
            // An administrator gets the full catalog regardless of stored rows. Any other type
            // gets its stored keys, or an empty set. Permission rows whose role id has no roles
            // row are ignored.
            return _cache = rows.ToDictionary(r => r.Id, r => new Role(
                r.Id, r.Name, r.IsAdmin, r.IsAdmin ? Perm.Keys : (IReadOnlySet<string>)permissions.GetValueOrDefault(r.Id) ?? new HashSet<string>()));
        }
    }
}
