/*
 * Positional record that gathers updater state for display: version, mode, window bounds, server,
 * last check and error, any available update, install readiness, key details and history.
 */
using BRANEREL.Install;

namespace BRANEREL.GamePanel.Updates;

public sealed record UpdateStatus(
    string CurrentVersion,
    string Mode,
    int WindowStart,
    int WindowEnd,
    string ServerUrl,
    bool IsDefaultServer,
    DateTimeOffset? LastCheckAt,
    string? LastError,
    UpdateAvailable? Available,
    bool Dismissed,
    bool CanInstall,
    bool InstallerReady,
    string? JobId,
    bool DevelopmentKey,
    string KeyFingerprint,
    IReadOnlyList<UpdateHistoryEntry> History);
