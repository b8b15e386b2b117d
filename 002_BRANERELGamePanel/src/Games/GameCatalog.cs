/*
 * Holds one shared instance of every supported game definition and resolves a game identifier to
 * its definition. `Find` does a case-insensitive match against `All` and returns null when nothing
 * matches. `Get` never returns null, because unmatched identifiers fall back to DayZ. Other code,
 * such as port conflict checks, uses `Get` to reach a game's behaviour from the game string stored
 * on an instance.
 */
namespace BRANEREL.GamePanel.Games;

/// <summary>Per-game knowledge: ports, query/RCON protocol, config files, mods.</summary>
public static class GameCatalog
{
    public static readonly DayzGame Dayz = new();
    public static readonly SatisfactoryGame Satisfactory = new();
    public static readonly StarRuptureGame StarRupture = new();
    public static readonly ValheimGame Valheim = new();
    public static readonly ZomboidGame Zomboid = new();
    public static readonly SevenDaysGame SevenDays = new();
    public static readonly EnshroudedGame Enshrouded = new();
    public static readonly VRisingGame VRising = new();
    public static readonly PalworldGame Palworld = new();
    public static readonly RustGame Rust = new();
    public static readonly ScumGame Scum = new();
    public static readonly AbioticGame Abiotic = new();
    public static readonly UnturnedGame Unturned = new();
    public static readonly SonsOfTheForestGame Sotf = new();
    public static readonly CoreKeeperGame CoreKeeper = new();
    public static readonly BarotraumaGame Barotrauma = new();
    public static readonly ConanGame Conan = new();
    public static readonly GarrysModGame GarrysMod = new();
    public static readonly TeamFortress2Game TeamFortress2 = new();
    public static readonly Left4Dead2Game Left4Dead2 = new();
    public static readonly ArkAscendedGame ArkAscended = new();
    public static readonly EcoGame Eco = new();
    public static readonly CounterStrike2Game CounterStrike2 = new();
    public static readonly SquadGame Squad = new();
    public static readonly IcarusGame Icarus = new();
    public static readonly MordhauGame Mordhau = new();
    public static readonly MinecraftJavaGame Minecraft = new();
    public static readonly MinecraftBedrockGame MinecraftBedrock = new();
    public static readonly FiveMGame FiveM = new();
    public static readonly FarmingSimulator25Game FarmingSimulator25 = new();

    /// <summary>
    /// Static initializers run in textual order, so this list must stay below the fields it
    /// references or it would hold nulls. Its order differs slightly from the field order, and
    /// lookups return the first identifier match in this order.
    /// </summary>
    public static IReadOnlyList<GameDefinition> All { get; } =
    [
        Dayz, Satisfactory, StarRupture, SevenDays, Zomboid, Valheim, Enshrouded, VRising, Palworld,
        Rust, Scum, Abiotic, Unturned, Sotf, CoreKeeper, Barotrauma, Conan, GarrysMod, TeamFortress2,
        Left4Dead2, ArkAscended, Eco, CounterStrike2, Squad, Icarus, Mordhau, Minecraft,
        MinecraftBedrock, FiveM, FarmingSimulator25,
    ];

    /// <summary>
    /// Unknown or unmatched identifiers silently resolve to DayZ, so callers that must detect an
    /// unknown game should use `Find` instead.
    /// </summary>
    public static GameDefinition Get(string id) => Find(id) ?? Dayz;
    public static GameDefinition? Find(string id) =>
        All.FirstOrDefault(g => g.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
}
