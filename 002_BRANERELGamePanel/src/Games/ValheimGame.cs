using System;
using System.Collections.Generic;
using System.IO;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Serveur Valheim. Le mot de passe pour rejoindre est obligatoire (5 caractères au
/// moins), pas de RCon, pas de panneau technique : tout passe par la ligne de commande.
/// Les administrateurs se donnent par identifiant Steam dans save\adminlist.txt (bouton Fichiers).
/// </summary>
public sealed class ValheimGame : ConfiguredGame
{
    public override string Id => "valheim";
    public override string Name => "Valheim";
    public override int SteamAppId => 896660;
    public override string ExeName => "valheim_server.exe";
    public override string DownloadSizeHint => "environ 2 Go";
    public override bool GracefulStop => true;
    protected override bool StopWithCtrlC => true; // le serveur sauvegarde le monde en quittant

    public override int DefaultSlots => 10;
    /// <summary>
    /// This equals DefaultSlots, so the slot count cannot be raised; no player limit is passed to
    /// the server.
    /// </summary>
    public override int MaxSlots => 10;
    public override string JoinPasswordLabel => "Mot de passe pour rejoindre (5 caractères au moins)";
    public override string Notice =>
        "Valheim exige un mot de passe d'au moins 5 caractères, qui ne doit pas se trouver dans le " +
        "nom du serveur. Le nombre de places est fixé par le jeu (10). Les administrateurs se donnent " +
        "par identifiant Steam dans « save\\adminlist.txt » (bouton Fichiers) ; le monde porte le nom de l'instance.";

    protected override PortRole GameRole => new(2456, true, false, Stride: 10);
    /// <summary>
    /// With 2456 the instance reserves 2456, 2457 and 2458 over UDP.
    /// </summary>
    protected override IReadOnlyList<ExtraPort> ExtraPorts => [new ExtraPort(1, true, false), new ExtraPort(2, true, false)];
    protected override string GameLabel => "Port de jeu (UDP, +1 et +2 aussi utilisés)";

    public override string ValidateSettings(string hostname, string joinPassword, string adminPassword,
        int slots)
    {
        // The length test comes first. Otherwise an empty password would fail the next test, since
        // every name contains the empty string.
        if (joinPassword.Length < 5)
            return "Valheim demande un mot de passe pour rejoindre d'au moins 5 caractères.";
        // The match ignores case. For example, hostname "Viking Hall" with password "vIKING" is
        // rejected.
        if (hostname.Contains(joinPassword, StringComparison.OrdinalIgnoreCase))
            return "Le mot de passe ne doit pas se trouver dans le nom du serveur.";
        return null;
    }

    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods)
    {
        yield return "-nographics";
        yield return "-batchmode";
        yield return "-name"; yield return i.Hostname;
        yield return "-port"; yield return i.GamePort.ToString();
        yield return "-world"; yield return Plain(i.Name); // le monde porte le nom de l'instance
        yield return "-password"; yield return i.JoinPassword;
        yield return "-savedir"; yield return Path.Combine(i.Path, "save"); // les mondes dans le dossier de l'instance
        yield return "-public"; yield return "1"; // apparaît dans le navigateur de serveurs
        yield return "-logFile"; yield return Path.Combine(i.Path, "logs", "valheim.log");
    }

    // l'appid Steam du jeu, passé au serveur par son environnement
    public override IReadOnlyDictionary<string, string> Environment(Instance instance) =>
        new Dictionary<string, string> { ["SteamAppId"] = "892970" };

    public override void PrepareLaunch(Instance instance)
    {
        Directory.CreateDirectory(Path.Combine(instance.Path, "logs")); // l'option -logFile ne crée pas le dossier
    }

    protected override string LogFolder => "logs";
    protected override string LogPattern => "valheim*.log";

    public override IReadOnlyList<EditableFileDef> EditableFiles =>
    [
        new EditableFileDef("adminlist.txt", "instance.control",
            "Un identifiant Steam64 par ligne (17 chiffres) : ces joueurs sont administrateurs du serveur.", null,
            @"save\adminlist.txt"),
        new EditableFileDef("bannedlist.txt", "instance.control",
            "Un identifiant Steam64 par ligne : ces joueurs ne peuvent plus rejoindre.", null,
            @"save\bannedlist.txt"),
        new EditableFileDef("permittedlist.txt", "instance.control",
            "Si cette liste n'est pas vide, seuls les identifiants Steam64 listés (un par ligne) peuvent rejoindre.", null,
            @"save\permittedlist.txt"),
    ];
    /// <summary>
    /// The worlds written through -savedir and the three lists all sit in save, so this one folder
    /// covers them.
    /// </summary>
    protected override IReadOnlyList<string> PersistenceDirs => ["save"];
}
