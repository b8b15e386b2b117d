/*
 * Installs a server that is fetched over HTTP rather than through Steam. DownloadAsync asks a
 * links service for the current Windows server URL, then derives a version label from the file
 * name. It skips the download when the executable is present and a marker file already holds that
 * label. Otherwise it fetches the zip, extracts it and writes the marker. Settings go through
 * server.properties, where Managed rewrites name, both ports and slots on ApplyConfig and on
 * editor save. The server gets no command-line arguments.
 */
using BRANEREL.Install;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BRANEREL.GamePanel.Games;

/// <summary>Minecraft Bedrock (version officielle de Mojang), serveur Windows en console texte.</summary>
public sealed class MinecraftBedrockGame : ConfiguredGame
{
    public override string Id => "minecraft-bedrock";
    public override string Name => "Minecraft (Bedrock)";
    /// <summary>
    /// 0 is paired with InstallKind.Download, so installation goes through DownloadAsync.
    /// </summary>
    public override int SteamAppId => 0;
    public override InstallKind Install => InstallKind.Download;
    public override string ExeName => "bedrock_server.exe";
    public override string DownloadSizeHint => "environ 90 Mo";
    public override string? ConsentText => "J'accepte l'accord de licence et la politique de confidentialité de Minecraft.";
    public override string? ConsentUrl => "https://minecraft.net/terms";

    public override bool GracefulStop => true; // Ctrl+C dans sa console, c'est le signal du jeu.
    protected override bool StopWithCtrlC => true;
    public override bool HasJoinPassword => false; // protège avec la liste blanche (allowlist.json), pas un mot de passe
    public override int DefaultSlots => 10;
    public override int MaxSlots => 200;
    public override string Notice => "Version officielle de Mojang (Windows, consoles et mobiles peuvent s'y connecter). " +
                                     "Pas de mot de passe pour rejoindre : utilise la liste blanche (« allowlist.json » et " +
                                     "« allow-list=true » dans server.properties, bouton Fichiers). " +
                                     "Le serveur utilise le port de jeu et le suivant (UDP et TCP).";

    protected override PortRole GameRole => new(19132, true, true, true, 2);
    /// <summary>
    /// The +1 offset is the same port that Managed writes as server-portv6, GamePort + 1.
    /// </summary>
    protected override IReadOnlyList<ExtraPort> ExtraPorts { get; } = [new(+1, true, true, true)];
    protected override string GameLabel => "Port de jeu (UDP et TCP ; le port suivant sert à l'IPv6)";
    protected override bool HasLogFile => false;

    /// <summary>
    /// This reads the marker that DownloadAsync writes last. It returns null when the marker is
    /// missing, which never equals a fetched label and so forces a download.
    /// </summary>
    public override string? VersionOf(string masterDir)
    {
        string file = Path.Combine(masterDir, "branerel-version.txt");
        return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
    }

    // Page des téléchargements de Mojang, où le lien change à chaque version : le fichier est entier, pas de mise à jour partielle.
    public override async Task<bool> DownloadAsync(string masterDir, Jobs.Job job, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(masterDir);
            job.Log("Recherche de la dernière version du serveur Bedrock…");
            JsonElement pages = await Downloads.GetJsonAsync("https://net-secondary.web.minecraft-services.net/api/v1.0/download/links", ct);
            // First throws InvalidOperationException when no entry has the Windows server type.
            // The when filter below catches it and marks the job failed.
            string url = pages.GetProperty("result").GetProperty("links").EnumerateArray()
                .First(l => l.GetProperty("downloadType").GetString() == "serverBedrockWindows")
                .GetProperty("downloadUrl").GetString()!;
            // A URL ending in bedrock-server-1.21.0.zip gives "Bedrock 1.21.0". If the pattern
            // does not match, the group is empty and the label is just "Bedrock ".
            string version = "Bedrock " + Regex.Match(url, @"bedrock-server-([\d.]+)\.zip").Groups[1].Value;

            // Both checks are needed: a deleted executable with an intact marker still triggers a
            // fresh download.
            if (File.Exists(Path.Combine(masterDir, ExeName)) && VersionOf(masterDir) == version)
            {
                job.Log(version + " est déjà la dernière version.");
                return true;
            }
            string zip = Path.Combine(masterDir, "bedrock-download.zip");
            try
            {
                await Downloads.DownloadFileAsync(url, zip, job, version, null, ct);
                job.Log("Installation du serveur…");
                // Extraction runs on the thread pool so the async caller is not blocked. The token
                // cancels only before the work starts.
                await Task.Run(() => Downloads.ExtractZip(zip, masterDir, stripTop: false), ct);
                // The marker is written after extraction succeeds. An interrupted install
                // therefore never records a version, and the next run downloads again.
                ConfigEdit.WriteAtomic(Path.Combine(masterDir, "branerel-version.txt"), version);
            }
            finally
            {
                // The zip is removed on success and on failure. A locked file is left behind
                // rather than turning a finished install into an error.
                try { File.Delete(zip); } catch (IOException) { /* reprise au prochain essai */ }
            }
            return true;
        }
        catch (Exception ex) when (Downloads.IsDownloadError(ex) || ex is InvalidOperationException)
        {
            // The job is closed as failed here, and the false return tells the caller not to go
            // on.
            job.Finish(Jobs.JobState.Failed, "download", Downloads.Explain(ex));
            return false;
        }
    }

    /// <summary>
    /// Everything the server needs comes from server.properties, so no arguments are passed.
    /// </summary>
    public override IEnumerable<string> Arguments(Instances.Instance i, IReadOnlyList<ModLaunch> mods) => [];

    /// <summary>Réglages gérés dans server.properties : le reste (monde, mode de jeu, difficulté, liste blanche…) appartient au jeu.</summary>
    private static Dictionary<string, string> Managed(Instances.Instance i) => new()
    {
        ["server-name"] = ConfigEdit.Safe(i.Hostname),
        ["server-port"] = i.GamePort.ToString(),
        ["server-portv6"] = (i.GamePort + 1).ToString(),
        ["max-players"] = i.MaxPlayers.ToString(),
    };

    /// <summary>
    /// The null section means keys are set at the top level of the flat key=value file.
    /// </summary>
    public override void ApplyConfig(Instances.Instance instance)
        => ConfigEdit.IniSet(Path.Combine(instance.Path, "server.properties"), null, Managed(instance));

    public override IReadOnlyList<EditableFileDef> EditableFiles =>
    [
        new("server.properties", "instance.config", "Réglages du serveur (monde, mode de jeu, difficulté, liste blanche…). Le nom, les places et les ports sont remis à leur valeur du panneau à l'enregistrement."),
        new("allowlist.json", "instance.control", "Liste blanche : format JSON d'origine du jeu."),
        new("permissions.json", "instance.control", "Droits des joueurs (visiteur, membre, opérateur) : format JSON d'origine du jeu."),
    ];

    /// <summary>
    /// Only server.properties is rewritten on save. The two JSON files are stored exactly as
    /// edited.
    /// </summary>
    public override string TransformOnSave(Instances.Instance instance, string name, string content) => name switch
    {
        "server.properties" => ConfigEdit.IniSetText(content, null, Managed(instance)),
        _ => content,
    };

    /// <summary>
    /// These are the three files the editor exposes. All of them sit at the instance root.
    /// </summary>
    protected override IReadOnlyList<string> ConfigFiles { get; } = ["server.properties", "allowlist.json", "permissions.json"];
    // Le monde (worlds) est sauvegardé avec l'instance.
    protected override IReadOnlyList<string> PersistenceDirs => ["worlds"];
}
