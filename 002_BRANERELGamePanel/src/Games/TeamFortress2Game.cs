using System.Collections.Generic;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Serveur Team Fortress 2. Jeu multijoueur en ligne : la liste publique des serveurs n'affiche
/// pas un serveur anonyme — il faut un jeton de connexion (sv_setsteamaccount dans server.cfg).
/// La console RCon utilise le port de jeu en TCP (machine locale).
/// </summary>
public sealed class TeamFortress2Game : SourceGame
{
    public override string Id => "tf2";
    public override string Name => "Team Fortress 2";
    public override int SteamAppId => 232250;
    public override string DownloadSizeHint => "environ 15 Go";
    protected override string GameFolder => "tf";
    protected override string DefaultMap => "cp_badlands";
    public override int DefaultSlots => 24;
    /// <summary>
    /// The 100-slot ceiling is far above the default of 24.
    /// </summary>
    public override int MaxSlots => 100;

    /// <summary>
    /// Both values of each MapInfo are the raw map name, so the list shows file names. DefaultMap,
    /// cp_badlands, is the first entry.
    /// </summary>
    public override IReadOnlyList<MapInfo> KnownMaps =>
    [
        new MapInfo("cp_badlands", "cp_badlands"),
        new MapInfo("ctf_2fort", "ctf_2fort"),
        new MapInfo("pl_upward", "pl_upward"),
        new MapInfo("koth_harvest_final", "koth_harvest_final"),
    ];

    public override string Notice =>
        "Pour apparaître dans la liste publique des serveurs, ajoute un jeton de connexion " +
        "(« sv_setsteamaccount … ») dans server.cfg (bouton Fichiers). La console RCon utilise le " +
        "port de jeu (TCP) sur cette machine seulement.";

    // TF2 n'a pas de dossiers persistants à sauvegarder.
    protected override IReadOnlyList<string> PersistenceDirs => [];
}
