/*
 * Builds a throwaway panel data folder for unit tests. It holds data and Serveurs subfolders, a
 * Database that is migrated unless migrate is false, and a SettingsStore over it. AddInstance
 * inserts a DayZ instance row directly, with fixed ports and a name-based path, and returns its
 * rowid. Count runs any scalar SQL and returns the result as a long.
 */
using BRANEREL.GamePanel.Infrastructure;
using Microsoft.Data.Sqlite;

namespace BRANEREL.Tests;

/// <summary>A panel data folder in a temporary directory, with its database.</summary>
internal sealed class TempPanel : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("branerel-").FullName;
    public PanelPaths Paths { get; }
    public Database Db { get; }
    public SettingsStore Settings { get; }

    public TempPanel(bool migrate = true)
    {
        Paths = new PanelPaths(Path.Combine(Dir, "data"), Path.Combine(Dir, "Serveurs"));
        Paths.EnsureCreated(isService: false);
        Db = new Database(Paths);
        if (migrate) Db.Migrate();
        Settings = new SettingsStore(Db);
    }

    public long AddInstance(string name)
    {
        using var c = Db.Open();
        c.Execute("""
            INSERT INTO instances (name, game, path, game_port, query_port, rcon_port, max_players, created_at)
            VALUES ($n, 'dayz', $p, 2302, 27016, 2310, 10, $at);
            """, ("$n", name), ("$p", Path.Combine(Dir, name)), ("$at", DateTime.UtcNow.ToString("O")));
        // last_insert_rowid is read on the same connection as the INSERT, so it returns this row's
        // id.
        return (long)c.Scalar("SELECT last_insert_rowid();")!;
    }

    public long Count(string sql, params (string, object?)[] p)
    {
        using var c = Db.Open();
        return (long)c.Scalar(sql, p)!;
    }

    public void Dispose()
    {
        // Clears SQLite's pooled connections first, because an open pooled connection can keep the
        // database file locked and make the recursive delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Dir, recursive: true);
    }
}
