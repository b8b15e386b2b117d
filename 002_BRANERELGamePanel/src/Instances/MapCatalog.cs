namespace BRANEREL.GamePanel.Instances;

// Une carte jouable : l'identifiant attendu par serverDZ.cfg (template) et le nom d'affichage.
public sealed record MapInfo(string Id, string Label);

// État du serveur de base servant aux instances : installé ou non, dossier, build Steam, cartes
// proposées aux instances et état de Steam.
public sealed record MasterStatus(string Game, string GameName, bool Installed, string Directory,
    bool IsDefaultDirectory, string BuildId, IReadOnlyList<MapInfo> Maps, bool SteamReady, string SteamProblem);
