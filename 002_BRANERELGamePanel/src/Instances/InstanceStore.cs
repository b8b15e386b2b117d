/*
 * Stores Instance records as rows of the instances table, opening a fresh Database connection for
 * each call and disposing it at the end. List and Get select the shared Columns list and turn each
 * row into a record through Map, so the two must name the same columns. Booleans are written as 0
 * or 1 and CreatedAt as round-trip "O" text, which Map turns back into the same types.
 */
namespace BRANEREL.GamePanel.Instances;

using System;
using System.Collections.Generic;
using System.Globalization;

using BRANEREL.GamePanel.Infrastructure;

public sealed class InstanceStore
{
    private readonly Database db;
    /// <summary>
    /// Map reads columns by name, so a name dropped here makes Map throw on every read.
    /// </summary>
    private const string Columns =
        "id, name, game, path, game_port, query_port, rcon_port, rcon_password, hostname, " +
        "join_password, admin_password, max_players, map, auto_restart, start_with_panel, created_at";

    public InstanceStore(Database db) => this.db = db;

    public IReadOnlyList<Instance> List()
    {
        using var conn = this.db.Open();
        using var cmd = conn.CreateCommand();
        // Rows come back in ascending id order.
        cmd.CommandText = $"SELECT {Columns} FROM instances ORDER BY id;";
        using var r = cmd.ExecuteReader();
        var list = new List<Instance>();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    public Instance? Get(long id)
    {
        using var conn = this.db.Open();
        return conn.QuerySingle($"SELECT {Columns} FROM instances WHERE id = $id;", Map,
            ("$id", id));
    }

    public int Count()
    {
        using var conn = this.db.Open();
        // COUNT(*) always yields one row, so the scalar is never null; it arrives as a 64-bit
        // value and Convert throws OverflowException above int.MaxValue.
        return Convert.ToInt32(conn.Scalar("SELECT COUNT(*) FROM instances;")!);
    }

    /// <summary>
    /// The record's Id is not written; the database assigns the id, and the method returns it.
    /// </summary>
    public long Insert(Instance i)
    {
        using var conn = this.db.Open();
        conn.Execute(@"INSERT INTO instances (name, game, path, game_port, query_port, rcon_port, rcon_password, hostname,
                       join_password, admin_password, max_players, map, auto_restart, start_with_panel, created_at)
VALUES ($name, $game, $path, $gp, $qp, $rp, $rpw, $host, $jpw, $apw, $max, $map, $auto, $swp, $at);",
            ("$name", i.Name), ("$game", i.Game), ("$path", i.Path),
            ("$gp", i.GamePort), ("$qp", i.QueryPort), ("$rp", i.RconPort), ("$rpw", i.RconPassword),
            ("$host", i.Hostname), ("$jpw", i.JoinPassword), ("$apw", i.AdminPassword),
            ("$max", i.MaxPlayers), ("$map", i.Map),
            ("$auto", i.AutoRestart ? 1 : 0), ("$swp", i.StartWithPanel ? 1 : 0),
            ("$at", i.CreatedAt.ToString("O")));
        // last_insert_rowid() is per connection, so it must run on the same connection as the
        // INSERT, before that connection is disposed.
        return Convert.ToInt64(conn.Scalar("SELECT last_insert_rowid();")!);
    }

    /// <summary>
    /// Only the columns listed are changed; game, path, rcon_password and created_at keep their
    /// stored values whatever the record holds, and an id with no row changes nothing.
    /// </summary>
    public void Update(Instance i)
    {
        using var conn = this.db.Open();
        conn.Execute(@"UPDATE instances SET name = $name, hostname = $host, join_password = $jpw, admin_password = $apw,
                     max_players = $max, auto_restart = $auto, start_with_panel = $swp,
                     game_port = $gp, query_port = $qp, rcon_port = $rp, map = $map
WHERE id = $id;",
            ("$id", i.Id), ("$name", i.Name), ("$host", i.Hostname), ("$jpw", i.JoinPassword),
            ("$apw", i.AdminPassword), ("$max", i.MaxPlayers), ("$auto", i.AutoRestart ? 1 : 0),
            ("$swp", i.StartWithPanel ? 1 : 0),
            ("$gp", i.GamePort), ("$qp", i.QueryPort), ("$rp", i.RconPort), ("$map", i.Map));
    }

    public void Delete(long id)
    {
        using var conn = this.db.Open();
        conn.Execute("DELETE FROM instances WHERE id = $id;", ("$id", id));
    }

    /// <summary>
    /// A flag reads true only when the stored integer is exactly 1, so 2 reads as false.
    /// RoundtripKind keeps the kind in the "O" text, so a UTC time saved with a trailing Z comes
    /// back as Utc rather than local.
    /// </summary>
    private static Instance Map(Microsoft.Data.Sqlite.SqliteDataReader r) => new(
        Id: r.GetInt64(r.GetOrdinal("id")),
        Name: r.GetString(r.GetOrdinal("name")),
        Game: r.GetString(r.GetOrdinal("game")),
        Path: r.GetString(r.GetOrdinal("path")),
        GamePort: r.GetInt32(r.GetOrdinal("game_port")),
        QueryPort: r.GetInt32(r.GetOrdinal("query_port")),
        RconPort: r.GetInt32(r.GetOrdinal("rcon_port")),
        RconPassword: r.GetString(r.GetOrdinal("rcon_password")),
        Hostname: r.GetString(r.GetOrdinal("hostname")),
        JoinPassword: r.GetString(r.GetOrdinal("join_password")),
        AdminPassword: r.GetString(r.GetOrdinal("admin_password")),
        MaxPlayers: r.GetInt32(r.GetOrdinal("max_players")),
        Map: r.GetString(r.GetOrdinal("map")),
        AutoRestart: r.GetInt64(r.GetOrdinal("auto_restart")) == 1,
        StartWithPanel: r.GetInt64(r.GetOrdinal("start_with_panel")) == 1,
        CreatedAt: DateTime.Parse(r.GetString(r.GetOrdinal("created_at")),
            CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
}
