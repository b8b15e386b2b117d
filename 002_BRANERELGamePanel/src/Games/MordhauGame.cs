using System.Runtime.CompilerServices;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Mordhau : le serveur dédié installé par SteamCMD. Le nom, les mots de passe et les places
/// se règlent dans Game.ini (rubrique /Script/Mordhau.MordhauGameSession), pas sur la ligne
/// de commande ; les ports de jeu, de requête et « balise » passent en arguments. Le serveur
/// s'arrête proprement sur un Ctrl-C.
/// </summary>
public sealed class MordhauGame : ConfiguredGame
{
    private const string Section = "/Script/Mordhau.MordhauGameSession";
    private const string GameIni = @"Mordhau\Saved\Config\WindowsServer\Game.ini";

    public override string Id => "mordhau";
    public override string Name => "Mordhau";
    public override int SteamAppId => 629800;
    public override string ExeName => @"Mordhau\Binaries\Win64\MordhauServer-Win64-Shipping.exe";
    /// <summary>
    /// Candidates are listed in order, with the shipping binary first.
    /// </summary>
    public override IReadOnlyList<string> ExeCandidates => new[]
    {
        ExeName,
        "MordhauServer.exe",
    };
    public override string DownloadSizeHint => "environ 6 Go";
    /// <summary>
    /// Saved holds Game.ini, the logs and SaveGames.
    /// </summary>
    protected override IReadOnlyList<string> SkipFolders { get; } = new[] { @"Mordhau\Saved" };

    public override bool GracefulStop => true;
    protected override bool StopWithCtrlC => true;   // le serveur s'arrête proprement sur Ctrl-C

    public override int DefaultSlots => 40;
    public override int MaxSlots => 64;

    public override string Notice => "Les cartes, les règles et les administrateurs se règlent dans « Game.ini » "
        + "(bouton Fichiers) ; le panneau n'y modifie que le nom, les mots de passe et les places. Le serveur "
        + "utilise le port de jeu, le port de requête et un port « balise » (UDP).";

    protected override PortRole GameRole => new(7777, true, false, true, 10);
    protected override PortRole QueryRole => new(27015, true, false, true, 10);
    protected override PortRole RconRole => new(15000, true, false, true, 10);
    protected override string GameLabel => "Port de jeu (UDP)";
    protected override string QueryLabel => "Port de requête (UDP)";
    protected override string RconLabel => "Port balise (UDP)";

    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods)
    {
        yield return "-log";                            // journal dans Saved\Logs
        yield return $"-Port={i.GamePort}";
        yield return $"-QueryPort={i.QueryPort}";
        // The beacon port reuses the RCon port field and the RconRole slot.
        yield return $"-BeaconPort={i.RconPort}";
    }

    /// <summary>Les réglages gérés par le panneau dans Game.ini : Mordhau prend son nom, ses mots de passe et ses places depuis ce fichier (pas depuis la ligne de commande).</summary>
    private static Dictionary<string, string> Managed(Instance i) => new()
    {
        ["ServerName"] = i.Hostname,
        ["MaxSlots"] = i.MaxPlayers.ToString(),
        ["ServerPassword"] = i.JoinPassword,
        ["AdminPassword"] = i.AdminPassword,
    };

    public override void ApplyConfig(Instance instance)
    {
        // Only the four managed keys in this section are written; maps, rules and admins stay as
        // edited.
        ConfigEdit.IniSet(Path.Combine(instance.Path, GameIni), Section, Managed(instance));
    }

    /// <summary>Game.ini seul.</summary>
    public override IReadOnlyList<EditableFileDef> EditableFiles { get; } = new[]
    {
        new EditableFileDef("Game.ini", "instance.config",
            "Réglages du serveur, des cartes et des règles. Le nom, les mots de passe et les places "
            + "sont remis à leur valeur du panneau à l'enregistrement.", Path: GameIni),
    };

    /// <summary>
    /// The name must match the EditableFileDef name "Game.ini", or saved content passes through
    /// unchanged.
    /// </summary>
    public override string TransformOnSave(Instance instance, string name, string content)
        => name == "Game.ini" ? ConfigEdit.IniSetText(content, Section, Managed(instance)) : content;

    /// <summary>Les journaux du serveur, dans Saved\Logs.</summary>
    protected override string? LogFolder => @"Mordhau\Saved\Logs";
    protected override string? LogPattern => "Mordhau*.log";
    protected override IReadOnlyList<string> ConfigDirs { get; } = new[] { @"Mordhau\Saved\Config\WindowsServer" };
    protected override IReadOnlyList<string> PersistenceDirs { get; } = new[] { @"Mordhau\Saved\SaveGames" };
}
