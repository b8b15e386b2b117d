namespace BRANEREL.GamePanel.Instances;

/// <summary>
/// A példány létrehozásának request-teste.
/// `Game`, `MasterDir` és `AdminPassword` opcionálisak, alapból null.
/// `AcceptTerms` alapból false.
/// </summary>
public sealed record CreateInstanceRequest(
    string Name,
    string Map,
    int? MaxPlayers,
    string Hostname,
    string JoinPassword,
    string Path,
    string? Game = null,
    string? MasterDir = null,
    bool AcceptTerms = false,
    string? AdminPassword = null);

/// <summary>
/// A példány módosításának request-teste.
/// Minden mező opcionális: a client csak azt küldi, amit módosítani akar,
/// a null érték változatlanul hagyja az adott mezőt.
/// </summary>
public sealed record UpdateInstanceRequest(
    string? Name,
    string? Hostname,
    string? JoinPassword,
    string? AdminPassword,
    int? MaxPlayers,
    bool? AutoRestart,
    bool? StartWithPanel,
    int? GamePort = null,
    int? QueryPort = null,
    int? RconPort = null,
    string? Map = null);

/// <summary>
/// A módosítás eredménye: `Error` és `Warning` opcionális üzenetek a
/// módosított példány mellett.
/// </summary>
public sealed record UpdateResult(string? Error, Instance Instance, string? Warning);
