namespace BRANEREL.GamePanel.Games;

/// <summary>D'où vient le serveur maître d'un jeu.</summary>
public enum InstallKind
{
    /// <summary>Téléchargé par SteamCMD.</summary>
    Steam,
    /// <summary>Téléchargé par le jeu lui-même (<see cref="GameDefinition.DownloadAsync"/>).</summary>
    Download,
    /// <summary>Déjà installé ailleurs : le panneau reprend son dossier, sans rien télécharger.</summary>
    Import,
}
