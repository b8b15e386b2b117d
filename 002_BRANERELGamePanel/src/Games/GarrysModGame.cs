/*
 * Defines a Source-engine server by filling in the SourceGame hooks: install folder, default map,
 * two known maps, fixed launch arguments and a single persisted folder. The base class builds the
 * launch command and handles the files from these values.
 */
using BRANEREL.Install;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>Garry's Mod (jeu Source). La console RCon passe par le port de jeu (TCP), sur cette machine seulement.</summary>
public sealed class GarrysModGame : SourceGame
{
    public override string Id => "gmod";
    public override string Name => "Garry's Mod";
    public override int SteamAppId => 4020;
    public override string DownloadSizeHint => "environ 4 Go";
    protected override string GameFolder => "garrysmod";
    protected override string DefaultMap => "gm_flatgrass";
    public override IReadOnlyList<MapInfo> KnownMaps =>
    [
        new("gm_flatgrass", "gm_flatgrass"),
        new("gm_construct", "gm_construct"),
    ];

    public override string Notice =>
        "Mode de jeu « sandbox ». Pour un autre mode (DarkRP, TTT…) ou une collection d'ateliers, ajoute les lignes " +
        "« gamemode … » ou « host_workshop_collection … » dans server.cfg (bouton Fichiers). " +
        "La console RCon utilise le port de jeu (TCP) sur cette machine seulement.";

    /// <summary>
    /// The instance is not used, so every server starts with the same two pairs, sandbox mode and a
    /// tick rate of 33. Any other mode has to go through server.cfg, as the notice says.
    /// </summary>
    protected override IEnumerable<string> GameArguments(Instances.Instance instance)
        => ["+gamemode", "sandbox", "-tickrate", "33"];

    /// <summary>
    /// garrysmod\data is the only folder given to the base class's persistence handling.
    /// </summary>
    protected override IReadOnlyList<string> PersistenceDirs { get; } =
    [
        @"garrysmod\data",
    ];
}
