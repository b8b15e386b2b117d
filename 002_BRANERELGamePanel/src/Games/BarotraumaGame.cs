/*
 * Describes how the panel runs a Barotrauma dedicated server. Name, ports, slot count and password
 * are passed as separate command-line flags rather than written into a config file. The server is
 * stopped with Ctrl+C and keeps no log file for the panel to read. Game rules stay in
 * serversettings.xml and clientpermissions.xml, which are exposed for manual editing.
 */
using System.Collections.Generic;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Games;

public sealed class BarotraumaGame : ConfiguredGame
{
    public override string Id => "barotrauma";
    public override string Name => "Barotrauma";
    public override int SteamAppId => 1026340;
    public override string ExeName => "DedicatedServer.exe";
    public override string DownloadSizeHint => "moins de 1 Go";
    protected override IReadOnlyList<string> SkipFolders => new[] { "Data", "ServerLogs" };
    public override bool GracefulStop => true;          // Ctrl+C
    protected override bool StopWithCtrlC => true;
    public override int DefaultSlots => 16;
    public override int MaxSlots => 32;
    public override string Notice =>
        "Les règles de la partie (difficulté, mode, mods…) se règlent dans le jeu (menu du serveur) ou dans "
        + "« serversettings.xml » (bouton Fichiers).";

    // Le jeu écoute sur le port de jeu (UDP) et publie la requête sur le port de requête (UDP).
    protected override PortRole GameRole => new(27015, Udp: true, Tcp: false, Firewall: true, Stride: 10);
    protected override PortRole QueryRole => new(27016, Udp: true, Tcp: false, Firewall: true, Stride: 10);
    protected override string GameLabel => "Port de jeu (UDP)";
    protected override string QueryLabel => "Port de requête (UDP)";

    /// <summary>
    /// Each flag and its value are yielded as separate arguments, so a hostname with spaces stays
    /// one argument. For example, "Sub", 27015/27016, 16 slots and no password give "-name Sub
    /// -port 27015 -queryport 27016 -maxplayers 16 -nopassword -public false".
    /// </summary>
    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods)
    {
        yield return "-name";
        yield return i.Hostname;
        yield return "-port";
        yield return i.GamePort.ToString();
        yield return "-queryport";
        yield return i.QueryPort.ToString();
        yield return "-maxplayers";
        yield return i.MaxPlayers.ToString();
        // Exactly one of -password or -nopassword is always emitted.
        if (i.JoinPassword.Length > 0)
        {
            yield return "-password";
            yield return i.JoinPassword;
        }
        else
        {
            yield return "-nopassword";
        }
        // Serveur non publié dans la liste publique.
        yield return "-public";
        yield return "false";
    }

    /// <summary>
    /// Because there is no log file, this class sets no LogFolder or LogPattern, unlike the other
    /// games.
    /// </summary>
    protected override bool HasLogFile => false;

    /// <summary>
    /// These two files sit at the install root, whereas the editable clientpermissions.xml lives
    /// under Data. That file is also the only one filed under "instance.control" instead of
    /// "instance.config".
    /// </summary>
    protected override IReadOnlyList<string> ConfigFiles { get; } = new[] { "serversettings.xml", "config_player.xml" };
    public override IReadOnlyList<EditableFileDef> EditableFiles { get; } = new[]
    {
        new EditableFileDef("serversettings.xml", "instance.config",
            "Réglages du serveur (mode de jeu, difficulté, règles). Le fichier est créé au premier démarrage ; le nom, les ports, les places et le mot de passe viennent du panneau.",
            Path: "serversettings.xml"),
        new EditableFileDef("clientpermissions.xml", "instance.control",
            "Droits des joueurs et administrateurs (format XML d'origine du jeu).",
            Path: @"Data\clientpermissions.xml")
    };

    /// <summary>
    /// Saves live under Data, which is also listed in SkipFolders.
    /// </summary>
    protected override IReadOnlyList<string> PersistenceDirs => new[] { @"Data\Saves" };
}
