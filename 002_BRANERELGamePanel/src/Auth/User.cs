/*
 * Reads and writes the users table. User is one row. Each UserStore method opens its own
 * connection from Database.Open and disposes it before returning, so no connection is shared
 * between calls. Every query lists the same Columns text, and Map turns each result row into a
 * User. Create, Update and SetPassword write a new random security_stamp. Dates are stored as
 * round-trip "O" text and parsed back by ParseDate.
 */
using Microsoft.Data.Sqlite;
using BRANEREL.GamePanel.Infrastructure;

namespace BRANEREL.GamePanel.Auth;

/// <summary>
/// Une ligne de la table users.
/// </summary>
public sealed record User(
    long Id,
    string Username,
    string PasswordHash,
    string Role,
    string SecurityStamp,
    DateTime CreatedAt,
    DateTime? LastLoginAt,
    bool TwoFactorEnabled,
    bool Disabled,
    long RoleId);

public sealed class UserStore
{
    private Database database;

    /// <summary>
    /// Map looks each column up by name, so the order here does not matter, but every column Map
    /// reads must appear in this list.
    /// </summary>
    private const string Columns = "id, username, password_hash, role, security_stamp, created_at, last_login_at, totp_enabled, disabled, role_id";

    public UserStore(Database db)
    {
        database = db;
    }

    public long Count()
    {
        using var conn = database.Open();
        return Convert.ToInt64(conn.Scalar("SELECT COUNT(*) FROM users;"));
    }

    public User? FindById(long id)
    {
        using var conn = database.Open();
        return conn.QuerySingle($"SELECT {Columns} FROM users WHERE id = $id;", Map, ("$id", id));
    }

    public User? FindByUsername(string username)
    {
        using var conn = database.Open();
        return conn.QuerySingle($"SELECT {Columns} FROM users WHERE username = $u;", Map, ("$u", username));
    }

    /// <summary>Crée le premier administrateur ; null si la base a déjà un utilisateur (personne ne contourne ainsi la fin de l'installation).</summary>
    public User? CreateFirstAdmin(string username, string password)
    {
        var hash = PasswordHasher.Hash(password);

        using var conn = database.Open();
        // The existence check and the insert run as one SQL statement. affected is 1 only when the
        // table was empty and 0 as soon as any user exists.
        var affected = conn.Execute(
            """
            INSERT INTO users (username, password_hash, role, role_id, security_stamp, created_at)
            SELECT $u, $h, $r, $rid, $s, $c WHERE NOT EXISTS (SELECT 1 FROM users);
            """,
            ("$u", username), ("$h", hash), ("$r", "admin"), ("$rid", RoleStore.AdminRoleId), ("$s", NewStamp()),
            ("$c", DateTime.UtcNow.ToString("O")));

        // The row is read back by name so the caller gets the generated id and the column
        // defaults.
        return affected == 1 ? FindByUsername(username) : null;
    }

    /// <summary>Tous les utilisateurs, triés par nom sans tenir compte de la casse.</summary>
    public IReadOnlyList<User> List()
    {
        using var conn = database.Open();
        using var cmd = conn.CreateCommand();
        // In SQLite, NOCASE folds ASCII letters only, so "bob" sorts before "Carl".
        cmd.CommandText = $"SELECT {Columns} FROM users ORDER BY username COLLATE NOCASE;";
        using var reader = cmd.ExecuteReader();
        var users = new List<User>();
        while (reader.Read())
        {
            users.Add(Map(reader));
        }
        return users;
    }

    /// <summary>Crée un utilisateur ; null si le nom existe déjà (sans tenir compte de la casse).</summary>
    public User? Create(string username, string password, Role role)
    {
        var hash = PasswordHasher.Hash(password);

        using var conn = database.Open();
        // The name test ignores case, so an existing "Alice" blocks "alice". FindByUsername then
        // matches the exact name that was just inserted.
        var affected = conn.Execute(
            """
            INSERT INTO users (username, password_hash, role, role_id, security_stamp, created_at)
            SELECT $u, $h, $r, $rid, $s, $c WHERE NOT EXISTS (SELECT 1 FROM users WHERE username = $u COLLATE NOCASE);
            """,
            ("$u", username), ("$h", hash), ("$r", RoleName(role)), ("$rid", role.Id), ("$s", NewStamp()),
            ("$c", DateTime.UtcNow.ToString("O")));

        return affected == 1 ? FindByUsername(username) : null;
    }

    /// <summary>Change le rôle et l'état désactivé, et le security_stamp, ce qui invalide les cookies de cet utilisateur.</summary>
    public void Update(long id, Role role, bool disabled)
    {
        using var conn = database.Open();
        // Writing a new stamp on every call also invalidates the cookies when only the role
        // changes.
        conn.Execute(
            "UPDATE users SET role = $r, role_id = $rid, disabled = $d, security_stamp = $s WHERE id = $id;",
            ("$r", RoleName(role)), ("$rid", role.Id), ("$d", disabled ? 1 : 0), ("$s", NewStamp()), ("$id", id));
    }

    /// <summary>
    /// The role text column keeps only the admin/non-admin split. Every non-admin role is stored as
    /// "user", and role_id keeps the exact role.
    /// </summary>
    private static string RoleName(Role role) => role.IsAdmin ? "admin" : "user";

    /// <summary>Change le mot de passe et le security_stamp, ce qui invalide tous les cookies de cet utilisateur.</summary>
    public void SetPassword(long id, string password)
    {
        var hash = PasswordHasher.Hash(password);

        using var conn = database.Open();
        conn.Execute(
            "UPDATE users SET password_hash = $h, security_stamp = $s WHERE id = $id;",
            ("$h", hash), ("$s", NewStamp()), ("$id", id));
    }

    public void Delete(long id)
    {
        using var conn = database.Open();
        conn.Execute("DELETE FROM users WHERE id = $id;", ("$id", id));
    }

    /// <summary>Nombre d'administrateurs actifs, en excluant au besoin un utilisateur.</summary>
    public int CountActiveAdmins(long? excluding = null)
    {
        using var conn = database.Open();
        // A null excluding becomes -1, which only leaves out a row whose id is -1. For example,
        // CountActiveAdmins(5) counts enabled rows whose role text is "admin", other than user 5.
        // role_id is not consulted.
        return Convert.ToInt32(conn.Scalar(
            "SELECT COUNT(*) FROM users WHERE role = $r AND disabled = 0 AND id <> $x;",
            ("$r", "admin"), ("$x", excluding ?? -1L)));
    }

    public void RecordLogin(long id)
    {
        using var conn = database.Open();
        conn.Execute(
            "UPDATE users SET last_login_at = $at WHERE id = $id;",
            ("$at", DateTime.UtcNow.ToString("O")), ("$id", id));
    }

    /// <summary>
    /// 16 random bytes give a 32-character hex stamp.
    /// </summary>
    private static string NewStamp()
        => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// totp_enabled and disabled count as true only when they hold 1. When role_id is NULL, it is
    /// derived from the role text: "admin" maps to AdminRoleId, and any other value maps to
    /// FallbackRoleId.
    /// </summary>
    private static User Map(SqliteDataReader r) => new(
        r.GetInt64(r.GetOrdinal("id")),
        r.GetString(r.GetOrdinal("username")),
        r.GetString(r.GetOrdinal("password_hash")),
        r.GetString(r.GetOrdinal("role")),
        r.GetString(r.GetOrdinal("security_stamp")),
        ParseDate(r.GetString(r.GetOrdinal("created_at"))),
        r.GetNullableString("last_login_at") is { } last ? ParseDate(last) : null,
        r.GetInt64(r.GetOrdinal("totp_enabled")) == 1,
        r.GetInt64(r.GetOrdinal("disabled")) == 1,
        r.IsDBNull(r.GetOrdinal("role_id"))
            ? (r.GetString(r.GetOrdinal("role")) == "admin" ? RoleStore.AdminRoleId : RoleStore.FallbackRoleId)
            : r.GetInt64(r.GetOrdinal("role_id")));

    /// <summary>
    /// RoundtripKind keeps the UTC kind carried by strings written with the "O" format, so the
    /// values do not come back as local time.
    /// </summary>
    private static DateTime ParseDate(string value)
        => DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture,
                          System.Globalization.DateTimeStyles.RoundtripKind);
}
