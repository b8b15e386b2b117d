/*
 * Stores schedule rules and their per-instance event log in SQLite, opening a connection from
 * Database for each call. The days, times and warning minutes of a rule are kept as JSON arrays
 * and decoded in Map. last_key holds the occurrence the scheduler last acted on. After each
 * insert, AddEvent trims that instance's log to its newest 200 rows.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BRANEREL.GamePanel.Infrastructure;

namespace BRANEREL.GamePanel.Scheduling;

/// <summary>Persistance des planifications.</summary>
public sealed class ScheduleStore(Database db)
{
    /// <summary>Garde-fou : une instance ne peut pas accumuler des règles sans fin.</summary>
    public const int MaxRulesPerInstance = 20;
    /// <summary>
    /// The number of event rows kept per instance, applied in AddEvent.
    /// </summary>
    private const int KeepEvents = 200;

    /// <summary>
    /// The column order must match the ordinal reads in Map.
    /// </summary>
    private const string Columns = "id, instance_id, action, days, times, warn_minutes, message, enabled, last_key";

    public IReadOnlyList<ScheduleRule> ForInstance(long instanceId)
        => Query("WHERE instance_id = $i ORDER BY id", ("$i", instanceId));

    public IReadOnlyList<ScheduleRule> Enabled()
        => Query("WHERE enabled = 1 ORDER BY id");

    public ScheduleRule? Get(long id)
        => Query("WHERE id = $id", ("$id", id)).FirstOrDefault();

    public ScheduleRule Insert(long instanceId, string action, IEnumerable<int> days,
        IEnumerable<string> times, IEnumerable<int> warn, string? message, bool enabled)
    {
        // The insert and last_insert_rowid must run on the same connection, because that rowid is
        // tracked per connection.
        using var c = db.Open();
        // A null message is stored as an empty string, and created_at is UTC in round-trip "O"
        // format.
        c.Execute("""
            INSERT INTO schedules (instance_id, action, days, times, warn_minutes, message, enabled, created_at)
            VALUES ($i, $action, $days, $times, $warn, $msg, $en, $at);
            """, ("$i", instanceId), ("$action", action), ("$days", JsonSerializer.Serialize(days)),
            ("$times", JsonSerializer.Serialize(times)), ("$warn", JsonSerializer.Serialize(warn)),
            ("$msg", message ?? ""), ("$en", enabled ? 1 : 0), ("$at", DateTime.UtcNow.ToString("O")));
        // The new row is re-read through Get, so the returned rule matches what Map produces.
        return Get(Convert.ToInt64(c.Scalar("SELECT last_insert_rowid();")))!;
    }

    /// <summary>
    /// Update leaves last_key and created_at untouched, and an unknown id changes no row.
    /// </summary>
    public void Update(long id, string action, IEnumerable<int> days, IEnumerable<string> times,
        IEnumerable<int> warn, string? message, bool enabled)
    {
        using var c = db.Open();
        c.Execute("""
            UPDATE schedules SET action = $action, days = $days, times = $times, warn_minutes = $warn,
                                 message = $msg, enabled = $en WHERE id = $id;
            """, ("$id", id), ("$action", action), ("$days", JsonSerializer.Serialize(days)),
            ("$times", JsonSerializer.Serialize(times)), ("$warn", JsonSerializer.Serialize(warn)),
            ("$msg", message ?? ""), ("$en", enabled ? 1 : 0));
    }

    public void Delete(long id)
    {
        using var c = db.Open();
        c.Execute("DELETE FROM schedules WHERE id = $id;", ("$id", id));
    }

    /// <summary>
    /// Set by ScheduleService before an action starts, as the per-rule marker of the occurrence
    /// already handled.
    /// </summary>
    public void SetLastKey(long id, string key)
    {
        using var c = db.Open();
        c.Execute("UPDATE schedules SET last_key = $k WHERE id = $id;", ("$k", key), ("$id", id));
    }

    public void AddEvent(long instanceId, long? ruleId, string @event, string detail = "")
    {
        using var c = db.Open();
        c.Execute("""
            INSERT INTO schedule_events (at, instance_id, rule_id, event, detail)
            VALUES ($at, $i, $r, $e, $d);
            """, ("$at", DateTime.UtcNow.ToString("O")), ("$i", instanceId), ("$r", ruleId),
            ("$e", @event), ("$d", detail));
        // Keeps only the instance's newest KeepEvents rows by id. Inserting the 201st event
        // deletes that instance's oldest one.
        c.Execute("""
            DELETE FROM schedule_events WHERE instance_id = $i
                AND id NOT IN (SELECT id FROM schedule_events WHERE instance_id = $i ORDER BY id DESC LIMIT $keep);
            """, ("$i", instanceId), ("$keep", KeepEvents));
    }

    /// <summary>
    /// Returns the newest events first, 20 by default.
    /// </summary>
    public IReadOnlyList<ScheduleEvent> Events(long instanceId, int limit = 20)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id, at, instance_id, rule_id, event, detail FROM schedule_events WHERE instance_id = $i ORDER BY id DESC LIMIT $n;";
        cmd.Parameters.AddWithValue("$i", instanceId);
        cmd.Parameters.AddWithValue("$n", limit);
        using var r = cmd.ExecuteReader();
        var list = new List<ScheduleEvent>();
        // RoundtripKind keeps the UTC kind written by the "O" format in AddEvent.
        while (r.Read())
            list.Add(new ScheduleEvent(r.GetInt64(0), DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                r.GetInt64(2), r.IsDBNull(3) ? null : r.GetInt64(3), r.GetString(4), r.GetString(5)));
        return list;
    }

    /// <summary>
    /// The where text is placed in the SQL as is, while values are bound as parameters and null
    /// becomes DBNull.
    /// </summary>
    private List<ScheduleRule> Query(string where, params (string, object?)[] parameters)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = $"SELECT {Columns} FROM schedules {where};";
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var list = new List<ScheduleRule>();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// enabled counts as true only when the stored value is exactly 1, and a NULL last_key maps to
    /// null.
    /// </summary>
    private static ScheduleRule Map(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetInt64(1), r.GetString(2),
        Parse<int>(r.GetString(3)), Parse<string>(r.GetString(4)), Parse<int>(r.GetString(5)),
        r.GetString(6), r.GetInt64(7) == 1, r.IsDBNull(8) ? null : r.GetString(8));

    /// <summary>
    /// Malformed JSON, or JSON null, yields an empty list, so one bad column does not fail the
    /// whole query.
    /// </summary>
    private static List<T> Parse<T>(string json)
    {
        try { return JsonSerializer.Deserialize<List<T>>(json) ?? []; }
        catch (JsonException) { return []; }
    }
}
