/*
 * Defines a Source-engine server for a campaign-based game. It sets the install folder, slot
 * limits, a fixed list of fourteen campaigns and a coop launch mode. Maps are not scanned from
 * disk: both KnownMaps and Maps return the same hard-coded list, so the map picker always offers
 * those fourteen openings.
 */
using BRANEREL.Install;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>Left 4 Dead 2. La console RCon passe par le port de jeu (TCP), sur cette machine seulement.</summary>
public sealed class Left4Dead2Game : SourceGame
{
    public override string Id => "l4d2";
    public override string Name => "Left 4 Dead 2";
    public override int SteamAppId => 222860;
    public override string DownloadSizeHint => "environ 9 Go";
    protected override string GameFolder => "left4dead2";
    /// <summary>
    /// This is the first entry of KnownMaps, so the default is always one of the offered choices.
    /// </summary>
    protected override string DefaultMap => "c1m1_hotel";
    public override int DefaultSlots => 8;
    public override int MaxSlots => 18;
    public override IReadOnlyList<MapInfo> KnownMaps =>
    [
        new("c1m1_hotel", "Dead Center"),
        new("c2m1_highway", "Dark Carnival"),
        new("c3m1_plankcountry", "Swamp Fever"),
        new("c4m1_milltown_a", "Hard Rain"),
        new("c5m1_waterfront", "The Parish"),
        new("c6m1_riverbank", "The Passing"),
        new("c7m1_docks", "The Sacrifice"),
        new("c8m1_apartment", "No Mercy"),
        new("c9m1_alleys", "Crash Course"),
        new("c10m1_caves", "Death Toll"),
        new("c11m1_greenhouse", "Dead Air"),
        new("c12m1_hilltop", "Blood Harvest"),
        new("c13m1_alleys", "Cold Stream"),
        new("c14m1_junkyard", "The Last Stand"),
    ];
    /// <summary>
    /// masterDir is ignored, so maps added to the install never appear.
    /// </summary>
    public override IReadOnlyList<MapInfo> Maps(string masterDir) => KnownMaps;
    public override string Notice =>
        "Mode de jeu « coop » par défaut (« mp_gamemode versus » ou « survival » dans server.cfg, bouton Fichiers). " +
        "La console RCon utilise le port de jeu (TCP) sur cette machine seulement.";

    /// <summary>
    /// The mode is fixed at launch for every instance. versus or survival come from server.cfg.
    /// </summary>
    protected override IEnumerable<string> GameArguments(Instances.Instance instance)
        => ["+mp_gamemode", "coop"];

    /// <summary>
    /// The list is empty, so no game folder is declared for persistence.
    /// </summary>
    protected override IReadOnlyList<string> PersistenceDirs { get; } = [];
}
