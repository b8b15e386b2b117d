/*
 * Starts the built panel as a real dotnet process, with fresh copies of the stub SteamCMD and
 * game-server folders, and drives it end to end over HTTPS. StandInPanel is a class fixture.
 * InitializeAsync picks a free loopback port, launches the panel with its data and servers folders
 * inside a temporary root, and waits for the health endpoint and the setup token. It then
 * completes first-run setup, so the shared HttpClient carries the admin's session, and points the
 * panel at the copied SteamCMD folder. StandInJobsTests reuses that one signed-in client, follows
 * background jobs through /api/jobs, and polls instance status until the servers report players.
 * DisposeAsync kills the panel's process tree and deletes the root.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

using static BRANEREL.Tests.HttpCalls;

namespace BRANEREL.Tests;

/// <summary>
/// The built panel started as a real process (as the README does), with a temporary copy of the
/// SteamCMD and game-server stand-ins (stubs/steamcmd, stubs/gameserver side by side).
/// </summary>
public sealed class StandInPanel : IAsyncLifetime
{
    /// <summary>
    /// Each fixture gets its own root folder; Servers and SteamCmd are derived from it on every
    /// read.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("branerel-standin-").FullName;
    public string Servers => Path.Combine(Root, "servers");
    public string SteamCmd => Path.Combine(Root, "stubs", "steamcmd");
    public HttpClient Client { get; private set; } = null!;
    private Process? _panel;
    private readonly StringBuilder _output = new();

    public async Task InitializeAsync()
    {
        // tests/BRANEREL.Tests/bin/<Configuration>/net10.0 → the repository and the configuration
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // Goes five levels up from net10.0: configuration, bin, BRANEREL.Tests, tests, then the
        // repository root. bin.Parent.Name then selects the panel build of the same configuration.
        var repo = bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var panelDll = Path.Combine(repo, "002_BRANERELGamePanel", "bin", bin.Parent!.Name, "net10.0", "BRANEREL_GamePanel.dll");
        // Copies both stub folders into the root, so the tests never write into the repository's
        // copies. File.Copy does not overwrite, and the fresh root has no files to collide with.
        foreach (var stub in new[] { "steamcmd", "gameserver" })
            CopyDir(Path.Combine(repo, "stubs", stub), Path.Combine(Root, "stubs", stub));
        // No remembered Steam sign-in from an earlier run of the stand-in
        if (Directory.Exists(Path.Combine(SteamCmd, "config"))) Directory.Delete(Path.Combine(SteamCmd, "config"), true);

        // Port 0 makes the OS pick a free loopback port. The listener is stopped at once so the
        // panel can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Output and errors are redirected into a buffer, so a startup timeout can show what the
        // panel printed.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { panelDll, $"--Panel:DataDir={Path.Combine(Root, "data")}", $"--Panel:ServersRoot={Servers}", $"--Panel:Port={port}" })
            start.ArgumentList.Add(a);
        _panel = Process.Start(start)!;
        // The output handlers run on other threads, so each append takes the same lock that Output
        // uses when reading the buffer.
        _panel.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _panel.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _panel.BeginOutputReadLine();
        _panel.BeginErrorReadLine();

        // The certificate callback accepts whatever certificate the panel's HTTPS endpoint
        // presents. The cookie container keeps the session cookie from first-run setup for every
        // later request.
        Client = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true,
            CookieContainer = new CookieContainer()
        }) { BaseAddress = new Uri($"https://localhost:{port}"), Timeout = TimeSpan.FromSeconds(30) };
        Client.DefaultRequestHeaders.Add("X-BRANEREL", "1");
        var token = Path.Combine(Root, "data", "setup-token.txt");
        // Ready means both that the setup token file exists and that /api/health succeeds. A
        // refused connection while the panel is still starting counts as not ready, and the
        // captured output goes to Until for its failure message.
        await Until(async () =>
        {
            try { return File.Exists(token) && (await Client.GetAsync("/api/health")).IsSuccessStatusCode; }
            catch (HttpRequestException) { return false; }
        }, 60, () => Output);
        // The first-run setup signs the admin in: one sign-in for the whole class.
        var setup = await Client.PostAsJsonAsync("/api/setup",
            new { token = File.ReadAllText(token).Trim(), username = "admin", password = "motdepasse-solide" });
        Assert.Equal(HttpStatusCode.OK, setup.StatusCode);
        await Send(Client, "PUT", "/api/steam/dir", new { path = SteamCmd });
    }

    /// <summary>
    /// Snapshot of everything the panel has printed so far, read under the same lock the output
    /// handlers use.
    /// </summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>
    /// Recreates the folder tree under the target, creating each file's directory before copying
    /// the file into it.
    /// </summary>
    private static void CopyDir(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    /// <summary>
    /// Waits at most ten seconds for the panel to exit. An IOException on delete, which a file
    /// still held open can cause, is swallowed and leaves the temporary folder behind.
    /// </summary>
    public Task DisposeAsync()
    {
        // The game servers are the panel's children: they go with it.
        if (_panel is { HasExited: false }) _panel.Kill(entireProcessTree: true);
        _panel?.WaitForExit(10_000);
        Client.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
        return Task.CompletedTask;
    }
}

// Its game servers take ports from the same allocator as GamesTests: not run side by side.
[Collection("Game ports")]
public class StandInJobsTests(StandInPanel panel) : IClassFixture<StandInPanel>
{
    /// <summary>
    /// Every test shares the fixture's single signed-in client, so session state carries over
    /// between tests.
    /// </summary>
    private HttpClient C => panel.Client;

    private Task<JsonElement> Get(string url) => Send(C, "GET", url);

    /// <summary>Follows a job to its end; returns its last report.</summary>
    private async Task<JsonElement> Job(JsonElement started, string expected = "succeeded")
    {
        // Start responses name the job either under "job" or under "jobId"; both forms are
        // accepted.
        var id = (started.TryGetProperty("job", out var j) ? j : started.GetProperty("jobId")).GetString();
        JsonElement job = default;
        // Polls the job until its state is neither running nor queued, keeping the latest report
        // in job for the checks that follow.
        await Until(async () => (job = await Get($"/api/jobs/{id}")).GetProperty("state").GetString() is not ("running" or "queued"), 30);
        // The whole job report is the failure message, so an unexpected end state shows the job's
        // output.
        Assert.True(expected == job.GetProperty("state").GetString(), job.ToString());
        return job;
    }

    /// <summary>
    /// Saves the Steam account first, then runs the panel's login-test job. A null guardCode is
    /// sent as JSON null.
    /// </summary>
    private async Task<JsonElement> SteamTest(string user, string password, string? guardCode = null, string expected = "succeeded")
    {
        await Send(C, "PUT", "/api/steam/account", new { username = user, password });
        return await Job(await Send(C, "POST", "/api/steam/account/test", new { guardCode }), expected);
    }

    private async Task<JsonElement> Status(long id) => (await Get($"/api/instances/{id}")).GetProperty("status");

    /// <summary>
    /// Waits until the instance is running and reports players as a number, then checks the counts.
    /// Example: stub_players.txt with Alice and Bob on an instance set to 20 players gives 2 and
    /// 20.
    /// </summary>
    private async Task<JsonElement> WaitRunning(long id, int players, int maxPlayers)
    {
        JsonElement s = default;
        await Until(async () => (s = await Status(id)).GetProperty("state").GetString() == "running"
            && s.GetProperty("players").ValueKind == JsonValueKind.Number, 40, () => s.ToString());
        Assert.Equal(players, s.GetProperty("players").GetInt32());
        Assert.Equal(maxPlayers, s.GetProperty("maxPlayers").GetInt32());
        return s;
    }

    /// <summary>
    /// Instance creation runs as a job, and the job's result string holds the new instance id.
    /// </summary>
    private async Task<long> Create(object request)
    {
        var job = await Job(await Send(C, "POST", "/api/instances", request));
        return long.Parse(job.GetProperty("result").GetString()!);
    }

    /// <summary>
    /// Single throws if the game id is missing from /api/games or listed twice.
    /// </summary>
    private async Task<JsonElement> Master(string game) =>
        (await Get("/api/games")).EnumerateArray().Single(g => g.GetProperty("id").GetString() == game).GetProperty("master");

    [Fact]
    public async Task SteamLoginTestFailsOnWrongPasswordAndAsksForThenAcceptsTheGuardCode()
    {
        // Wrong password: the job fails with result "password". The "guarded" account then fails
        // with result "guard" until the same call is repeated with a guard code.
        var wrong = await SteamTest("panel-test", "mauvais", expected: "failed");
        Assert.Equal("password", wrong.GetProperty("result").GetString());

        var guard = await SteamTest("guarded", "guard-pass-2", expected: "failed");
        Assert.Equal("guard", guard.GetProperty("result").GetString());
        Assert.Contains("Steam Guard", guard.GetProperty("message").GetString());
        await SteamTest("guarded", "guard-pass-2", guardCode: "K7QF2");
        var steam = await Get("/api/steam/");
        Assert.True(steam.GetProperty("installed").GetBoolean());
        Assert.Equal(JsonValueKind.String, steam.GetProperty("account").GetProperty("verifiedAt").ValueKind);
    }

    [Fact]
    public async Task DayzMasterInstanceLifecycleConfigAndDelete()
    {
        // Verifies a working Steam account before the DayZ master install that depends on it.
        await SteamTest("panel-test", "panel-pass-1");
        Assert.Contains((await Get("/api/games")).EnumerateArray(), g => g.GetProperty("id").GetString() == "tf2");
        // The install job must report progress above zero and echo progress lines. The master's
        // build id is then read back from /api/games.
        var install = await Job(await Send(C, "POST", "/api/games/dayz/master/install", new { }));
        Assert.True(install.GetProperty("progress").GetDouble() > 0);
        Assert.Contains(install.GetProperty("lines").EnumerateArray(), l => l.GetString()!.Contains("progress:"));
        Assert.Equal("17852031", (await Master("dayz")).GetProperty("buildId").GetString());

        // Creation, list with its ports, detail, settings
        var id = await Create(new { name = "Test DayZ", map = "dayzOffline.chernarusplus", maxPlayers = 10, hostname = "Mon serveur", joinPassword = "", path = "", game = "dayz" });
        var listed = (await Get("/api/instances")).EnumerateArray().Single(i => i.GetProperty("id").GetInt64() == id);
        Assert.True(listed.GetProperty("gamePort").GetInt32() > 0 && listed.GetProperty("queryPort").GetInt32() > 0);
        var path = (await Get($"/api/instances/{id}")).GetProperty("path").GetString()!;
        // The PATCH is checked in serverDZ.cfg on disk, not only in the API response.
        var updated = await Send(C, "PATCH", $"/api/instances/{id}", new { name = "DayZ Renomme", maxPlayers = 20, joinPassword = "entrer123", adminPassword = "admin456" });
        Assert.Equal("DayZ Renomme", updated.GetProperty("instance").GetProperty("name").GetString());
        var cfgPath = Path.Combine(path, "serverDZ.cfg");
        Assert.Contains("password = \"entrer123\";", File.ReadAllText(cfgPath));
        Assert.Contains("maxPlayers = 20;", File.ReadAllText(cfgPath));
        // A second DayZ instance is refused with 400 while the first one exists.
        var refused = await Send(C, "POST", "/api/instances", new { name = "Deux", map = "dayzOffline.chernarusplus", maxPlayers = 10, hostname = "x", joinPassword = "", path = "", game = "dayz" }, HttpStatusCode.BadRequest);
        Assert.Contains("Community", refused.GetProperty("error").GetString());

        // Start (players from A2S), restart, graceful stop over BattlEye RCon
        File.WriteAllText(Path.Combine(path, "stub_players.txt"), "Alice\nBob\n");
        await Send(C, "POST", $"/api/instances/{id}/start");
        var first = (await WaitRunning(id, 2, 20)).GetProperty("pid").GetInt32();
        await Send(C, "POST", $"/api/instances/{id}/restart");
        // A restart must produce a new process id.
        Assert.NotEqual(first, (await WaitRunning(id, 2, 20)).GetProperty("pid").GetInt32());
        Assert.Equal("stopped", (await Send(C, "POST", $"/api/instances/{id}/stop")).GetProperty("state").GetString());
        var logs = await Get($"/api/instances/{id}/logs");
        // The stop is graceful: the instance log must show #shutdown.
        Assert.Contains(logs.GetProperty("lines").EnumerateArray(), l => l.GetString()!.Contains("#shutdown"));

        // Killed from outside: the supervisor starts it again (auto-restart is on by default)
        await Send(C, "POST", $"/api/instances/{id}/start");
        var killed = (await WaitRunning(id, 2, 20)).GetProperty("pid").GetInt32();
        // Kills the server process directly. The wait then needs both at least one counted restart
        // and the state back at running.
        Process.GetProcessById(killed).Kill();
        await Until(async () => (await Status(id)) is var s && s.GetProperty("restarts").GetInt32() >= 1
            && s.GetProperty("state").GetString() == "running", 30);
        await Send(C, "POST", $"/api/instances/{id}/stop");

        // Config files, whitelist toggle, maps, sync from the master
        var cfg = await Get($"/api/instances/{id}/files/serverDZ.cfg");
        // Edits serverDZ.cfg through the files API and confirms the change reached the file on
        // disk.
        var content = cfg.GetProperty("content").GetString()!.Replace("forceSameBuild = 1;", "forceSameBuild = 0;");
        await Send(C, "PUT", $"/api/instances/{id}/files/serverDZ.cfg", new { content });
        Assert.Contains("forceSameBuild = 0;", File.ReadAllText(cfgPath));
        // Saving whitelist.txt with whitelistEnabled also switches enableWhitelist in
        // serverDZ.cfg.
        var white = await Send(C, "PUT", $"/api/instances/{id}/files/whitelist.txt", new { content = "76561198000000001\n", whitelistEnabled = true });
        Assert.True(white.GetProperty("whitelistEnabled").GetBoolean());
        Assert.Contains("enableWhitelist = 1;", File.ReadAllText(cfgPath));
        Assert.Equal(["dayzOffline.chernarusplus", "dayzOffline.enoch"],
            (await Get($"/api/instances/{id}/maps")).EnumerateArray().Select(m => m.GetProperty("id").GetString()));
        // A sync from the master must restore the deleted key file while keeping the earlier
        // forceSameBuild edit.
        File.Delete(Path.Combine(path, "keys", "dayz.bikey"));
        await Job(await Send(C, "POST", $"/api/instances/{id}/sync"));
        Assert.True(File.Exists(Path.Combine(path, "keys", "dayz.bikey")));
        Assert.Contains("forceSameBuild = 0;", File.ReadAllText(cfgPath));

        // Delete: files kept, then a second instance deleted with its files
        await Send(C, "DELETE", $"/api/instances/{id}?deleteFiles=false", expected: HttpStatusCode.NoContent);
        Assert.True(File.Exists(cfgPath));
        var second = await Create(new { name = "Second DayZ", map = "dayzOffline.enoch", maxPlayers = 10, hostname = "x", joinPassword = "", path = "", game = "dayz" });
        var secondPath = (await Get($"/api/instances/{second}")).GetProperty("path").GetString()!;
        await Send(C, "DELETE", $"/api/instances/{second}?deleteFiles=true", expected: HttpStatusCode.NoContent);
        Assert.False(Directory.Exists(secondPath));
        Assert.Equal(0, (await Get("/api/instances")).GetArrayLength());

        // The Source game (anonymous download): create, start, stop over Source RCon
        await Job(await Send(C, "POST", "/api/games/tf2/master/install", new { }));
        var tf2 = await Create(new { name = "Test TF2", map = "cp_badlands", maxPlayers = 12, hostname = "TF", joinPassword = "", path = "", game = "tf2" });
        var tf2Path = (await Get($"/api/instances/{tf2}")).GetProperty("path").GetString()!;
        File.WriteAllText(Path.Combine(tf2Path, "stub_players.txt"), "Carol\n");
        await Send(C, "POST", $"/api/instances/{tf2}/start");
        await WaitRunning(tf2, 1, 12);
        Assert.Equal("stopped", (await Send(C, "POST", $"/api/instances/{tf2}/stop")).GetProperty("state").GetString());
        // The stop must have reached the server as an RCon quit, recorded in its console log.
        Assert.Contains("RCon: quit", File.ReadAllText(Path.Combine(tf2Path, "tf", "console.log")));
        await Send(C, "DELETE", $"/api/instances/{tf2}", expected: HttpStatusCode.NoContent);
    }
}
