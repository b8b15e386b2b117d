namespace BRANEREL.GamePanel.Games;

/// <summary>A declared network endpoint.</summary>
public sealed record GamePort(int Port, bool Udp = true, bool Tcp = true);

/// <summary>Display names for the three port roles.</summary>
public sealed record PortLabels(string Game, string? Query, string? Rcon);

/// <summary>A config file the panel can open in the generic editor.</summary>
public sealed record EditableFileDef(string Name, string Permission, string Help,
    string? ToggleLabel = null, string? Path = null);

/// <summary>A source the generic log tailer can stream.</summary>
public sealed record LogSource(string Key, string Label, string Pattern);

/// <summary>A mod folder the server is launched with; <paramref name="ServerOnly"/> marks a
/// server-side mod.</summary>
public sealed record ModLaunch(string Folder, bool ServerOnly);

/// <summary>A player count together with the player limit.</summary>
public sealed record PlayerCount(int Players, int MaxPlayers);
