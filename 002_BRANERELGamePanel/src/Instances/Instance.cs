namespace BRANEREL.GamePanel.Instances;

using System;
using System.IO;

using BRANEREL.GamePanel.Games;

/// <summary>
/// A managed game-server instance:
/// identity, the files on disk, every port, and how it behaves in the panel.
/// </summary>
public sealed record Instance(
    long Id,
    string Name,                 // display title
    string Game,
    string Path,                 // the server's game directory on disk
    int GamePort, int QueryPort, int RconPort,
    string RconPassword,
    string Hostname,
    string JoinPassword,
    string AdminPassword,
    int MaxPlayers, string Map,
    bool AutoRestart,
    bool StartWithPanel,
    DateTime CreatedAt)
{
    /// <summary>Resolved from the game definition; not stored.</summary>
    public string ExePath => GameCatalog.Get(Game).ResolveExe(Path);

    /// <summary>
    /// Always the "profiles" folder directly under Path. Like ExePath, it is derived on every read,
    /// so it follows any change to Path.
    /// </summary>
    public string ProfilesDir => System.IO.Path.Combine(Path, "profiles");
}
