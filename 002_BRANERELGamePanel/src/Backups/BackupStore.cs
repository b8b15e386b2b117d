/*
 * Keeps backup history rows in SQLite and turns each row back into a BackupRecord. List, Get,
 * Insert and Delete each open their own connection through Database and close it before returning.
 * Insert writes the category statistics as JSON and the date as round-trip text, and Map reads
 * both back with matching options. List and Get share the Columns text and the Map reader.
 */
using System.Globalization;
using System.Text.Json;

using Microsoft.Data.Sqlite;

using BRANEREL.GamePanel.Infrastructure;

namespace BRANEREL.GamePanel.Backups;

/// <summary>
/// L'historique des sauvegardes, dans la base SQLite du panneau.
///
/// Les archives restent sur disque : ce sont de gros fichiers, et vu par la base
/// leur nom n'est qu'une information parmi d'autres.
/// </summary>
public sealed class BackupStore(Database db) {
    /// <summary>
    /// Map looks up every column by name, so this list must name each column Map reads, in any
    /// order.
    /// </summary>
    private const string Columns =
        "id, file_name, instance_id, instance_name, kind, label, map, created_at, size_bytes, summary";

    /// <summary>Du plus récent au plus ancien, comme on les montre. Restreint à une instance si donné.</summary>
    public IReadOnlyList<BackupRecord> List(long? instanceId = null) {
        using var conn = db.Open();
        using var cmd = conn.CreateCommand();

        // The WHERE clause and its $i parameter are added only when an instance is given. Rows
        // with the same created_at are then ordered by descending id, so the later insert comes
        // first.
        cmd.CommandText = $"SELECT {Columns} FROM backups {(instanceId is null ? "" : "WHERE instance_id = $i")} ORDER BY created_at DESC, id DESC;";

        if (instanceId is not null) cmd.Parameters.AddWithValue("$i", instanceId.Value);

        using var r = cmd.ExecuteReader();
        var list = new List<BackupRecord>();

        while (r.Read()) list.Add(Map(r));

        return list;
    }

    public BackupRecord? Get(long id) {
        using var conn = db.Open();

        return conn.QuerySingle($"SELECT {Columns} FROM backups WHERE id = $id;", r => Map(r), ("$id", id));
    }

    /// <summary>Enregistre une sauvegarde et rend ce qu'on a inséré, avec son id.</summary>
    public BackupRecord Insert(BackupRecord b) {
        using var conn = db.Open();

        conn.Execute(@"
INSERT INTO backups (file_name, instance_id, instance_name, kind, label, map, created_at, size_bytes, summary)
VALUES ($file, $instance, $name, $kind, $label, $map, $at, $size, $summary);",
            ("$file", b.FileName), ("$instance", b.InstanceId), ("$name", b.InstanceName), ("$kind", b.Kind),
            ("$label", b.Label), ("$map", b.Map), ("$at", b.CreatedAt.ToString("O")), ("$size", b.SizeBytes),
            ("$summary", JsonSerializer.Serialize(b.Categories, Json)));

        // last_insert_rowid is tracked per connection, so it must be read on the same connection
        // that ran the INSERT.
        return b with { Id = Convert.ToInt64(conn.Scalar("SELECT last_insert_rowid();")) };
    }

    public void Delete(long id) {
        using var conn = db.Open();

        conn.Execute("DELETE FROM backups WHERE id = $id;", ("$id", id));
    }

    /// <summary>
    /// Insert and Map use these same Web options, so category keys and property names round-trip
    /// between writing and reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static BackupRecord Map(SqliteDataReader r) {
        IReadOnlyDictionary<string, CategoryStats> categories;

        // A summary that is bad JSON, or the JSON null, gives empty categories instead of failing
        // the whole list.
        try {
            categories = JsonSerializer.Deserialize<Dictionary<string, CategoryStats>>(
                             r.GetString(r.GetOrdinal("summary")), Json) ?? new Dictionary<string, CategoryStats>();
        } catch (JsonException) {
            categories = new Dictionary<string, CategoryStats>();
        }

        // A null instance_id stays null in the record.
        var instanceOrdinal = r.GetOrdinal("instance_id");

        return new(
            r.GetInt64(r.GetOrdinal("id")),
            r.GetString(r.GetOrdinal("file_name")),
            r.IsDBNull(instanceOrdinal) ? null : r.GetInt64(instanceOrdinal),
            r.GetString(r.GetOrdinal("instance_name")),
            r.GetString(r.GetOrdinal("kind")),
            r.GetString(r.GetOrdinal("label")),
            r.GetString(r.GetOrdinal("map")),
            DateTime.Parse(r.GetString(r.GetOrdinal("created_at")), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            r.GetInt64(r.GetOrdinal("size_bytes")),
            categories);
    }
}
