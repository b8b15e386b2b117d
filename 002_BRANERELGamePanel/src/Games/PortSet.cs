namespace BRANEREL.GamePanel.Games;

/// <summary>Les trois ports d'une instance : jeu, requête et console distante (0 pour un rôle que le jeu ne sert pas).</summary>
public sealed record PortSet(int Game, int Query, int Rcon);
