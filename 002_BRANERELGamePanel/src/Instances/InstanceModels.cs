namespace BRANEREL.GamePanel.Instances;

/// <summary>
/// Corps de la requête de création d'une instance.
/// `Game`, `MasterDir` et `AdminPassword` sont facultatifs, null par défaut.
/// `AcceptTerms` vaut false par défaut.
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
/// Corps de la requête de modification d'une instance.
/// Tous les champs sont facultatifs : le client n'envoie que ce qu'il veut changer,
/// et une valeur null laisse le champ tel quel.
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
/// Résultat d'une modification : `Error` et `Warning` sont des messages facultatifs,
/// à côté de l'instance modifiée.
/// </summary>
public sealed record UpdateResult(string? Error, Instance Instance, string? Warning);
