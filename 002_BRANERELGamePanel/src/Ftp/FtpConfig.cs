namespace BRANEREL.GamePanel.Ftp;

/// <summary>
/// Configuration du serveur FTP embarqué, telle qu'elle doit être servie aux clients du panneau
/// (l'hôte public, pas celui sur lequel le serveur écoute réellement).
/// </summary>
public sealed record FtpConfig(bool Enabled, int Port, int PasvStart, int PasvEnd, string PublicHost);
