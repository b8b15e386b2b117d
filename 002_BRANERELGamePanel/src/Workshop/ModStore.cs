using System.Globalization;
using Microsoft.Data.Sqlite;
using BRANEREL.GamePanel.Infrastructure;

namespace BRANEREL.GamePanel.Workshop;

/// <summary>
/// Persistence for the <c>mods</c> and <c>instance_mods</c> tables.
/// </summary>
public sealed class ModStore
{
	const string ModColumns =
		"id, title, folder_name, size_bytes, preview_url, "
		+ "remote_updated, installed_updated, added_at, last_checked_at";

	Database db;

	/// <summary>Initializes the store over the given database.</summary>
	public ModStore(Database db) => this.db = db;

	/// <summary>All mods, sorted by title (case-insensitive).</summary>
	public IReadOnlyList<Mod> List()
	{
		using var conn = db.Open();
		using var cmd  = conn.CreateCommand();
		cmd.CommandText = $"SELECT {ModColumns} FROM mods ORDER BY title COLLATE NOCASE;";
		using var r = cmd.ExecuteReader();
		var list = new List<Mod>();
		while (r.Read()) list.Add(Map(r));
		return list;
	}

	/// <summary>Returns the mod by Workshop ID, or <c>null</c>.</summary>
	public Mod? Get(long id)
	{
		using var conn = db.Open();
		return conn.QuerySingle("SELECT " + ModColumns + " FROM mods WHERE id = $id;", Map, ("$id", id));
	}

	/// <summary>
	/// Picks a free folder name variant when <paramref name="wanted"/> is already used by another Workshop item.
	/// Appends <c>-2</c>, <c>-3</c>, … when needed. The item's own folder doesn't count as a conflict.
	/// </summary>
	public string FreeFolderName(string wanted, long id)
	{
		using var conn = db.Open();
		var name = wanted;
		var n    = 2;
		// The item's own row is excluded, so re-fetching it keeps its current folder. If "maps"
		// belongs to another item, this tries "maps-2", then "maps-3", until the count is zero.
		while (Convert.ToInt32(conn.Scalar(
			"SELECT COUNT(*) FROM mods WHERE folder_name = $f AND id <> $id;",
			("$f", name), ("$id", id))) > 0)
			name = $"{wanted}-{n++}";
		return name;
	}

	/// <summary>Inserts the mod or, if it already exists, updates metadata only (not installed_updated/added_at).</summary>
	public void Upsert(long id, string title, string folderName, long sizeBytes, string previewUrl, long remoteUpdated)
	{
		using var conn = db.Open();
		// On conflict, folder_name, installed_updated and added_at keep their stored values; only
		// the Steam metadata and last_checked_at change. Timestamps use the round-trip "O" format
		// that Map parses back.
		conn.Execute(
			"""
			INSERT INTO mods (id, title, folder_name, size_bytes, preview_url, remote_updated, added_at, last_checked_at)
			VALUES ($id, $title, $folder, $size, $preview, $remote, $now, $now)
			ON CONFLICT(id) DO UPDATE SET title = excluded.title, size_bytes = excluded.size_bytes,
			    preview_url = excluded.preview_url, remote_updated = excluded.remote_updated, last_checked_at = excluded.last_checked_at;
			""",
			("$id", id), ("$title", title), ("$folder", folderName),
			("$size", sizeBytes), ("$preview", previewUrl), ("$remote", remoteUpdated),
			("$now", DateTime.UtcNow.ToString("O"))
		);
	}

	/// <summary>Marks the version copied to disk (called after a successful fetch).</summary>
	public void SetInstalled(long id, long updated)
	{
		using var conn = db.Open();
		// Mod.IsInstalled becomes true only once this stores a value above 0.
		conn.Execute("UPDATE mods SET installed_updated = $u WHERE id = $id;",
			("$u", updated), ("$id", id));
	}

	/// <summary>Removes the mod from the panel's registry. Does not erase files.</summary>
	public void Delete(long id)
	{
		using var conn = db.Open();
		conn.Execute("DELETE FROM mods WHERE id = $id;", ("$id", id));
	}

	/// <summary>Mod assignments of an instance, sorted by <c>load_order</c>.</summary>
	public IReadOnlyList<InstanceMod> ForInstance(long instanceId)
	{
		using var conn = db.Open();
		using var cmd  = conn.CreateCommand();
		cmd.CommandText = "SELECT instance_id, mod_id, load_order, server_only, deployed_updated FROM instance_mods WHERE instance_id = $i ORDER BY load_order;";
		cmd.Parameters.AddWithValue("$i", instanceId);
		using var r = cmd.ExecuteReader();
		var list = new List<InstanceMod>();
		while (r.Read())
			list.Add(new InstanceMod(r.GetInt64(0), r.GetInt64(1), r.GetInt32(2), r.GetInt64(3) == 1, r.GetInt64(4)));
		return list;
	}

	/// <summary>Returns the instance IDs that use the given mod (used to avoid deleting while in use).</summary>
	public IReadOnlyList<long> InstancesUsing(long modId)
	{
		using var conn = db.Open();
		using var cmd  = conn.CreateCommand();
		cmd.CommandText = "SELECT instance_id FROM instance_mods WHERE mod_id = $m;";
		cmd.Parameters.AddWithValue("$m", modId);
		using var r = cmd.ExecuteReader();
		var list = new List<long>();
		while (r.Read()) list.Add(r.GetInt64(0));
		return list;
	}

	/// <summary>
	/// Replaces an instance's assignments with the <paramref name="mods"/> set (<c>(modId, serverOnly)</c>), in order.
	/// Preserves <c>deployed_updated</c> of mods already assigned.
	/// </summary>
	public void ReplaceForInstance(long instanceId, IReadOnlyList<(long modId, bool serverOnly)> mods)
	{
		// To preserve deployed status: snapshot existing values.
		var existing = ForInstance(instanceId).ToDictionary(m => m.ModId, m => m.DeployedUpdated);

		// The snapshot above is read on its own connection before this transaction opens. A mod
		// missing from it gets 0, which means never deployed to this instance.
		using var conn = db.Open();
		using var tx   = conn.BeginTransaction();
		// Delete and re-insert share one transaction. If any insert fails, Commit is never reached
		// and disposing the transaction leaves the previous list in place.
		tx.Execute("DELETE FROM instance_mods WHERE instance_id = $i;", ("$i", instanceId));
		for (int i = 0; i < mods.Count; i++)
		{
			// Load order is the list index, so three mods get 0, 1, 2 regardless of their earlier
			// numbering. server_only is stored as 1 or 0.
			tx.Execute(
				"INSERT INTO instance_mods (instance_id, mod_id, load_order, server_only, deployed_updated) " +
				"VALUES ($i, $m, $o, $s, $d);",
				("$i", instanceId), ("$m", mods[i].modId), ("$o", i),
				("$s", mods[i].serverOnly ? 1 : 0),
				("$d", existing.GetValueOrDefault(mods[i].modId)));
		}
		tx.Commit();
	}

	/// <summary>Sets the deployed version of a mod within an instance.</summary>
	public void SetDeployed(long instanceId, long modId, long updated)
	{
		using var conn = db.Open();
		// If the mod is not assigned to the instance, no row matches and nothing changes.
		conn.Execute(
			"UPDATE instance_mods SET deployed_updated = $u WHERE instance_id = $i AND mod_id = $m;",
			("$u", updated), ("$i", instanceId), ("$m", modId));
	}

	static Mod Map(SqliteDataReader r)
	{
		var id            = r.GetInt64(r.GetOrdinal("id"));
		var title         = r.GetString(r.GetOrdinal("title"));
		var folderName    = r.GetString(r.GetOrdinal("folder_name"));
		var size          = r.GetInt64(r.GetOrdinal("size_bytes"));
		var preview       = r.GetNullableString("preview_url");
		var remote        = r.GetInt64(r.GetOrdinal("remote_updated"));
		var installed     = r.GetInt64(r.GetOrdinal("installed_updated"));
		// RoundtripKind keeps the UTC kind written by the "O" format in Upsert.
		var added         = DateTime.Parse(r.GetString(r.GetOrdinal("added_at")),
			CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
		var lastChecked   = r.GetNullableString("last_checked_at");
		return new Mod(id, title, folderName, size, preview,
			remote, installed, added,
			lastChecked is null ? null : DateTime.Parse(lastChecked, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
	}
}
