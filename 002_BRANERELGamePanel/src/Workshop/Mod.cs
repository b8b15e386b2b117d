using BRANEREL.GamePanel.Infrastructure;

namespace BRANEREL.GamePanel.Workshop;

/// <summary>
/// A mod available via Steam Workshop.
/// </summary>
/// <param name="Id">Workshop item ID (decimal string parsed to long).</param>
/// <param name="Title">Title from Steam.</param>
/// <param name="FolderName">Short folder name of the mod on disk.</param>
/// <param name="SizeBytes">Folder size in bytes.</param>
/// <param name="PreviewUrl">Steam-hosted preview URL (CDN). Empty if the item has none.</param>
/// <param name="RemoteUpdated">Unix-seconds timestamp of the Steam item's <c>time_updated</c>.</param>
/// <param name="InstalledUpdated">Unix-seconds timestamp recorded when the item was last fetched locally.</param>
/// <param name="AddedAt">DB record timestamp (UTC).</param>
/// <param name="LastCheckedAt">Last time the panel refreshed its view of the item from Steam.</param>
public sealed record Mod(
	long Id,
	string Title,
	string FolderName,
	long SizeBytes,
	string PreviewUrl,
	long RemoteUpdated,
	long InstalledUpdated,
	DateTime AddedAt,
	DateTime? LastCheckedAt
) {
	/// <summary>Returns <c>true</c> when the item has been fetched to disk at least once.</summary>
	public bool IsInstalled => InstalledUpdated > 0;

	/// <summary>Returns <c>true</c> when Steam has a newer version than the one on disk.</summary>
	public bool UpdateAvailable => IsInstalled && RemoteUpdated > InstalledUpdated;
}
