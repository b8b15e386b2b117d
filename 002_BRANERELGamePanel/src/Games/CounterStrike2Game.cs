/*
 * Describes the Counter-Strike 2 dedicated server to the panel on top of SourceGame. It supplies
 * the Steam app, executable path, slot limits and a fixed map list, and builds the launch command
 * line from the instance's port, slot count, map, hostname and passwords. Maps returns the same
 * hard-coded list whatever folder it is given. Arguments sets a fixed game type and mode and adds
 * a join password only when the instance has one.
 */
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Counter-Strike 2 (dédié via SteamCMD, jeu 730). Démarre en compétitif sur
/// de_dust2 (mode/type choisis sur la ligne de commande). Le jeton GSLT
/// va dans server.cfg (« sv_setsteamaccount »,
/// fichier à compléter via l'éditeur de fichiers).
/// </summary>
public sealed class CounterStrike2Game : SourceGame
{
    public override string Id => "cs2";
    public override string Name => "Counter-Strike 2";
    public override int SteamAppId => 730;
    public override string ExeName => "game\\bin\\win64\\cs2.exe";
    public override string DownloadSizeHint => "environ 60 Go";
    protected override string GameFolder => "game\\csgo";
    protected override string DefaultMap => "de_dust2";
    public override int DefaultSlots => 10;
    public override int MaxSlots => 64;

    public override IReadOnlyList<MapInfo> KnownMaps =>
    [
        new("de_dust2", "Dust II"),
        new("de_mirage", "Mirage"),
        new("de_inferno", "Inferno"),
        new("de_nuke", "Nuke"),
        new("de_ancient", "Ancient"),
        new("de_anubis", "Anubis"),
        new("de_vertigo", "Vertigo"),
        new("de_overpass", "Overpass"),
        new("de_train", "Train"),
        new("cs_italy", "Italy"),
        new("cs_office", "Office"),
    ];

    /// <summary>
    /// masterDir is ignored, so maps present on disk but absent from KnownMaps are never offered.
    /// </summary>
    public override IReadOnlyList<MapInfo> Maps(string masterDir) => KnownMaps;

    public override string Notice =>
        "Mode compétitif par défaut (« game_mode » et « game_type » dans server.cfg, " +
        "bouton Fichiers). Pour apparaître dans la liste publique, ajoute un jeton de connexion " +
        "(« sv_setsteamaccount … ») dans server.cfg. La console RCon utilise le port de jeu (TCP) sur cette machine seulement.";

    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods)
    {
        yield return "-dedicated";
        yield return "-console";
        yield return "-usercon";
        yield return "-condebug";
        yield return "-ip";
        // Binds every IPv4 interface; only the port differs between instances.
        yield return "0.0.0.0";
        yield return "-port";
        yield return i.GamePort.ToString();
        yield return "-maxplayers";
        yield return i.MaxPlayers.ToString();
        // The type and mode pair is constant and does not come from the instance.
        yield return "+game_type";
        yield return "0";
        yield return "+game_mode";
        yield return "1";
        yield return "+map";
        // A null or empty instance map falls back to de_dust2.
        yield return string.IsNullOrEmpty(i.Map) ? DefaultMap : i.Map;
        yield return "+hostname";
        yield return i.Hostname;
        // The password pair is added only for a non-empty JoinPassword. A null value would throw
        // here, so callers must supply at least an empty string.
        if (i.JoinPassword.Length > 0)
        {
            yield return "+sv_password";
            yield return i.JoinPassword;
        }
        // The RCon password is always emitted, even when it is empty.
        yield return "+rcon_password";
        yield return i.AdminPassword;
    }

    protected override string LogPattern => "console.log";
    protected override IReadOnlyList<string> PersistenceDirs => [];
}
