/*
 * Describes how the panel runs a Conan Exiles server. Ports and slot count go on the command line,
 * while the server name and both passwords are written into three INI files under the
 * WindowsServer config folder. The same three value builders feed both ApplyConfig, which edits
 * the files on disk, and TransformOnSave, which edits text saved from the file editor. As a
 * result, panel values always win over manual edits of those keys. World persistence is a list of
 * single files inside Saved rather than whole folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

public sealed class ConanGame : ConfiguredGame
{
    /// <summary>
    /// This relative folder is shared by ApplyConfig and ConfigDirs, and the three EditableFiles
    /// paths point inside it.
    /// </summary>
    private const string Config = @"ConanSandbox\Saved\Config\WindowsServer";

    public override string Id => "conan";
    public override string Name => "Conan Exiles";
    public override int SteamAppId => 443030;
    public override string ExeName => @"ConanSandbox\Binaries\Win64\ConanSandboxServer-Win64-Shipping.exe";
    /// <summary>
    /// The shipping executable under Binaries is listed first; the root-level
    /// ConanSandboxServer.exe is the second candidate.
    /// </summary>
    public override IReadOnlyList<string> ExeCandidates => new[] { ExeName, "ConanSandboxServer.exe" };
    public override string DownloadSizeHint => "environ 5 Go";
    protected override IReadOnlyList<string> SkipFolders => new[] { @"ConanSandbox\Saved" };
    public override bool GracefulStop => true;
    protected override bool StopWithCtrlC => true;          // le serveur sait se fermer
    public override int DefaultSlots => 40;
    public override int MaxSlots => 70;
    public override string Notice =>
        "Les règles (taux de récolte, PvP, bâtiments…) sont dans « ServerSettings.ini » (bouton Fichiers) ; "
        + "le panneau n'y modifie que le nom, les mots de passe et les places. "
        + "Le serveur utilise le port de jeu et le suivant (UDP).";

    // Le jeu utilise le port de jeu et le port suivant (UDP) ; la requête Steam passe par le port de requête.
    protected override PortRole GameRole => new(7777, Udp: true, Tcp: false, Firewall: true, Stride: 10);
    /// <summary>
    /// The offset 1 declares the port right after the game port, matching the labels: with a game
    /// port of 7777, 7778 is also used.
    /// </summary>
    protected override IReadOnlyList<ExtraPort> ExtraPorts { get; } = new[] { new ExtraPort(1, Udp: true, Tcp: false, Firewall: true) };
    protected override PortRole QueryRole => new(27015, Udp: true, Tcp: false, Firewall: true, Stride: 10);
    protected override string GameLabel => "Port de jeu (UDP, le port suivant est aussi utilisé)";
    protected override string QueryLabel => "Port de requête (UDP)";

    /// <summary>
    /// Hostname and passwords are not passed here; they reach the server only through the INI
    /// values written by ApplyConfig.
    /// </summary>
    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods)
    {
        yield return "-log";
        yield return $"-Port={i.GamePort}";
        yield return $"-QueryPort={i.QueryPort}";
        yield return $"-MaxPlayers={i.MaxPlayers}";
        yield return "-nosteam";
    }

    /// <summary>
    /// Each builder maps one INI section's keys to panel values. Sharing them keeps ApplyConfig and
    /// TransformOnSave in step on which keys they overwrite.
    /// </summary>
    private static Dictionary<string, string> EngineValues(Instance i) =>
        new() { ["ServerName"] = i.Hostname };                    // nom affiché dans la liste de serveurs

    private static Dictionary<string, string> SettingsValues(Instance i) =>
        new() { ["ServerPassword"] = i.JoinPassword, ["AdminPassword"] = i.AdminPassword };

    private static Dictionary<string, string> GameValues(Instance i) =>
        new() { ["MaxPlayers"] = i.MaxPlayers.ToString() };

    /// <summary>
    /// No template is given, so a missing INI file starts empty. IniSetText then adds the section
    /// header and keys, and WriteAtomic creates the folder.
    /// </summary>
    public override void ApplyConfig(Instance instance)
    {
        var dir = Path.Combine(instance.Path, Config);
        ConfigEdit.IniSet(Path.Combine(dir, "Engine.ini"), "OnlineSubsystem", EngineValues(instance));
        ConfigEdit.IniSet(Path.Combine(dir, "ServerSettings.ini"), "ServerSettings", SettingsValues(instance));
        ConfigEdit.IniSet(Path.Combine(dir, "Game.ini"), "/Script/Engine.GameSession", GameValues(instance));
    }

    public override IReadOnlyList<EditableFileDef> EditableFiles { get; } = new[]
    {
        new EditableFileDef("ServerSettings.ini", "instance.config",
            "Règles du serveur (taux de récolte, PvP, bâtiments…). Les mots de passe sont remis à leur valeur du panneau à l'enregistrement.",
            Path: @"ConanSandbox\Saved\Config\WindowsServer\ServerSettings.ini"),
        new EditableFileDef("Engine.ini", "instance.config",
            "Réglages du moteur et nom du serveur (le nom est remis à sa valeur du panneau à l'enregistrement).",
            Path: @"ConanSandbox\Saved\Config\WindowsServer\Engine.ini"),
        new EditableFileDef("Game.ini", "instance.config",
            "Nombre de places et réglages avancés (le nombre de places est remis à sa valeur du panneau).",
            Path: @"ConanSandbox\Saved\Config\WindowsServer\Game.ini")
    };

    /// <summary>
    /// Saving ServerSettings.ini with "AdminPassword=foo" while the panel holds "bar" stores
    /// "AdminPassword=bar". Any file name other than these three is returned unchanged.
    /// </summary>
    public override string? TransformOnSave(Instance instance, string name, string content) => name switch
    {
        "ServerSettings.ini" => ConfigEdit.IniSetText(content, "ServerSettings", SettingsValues(instance)),
        "Engine.ini" => ConfigEdit.IniSetText(content, "OnlineSubsystem", EngineValues(instance)),
        "Game.ini" => ConfigEdit.IniSetText(content, "/Script/Engine.GameSession", GameValues(instance)),
        _ => content
    };

    protected override string LogFolder => @"ConanSandbox\Saved\Logs";
    protected override string LogPattern => "ConanSandbox*.log";
    protected override IReadOnlyList<string> ConfigDirs => new[] { Config };

    // Persistance = la base du monde et l'identifiant unique du serveur, dans Saved (qui est sauté à la mise à jour).
    protected override IReadOnlyList<string> PersistenceDirs => Array.Empty<string>();
    protected override IReadOnlyList<string> PersistenceFiles { get; } = new[]
    {
        @"ConanSandbox\Saved\game_0.db", @"ConanSandbox\Saved\serveruid.txt"
    };
}
