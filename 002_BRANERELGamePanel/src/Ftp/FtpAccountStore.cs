using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Infrastructure;

namespace BRANEREL.GamePanel.Ftp;

/// <summary>
/// Persistence for the <c>ftp_accounts</c> table. Usernames are stored lower-case and are unique
/// across all instances: the login alone tells which instance a session opens.
/// </summary>
public sealed partial class FtpAccountStore(Database db)
{
    private const string Columns =
        "id, instance_id, username, password_hash, read_only, disabled, created_at, last_login_at, last_login_ip";

    /// <summary>Les mêmes règles que les mots de passe du panneau.</summary>
    private const int MinPasswordLength = 10;

    [GeneratedRegex("^[a-z0-9_.-]{3,32}$")]
    private static partial Regex UsernamePattern();

    /// <summary>Trims and lower-cases; " Alice " gives "alice".</summary>
    public static bool TryNormalizeUsername(string? requested, out string? username, out string problem)
    {
        var normalized = requested?.Trim().ToLowerInvariant() ?? "";
        if (!UsernamePattern().IsMatch(normalized))
        {
            username = null;
            problem = "L'identifiant doit faire 3 à 32 caractères (lettres, chiffres, . _ -).";
            return false;
        }
        username = normalized;
        problem = "";
        return true;
    }

    public static bool TryValidatePassword(string? password, out string problem)
    {
        problem = password is null || password.Length < MinPasswordLength
            ? $"Le mot de passe doit contenir au moins {MinPasswordLength} caractères."
            : "";
        return problem.Length == 0;
    }

    public IReadOnlyList<FtpAccount> ForInstance(long instanceId)
    {
        using var conn = db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {Columns} FROM ftp_accounts WHERE instance_id = $i ORDER BY username;";
        cmd.Parameters.AddWithValue("$i", instanceId);
        using var r = cmd.ExecuteReader();
        var list = new List<FtpAccount>();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    public FtpAccount? Get(long id)
    {
        using var conn = db.Open();
        return conn.QuerySingle($"SELECT {Columns} FROM ftp_accounts WHERE id = $id;", Map, ("$id", id));
    }

    /// <summary>The account of a login name, whatever its case; null when none.</summary>
    public FtpAccount? Find(string username)
    {
        using var conn = db.Open();
        return conn.QuerySingle($"SELECT {Columns} FROM ftp_accounts WHERE username = $u COLLATE NOCASE;", Map,
            ("$u", username.Trim()));
    }

    /// <summary>Expects a normalized username and a valid password; null when the name is taken.</summary>
    public FtpAccount? Create(long instanceId, string username, string password, bool readOnly, out string problem)
    {
        problem = "Cet identifiant FTP est déjà utilisé.";
        using var conn = db.Open();
        if (Convert.ToInt64(conn.Scalar("SELECT COUNT(*) FROM ftp_accounts WHERE username = $u COLLATE NOCASE;",
                ("$u", username))) > 0)
            return null;
        try
        {
            conn.Execute(
                "INSERT INTO ftp_accounts (instance_id, username, password_hash, read_only, disabled, created_at) " +
                "VALUES ($i, $u, $h, $r, 0, $now);",
                ("$i", instanceId), ("$u", username), ("$h", PasswordHasher.Hash(password)),
                ("$r", readOnly ? 1 : 0), ("$now", DateTime.UtcNow.ToString("O")));
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19) // contrainte : créé entre-temps
        {
            return null;
        }
        problem = "";
        var id = Convert.ToInt64(conn.Scalar("SELECT last_insert_rowid();"));
        return conn.QuerySingle($"SELECT {Columns} FROM ftp_accounts WHERE id = $id;", Map, ("$id", id));
    }

    /// <summary>A null value keeps the stored one.</summary>
    public void Update(long id, string? password, bool? readOnly, bool? disabled)
    {
        using var conn = db.Open();
        conn.Execute(
            "UPDATE ftp_accounts SET password_hash = COALESCE($h, password_hash), " +
            "read_only = COALESCE($r, read_only), disabled = COALESCE($d, disabled) WHERE id = $id;",
            ("$h", password is null ? DBNull.Value : (object)PasswordHasher.Hash(password)),
            ("$r", readOnly is { } r ? (r ? 1 : 0) : (object)DBNull.Value),
            ("$d", disabled is { } d ? (d ? 1 : 0) : (object)DBNull.Value),
            ("$id", id));
    }

    public void Delete(long id)
    {
        using var conn = db.Open();
        conn.Execute("DELETE FROM ftp_accounts WHERE id = $id;", ("$id", id));
    }

    public void TouchLogin(long id, string ip)
    {
        using var conn = db.Open();
        conn.Execute("UPDATE ftp_accounts SET last_login_at = $now, last_login_ip = $ip WHERE id = $id;",
            ("$now", DateTime.UtcNow.ToString("O")), ("$ip", ip), ("$id", id));
    }

    private static FtpAccount Map(SqliteDataReader r)
    {
        var lastLogin = r.GetNullableString("last_login_at");
        return new FtpAccount(
            r.GetInt64(r.GetOrdinal("id")),
            r.GetInt64(r.GetOrdinal("instance_id")),
            r.GetString(r.GetOrdinal("username")),
            r.GetString(r.GetOrdinal("password_hash")),
            r.GetInt64(r.GetOrdinal("read_only")) == 1,
            r.GetInt64(r.GetOrdinal("disabled")) == 1,
            DateTime.Parse(r.GetString(r.GetOrdinal("created_at")), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            lastLogin is null ? null : DateTime.Parse(lastLogin, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            r.GetNullableString("last_login_ip"));
    }
}
