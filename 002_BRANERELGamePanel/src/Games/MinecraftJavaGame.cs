/*
 * Runs a Minecraft Java server on Paper for the panel. DownloadAsync asks the Paper API for the
 * newest stable build and puts its jar and a matching Temurin JRE in the master folder. Marker
 * text files let a repeat install skip anything that is already current. ApplyConfig and
 * TransformOnSave force the panel-owned keys (port, motd, slots, RCon) into server.properties, and
 * ApplyConfig also writes eula.txt. Stopping, announcing and counting players all go through RCon
 * on the port and password written there, so RCon only works once ApplyConfig has run for the
 * current settings.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BRANEREL.GamePanel.Instances;
using BRANEREL.GamePanel.Jobs;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Serveur Minecraft Java : la version stable la plus récente de Paper (PaperMC), avec le Java
/// qu'elle exige, ses ports, un arrêt propre par RCon et le nombre de joueurs.
/// </summary>
public sealed partial class MinecraftJavaGame : ConfiguredGame
{
    /// <summary>
    /// One build resolved from the Paper API: the Minecraft version, the build number, the jar URL,
    /// the expected SHA-256 and the size in bytes. Size is only used to show megabytes in the
    /// download label.
    /// </summary>
    private sealed record PaperBuild(string Version, int Build, string Url, string Sha256, long Size);

    /// <summary>
    /// TransformOnSave compares against this exact name, so the panel keys are only reapplied for a
    /// file saved under it.
    /// </summary>
    private const string PropertiesFile = "server.properties";

    public override string Id => "minecraft";
    public override string Name => "Minecraft (Java, Paper)";
    /// <summary>
    /// A zero Steam id goes together with InstallKind.Download: the files come from the HTTP
    /// downloads in DownloadAsync.
    /// </summary>
    public override int SteamAppId => 0;
    public override InstallKind Install => InstallKind.Download;
    /// <summary>
    /// The launched executable is the bundled JRE, not the game itself. Arguments then points it at
    /// server.jar in the working folder.
    /// </summary>
    public override string ExeName => @"jre\bin\java.exe";
    public override string DownloadSizeHint => "environ 150 Mo (Paper et Java)";
    public override string ConsentText => "J'accepte l'accord de licence de l'utilisateur final de Minecraft (CLUF de Mojang).";
    public override string ConsentUrl => "https://aka.ms/MinecraftEULA";

    public override bool GracefulStop => true;      // « stop » RCon : Paper sauvegarde le monde
    public override bool CanAnnounce => true;
    public override bool ReportsPlayers => true;
    public override bool HasJoinPassword => false;  // whitelist, pas de mot de passe
    public override int DefaultSlots => 20;
    public override int MaxSlots => 500;

    public override string Notice => "Serveur Paper à la dernière version stable de Minecraft. "
        + "Pas de mot de passe pour rejoindre : utilise la liste blanche (« whitelist.json », bouton Fichiers, et « white-list=true » dans server.properties). "
        + "Les plugins se déposent dans le dossier « plugins » (accès FTP). Le monde, le mode de jeu, la difficulté… se règlent dans server.properties.";

    protected override PortRole GameRole => new(25565, false, true, true, 1);
    protected override PortRole RconRole => new(25575, false, true, false, 1);
    protected override string GameLabel => "Port de jeu (TCP)";
    protected override string RconLabel => "Port RCon (TCP, local)";

    // ---- installation : le dernier jar de Paper + un Java récent (Adoptium) --------

    /// <summary>Version du jar de Paper installé, pour les mises à jour.</summary>
    public override string? VersionOf(string masterDir)
    {
        // The marker holds the label DownloadAsync builds, such as "Paper 1.21.4 (build 100)".
        // Null means no install has been recorded.
        var marker = Path.Combine(masterDir, "branerel-version.txt");
        return File.Exists(marker) ? File.ReadAllText(marker).Trim() : null;
    }

    public override async Task<bool> DownloadAsync(string masterDir, Job job, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(masterDir);
            job.Log("Recherche de la dernière version stable de Paper…");
            var build = await LatestPaperAsync(ct);
            var wanted = $"Paper {build.Version} (build {build.Build})";
            var jar = Path.Combine(masterDir, "server.jar");
            // The jar is fetched again when it is missing or the marker label differs. For
            // example, a marker for build 100 while the API reports build 101 triggers a new
            // download. The marker is only written after DownloadFileAsync returns, so a download
            // that throws leaves the old label and retries next time.
            if (!File.Exists(jar) || VersionOf(masterDir) != wanted)
            {
                await Downloads.DownloadFileAsync(build.Url, jar, job,
                    $"{wanted}, {build.Size / 1048576} Mo", build.Sha256, ct);
                ConfigEdit.WriteAtomic(Path.Combine(masterDir, "branerel-version.txt"), wanted);
            }
            else
            {
                job.Log(wanted + " est déjà la dernière version.");
            }

            // The Java check runs even when the jar is already current, so a deleted jre folder or
            // a changed major version is caught. The marker is compared as text against the major
            // number, for example "21".
            var java = await RequiredJavaAsync(build.Version, ct);   // une erreur de manifeste ne bloque rien
            var jreMarker = Path.Combine(masterDir, "branerel-java.txt");
            var javaExe = Path.Combine(masterDir, "jre", "bin", "java.exe");
            if (!File.Exists(javaExe) || !File.Exists(jreMarker)
                || File.ReadAllText(jreMarker).Trim() != java.ToString())
            {
                await InstallJavaAsync(masterDir, java, job, ct);
            }
            else
            {
                job.Log($"Java {java} déjà installé.");
            }
            return true;
        }
        catch (Exception ex) when (Downloads.IsDownloadError(ex))
        {
            // Only exceptions that Downloads.IsDownloadError accepts become a failed job and a
            // false result. Any other exception propagates to the caller.
            job.Finish(JobState.Failed, "download", Downloads.Explain(ex));
            return false;
        }
    }

    /// <summary>Le build stable le plus récent de Paper, par version de Minecraft.</summary>
    private static async Task<PaperBuild> LatestPaperAsync(CancellationToken ct)
    {
        var project = await Downloads.GetJsonAsync("https://fill.papermc.io/v3/projects/paper", ct);
        // "versions" is an object of groups, each holding an array of version strings. Take(6)
        // limits the per-version build requests to six. If none of those six has a stable latest
        // build, the method throws at the end.
        var versions = project.GetProperty("versions");
        // Versions principales seulement (1.21.11, pas 1.21.11-rc1), dans l'ordre de l'API.
        var candidates = versions.EnumerateObject()
            .SelectMany(group => group.Value.EnumerateArray().Select(v => v.GetString()!))
            .Where(v => !v.Contains('-'))
            .Take(6)
            .ToList();
        foreach (var version in candidates)
        {
            var build = await Downloads.GetJsonAsync(
                $"https://fill.papermc.io/v3/projects/paper/versions/{version}/builds/latest", ct);
            // Only the latest build of each version is checked. When it is not STABLE, the loop
            // moves on to the next version rather than looking at earlier builds.
            if (build.GetProperty("channel").GetString() != "STABLE") continue;
            var download = build.GetProperty("downloads").GetProperty("server:default");
            return new PaperBuild(version, build.GetProperty("id").GetInt32(),
                download.GetProperty("url").GetString()!,
                download.GetProperty("checksums").GetProperty("sha256").GetString()!,
                download.GetProperty("size").GetInt64());
        }
        throw new InvalidDataException("Aucune version stable de Paper n'est disponible pour le moment.");
    }

    /// <summary>Version majeure de Java exigée par une version de Minecraft ; 21 par défaut.</summary>
    private static async Task<int> RequiredJavaAsync(string version, CancellationToken ct)
    {
        try
        {
            var manifest = await Downloads.GetJsonAsync(
                "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json", ct);
            var entry = manifest.GetProperty("versions").EnumerateArray()
                .FirstOrDefault(v => v.GetProperty("id").GetString() == version);
            // FirstOrDefault on JsonElement returns a default element whose ValueKind is
            // Undefined, not null. That is why the kind is tested, and a version absent from the
            // manifest falls back to 21.
            if (entry.ValueKind != JsonValueKind.Object) return 21;
            var detail = await Downloads.GetJsonAsync(entry.GetProperty("url").GetString()!, ct);
            return detail.GetProperty("javaVersion").GetProperty("majorVersion").GetInt32();
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
            or KeyNotFoundException or InvalidOperationException)
        {
            // The filter covers failed requests, unparsable JSON, a missing property (GetProperty
            // throws KeyNotFoundException) and a value of the wrong kind
            // (InvalidOperationException). Each of these gives the default of 21.
            return 21;
        }
    }

    /// <summary>Télécharge (Eclipse Temurin, JRE) et installe le Java de cette version sous jre\.</summary>
    private static async Task InstallJavaAsync(string masterDir, int major, Job job, CancellationToken ct)
    {
        job.Log($"Recherche de Java {major} (Eclipse Temurin)…");
        var assets = await Downloads.GetJsonAsync(
            $"https://api.adoptium.net/v3/assets/latest/{major}/hotspot?architecture=x64&image_type=jre&os=windows", ct);
        // Takes the first asset whose package is a .zip. As with the manifest lookup, no match
        // leaves a default element, which the next check turns into an exception.
        var package = assets.EnumerateArray()
            .Select(a => a.GetProperty("binary").GetProperty("package"))
            .FirstOrDefault(p => p.GetProperty("name").GetString()!.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
        if (package.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException($"Java {major} n'est pas disponible au téléchargement.");

        var zip = Path.Combine(masterDir, "jre-download.zip");
        var fresh = Path.Combine(masterDir, "jre.new");   // l'installation est préparée à côté…
        try
        {
            await Downloads.DownloadFileAsync(package.GetProperty("link").GetString()!, zip, job,
                $"Java {major} ({package.GetProperty("size").GetInt64() / 1048576} Mo)",
                package.GetProperty("checksum").GetString()!, ct);
            job.Log("Installation de Java…");
            // Clears a jre.new left behind by an earlier run, so the extraction starts from an
            // empty folder.
            if (Directory.Exists(fresh)) Directory.Delete(fresh, true);
            await Task.Run(() => Downloads.ExtractZip(zip, fresh, true), ct);
            var jre = Path.Combine(masterDir, "jre");
            // The old JRE is deleted only after the new one has been downloaded and extracted. A
            // failure before this point leaves the previous Java usable.
            if (Directory.Exists(jre)) Directory.Delete(jre, true);
            Directory.Move(fresh, jre);                   // … puis remplacée d'un coup
            // The marker is written last. If the swap fails, a missing java.exe or a stale marker
            // makes the next DownloadAsync reinstall.
            ConfigEdit.WriteAtomic(Path.Combine(masterDir, "branerel-java.txt"), major.ToString());
        }
        finally
        {
            // Cleanup runs on success and on failure alike, and it ignores IOException so that a
            // locked leftover file does not hide the original error.
            try { File.Delete(zip); } catch (IOException) { }
            try { if (Directory.Exists(fresh)) Directory.Delete(fresh, true); } catch (IOException) { }
        }
    }

    // ---- lancement, configuration, arrêt, métriques ---------------------------------

    private static int MemoryMb(Instance i) => Math.Clamp(2048 + i.MaxPlayers * 64, 2048, 16384);

    public override IEnumerable<string> Arguments(Instance i, IReadOnlyList<ModLaunch> mods)
    {
        // MemoryMb is 2048 plus 64 per slot, clamped to the range 2048 to 16384. The default 20
        // slots give -Xmx3328M and -Xms1664M. At 500 slots the sum of 34048 is capped at 16384.
        yield return $"-Xms{MemoryMb(i) / 2}M";
        yield return $"-Xmx{MemoryMb(i)}M";
        yield return "-XX:+UseG1GC";
        yield return "-XX:+ParallelRefProcEnabled";
        yield return "-XX:MaxGCPauseMillis=200";
        yield return "-XX:+DisableExplicitGC";
        yield return "-Dfile.encoding=UTF-8";
        yield return "-jar";
        yield return "server.jar";
        yield return "--nogui";
    }

    /// <summary>Les réglages gérés par le panneau, dans server.properties.</summary>
    private static Dictionary<string, string> Managed(Instance i) => new()
    {
        ["server-port"] = i.GamePort.ToString(),
        ["server-ip"] = "",                        // toutes les interfaces
        ["motd"] = ConfigEdit.Safe(i.Hostname),
        ["max-players"] = i.MaxPlayers.ToString(),
        ["enable-rcon"] = "true",
        ["rcon.port"] = i.RconPort.ToString(),
        ["rcon.password"] = i.RconPassword,
        ["broadcast-rcon-to-ops"] = "false",
    };

    /// <summary>
    /// IniSet gets a null section because server.properties has no sections. eula.txt is rewritten
    /// with eula=true on every call.
    /// </summary>
    public override void ApplyConfig(Instance instance)
    {
        ConfigEdit.IniSet(Path.Combine(instance.Path, PropertiesFile), null, Managed(instance));
        ConfigEdit.WriteAtomic(Path.Combine(instance.Path, "eula.txt"),
            "# Accepté à la création de l'instance dans BRANEREL GamePanel (https://aka.ms/MinecraftEULA)\r\neula=true\r\n");
    }

    /// <summary>
    /// Each access builds a new array. bukkit.yml and paper-global.yml only exist after the first
    /// start, and paper-global.yml sits under config.
    /// </summary>
    public override IReadOnlyList<EditableFileDef> EditableFiles => new EditableFileDef[]
    {
        new(PropertiesFile, "instance.config", "Réglages du serveur (monde, mode de jeu, difficulté, liste blanche…). "
            + "Le nom affiché, les places, les ports et le mot de passe RCON sont remis à leur valeur du panneau à l'enregistrement."),
        new("ops.json", "instance.control",
            "Opérateurs (administrateurs) du serveur : format JSON d'origine du jeu."),
        new("whitelist.json", "instance.control",
            "Liste blanche : format JSON d'origine du jeu (la commande « whitelist add » en console est plus simple)."),
        new("banned-players.json", "instance.control",
            "Joueurs bannis : format JSON d'origine du jeu."),
        new("bukkit.yml", "instance.config",
            "Réglages Bukkit (apparitions, sauvegarde automatique…). Créé au premier démarrage."),
        new("paper-global.yml", "instance.config",
            "Réglages avancés de Paper. Créé au premier démarrage.", Path: @"config\paper-global.yml"),
    };

    /// <summary>
    /// Saving server.properties reapplies the Managed values, so any edit to those keys is
    /// replaced. Other files are returned unchanged.
    /// </summary>
    public override string TransformOnSave(Instance instance, string name, string content)
        => name == PropertiesFile ? ConfigEdit.IniSetText(content, null, Managed(instance)) : content;

    /// <summary>
    /// The result of save-all is ignored. Success depends only on the stop command getting a
    /// non-null RCon reply. The waits are 60 seconds and 20 seconds.
    /// </summary>
    protected override async Task<bool> RequestStopAsync(Instance instance, Process process)
    {
        // Sauvegarder d'abord le monde, puis arrêter.
        await SourceRcon.RunAsync(instance.RconPort, instance.RconPassword,
            "save-all flush", TimeSpan.FromSeconds(60));
        return await SourceRcon.RunAsync(instance.RconPort, instance.RconPassword,
            "stop", TimeSpan.FromSeconds(20)) is not null;
    }

    /// <summary>
    /// The message goes through ConfigEdit.Safe before being appended to the say command. A null
    /// reply counts as failure.
    /// </summary>
    public override async Task<bool> SayAsync(Instance instance, string message)
        => await SourceRcon.RunAsync(instance.RconPort, instance.RconPassword,
            "say " + ConfigEdit.Safe(message), TimeSpan.FromSeconds(8)) is not null;

    /// <summary>
    /// Parses the reply to the list command. "There are 3 of a max of 20 players online" gives
    /// groups 3 and 20.
    /// </summary>
    [GeneratedRegex(@"There are (\d+) of a max of (\d+) players online")]
    private static partial Regex PlayersPattern();

    public override async Task<PlayerCount?> QueryPlayersAsync(Instance instance)
    {
        var response = await SourceRcon.RunAsync(instance.RconPort, instance.RconPassword,
            "list", TimeSpan.FromSeconds(8));
        // A null RCon reply is reported as an unknown count, not as zero players.
        if (response is null) return null;
        var match = PlayersPattern().Match(response);
        // A reply that does not match the pattern is treated as an empty server with the
        // instance's configured slot count.
        return match.Success
            ? new PlayerCount(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value))
            : new PlayerCount(0, instance.MaxPlayers);
    }

    // ---- sauvegardes : le monde est un dossier sur disque ----------------------------

    protected override string? LogFolder => "logs";
    protected override string? LogPattern => "latest.log";
    /// <summary>
    /// These config files and the ConfigDirs folders below are the settings the base class works
    /// with for this game, alongside the world folders.
    /// </summary>
    protected override IReadOnlyList<string> ConfigFiles => new[]
    {
        PropertiesFile, "ops.json", "whitelist.json", "banned-players.json", "banned-ips.json", "bukkit.yml", "spigot.yml",
    };
    protected override IReadOnlyList<string> ConfigDirs => new[] { "config", "plugins" };
    /// <summary>
    /// These are the overworld, nether and end folders that Paper creates under the default level
    /// name "world".
    /// </summary>
    protected override IReadOnlyList<string> PersistenceDirs => new[] { "world", "world_nether", "world_the_end" };
}
