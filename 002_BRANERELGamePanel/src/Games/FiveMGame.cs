using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using BRANEREL.GamePanel.Instances;
using BRANEREL.GamePanel.Jobs;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// FiveM (Cfx.re) : serveur de modes de jeu GTA V, installable automatiquement depuis le
/// CDN officiel (la version recommandée, environ 65 Mo). Le dossier du serveur contient
/// FXServer.exe et les ressources de base (cfx-server-data).
///
/// SERVEUR : la commande est « FXServer.exe +exec server.cfg ». Les réglages gérés (ports,
/// nom, places, clé de licence) vivent dans server.cfg, écrit par ApplyConfig. Les
/// ressources s'activent avec « ensure <nom> » dans ce même fichier.
/// </summary>
public sealed class FiveMGame : ConfiguredGame
{
    /// <summary>
    /// Contenu de server.cfg quand le fichier manque ou est vide ; les réglages gérés y
    /// sont ajoutés ensuite. Les ressources de base listées s'activent tout de suite.
    /// </summary>
    private const string DefaultConfig =
        "# Réglages de base. Le port, le nom, les places et la clé de licence viennent du panneau (ils sont remis à leur valeur à chaque démarrage).\n" +
        "# Le reste de ce fichier est à toi : ajoute tes ressources avec « ensure <nom> » et tes réglages avec « set … ».\n" +
        "sets tags \"default\"\n" +
        "sets locale \"fr-FR\"\n" +
        "set onesync on\n" +
        "set steam_webApiKey \"\"\n" +
        "\n" +
        "ensure mapmanager\n" +
        "ensure chat\n" +
        "ensure spawnmanager\n" +
        "ensure sessionmanager\n" +
        "ensure basic-gamemode\n" +
        "ensure hardcap\n" +
        "ensure rconlog\n" +
        "\n" +
        "add_ace group.admin command allow\n" +
        "add_ace group.admin command.quit deny\n" +
        "add_principal identifier.fivem:1 group.admin #exemple : remplace par ton identifiant FiveM";

    public override string Id => "fivem";
    public override string Name => "FiveM (GTA V)";
    public override int SteamAppId => 0; // hors Steam : installable
    public override InstallKind Install => InstallKind.Download;
    public override string ExeName => "FXServer.exe";
    public override string DownloadSizeHint => "environ 100 Mo";
    public override bool GracefulStop => true;
    protected override bool StopWithCtrlC => true;

    /// <summary>
    /// FiveM annonce lui-même ses joueurs via le port de jeu : « dynamic.json »
    /// (clients / sv_maxclients) en TCP.
    /// </summary>
    public override bool ReportsPlayers => true;

    /// <summary>Sans mot de passe de connexion.</summary>
    public override bool HasJoinPassword => false;

    /// <summary>
    /// La clé de licence Cfx.re est demandée dès la création dans le champ « mot de passe
    /// administrateur ».
    /// </summary>
    public override bool AdminAtCreate => true;
    public override string AdminPasswordLabel => "Clé de licence Cfx.re (keymaster.fivem.net)";

    /// <summary>48 sans abonnement Patreon — le panneau ne valide pas le palier réel.</summary>
    public override int DefaultSlots => 32;
    public override int MaxSlots => 2048;

    public override string? Notice => "Il faut une clé de licence gratuite : crée-la sur " +
        "keymaster.fivem.net avec un compte Cfx.re (une clé par serveur) et colle-la dans le " +
        "champ prévu ; elle se change ensuite dans les réglages de l'instance. Le jeu GTA V est " +
        "nécessaire côté joueurs seulement, pas sur ce serveur. Sans abonnement Patreon le serveur " +
        "est limité à 48 places. Les ressources (scripts, véhicules, cartes) se déposent dans " +
        "« resources » (accès FTP) et s'activent avec « ensure <nom> » dans server.cfg (bouton " +
        "Fichiers).";

    // ---- Port de jeu : il sert aux joueurs en TCP et en UDP. Aucun autre port n'est
    //      alloué par la plateforme. ----
    protected override PortRole GameRole => new(30120, true, true, true, 1);
    protected override string GameLabel => "Port de jeu (UDP et TCP)";

    protected override bool HasLogFile => false;

    /// <summary>
    /// Empty input fails, so a key is required at creation. Accepted keys are 16 to 80 letters,
    /// digits or underscores. A 15-character key, or one containing "-", is refused.
    /// </summary>
    public override string? ValidateSettings(string hostname, string joinPassword,
        string adminPassword, int slots) =>
        Regex.IsMatch(adminPassword, "^[A-Za-z0-9_]{16,80}$")
            ? null
            : "Colle ta clé de licence Cfx.re (créée sur keymaster.fivem.net) : des lettres, chiffres et « _ », 16 caractères au moins.";

    /// <summary>
    /// La version lue dans « branerel-version.txt », écrit par DownloadAsync.
    /// </summary>
    public override string? VersionOf(string masterDir)
    {
        string file = Path.Combine(masterDir, "branerel-version.txt");
        // The file holds "FiveM build " plus the recommended build, as written by DownloadAsync.
        // It is compared as plain text, so any other content makes the next download run again.
        return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
    }

    public override async Task<bool> DownloadAsync(string masterDir, Job job, CancellationToken ct)
    {
        string zip = Path.Combine(masterDir, "fxserver-download.zip");
        string data = Path.Combine(masterDir, "serverdata-download.zip");
        try
        {
            Directory.CreateDirectory(masterDir);
            job.Log("Recherche de la version recommandée de FiveM…");
            JsonElement doc = await Downloads.GetJsonAsync(
                "https://changelogs-live.fivem.net/api/changelog/versions/win32/server", ct);
            string recommended = doc.GetProperty("recommended").GetString()!;
            string url = doc.GetProperty("recommended_download").GetString()!;
            string wanted = "FiveM build " + recommended;

            // The download is skipped only when FXServer.exe exists and the marker equals the
            // current recommendation. A missing marker always leads to a fresh download.
            if (File.Exists(Path.Combine(masterDir, ExeName))
                && VersionOf(masterDir) == wanted)
            {
                job.Log(wanted + " est déjà la version recommandée.");
                return true;
            }

            try
            {
                // The base resources are fetched only when "resources" is missing. An existing
                // resources folder is never replaced by a later update.
                if (!Directory.Exists(Path.Combine(masterDir, "resources")))
                {
                    // Contenu de base du serveur (cfx-server-data) : les ressources activées
                    // par la configuration par défaut.
                    await Downloads.DownloadFileAsync(
                        "https://github.com/citizenfx/cfx-server-data/archive/refs/heads/master.zip",
                        data, job, "ressources de base (cfx-server-data)", null, ct);
                    await Task.Run(() => Downloads.ExtractZip(data, masterDir, true), ct);
                }
                await Downloads.DownloadFileAsync(url, zip, job, wanted + " (environ 65 Mo)", null, ct);
                job.Log("Installation du serveur…");
                await Task.Run(() => Downloads.ExtractZip(zip, masterDir, false), ct);
                // The marker is written only after both archives are extracted. A failure or
                // cancellation leaves the old marker, and the next run tries again.
                ConfigEdit.WriteAtomic(Path.Combine(masterDir, "branerel-version.txt"), wanted);
            }
            finally
            {
                // This runs on success, failure and cancellation, so no temporary archive stays in
                // the master folder. File.Delete on a missing file does not throw, and an
                // IOException here is ignored.
                try { File.Delete(zip); } catch (IOException) { }
                try { File.Delete(data); } catch (IOException) { }
            }
            return true;
        }
        catch (Exception ex) when (Downloads.IsDownloadError(ex))
        {
            // Only errors recognised by IsDownloadError end the job as failed here; any other
            // exception leaves this method.
            job.Finish(JobState.Failed, "download", Downloads.Explain(ex));
            return false;
        }
    }

    /// <summary>
    /// FXServer exécute « server.cfg », où se trouvent les réglages gérés par ApplyConfig.
    /// </summary>
    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods) =>
        ["+exec", "server.cfg"];

    /// <summary>
    /// Les réglages gérés du serveur, écrits dans server.cfg à chaque démarrage. Le reste
    /// du fichier n'est pas touché.
    /// </summary>
    private static Dictionary<string, string> Managed(Instance i) => new()
    {
        ["endpoint_add_tcp"] = $"\"0.0.0.0:{i.GamePort}\"",
        ["endpoint_add_udp"] = $"\"0.0.0.0:{i.GamePort}\"",
        ["sv_hostname"] = "\"" + ConfigEdit.Safe(i.Hostname) + "\"",
        ["sv_maxclients"] = i.MaxPlayers.ToString(),
        ["sv_licenseKey"] = "\"" + ConfigEdit.Safe(i.AdminPassword) + "\"",
    };

    public override void ApplyConfig(Instance instance)
    {
        string file = Path.Combine(instance.Path, "server.cfg");
        // A missing or zero-length server.cfg gets the default content. Line endings are first
        // folded to "\n" and then turned into "\r\n", so no line ends in "\r\r\n". A final "\r\n"
        // is added.
        string text = File.Exists(file) && new FileInfo(file).Length > 0
            ? File.ReadAllText(file)
            : DefaultConfig.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n";
        ConfigEdit.WriteAtomic(file, ConfigEdit.SpaceCfgSetText(text, Managed(instance)));
    }

    /// <summary>Le fichier de configuration édité depuis l'interface web.</summary>
    public override IReadOnlyList<EditableFileDef> EditableFiles =>
    [
        new("server.cfg", "instance.config",
            "Configuration du serveur (ressources actives, droits, réglages). Le port, " +
                "le nom, les places et la clé de licence sont remis à leur valeur du panneau à " +
                "l'enregistrement.",
            null, null),
    ];

    /// <summary>
    /// This uses the same Managed as ApplyConfig, so a save cannot move the port or change the
    /// name, slots or key.
    /// </summary>
    public override string TransformOnSave(Instance instance, string name, string content) =>
        name == "server.cfg" ? ConfigEdit.SpaceCfgSetText(content, Managed(instance)) : content;

    /// <summary>
    /// La sonde du panneau interroge le port de jeu en TCP et lit « dynamic.json » :
    /// combien de joueurs sont connectés et combien de places il y a. null si le serveur
    /// ne répond pas.
    /// </summary>
    public override async Task<PlayerCount?> QueryPlayersAsync(Instance instance)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            string json = await http.GetStringAsync(
                $"http://127.0.0.1:{instance.GamePort}/dynamic.json");
            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // sv_maxclients is read through ToString, so both "48" and 48 parse. If it is absent
            // or not an integer, the instance's own MaxPlayers is used.
            int max = root.TryGetProperty("sv_maxclients", out var m)
                && int.TryParse(m.ToString(), out int n)
                ? n : instance.MaxPlayers;
            // A missing "clients" throws KeyNotFoundException and a non-number value throws
            // InvalidOperationException. Both are caught below and give null.
            return new PlayerCount(root.GetProperty("clients").GetInt32(), max);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or
            JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Fichiers de configuration conservés par une sauvegarde légère. Pas de dossier
    /// de données : FXServer n'en a pas.</summary>
    protected override IReadOnlyList<string> ConfigFiles => ["server.cfg"];
    protected override IReadOnlyList<string> ConfigDirs => ["resources"];
    protected override IReadOnlyList<string> PersistenceDirs => [];
}
