using System.Security.Cryptography;
using System.Text;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Core Keeper (appid 1963720). Le serveur dédié reçoit ses réglages sur la ligne de
/// commande et écrit ses données dans le dossier <c>data</c> de l'instance. Le port de
/// jeu est en UDP seul. Il n'y a pas de port RCON : l'arrêt propre passe par ctrl+c.
///
/// Les joueurs rejoignent la partie avec l'identifiant écrit dans GameInfo.txt, ou en
/// connexion directe par IP avec le mot de passe.
/// </summary>
public sealed class CoreKeeperGame : ConfiguredGame
{
    public override string Id => "corekeeper";
    public override string Name => "Core Keeper";
    public override int SteamAppId => 1963720;
    public override string ExeName => "CoreKeeperServer.exe";
    public override string DownloadSizeHint => "moins de 1 Go";
    public override bool GracefulStop => true;
    protected override bool StopWithCtrlC => true;

    public override int DefaultSlots => 8;
    public override int MaxSlots => 100;

    public override string JoinPasswordLabel => "Mot de passe (connexion directe par IP)";

    public override string Notice => "L'identifiant de partie à donner aux joueurs est écrit dans le fichier « GameInfo.txt » (bouton Fichiers). Connexion directe : adresse de ce PC et port de jeu (UDP), avec le mot de passe.";

    /// <summary>Port de jeu en UDP seul : 27015 pour la première instance, puis les
    /// suivants un à un.</summary>
    protected override PortRole GameRole => new(27015, Udp: true, Tcp: false);

    protected override string GameLabel => "Port de jeu (UDP, connexion directe)";

    /// <summary>
    /// LogFolder and LogPattern below must stay in line with the -logfile path, and PersistenceDirs
    /// must stay in line with -datapath.
    /// </summary>
    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods)
    {
        yield return "-batchmode";
        yield return "-logfile";
        yield return Path.Combine(i.Path, "logs", "CoreKeeperServerLog.txt");
        yield return "-world";
        yield return "0";
        // Le nom et l'identifiant viennent de l'instance : un par serveur.
        yield return "-worldname";
        yield return i.Hostname;
        yield return "-gameid";
        yield return GameId(i);
        yield return "-datapath";
        yield return Path.Combine(i.Path, "data");
        yield return "-maxplayers";
        yield return i.MaxPlayers.ToString();
        yield return "-port";
        yield return i.GamePort.ToString();
        // -password is left out when no join password is set.
        if (i.JoinPassword.Length > 0)
        {
            yield return "-password";
            yield return i.JoinPassword;
        }
    }

    /// <summary>Vingt-quatre caractères dérivés du mot de passe RCON et de l'identifiant
    /// de l'instance : les mêmes d'un démarrage à l'autre, distincts d'une instance à
    /// l'autre.</summary>
    private static string GameId(Instance i)
    {
        const string alphabet = "abcdefghijklmnpqrstuvwzABCDEFGHIJKLMNPQRSTUVWZ123456789";
        // Changing the RCON password, the instance id or this prefix changes the game id that
        // players must use.
        var seed = SHA256.HashData(Encoding.UTF8.GetBytes("branerel-corekeeper-" + i.RconPassword + i.Id));
        // Uses the first 24 of the 32 hash bytes, and each byte picks a character by modulo. For
        // example, byte 200 gives index 200 % 55 = 35.
        return new string(Enumerable.Range(0, 24).Select(n => alphabet[seed[n] % alphabet.Length]).ToArray());
    }

    /// <summary>
    /// Creates the folder that the -logfile path points into; the call does nothing when the folder
    /// already exists.
    /// </summary>
    public override void PrepareLaunch(Instance instance) => Directory.CreateDirectory(Path.Combine(instance.Path, "logs"));

    protected override string LogFolder => "logs";
    protected override string LogPattern => "CoreKeeperServerLog*.txt";

    /// <summary>Les fichiers proposés à l'édition. GameInfo.txt est réécrit par le
    /// serveur à chaque démarrage : on y lit l'identifiant à donner aux joueurs.</summary>
    public override IReadOnlyList<EditableFileDef> EditableFiles =>
    [
        new("GameInfo.txt", "instance.control",
            "Identifiant de partie à donner aux joueurs (écrit par le serveur à chaque démarrage : lecture seule en pratique).",
            null, "GameInfo.txt"),
        new("ServerConfig.json", "instance.config", "Réglages du serveur écrits par le jeu.",
            null, "data\\ServerConfig.json"),
        new("Admins.json", "instance.control",
            "Administrateurs du serveur (format JSON d'origine du jeu).",
            null, "data\\Admins.json"),
    ];

    /// <summary>
    /// This is the same folder as -datapath, so backups and PersistenceRoots cover the world and
    /// the settings the server writes there.
    /// </summary>
    protected override IReadOnlyList<string> PersistenceDirs => new[] { "data" };
}
