using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Jobs;
using BRANEREL.GamePanel.Updates;
using BRANEREL.Install;
using BRANEREL.Update;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;

namespace BRANEREL.Tests;

/// <summary>The built panel as a real process, the stand-ins of stubs/ on free loopback ports, one signed-in
/// admin and one DayZ instance made through the API (SteamCMD stand-in, master install, create).</summary>
public sealed class StandInServers : IAsyncLifetime
{
    /// <summary>
    /// Found by walking up from the test binary folder until the solution file appears, so the
    /// tests must run from a build output inside the repository.
    /// </summary>
    public static readonly string Repo = FindRepo();
    /// <summary>
    /// Every file of the run lives under this fresh temp folder, which DisposeAsync deletes.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("brn-standin-").FullName;
    /// <summary>
    /// Each started process with the merged text of its stdout and stderr, in start order.
    /// </summary>
    private readonly List<(Process P, StringBuilder Out)> _procs = [];
    /// <summary>
    /// Each port is requested separately from InstallerTests.FreePort and is bound later by the
    /// child process that receives it.
    /// </summary>
    private readonly int _port = InstallerTests.FreePort();
    public readonly int LicensePort = InstallerTests.FreePort(), UpdatePort = InstallerTests.FreePort(),
        SignedUpdatePort = InstallerTests.FreePort();
    /// <summary>
    /// Signs the test update manifest, and the publisher-key test hands its public half to an
    /// UpdateService.
    /// </summary>
    public readonly RSA Key = RSA.Create(2048);
    public HttpClient Http = null!;
    /// <summary>
    /// Id of the instance created in setup. It stays zero until then, which DisposeAsync uses to
    /// skip stopping it.
    /// </summary>
    public long InstanceId;
    public string InstanceDir => Path.Combine(Root, "servers", "Alpha");
    public string Data => Path.Combine(Root, "data");
    public StringBuilder LicenseLog => _procs[0].Out;

    private static string FindRepo()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "BRANEREL.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    /// <summary>
    /// Both streams are read asynchronously into one buffer. The handlers run on other threads, so
    /// appends lock the buffer, and readers such as the licence test lock the same object.
    /// </summary>
    private void Run(string file, string args, string dir)
    {
        var p = new Process { StartInfo = new ProcessStartInfo(file, args) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true } };
        var output = new StringBuilder();
        p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        _procs.Add((p, output));
    }

    private void StandIn(string name, int port, string extra = "") =>
        Run("python3", $"stubs/{name}/server.py --port {port} {extra}", Repo);

    public async Task InitializeAsync()
    {
        // An announced update signed with this test's own key, served by a second update stand-in.
        var signed = Directory.CreateDirectory(Path.Combine(Root, "signed")).FullName;
        var setup = Encoding.UTF8.GetBytes("installateur de test");
        File.WriteAllBytes(Path.Combine(signed, "setup.exe"), setup);
        // The manifest carries the size and lowercase hex SHA-256 of the setup bytes, and the
        // signature is computed over the version, size and hash together.
        var sha = Convert.ToHexStringLower(SHA256.HashData(setup));
        File.WriteAllText(Path.Combine(signed, "manifest.json"), JsonSerializer.Serialize(new
        {
            schema = 1, version = "1.0.1", url = "setup.exe", size = setup.Length, sha256 = sha,
            signature = UpdateSigning.Sign(Key, "1.0.1", setup.Length, sha),
        }));
        StandIn("licenseserver", LicensePort, $"--data {Root}/lic");
        StandIn("updateserver", UpdatePort);
        StandIn("updateserver", SignedUpdatePort, $"--dir {signed}");
        var steamApi = InstallerTests.FreePort();
        StandIn("steamwebapi", steamApi);
        foreach (var stub in new[] { "steamcmd", "gameserver" })
            foreach (var f in Directory.GetFiles(Path.Combine(Repo, "stubs", stub), "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(Root, "steam", Path.GetRelativePath(Path.Combine(Repo, "stubs"), f));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(f, to);
                File.SetUnixFileMode(to, File.GetUnixFileMode(f));
            }

        // The build configuration is taken from the test's own output path, as the segment after
        // bin: .../bin/Debug/net10.0/ gives Debug. That way the panel built with the same
        // configuration is started.
        var config = AppContext.BaseDirectory.Split(Path.DirectorySeparatorChar).SkipWhile(s => s != "bin").ElementAt(1);
        var dll = Path.Combine(Repo, "002_BRANERELGamePanel", "bin", config, "net10.0", "BRANEREL_GamePanel.dll");
        Run("dotnet", $"{dll} --Panel:DataDir={Data} --Panel:ServersRoot={Root}/servers --Panel:Port={_port} " +
            $"--Steam:WebApiUrl=http://127.0.0.1:{steamApi} --Panel:UsagePingDelaySeconds=15", Root);

        // The panel serves HTTPS with its own generated certificate, so certificate validation is
        // turned off for this client only.
        Http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
            { BaseAddress = new Uri($"https://127.0.0.1:{_port}"), Timeout = TimeSpan.FromSeconds(30) };
        Http.DefaultRequestHeaders.Add("X-BRANEREL", "1");
        // Connection errors count as "not up yet" while the process starts, for up to 60 s.
        await Until(async () =>
        {
            try { return (await Http.GetAsync("/api/health")).IsSuccessStatusCode; }
            catch (HttpRequestException) { return false; }
        }, 60, "le panneau démarre");
        // The token the panel wrote into its data folder is sent with the first admin's
        // credentials, and login with the same credentials follows on this client.
        var token = File.ReadAllText(Path.Combine(Data, "setup-token.txt")).Trim();
        await Call("POST", "/api/setup", new { token, username = "admin", password = "motdepasse-solide" });
        await Call("POST", "/api/auth/login", new { username = "admin", password = "motdepasse-solide" });
        // Before the first usage report (15 s after start): it goes to the stand-in.
        await Call("PUT", "/api/license/server", new { url = $"http://127.0.0.1:{LicensePort}" });

        await Call("PUT", "/api/steam/dir", new { path = Path.Combine(Root, "steam", "steamcmd") });
        await Call("PUT", "/api/steam/account", new { username = "panel-test", password = "panel-pass-1" });
        // The account test answers with jobId, while the install and create endpoints answer with
        // job.
        await Job((await Call("POST", "/api/steam/account/test", new { })).GetProperty("jobId").GetString()!);
        await Job((await Call("POST", "/api/games/dayz/master/install", new { })).GetProperty("job").GetString()!);
        var created = await Job((await Call("POST", "/api/instances", new
        {
            name = "Alpha", map = "dayzOffline.chernarusplus", maxPlayers = 10, hostname = "Alpha", joinPassword = "",
            path = InstanceDir, game = "dayz",
        })).GetProperty("job").GetString()!);
        // The create job's result is the new instance id as a string.
        InstanceId = long.Parse(created.GetProperty("result").GetString()!);
        // One player for the stand-in game server: announcements go out only when someone plays.
        File.WriteAllText(Path.Combine(InstanceDir, "stub_players.txt"), "Survivant\n");
    }

    public async Task DisposeAsync()
    {
        // The game servers outlive the panel by design: stopped first.
        try { if (InstanceId > 0) await Http.PostAsync($"/api/instances/{InstanceId}/stop?force=true", null); } catch (HttpRequestException) { }
        foreach (var (p, _) in Enumerable.Reverse(_procs))
        {
            try { p.Kill(entireProcessTree: true); p.WaitForExit(10_000); } catch (InvalidOperationException) { }
            p.Dispose();
        }
        Http.Dispose();
        // Pooled SQLite connections opened by Scalar could keep panel.db open, so the pools are
        // cleared before the folder is deleted.
        SqliteConnection.ClearAllPools();
        // A folder still in use is left behind rather than failing the run.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    /// <summary>
    /// expected defaults to 200 and is cast to HttpStatusCode for HttpCalls.Send.
    /// </summary>
    public Task<JsonElement> Call(string method, string url, object? body = null, int expected = 200) =>
        HttpCalls.Send(Http, method, url, body, (HttpStatusCode)expected);

    /// <summary>Waits for a job's end (90 s at most); it must have succeeded.</summary>
    public async Task<JsonElement> Job(string id)
    {
        JsonElement job = default;
        // The last polled state is kept in job, so the final body can be returned and printed
        // whole in the assertion message.
        await Until(async () => (job = await Call("GET", $"/api/jobs/{id}")).GetProperty("state").GetString() != "running", 90, "travail " + id);
        Assert.True(job.GetProperty("state").GetString() == "succeeded", job.ToString());
        return job;
    }

    public static Task Until(Func<Task<bool>> condition, int seconds, string what) =>
        HttpCalls.Until(condition, seconds, () => what);

    /// <summary>
    /// Polls a GET of url and tests the parsed body on each try.
    /// </summary>
    public Task Until(Func<JsonElement, bool> condition, string url, int seconds, string what) =>
        Until(async () => condition(await Call("GET", url)), seconds, what);

    public string GameLog()
    {
        var logs = Directory.GetFiles(Path.Combine(InstanceDir, "profiles"), "*.RPT");
        return string.Concat(logs.Select(f => { using var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); return new StreamReader(s).ReadToEnd(); }));
    }

    /// <summary>
    /// Opens its own connection to panel.db on each call, next to the running panel, for reads and
    /// direct edits. ExecuteScalar returns the first column of the first row, which is a long for
    /// COUNT(*).
    /// </summary>
    public object? Scalar(string sql)
    {
        using var c = new SqliteConnection($"Data Source={Path.Combine(Data, "panel.db")}");
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    /// <summary>Starts the instance unless it runs, and waits until it reports the stand-in's player.</summary>
    public async Task RunningWithPlayer(bool restart = false)
    {
        // With restart set, a running instance is stopped and then started. Without it, a running
        // instance is left alone. Either way the call waits up to 40 s for players to become the
        // number 1, which needs the stub_players.txt written in setup.
        var running = (await Call("GET", $"/api/instances/{InstanceId}")).GetProperty("status").GetProperty("state").GetString() == "running";
        if (running && restart) await Call("POST", $"/api/instances/{InstanceId}/stop");
        if (!running || restart) await Call("POST", $"/api/instances/{InstanceId}/start");
        await Until(i => i.GetProperty("status").GetProperty("players") is { ValueKind: JsonValueKind.Number } n && n.GetInt32() == 1,
            $"/api/instances/{InstanceId}", 40, "un joueur connecté");
    }
}

/// <summary>
/// Classes with the same collection name share an xUnit collection and so do not run in parallel
/// with each other. IClassFixture gives every test here the one StandInServers.
/// </summary>
[Collection("Game ports")]
public class ServerStandInTests(StandInServers panel) : IClassFixture<StandInServers>
{
    /// <summary>
    /// Base path of the shared instance in the API.
    /// </summary>
    private string I => $"/api/instances/{panel.InstanceId}";

    [Fact]
    public async Task Licence_is_refused_by_the_stand_in_and_the_usage_report_reaches_it()
    {
        var refused = await panel.Call("POST", "/api/license/activate", new { key = "ABCD-EFGH-J-KLM-NPQR-ST-U-VWXY" }, 400);
        Assert.Contains("Clé inconnue", refused.GetProperty("error").GetString());
        int Calls() { lock (panel.LicenseLog) return panel.LicenseLog.ToString().Split("/api/activate.php key=").Length; }
        var before = Calls();
        var malformed = await panel.Call("POST", "/api/license/activate", new { key = "ABCD-1234" }, 400);
        Assert.Contains("Format de clé invalide", malformed.GetProperty("error").GetString());
        Assert.Equal(before, Calls());
        // After the refused keys the licence is still Community, and deleting it leaves the
        // community state.
        var check = await panel.Call("POST", "/api/license/check");
        Assert.Equal("Community", check.GetProperty("license").GetProperty("current").GetProperty("edition").GetString());
        var removed = await panel.Call("DELETE", "/api/license");
        Assert.Equal("community", removed.GetProperty("license").GetProperty("license").GetProperty("state").GetString());
        // The usage report follows its own delay, so the test waits up to 30 s for pings.log and
        // then checks that it reports the Community edition.
        await StandInServers.Until(() => Task.FromResult(File.Exists(Path.Combine(panel.Root, "lic", "pings.log"))), 30, "signal d'usage");
        Assert.Contains("\"edition\": \"Community\"", File.ReadAllText(Path.Combine(panel.Root, "lic", "pings.log")));
    }

    [Fact]
    public async Task Unsigned_announcement_is_rejected_and_audited_then_none_is_up_to_date()
    {
        var url = $"http://127.0.0.1:{panel.UpdatePort}";
        await panel.Call("PUT", "/api/update/settings", new { mode = "notify", url = url + "/update.php" });
        var status = await panel.Call("POST", "/api/update/check");
        Assert.Contains("signature est invalide", status.GetProperty("lastError").GetString());
        Assert.Equal(JsonValueKind.Null, status.GetProperty("available").ValueKind);
        Assert.Equal(1L, panel.Scalar("SELECT COUNT(*) FROM audit_log WHERE action = 'update.rejected' AND detail LIKE '1.0.1 :%'"));
        // With nothing available, install answers 400.
        await panel.Call("POST", "/api/update/install", null, 400);
        await panel.Call("POST", "/api/update/dismiss", new { version = "1.0.1" });
        var settings = await panel.Call("PUT", "/api/update/settings", new { mode = "auto", windowStart = 2, windowEnd = 5, url = url + "/none/update.php" });
        Assert.Equal("auto", settings.GetProperty("mode").GetString());
        status = await panel.Call("POST", "/api/update/check");
        Assert.Equal(JsonValueKind.Null, status.GetProperty("lastError").ValueKind);
        Assert.Equal(JsonValueKind.Null, status.GetProperty("available").ValueKind);
    }

    [Fact]
    public async Task Signed_announcement_is_downloaded_and_checked_against_the_publisher_key()
    {
        // Builds an UpdateService directly over a separate TempPanel. It uses current version
        // 1.0.0 and the test key's public half as publisher key, so the signed 1.0.1 announcement
        // verifies.
        using var p = new TempPanel();
        var options = new UpdateOptions("1.0.0", false, panel.Key.ExportSubjectPublicKeyInfoPem());
        var service = new UpdateService(p.Settings, p.Paths, new UpdateClient(), new JobManager(), new AuditLog(p.Db),
            new NoLauncher(), options, NullLogger<UpdateService>.Instance);
        // SaveSettings returns null when the settings are accepted.
        Assert.Null(service.SaveSettings("notify", 3, 6, $"http://127.0.0.1:{panel.SignedUpdatePort}/update.php"));
        await service.CheckAsync(CancellationToken.None);
        Assert.Equal("1.0.1", service.Status().Available?.Version);
        // Dismissing marks the version as dismissed, yet an explicit install still starts.
        service.Dismiss("1.0.1");
        Assert.True(service.Status().Dismissed);

        var job = service.StartInstall(null, null);
        await StandInServers.Until(() => Task.FromResult(job.State != JobState.Running), 30, "téléchargement");
        // The job must end with result downloaded, and its log lines are printed on failure.
        // NoLauncher throws if the installer is ever launched.
        Assert.True(job.Result == "downloaded", string.Join("\n", job.Read(0).Lines));
    }

    [Fact]
    public async Task Workshop_items_download_deploy_and_update()
    {
        // A bare id adds one mod, and the response names it CF.
        var byId = await panel.Call("POST", "/api/workshop/mods", new { input = "1559212036" });
        Assert.Equal("CF", byId.GetProperty("result").GetProperty("added")[0].GetString());
        // A collection URL expands to four ids. With install set, it returns a job that downloads
        // them, after which every listed mod reports installed.
        var collection = await panel.Call("POST", "/api/workshop/mods",
            new { input = "https://steamcommunity.com/sharedfiles/filedetails/?id=3000000001", install = true });
        Assert.Equal(4, collection.GetProperty("result").GetProperty("ids").GetArrayLength());
        await panel.Job(collection.GetProperty("jobId").GetString()!);
        var mods = await panel.Call("GET", "/api/workshop/mods");
        Assert.All(mods.EnumerateArray(), m => Assert.True(m.GetProperty("isInstalled").GetBoolean()));

        // Assigns two mods, the second server-only. After the restart the first is deployed as an
        // @-named folder in the instance, and the second shows up as a -servermod argument in the
        // game log.
        await panel.Call("PUT", I + "/mods", new { mods = new[] { new { modId = 1559212036L, serverOnly = false }, new { modId = 1828439124L, serverOnly = true } } });
        await panel.RunningWithPlayer(restart: true);
        Assert.True(Directory.Exists(Path.Combine(panel.InstanceDir, "@CF")));
        Assert.Contains("-servermod: @VPPAdminTools", panel.GameLog(), StringComparison.OrdinalIgnoreCase);

        // A mod still assigned to an instance cannot be deleted: the answer is 409 and names the
        // instance. An unassigned mod from the collection is deleted with 204.
        var inUse = await panel.Call("DELETE", "/api/workshop/mods/1559212036", null, 409);
        Assert.Contains("Alpha", inUse.GetProperty("error").GetString());
        await panel.Call("DELETE", "/api/workshop/mods/2545327648", null, 204);

        // No automatic pass and no grace delay for the player on the stand-in server.
        await panel.Call("PUT", "/api/workshop/settings", new { autoUpdateMods = false, autoUpdateServer = false, checkMinutes = 60,
            restartRunning = true, graceSeconds = 0, notifySeconds = 10, modNotice = "Mise à jour : %MODS%", serverNotice = "Mise à jour" });
        // An older copy on disk than the stand-in's time_updated: the check finds the update.
        panel.Scalar("UPDATE mods SET installed_updated = 1 WHERE id = 1559212036");
        var check = await panel.Call("POST", "/api/workshop/check");
        Assert.Equal(1559212036, check.GetProperty("modUpdates")[0].GetProperty("id").GetInt64());
        await panel.Job((await panel.Call("POST", "/api/workshop/update", new { })).GetProperty("jobId").GetString()!);
        Assert.Equal(1735689600L, panel.Scalar("SELECT installed_updated FROM mods WHERE id = 1559212036"));

        // A server update refused for an untested Steam account gives the stopped server back.
        await panel.Call("PUT", "/api/steam/account", new { username = "guarded", password = "guard-pass-2" });
        // This update job is expected to fail, so its state is polled directly, because Job would
        // assert success. The instance must be running again afterwards.
        var refused = (await panel.Call("POST", "/api/workshop/update", new { server = true })).GetProperty("jobId").GetString();
        await panel.Until(j => j.GetProperty("state").GetString() == "failed", $"/api/jobs/{refused}", 60, "mise à jour refusée");
        Assert.Equal("running", (await panel.Call("GET", I)).GetProperty("status").GetProperty("state").GetString());
        // Restores the tested account, so later tests still find it valid.
        await panel.Call("PUT", "/api/steam/account", new { username = "panel-test", password = "panel-pass-1" });
        await panel.Job((await panel.Call("POST", "/api/steam/account/test", new { })).GetProperty("jobId").GetString()!);
    }

    [Fact]
    public async Task Backups_are_made_restored_transferred_and_deleted()
    {
        var folder = Path.Combine(panel.Root, "sauvegardes");
        await panel.Call("PUT", "/api/backups/settings", new { folder });
        await panel.RunningWithPlayer();
        // The backup is made while a player is on, with no warning delay. The job result is the
        // new backup id, which then appears in both the instance and the global lists.
        var made = await panel.Job((await panel.Call("POST", I + "/backups", new { label = "avant", warnSeconds = 0 })).GetProperty("job").GetString()!);
        var id = long.Parse(made.GetProperty("result").GetString()!);
        Assert.Contains((await panel.Call("GET", I + "/backups")).EnumerateArray(), b => b.GetProperty("id").GetInt64() == id);
        Assert.Contains((await panel.Call("GET", "/api/backups")).EnumerateArray(), b => b.GetProperty("id").GetInt64() == id);

        var zip = await panel.Http.GetByteArrayAsync($"/api/backups/{id}/download");
        // A request from byte 100 on must answer 206 with exactly the tail of the full download.
        // For example, a 1000-byte zip yields bytes 100 to 999.
        var ranged = new HttpRequestMessage(HttpMethod.Get, $"/api/backups/{id}/download");
        ranged.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(100, null);
        using (var rest = await panel.Http.SendAsync(ranged))
        {
            Assert.Equal(HttpStatusCode.PartialContent, rest.StatusCode);
            Assert.Equal(zip[100..], await rest.Content.ReadAsByteArrayAsync());
        }

        // Restores with scope config, then all. Each restore is preceded by making sure a player
        // is on, and each job log must show the in-game announcement and the restart. The 1-second
        // warning reaches the game log as a say -1 line.
        foreach (var scope in new[] { "config", "all" })
        {
            await panel.RunningWithPlayer();
            var job = await panel.Job((await panel.Call("POST", $"/api/backups/{id}/restore", new { scope, warnSeconds = 1 })).GetProperty("job").GetString()!);
            var lines = string.Join("\n", job.GetProperty("lines").EnumerateArray().Select(l => l.GetString()));
            Assert.Contains("annonce dans le jeu", lines);
            Assert.Contains("Serveur redémarré.", lines);
        }
        Assert.Contains("say -1 Sauvegarde du serveur dans 1 secondes", panel.GameLog());

        // Uploads the same zip in two chunks under one upload id: offset 0 with the first half,
        // then offset half with the rest, each declaring the total size. For a 1001-byte zip, half
        // is 500, so the chunks are bytes 0 to 499 and 500 to 1000. Only the last response reports
        // done, and its backup is of kind upload.
        const string upload = "0123456789abcdef01";
        JsonElement last = default;
        var half = zip.Length / 2;
        foreach (var offset in new[] { 0, half })
        {
            var request = new HttpRequestMessage(HttpMethod.Post, I + "/backups/upload")
                { Content = new ByteArrayContent(zip[offset..(offset == 0 ? half : zip.Length)]) };
            request.Headers.Add("X-Upload-Id", upload);
            request.Headers.Add("X-Upload-Total", zip.Length.ToString());
            request.Headers.Add("X-Upload-Offset", offset.ToString());
            using var response = await panel.Http.SendAsync(request);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            last = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
            Assert.Equal(offset != 0, last.GetProperty("done").GetBoolean());
        }
        Assert.Equal("upload", last.GetProperty("backup").GetProperty("kind").GetString());

        // Cloning into a second instance is refused by the community licence's one-instance limit.
        var clone = await panel.Call("POST", $"/api/backups/{id}/clone", new { name = "Beta", path = Path.Combine(panel.Root, "servers", "Beta") }, 400);
        Assert.Contains("limitée à 1 instance", clone.GetProperty("error").GetString());
        await panel.Call("DELETE", $"/api/backups/{id}", null, 204);
        Assert.DoesNotContain((await panel.Call("GET", "/api/backups")).EnumerateArray(), b => b.GetProperty("id").GetInt64() == id);
    }

    [Fact]
    public async Task Schedule_rules_are_kept_and_a_due_restart_warns_then_restarts()
    {
        // Two rules are created and the start rule is deleted, leaving one rule whose id is reused
        // for the restart.
        var rule = await panel.Call("POST", I + "/schedules", new { action = "stop", days = new[] { 1 }, times = new[] { "04:00" }, warnMinutes = new[] { 5 } });
        var spare = await panel.Call("POST", I + "/schedules", new { action = "start", days = new[] { 2 }, times = new[] { "05:00" }, warnMinutes = Array.Empty<int>() });
        await panel.Call("DELETE", $"{I}/schedules/{spare.GetProperty("id").GetInt64()}", null, 204);
        await panel.RunningWithPlayer();

        // Local time of the panel: the restart lands 15 to 75 s ahead, its 1-minute warning before it.
        var now = (await panel.Call("GET", I + "/schedules")).GetProperty("now").GetDateTime();
        // HH:mm drops the seconds, which is where the 15 to 75 s range comes from. If now is
        // 10:00:20, at is 10:01:35, so the run is set at 10:01, 40 s ahead.
        var at = now.AddSeconds(75);
        // DayOfWeek counts Sunday as 0. Adding 6, taking mod 7 and adding 1 gives ISO days from
        // Monday 1 to Sunday 7: Sunday 0 becomes 7 and Monday 1 stays 1.
        var day = ((int)at.DayOfWeek + 6) % 7 + 1;
        await panel.Call("PUT", $"{I}/schedules/{rule.GetProperty("id").GetInt64()}",
            new { action = "restart", days = new[] { day }, times = new[] { at.ToString("HH:mm") }, warnMinutes = new[] { 1 }, message = "Redémarrage planifié" });
        var rules = (await panel.Call("GET", I + "/schedules")).GetProperty("rules");
        Assert.Equal("restart", Assert.Single(rules.EnumerateArray()).GetProperty("action").GetString());

        // Waits up to 95 s for a done event. Events come newest first, so the latest three must
        // read done, stopping, announce.
        await panel.Until(s => s.GetProperty("events").EnumerateArray().Any(e => e.GetProperty("event").GetString() == "done"),
            I + "/schedules", 95, "redémarrage planifié");
        var events = (await panel.Call("GET", I + "/schedules")).GetProperty("events").EnumerateArray().Select(e => e.GetProperty("event").GetString());
        Assert.Equal(["done", "stopping", "announce"], events.Take(3));
        // The rule's message reached the game as a say -1 line, and the instance is running again.
        Assert.Contains("say -1 Redémarrage planifié", panel.GameLog());
        Assert.Equal("running", (await panel.Call("GET", I)).GetProperty("status").GetProperty("state").GetString());
    }

    [Fact]
    public async Task Ftp_server_and_accounts_are_refused_by_the_community_licence()
    {
        // Both the FTP server settings and FTP account creation answer 403 under the community
        // licence.
        await panel.Call("PUT", "/api/ftp", new { enabled = true, port = 2121, pasvStart = 50000, pasvEnd = 50010, publicHost = "" }, 403);
        await panel.Call("POST", I + "/ftp", new { username = "joueur", password = "motdepasse-ftp-1", readOnly = false }, 403);
    }

    /// <summary>
    /// Throws on any launch, so an update job fails if it tries to run the installer.
    /// </summary>
    private sealed class NoLauncher : IInstallerLauncher
    {
        public void Launch(string setupPath, string logPath) => throw new InvalidOperationException();
    }
}
