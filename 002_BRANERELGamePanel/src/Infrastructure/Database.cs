/*
 * Keeps the panel's state in one SQLite file under the data folder. The constructor computes the
 * connection string once, and Open turns it into a new, already opened connection on each call.
 * Migrate runs the whole schema script and seeds the two built-in roles in one transaction. On a
 * new file the tables exist only after Migrate has committed, so queries made before it find no
 * tables.
 */
using Microsoft.Data.Sqlite;

namespace BRANEREL.GamePanel.Infrastructure;

/// <summary>
/// La base SQLite du panneau (<c>panel.db</c> dans le dossier de données). Chaque appel à
/// <see cref="Open"/> donne sa propre connexion, clés étrangères actives.
/// </summary>
public sealed class Database
{
    /// <summary>
    /// Combined with PanelPaths.DataDir in the constructor to form the full database path.
    /// </summary>
    public const string FileName = "panel.db";

    /// <summary>
    /// Holds the database path and the ForeignKeys flag. It is built once and reused by every Open
    /// call.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// Only builds the connection string and touches no file. SQLite creates the file on the first
    /// Open, but it does not create the folder, so DataDir must already exist.
    /// </summary>
    public Database(PanelPaths paths)
    {
        // ToString turns the builder into the text form that SqliteConnection takes.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(paths.DataDir, FileName),
            // PRAGMA foreign_keys = ON on every connection: the cascades below depend on it.
            ForeignKeys = true,
        }.ToString();
    }

    /// <summary>
    /// The caller owns the returned connection and must dispose it, as AuditLog.Write does with
    /// using. Connections are never shared between calls.
    /// </summary>
    public SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        // Throws here, not at first query, when the file cannot be opened or created.
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Crée ce qui manque (tables, index, types 1 et 4). Sans effet sur une base déjà à jour.
    /// AUTOINCREMENT: a deleted id is never handed out again.
    /// </summary>
    public void Migrate()
    {
        using var conn = Open();
        // Everything up to Commit is all or nothing: if any statement throws, disposing the
        // uncommitted transaction rolls back the tables and seed rows.
        using var tx = conn.BeginTransaction();
        // Every statement in Schema uses IF NOT EXISTS, so a second run leaves existing tables and
        // rows untouched. For the same reason, a column added to a CREATE TABLE below does not
        // reach a table that already exists.
        tx.Execute(Schema);
        // The fixed ids make the seeds idempotent. On the first run id 1 and then id 4 are
        // inserted; on later runs both inserts are ignored, so a renamed role keeps its new name.
        // The unique name index also makes an insert be ignored when another role already has that
        // name, ignoring case. The default permissions of role 4 are added only when the row count
        // equals 1, that is, when role 4 was created just now, so permissions changed later are
        // not put back.
        tx.Execute("INSERT OR IGNORE INTO roles (id, name, is_admin, created_at) VALUES (1, 'Administrateur', 1, $at);",
            ("$at", DateTime.UtcNow.ToString("O")));
        // Role 4 receives users whose role is unknown (UserStore.Map, UsersEndpoints): it must exist.
        if (tx.Execute("INSERT OR IGNORE INTO roles (id, name, is_admin, created_at) VALUES (4, 'Utilisateur', 0, $at);",
                ("$at", DateTime.UtcNow.ToString("O"))) == 1)
            tx.Execute("INSERT INTO role_permissions (role_id, permission) VALUES (4, 'panel.dashboard'), (4, 'instance.view');");
        // Without this call, disposing the transaction rolls back the whole migration.
        tx.Commit();
    }

    /// <summary>
    /// Deleting an instance cascades to its grants, schedules, schedule events, mod links and FTP
    /// accounts, but not to its backups. Deleting a user removes its grants and recovery codes.
    /// Deleting a role removes its permissions, but users.role_id has no ON DELETE clause, so with
    /// foreign keys on, deleting a role that users still point to fails. Deleting a mod removes its
    /// instance links. Usernames, role names and FTP usernames are unique ignoring case, so "Admin"
    /// and "admin" collide. Timestamps are TEXT, written by callers as round-trip ISO strings.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS settings (
            key   TEXT PRIMARY KEY,
            value TEXT NOT NULL);

        CREATE TABLE IF NOT EXISTS roles (
            id         INTEGER PRIMARY KEY AUTOINCREMENT,
            name       TEXT NOT NULL,
            is_admin   INTEGER NOT NULL DEFAULT 0,
            created_at TEXT NOT NULL);
        CREATE UNIQUE INDEX IF NOT EXISTS ux_roles_name ON roles (name COLLATE NOCASE);

        CREATE TABLE IF NOT EXISTS role_permissions (
            role_id    INTEGER NOT NULL REFERENCES roles (id) ON DELETE CASCADE,
            permission TEXT NOT NULL,
            PRIMARY KEY (role_id, permission));

        CREATE TABLE IF NOT EXISTS users (
            id                  INTEGER PRIMARY KEY AUTOINCREMENT,
            username            TEXT NOT NULL,
            password_hash       TEXT NOT NULL,
            role                TEXT NOT NULL DEFAULT 'user',
            role_id             INTEGER REFERENCES roles (id),
            security_stamp      TEXT NOT NULL,
            created_at          TEXT NOT NULL,
            last_login_at       TEXT,
            totp_enabled        INTEGER NOT NULL DEFAULT 0,
            disabled            INTEGER NOT NULL DEFAULT 0,
            totp_secret         TEXT,
            totp_pending_secret TEXT,
            totp_last_step      INTEGER NOT NULL DEFAULT 0);
        CREATE UNIQUE INDEX IF NOT EXISTS ux_users_username ON users (username COLLATE NOCASE);

        CREATE TABLE IF NOT EXISTS recovery_codes (
            id        INTEGER PRIMARY KEY AUTOINCREMENT,
            user_id   INTEGER NOT NULL REFERENCES users (id) ON DELETE CASCADE,
            code_hash TEXT NOT NULL,
            used_at   TEXT);
        CREATE INDEX IF NOT EXISTS ix_recovery_codes_user ON recovery_codes (user_id);

        CREATE TABLE IF NOT EXISTS instances (
            id               INTEGER PRIMARY KEY AUTOINCREMENT,
            name             TEXT NOT NULL,
            game             TEXT NOT NULL,
            path             TEXT NOT NULL,
            game_port        INTEGER NOT NULL,
            query_port       INTEGER NOT NULL,
            rcon_port        INTEGER NOT NULL,
            rcon_password    TEXT NOT NULL DEFAULT '',
            hostname         TEXT NOT NULL DEFAULT '',
            join_password    TEXT NOT NULL DEFAULT '',
            admin_password   TEXT NOT NULL DEFAULT '',
            max_players      INTEGER NOT NULL,
            map              TEXT NOT NULL DEFAULT '',
            auto_restart     INTEGER NOT NULL DEFAULT 0,
            start_with_panel INTEGER NOT NULL DEFAULT 0,
            created_at       TEXT NOT NULL);

        CREATE TABLE IF NOT EXISTS instance_grants (
            user_id     INTEGER NOT NULL REFERENCES users (id) ON DELETE CASCADE,
            instance_id INTEGER NOT NULL REFERENCES instances (id) ON DELETE CASCADE,
            PRIMARY KEY (user_id, instance_id));
        CREATE INDEX IF NOT EXISTS ix_instance_grants_instance ON instance_grants (instance_id);

        CREATE TABLE IF NOT EXISTS schedules (
            id           INTEGER PRIMARY KEY AUTOINCREMENT,
            instance_id  INTEGER NOT NULL REFERENCES instances (id) ON DELETE CASCADE,
            action       TEXT NOT NULL,
            days         TEXT NOT NULL,
            times        TEXT NOT NULL,
            warn_minutes TEXT NOT NULL,
            message      TEXT NOT NULL DEFAULT '',
            enabled      INTEGER NOT NULL DEFAULT 1,
            last_key     TEXT,
            created_at   TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_schedules_instance ON schedules (instance_id);

        -- rule_id is kept as history: the rule may be deleted since.
        CREATE TABLE IF NOT EXISTS schedule_events (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            at          TEXT NOT NULL,
            instance_id INTEGER NOT NULL REFERENCES instances (id) ON DELETE CASCADE,
            rule_id     INTEGER,
            event       TEXT NOT NULL,
            detail      TEXT NOT NULL DEFAULT '');
        CREATE INDEX IF NOT EXISTS ix_schedule_events_instance ON schedule_events (instance_id);

        -- A backup outlives its instance (the archive stays): instance_id is not a foreign key.
        CREATE TABLE IF NOT EXISTS backups (
            id            INTEGER PRIMARY KEY AUTOINCREMENT,
            file_name     TEXT NOT NULL,
            instance_id   INTEGER,
            instance_name TEXT NOT NULL,
            kind          TEXT NOT NULL,
            label         TEXT NOT NULL DEFAULT '',
            map           TEXT NOT NULL DEFAULT '',
            created_at    TEXT NOT NULL,
            size_bytes    INTEGER NOT NULL DEFAULT 0,
            summary       TEXT NOT NULL DEFAULT '{}');

        -- id is the Steam Workshop id.
        CREATE TABLE IF NOT EXISTS mods (
            id                INTEGER PRIMARY KEY,
            title             TEXT NOT NULL,
            folder_name       TEXT NOT NULL,
            size_bytes        INTEGER NOT NULL DEFAULT 0,
            preview_url       TEXT,
            remote_updated    INTEGER NOT NULL DEFAULT 0,
            added_at          TEXT NOT NULL,
            last_checked_at   TEXT,
            installed_updated INTEGER NOT NULL DEFAULT 0);

        CREATE TABLE IF NOT EXISTS instance_mods (
            instance_id      INTEGER NOT NULL REFERENCES instances (id) ON DELETE CASCADE,
            mod_id           INTEGER NOT NULL REFERENCES mods (id) ON DELETE CASCADE,
            load_order       INTEGER NOT NULL DEFAULT 0,
            server_only      INTEGER NOT NULL DEFAULT 0,
            deployed_updated INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY (instance_id, mod_id));
        CREATE INDEX IF NOT EXISTS ix_instance_mods_mod ON instance_mods (mod_id);

        CREATE TABLE IF NOT EXISTS ftp_accounts (
            id            INTEGER PRIMARY KEY AUTOINCREMENT,
            instance_id   INTEGER NOT NULL REFERENCES instances (id) ON DELETE CASCADE,
            username      TEXT NOT NULL,
            password_hash TEXT NOT NULL,
            read_only     INTEGER NOT NULL DEFAULT 0,
            disabled      INTEGER NOT NULL DEFAULT 0,
            created_at    TEXT NOT NULL,
            last_login_at TEXT,
            last_login_ip TEXT);
        CREATE UNIQUE INDEX IF NOT EXISTS ux_ftp_accounts_username ON ftp_accounts (username COLLATE NOCASE);
        CREATE INDEX IF NOT EXISTS ix_ftp_accounts_instance ON ftp_accounts (instance_id);

        CREATE TABLE IF NOT EXISTS audit_log (
            id      INTEGER PRIMARY KEY AUTOINCREMENT,
            at      TEXT NOT NULL,
            user_id INTEGER,
            action  TEXT NOT NULL,
            detail  TEXT,
            ip      TEXT);
        """;
}
