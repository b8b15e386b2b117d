using System.Collections.Generic;

namespace BRANEREL.GamePanel.Api;

/// <summary>
/// Workshop request bodies; every field is nullable, so missing JSON members bind as null.
/// </summary>
public sealed record WorkshopAddRequest(string? Input, bool? Install);
public sealed record WorkshopIdsRequest(IReadOnlyList<long>? Ids);
public sealed record WorkshopUpdateRequest(IReadOnlyList<long>? Ids, bool? Server);
public sealed record WorkshopDirRequest(string? Path);
public sealed record InstanceModEntry(long ModId, bool ServerOnly);
public sealed record InstanceModsRequest(IReadOnlyList<InstanceModEntry>? Mods);
