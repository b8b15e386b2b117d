/*
 * Describes the Enshrouded dedicated server to the panel: Steam install, stop by Ctrl + C, and one
 * UDP port that is both the game port and the query port. Game settings live in
 * enshrouded_server.json in the instance folder. ApplyConfig creates that file from the embedded
 * template when it is missing, then writes the panel-managed keys into it. TransformOnSave writes
 * the same Managed dictionary into every save from the web editor. As a result, name, port, slot
 * count and access groups hold their panel values both at start and after edits, while other keys
 * are left to the user. Group builds each access-group entry, and Managed assembles the four
 * groups.
 */
using System.IO;
using System.Text.Json.Nodes;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Enshrouded (Keen Games), serveur dédié installable automatiquement (app Steam 2278520).
/// Le binaire se lance avec le fichier « enshrouded_server.json » du dossier de l'instance :
/// le nom, le port, le nombre de places et les groupes d'accès y sont gérés par le
/// panneau ; le reste des réglages s'édite depuis l'interface web.
/// </summary>
public sealed class EnshroudedGame : ConfiguredGame
{
    public override string Id => "enshrouded";
    public override string Name => "Enshrouded";
    /// <summary>
    /// Steam app id of the dedicated server, used for the automatic install described in the class
    /// summary.
    /// </summary>
    public override int SteamAppId => 2278520;
    public override string ExeName => "enshrouded_server.exe";
    public override string DownloadSizeHint => "environ 9 Go";
    /// <summary>Arrêté par Ctrl + C.</summary>
    public override bool GracefulStop => true;
    /// <summary>
    /// Pairs with GracefulStop: the stop request is sent as Ctrl + C rather than by killing the
    /// process.
    /// </summary>
    protected override bool StopWithCtrlC => true;

    /// <summary>16 joueurs maximum.</summary>
    public override int DefaultSlots => 16;
    /// <summary>
    /// DefaultSlots and MaxSlots are both 16, so an instance cannot exceed 16 places. Managed
    /// copies the instance's MaxPlayers into slotCount.
    /// </summary>
    public override int MaxSlots => 16;

    /// <summary>
    /// The join password becomes the password of the "Friend" group in Managed.
    /// </summary>
    public override string JoinPasswordLabel => "Mot de passe des joueurs";
    /// <summary>
    /// The two access levels described here match the Admin and Friend groups that Managed builds.
    /// </summary>
    public override string Notice => "Deux groupes d'accès : les joueurs (mot de passe pour " +
        "rejoindre : ils construisent et utilisent les coffres) et l'administrateur (mot de passe " +
        "administrateur : il peut aussi exclure et bannir). Les autres réglages (difficulté, durée " +
        "du jour…) sont dans enshrouded_server.json (bouton Fichiers).";

    // ---- Le port de jeu (UDP) sert aussi de port de requête. ----
    protected override PortRole GameRole => new(15637, true, false, true, 10);
    /// <summary>
    /// The default 15637 equals the template's queryPort. Managed overwrites queryPort with the
    /// instance's GamePort, so the file always follows this port.
    /// </summary>
    protected override string GameLabel => "Port de jeu (UDP)";

    /// <summary>
    /// Admin and join passwords both become group passwords in Managed, so equal values would give
    /// the Admin and Friend groups the same password. Example: "abc" and "abc" returns the message.
    /// An empty admin password with join "abc" returns null, because the check needs both passwords
    /// non-empty.
    /// </summary>
    public override string? ValidateSettings(string hostname, string joinPassword,
        string adminPassword, int slots) =>
        adminPassword.Length > 0 && joinPassword.Length > 0 && joinPassword == adminPassword
            ? "Le mot de passe des joueurs doit différer du mot de passe administrateur."
            : null;

    /// <summary>
    /// No command-line arguments are passed: everything the server needs is written into
    /// enshrouded_server.json.
    /// </summary>
    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods) => [];

    // ---- Configuration : « enshrouded_server.json » gère le nom, le port, les places et
    //      les groupes d'accès. Les autres réglages (difficulté, durée du jour…) viennent de
    //      l'interface web et ne sont pas touchés. ----
    private const string Template = """

                                    {
                                        "name":  "Enshrouded Server",
                                        "saveDirectory":  "./savegame",
                                        "logDirectory":  "./logs",
                                        "ip":  "0.0.0.0",
                                        "queryPort":  15637,
                                        "slotCount":  16,
                                        "tags":  [

                                                 ],
                                        "voiceChatMode":  "Proximity",
                                        "enableVoiceChat":  false,
                                        "enableTextChat":  false,
                                        "gameSettingsPreset":  "Default",
                                        "gameSettings":  {
                                                             "playerHealthFactor":  1,
                                                             "playerManaFactor":  1,
                                                             "playerStaminaFactor":  1,
                                                             "playerBodyHeatFactor":  1,
                                                             "playerDivingTimeFactor":  1,
                                                             "enableDurability":  true,
                                                             "enableStarvingDebuff":  false,
                                                             "foodBuffDurationFactor":  1,
                                                             "fromHungerToStarving":  600000000000,
                                                             "shroudTimeFactor":  1,
                                                             "tombstoneMode":  "AddBackpackMaterials",
                                                             "enableGliderTurbulences":  true,
                                                             "weatherFrequency":  "Normal",
                                                             "fishingDifficulty":  "Normal",
                                                             "miningDamageFactor":  1,
                                                             "plantGrowthSpeedFactor":  1,
                                                             "resourceDropStackAmountFactor":  1,
                                                             "factoryProductionSpeedFactor":  1,
                                                             "perkUpgradeRecyclingFactor":  0.500000,
                                                             "perkCostFactor":  1,
                                                             "experienceCombatFactor":  1,
                                                             "experienceMiningFactor":  1,
                                                             "experienceExplorationQuestsFactor":  1,
                                                             "randomSpawnerAmount":  "Normal",
                                                             "aggroPoolAmount":  "Normal",
                                                             "enemyDamageFactor":  1,
                                                             "enemyHealthFactor":  1,
                                                             "enemyStaminaFactor":  1,
                                                             "enemyPerceptionRangeFactor":  1,
                                                             "bossDamageFactor":  1,
                                                             "bossHealthFactor":  1,
                                                             "threatBonus":  1,
                                                             "pacifyAllEnemies":  false,
                                                             "tamingStartleRepercussion":  "LoseSomeProgress",
                                                             "dayTimeDuration":  1800000000000,
                                                             "nightTimeDuration":  720000000000,
                                                             "curseModifier":  "Normal"
                                                         }
                                    }
                                    """;

    /// <summary>Un groupe d'accès du jeu (le format de « enshrouded_server.json »).</summary>
    private static JsonObject Group(string name, string password,
        bool admin, bool inventories, bool editWorld, bool editBase, bool extendBase) => new()
    {
        ["name"] = name,
        ["password"] = password,
        ["canKickBan"] = admin,
        ["canAccessInventories"] = inventories,
        ["canEditWorld"] = editWorld,
        ["canEditBase"] = editBase,
        ["canExtendBase"] = extendBase,
        ["reservedSlots"] = 0,
    };

    /// <summary>
    /// Must run before the server starts, so the JSON file exists and carries the current instance
    /// values.
    /// </summary>
    public override void ApplyConfig(Instance instance)
    {
        // Fixed name in the instance folder. EditableFiles, TransformOnSave and ConfigFiles all
        // use the same name.
        string file = Path.Combine(instance.Path, "enshrouded_server.json");
        // Only a missing file is seeded. An existing file keeps the user's other settings. Trim
        // removes the blank first line of the raw string literal, so the file starts with "{".
        if (!File.Exists(file))
            ConfigEdit.WriteAtomic(file, Template.Trim());
        // Runs after seeding, so the template defaults ("Enshrouded Server", 15637, 16) are
        // replaced by the instance's hostname, GamePort and MaxPlayers, and userGroups is added.
        ConfigEdit.JsonSet(file, Managed(instance));
    }

    /// <summary>Les réglages gérés de « enshrouded_server.json ».</summary>
    private static Dictionary<string, object?> Managed(Instance instance) => new()
    {
        ["name"] = instance.Hostname,
        ["queryPort"] = instance.GamePort,
        ["slotCount"] = instance.MaxPlayers,
        // Quatre groupes : l'administrateur, les joueurs, et deux groupes du jeu gardés
        // sous un mot de passe tiré du secret RCon de l'instance.
        ["userGroups"] = new JsonArray(
            Group("Admin", instance.AdminPassword, true, true, true, true, true),
            Group("Friend", instance.JoinPassword, false, true, true, true, false),
            Group("Guest", instance.RconPassword + "G", false, false, true, false, false),
            Group("Visitor", instance.RconPassword + "V", false, false, false, false, false)),
    };

    /// <summary>Le fichier de configuration édité depuis l'interface web.</summary>
    public override IReadOnlyList<EditableFileDef> EditableFiles =>
    [
        new("enshrouded_server.json", "instance.config",
            "Réglages du serveur et de la partie (difficulté, durée du jour, ennemis…). " +
            "Le nom, le port, les places et les mots de passe sont remis à leur valeur du " +
            "panneau à l'enregistrement.",
            null, "enshrouded_server.json"),
    ];

    /// <summary>
    /// The exact name match limits the rewrite to this one file; any other name returns the content
    /// unchanged. Managed keys typed in the editor, including group passwords, are replaced before
    /// the content is stored.
    /// </summary>
    public override string TransformOnSave(Instance instance, string name, string content) =>
        name == "enshrouded_server.json" ? ConfigEdit.JsonSetText(content, Managed(instance)) : content;

    // ---- Suivi des joueurs : les journaux du dossier « logs ». ----
    protected override string LogFolder => "logs";
    /// <summary>
    /// The "logs" folder matches the template's logDirectory "./logs". Player tracking reads files
    /// named enshrouded_server*.log there.
    /// </summary>
    protected override string LogPattern => "enshrouded_server*.log";
    /// <summary>
    /// A backup keeps this single settings file instead of a whole config folder.
    /// </summary>
    protected override IReadOnlyList<string> ConfigFiles => ["enshrouded_server.json"];
    /// <summary>
    /// "savegame" matches the template's saveDirectory "./savegame". This folder name is fixed here
    /// and does not follow edits to that key.
    /// </summary>
    protected override IReadOnlyList<string> PersistenceDirs => ["savegame"];
}
