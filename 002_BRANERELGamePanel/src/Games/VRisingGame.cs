/*
 * Describes how the panel runs a V Rising server from its own instance folder. The launch
 * arguments point the server's data at save-data, its save at world1 and its log at logs. Before
 * each start, PrepareLaunch creates that log folder and calls ApplyConfig. ApplyConfig writes the
 * panel's values into ServerHostSettings.json and copies the shipped game-rules file only once.
 * The same managed values are merged again when the host file is saved through the file editor, so
 * the two paths agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Serveur V Rising, sans RCon. Dossier des données = save-data, avec
/// Settings\ServerHostSettings.json. Deux ports réservés en UDP : le jeu et la requête.
/// Les réglages de la partie (difficulté, clans, raids…) vivent dans
/// Settings\ServerGameSettings.json et se règlent dans le fichier même (Fichiers).
/// </summary>
public sealed class VRisingGame : ConfiguredGame
{
    public override string Id => "vrising";
    public override string Name => "V Rising";
    public override int SteamAppId => 1829350;
    public override string ExeName => "VRisingServer.exe";
    public override string DownloadSizeHint => "environ 2 Go";
    public override bool GracefulStop => true;
    protected override bool StopWithCtrlC => true;

    public override int DefaultSlots => 20;
    public override int MaxSlots => 60;
    public override string Notice =>
        "Les administrateurs se donnent par identifiant Steam dans « adminlist.txt » (bouton Fichiers). " +
        "Règles de jeu (difficulté, clans, raids…) : save-data\\Settings\\ServerGameSettings.json.";

    /// <summary>
    /// Game and query roles use the same stride and start one apart (9876 and 9877), so the pair
    /// stays adjacent for every instance.
    /// </summary>
    protected override PortRole GameRole => new(9876, true, false, Stride: 10);
    protected override PortRole QueryRole => new(9877, true, false, Stride: 10);
    protected override string GameLabel => "Port de jeu (UDP)";
    protected override string QueryLabel => "Port de requête (UDP)";

    /// <summary>
    /// ApplyConfig uses this folder for both JSON files; it has to match the save-data paths in the
    /// arguments and in EditableFiles.
    /// </summary>
    private static string SettingsDir(Instance i) => Path.Combine(i.Path, "save-data", "Settings");

    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods)
    {
        // Keeps settings, saves and admin lists inside the instance folder, which is where
        // SettingsDir, ConfigDirs and PersistenceDirs look.
        yield return "-persistentDataPath"; yield return Path.Combine(i.Path, "save-data");
        yield return "-serverName"; yield return i.Hostname;
        // Same save name as SaveName in Managed, so the command line and the JSON file always
        // agree.
        yield return "-saveName"; yield return "world1";
        // The server writes to this folder but PrepareLaunch must create it first; LogFolder and
        // LogPattern point at the same place.
        yield return "-logFile"; yield return Path.Combine(i.Path, "logs", "VRisingServer.log");
    }

    // l'appid Steam du jeu, passé au serveur par son environnement
    public override IReadOnlyDictionary<string, string> Environment(Instance instance) =>
        new Dictionary<string, string> { ["SteamAppId"] = "1604030" };

    public override void PrepareLaunch(Instance instance)
    {
        Directory.CreateDirectory(Path.Combine(instance.Path, "logs"));
        // Re-applying on every launch means hand edits to the managed keys are overwritten by the
        // panel's values.
        ApplyConfig(instance);
    }

    // Les seules valeurs que le panneau gère, avec leur type dans chaque fichier.
    private static Dictionary<string, object> Managed(Instance instance) => new()
    {
        ["Name"] = instance.Hostname,
        ["Port"] = instance.GamePort,
        ["QueryPort"] = instance.QueryPort,
        ["MaxConnectedUsers"] = instance.MaxPlayers,
        ["Password"] = instance.JoinPassword,
        ["SaveName"] = "world1",
    };

    /// <summary>
    /// Only the first file has panel-managed keys (see TransformOnSave); the other three are saved
    /// exactly as typed.
    /// </summary>
    public override IReadOnlyList<EditableFileDef> EditableFiles => new[]
    {
        new EditableFileDef("ServerHostSettings.json", "instance.config",
            "Réglages du serveur. Le nom, les ports, les places et le mot de passe sont remis à leur " +
            "valeur du panneau à l'enregistrement.", null, @"save-data\Settings\ServerHostSettings.json"),
        new EditableFileDef("ServerGameSettings.json", "instance.config",
            "Règles de la partie (difficulté, clans, raids, durée du jour…).", null,
            @"save-data\Settings\ServerGameSettings.json"),
        new EditableFileDef("adminlist.txt", "instance.control",
            "Un identifiant Steam64 par ligne : ces joueurs sont administrateurs.", null,
            @"save-data\Settings\adminlist.txt"),
        new EditableFileDef("banlist.txt", "instance.control",
            "Un identifiant Steam64 par ligne : ces joueurs sont bannis.", null,
            @"save-data\Settings\banlist.txt"),
    };

    public override string TransformOnSave(Instance instance, string name, string content) =>
        name == "ServerHostSettings.json" ? ConfigEdit.JsonSetText(content, Managed(instance)) : content;

    public override void ApplyConfig(Instance instance)
    {
        var dst = Path.Combine(SettingsDir(instance), "ServerHostSettings.json");
        var tpl = Path.Combine(instance.Path, "VRisingServer_Data", "StreamingAssets", "Settings",
            "ServerHostSettings.json");
        // Writes the managed keys into the instance copy, with the shipped host settings passed as
        // the template.
        ConfigEdit.JsonSet(dst, Managed(instance), tpl);

        // La fiche des réglages de partie : on la recopie du gabarit au premier lancement, et
        // on n'y touche plus ensuite.
        var gameDst = Path.Combine(SettingsDir(instance), "ServerGameSettings.json");
        var gameTpl = Path.Combine(instance.Path, "VRisingServer_Data", "StreamingAssets", "Settings",
            "ServerGameSettings.json");
        // Nothing happens if the instance copy already exists, so later edits are kept; with no
        // template nothing is copied either.
        if (!File.Exists(gameDst) && File.Exists(gameTpl))
        {
            // File.Copy does not create the target folder, so it is created first on a fresh
            // instance.
            Directory.CreateDirectory(Path.GetDirectoryName(gameDst)!);
            File.Copy(gameTpl, gameDst);
        }
    }

    protected override string LogFolder => "logs";
    protected override string LogPattern => "VRisingServer*.log";
    protected override IReadOnlyList<string> ConfigDirs => [@"save-data\Settings"];
    /// <summary>
    /// Settings count as config for backups, while only the Saves folder counts as persistent world
    /// data.
    /// </summary>
    protected override IReadOnlyList<string> PersistenceDirs => [@"save-data\Saves"];
}
