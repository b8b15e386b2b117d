namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Rôle d'un port parmi les trois qu'un jeu peut utiliser. A la création d'une
/// instance, le jeu dit seulement quels rôles il sert : le panneau propose un
/// port dans l'ordre des décalages, en sautant les ports déjà pris par les autres
/// instances (et écoutés par d'autres logiciels).
/// </summary>
/// <param name="Base">Premier port du rôle, celui de la première instance.</param>
/// <param name="Stride">Écart entre instances.</param>
public sealed record PortRole(int Base, bool Udp, bool Tcp, bool Firewall = true, int Stride = 1);

/// <summary>
/// Port en plus des trois rôles, défini comme un écart avec le port de jeu de l'instance.
/// </summary>
/// <param name="Offset">Écart avec le port de jeu de l'instance.</param>
public sealed record ExtraPort(int Offset, bool Udp, bool Tcp, bool Firewall = true);
