/*
 * Runs the real app in-process through WebApplicationFactory, with its data and servers folders in
 * a temporary root and the Production environment. The tests drive the HTTP API with
 * HttpCalls.Send, and the factory's client keeps the cookies from one call for the next. Most
 * tests sign in through first-run setup, using the token the panel wrote to its data folder. They
 * cover setup and sign-in, TOTP two-factor with recovery codes, and users, roles, brand, licence
 * and host status. They also cover settings and the folder browser, Steam and Workshop with a
 * background job followed to its end, and 401 answers without a session.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BRANEREL.GamePanel.Auth;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

using static BRANEREL.Tests.HttpCalls;

namespace BRANEREL.Tests;

/// <summary>The panel as Program.cs builds it, with its data in a temporary folder.</summary>
internal sealed class PanelFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// The root is created when the factory is built and deleted in Dispose.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("branerel-panel-").FullName;
    public string DataDir => Path.Combine(Root, "data");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // These settings override the app's configuration, so the panel's data and game servers
        // stay inside Root.
        builder.UseSetting("Panel:DataDir", DataDir);
        builder.UseSetting("Panel:ServersRoot", Path.Combine(Root, "servers"));
        // Program.cs puts the content root beside the binaries and serves the embedded page outside Development.
        builder.UseContentRoot(AppContext.BaseDirectory);
        builder.UseEnvironment("Production");
    }

    public HttpClient Client()
    {
        var client = CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost") });
        client.DefaultRequestHeaders.Add("X-BRANEREL", "1");
        return client;
    }

    public const string Password = "motdepasse-solide";

    /// <summary>First-run setup with the token from the data folder: the client is signed in as admin.</summary>
    public async Task<HttpClient> AdminAsync()
    {
        var client = Client();
        // Client() has already started the server, which has written this file; Trim drops the
        // trailing newline.
        var token = File.ReadAllText(Path.Combine(DataDir, "setup-token.txt")).Trim();
        var setup = await client.PostAsJsonAsync("/api/setup", new { token, username = "admin", password = Password });
        Assert.Equal(HttpStatusCode.OK, setup.StatusCode);
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // An IOException is ignored, so a file that is still held open does not fail the test
        // during cleanup.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

public class PanelEndpointsTests
{
    private const string FactoryPassword = PanelFactory.Password;

    private static Task<JsonElement> Get(HttpClient c, string url, HttpStatusCode expected = HttpStatusCode.OK) =>
        Send(c, "GET", url, null, expected);

    [Fact]
    public async Task FirstRunSetupSignInAndPasswordChange()
    {
        using var panel = new PanelFactory();
        var c = panel.Client();
        Assert.Equal(BRANEREL.GamePanel.Api.SystemEndpoints.Version, (await Get(c, "/api/health")).GetProperty("version").GetString());
        var page = await c.GetAsync("/");
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        Assert.Contains("BRANEREL GamePanel", await page.Content.ReadAsStringAsync());
        // Before setup, setup is reported as pending.
        Assert.True((await Get(c, "/api/setup/status")).GetProperty("pending").GetBoolean());

        // A wrong token is refused with 403 and creates no admin, so the real token still works on
        // the next call.
        await Send(c, "POST", "/api/setup", new { token = "faux", username = "admin", password = FactoryPassword }, HttpStatusCode.Forbidden);
        var token = File.ReadAllText(Path.Combine(panel.DataDir, "setup-token.txt")).Trim();
        await Send(c, "POST", "/api/setup", new { token, username = "admin", password = FactoryPassword });
        Assert.Equal("admin", (await Get(c, "/api/auth/me")).GetProperty("username").GetString());
        Assert.False((await Get(c, "/api/setup/status")).GetProperty("pending").GetBoolean());

        await Send(c, "POST", "/api/auth/logout", null, HttpStatusCode.NoContent);
        await Get(c, "/api/auth/me", HttpStatusCode.Unauthorized);
        await Send(c, "POST", "/api/auth/login", new { username = "admin", password = "mauvais-mot-de-passe" }, HttpStatusCode.Unauthorized);
        await Send(c, "POST", "/api/auth/login", new { username = "admin", password = FactoryPassword });
        // The "@new" prefix is needed because "new" is a C# keyword. A successful change answers
        // 204 and keeps the session.
        await Send(c, "POST", "/api/account/password", new { current = FactoryPassword, @new = "nouveau-mot-de-passe" }, HttpStatusCode.NoContent);
        await Get(c, "/api/auth/me");
        var users = (UserStore)panel.Services.GetService(typeof(UserStore))!;
        // UserStore is taken from the app's services, so the stored hash is checked directly, not
        // only through sign-in.
        Assert.True(BRANEREL.GamePanel.Api.AuthEndpoints.CheckPassword(users.FindByUsername("admin"), "nouveau-mot-de-passe"));
    }

    [Fact]
    public async Task TwoFactorSignInWithTotpAndRecoveryCodes()
    {
        using var panel = new PanelFactory();
        var c = await panel.AdminAsync();
        var setup = await Send(c, "POST", "/api/account/2fa/setup", null);
        // The secret comes back as Base32 text and is decoded to the raw bytes that Totp.Compute
        // takes.
        var secret = Base32(setup.GetProperty("secret").GetString()!);
        // The current time step is the Unix time in seconds divided by the TOTP period.
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / Totp.PeriodSeconds;
        // The previous step's code is accepted when enabling two-factor. That leaves the current
        // step's code unused for the first two-factor sign-in below.
        var codes = (await Send(c, "POST", "/api/account/2fa/enable", new { code = Totp.Compute(secret, step - 1) }))
            .GetProperty("recoveryCodes").EnumerateArray().Select(e => e.GetString()!).ToList();
        Assert.True((await Get(c, "/api/account/2fa")).GetProperty("enabled").GetBoolean());

        // After logging out, the password step alone returns a challenge but no session, so
        // /api/auth/me answers 401 until the second step.
        async Task<string> PasswordStep()
        {
            await Send(c, "POST", "/api/auth/logout", null, HttpStatusCode.NoContent);
            var login = await Send(c, "POST", "/api/auth/login", new { username = "admin", password = FactoryPassword });
            Assert.True(login.GetProperty("twoFactor").GetBoolean());
            await Get(c, "/api/auth/me", HttpStatusCode.Unauthorized);
            return login.GetProperty("challenge").GetString()!;
        }
        await Send(c, "POST", "/api/auth/login/2fa", new { challenge = await PasswordStep(), code = Totp.Compute(secret, step) });
        await Send(c, "POST", "/api/auth/login/2fa", new { challenge = await PasswordStep(), code = codes[0] });
        await Get(c, "/api/auth/me");
        // A recovery code works once.
        await Send(c, "POST", "/api/account/2fa/disable", new { password = FactoryPassword, code = codes[0] }, HttpStatusCode.BadRequest);
        await Send(c, "POST", "/api/account/2fa/disable", new { password = FactoryPassword, code = codes[1] }, HttpStatusCode.NoContent);
        Assert.False((await Get(c, "/api/account/2fa")).GetProperty("enabled").GetBoolean());
    }

    /// <summary>
    /// Base32 decoding: spaces are removed, each character becomes its 5-bit index in the alphabet,
    /// and the bits are cut into bytes of 8. Leftover bits are dropped. For example, 32 characters
    /// give 160 bits, which is 20 bytes.
    /// </summary>
    private static byte[] Base32(string text)
    {
        var bits = string.Concat(text.Replace(" ", "").Select(ch =>
            Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(ch), 2).PadLeft(5, '0')));
        return Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
    }

    [Fact]
    public async Task UsersRolesBrandLicenceAndSystemStatus()
    {
        using var panel = new PanelFactory();
        var c = await panel.AdminAsync();
        var users = await Get(c, "/api/users");
        // The user limit reported here is 1, and the admin already uses it, so creating a second
        // user below is refused with 400.
        Assert.Equal(1, users.GetProperty("limit").GetInt32());
        Assert.Single(users.GetProperty("items").EnumerateArray());
        var refused = await Send(c, "POST", "/api/users", new { username = "second", password = FactoryPassword, roleId = 4 }, HttpStatusCode.BadRequest);
        Assert.Contains("limitée à 1", refused.GetProperty("error").GetString());

        var roles = await Get(c, "/api/roles");
        // Role 1 is the admin role.
        Assert.Contains(roles.GetProperty("roles").EnumerateArray(), r => r.GetProperty("id").GetInt64() == 1 && r.GetProperty("isAdmin").GetBoolean());
        var role = await Send(c, "POST", "/api/roles", new { name = "Modérateurs", permissions = new[] { "panel.workshop" } });
        var id = role.GetProperty("id").GetInt64();
        var updated = await Send(c, "PUT", $"/api/roles/{id}", new { name = "Modérateurs", permissions = new[] { "panel.steam", "instance.control" } });
        // "instance.view" comes back although it was not sent: the server adds it alongside
        // "instance.control" and returns the permissions in this order.
        Assert.Equal(["panel.steam", "instance.view", "instance.control"], updated.GetProperty("permissions").EnumerateArray().Select(p => p.GetString()));
        await Send(c, "DELETE", $"/api/roles/{id}", null, HttpStatusCode.NoContent);
        // Role 1 cannot be renamed or stripped of its permissions (400), and it cannot be deleted
        // (409).
        await Send(c, "PUT", "/api/roles/1", new { name = "Chef", permissions = Array.Empty<string>() }, HttpStatusCode.BadRequest);
        await Send(c, "DELETE", "/api/roles/1", null, HttpStatusCode.Conflict);

        Assert.Equal("BRANEREL GamePanel", (await Get(c, "/api/brand")).GetProperty("name").GetString());
        // Without a licence the brand name cannot be changed (400), but resetting the brand
        // settings still succeeds.
        Assert.False((await Get(c, "/api/brand/settings")).GetProperty("licensed").GetBoolean());
        await Send(c, "PUT", "/api/brand/settings", new { name = "Mon panneau" }, HttpStatusCode.BadRequest);
        await Send(c, "DELETE", "/api/brand/settings", null);

        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/api/license")).StatusCode);
        var host = (await Get(c, "/api/system/status")).GetProperty("host");
        Assert.True(host.GetProperty("memory").GetProperty("total").GetUInt64() > 0);
        Assert.True(host.GetProperty("memory").GetProperty("used").GetUInt64() > 0);
        Assert.InRange(host.GetProperty("cpuPercent").GetDouble(), 0, 100);
    }

    [Fact]
    public async Task SettingsAndFolderBrowser()
    {
        using var panel = new PanelFactory();
        var c = await panel.AdminAsync();
        // The servers root reported here is the one the factory configured.
        Assert.Equal(Path.Combine(panel.Root, "servers"), (await Get(c, "/api/settings")).GetProperty("serversRoot").GetString());
        var servers = Path.Combine(panel.Root, "mes-serveurs");
        Assert.Equal(servers, (await Send(c, "PUT", "/api/settings", new { serversRoot = servers })).GetProperty("serversRoot").GetString());
        await Send(c, "PUT", "/api/settings", new { serversRoot = "relatif" }, HttpStatusCode.BadRequest);

        var drives = await Get(c, "/api/folders");
        // With no path given, the listing returns drives and no folders, and the drive holding
        // Root is among them.
        Assert.Contains(drives.GetProperty("drives").EnumerateArray(), d => d.GetProperty("path").GetString() == Path.GetPathRoot(panel.Root));
        Assert.Empty(drives.GetProperty("folders").EnumerateArray());

        var made = await Send(c, "POST", "/api/folders", new { parent = panel.Root, name = "Neuf" });
        Assert.True(Directory.Exists(made.GetProperty("path").GetString()));
        // Creating the same name again gives 409, a name containing ".." gives 400, and a missing
        // parent gives 404.
        await Send(c, "POST", "/api/folders", new { parent = panel.Root, name = "Neuf" }, HttpStatusCode.Conflict);
        await Send(c, "POST", "/api/folders", new { parent = panel.Root, name = "../evasion" }, HttpStatusCode.BadRequest);
        await Send(c, "POST", "/api/folders", new { parent = Path.Combine(panel.Root, "absent"), name = "x" }, HttpStatusCode.NotFound);

        var listed = await Get(c, "/api/folders?path=" + Uri.EscapeDataString(panel.Root));
        Assert.Equal(Path.GetDirectoryName(panel.Root), listed.GetProperty("parent").GetString());
        Assert.Contains(listed.GetProperty("folders").EnumerateArray(), f => f.GetProperty("name").GetString() == "Neuf");
        Assert.False(listed.GetProperty("truncated").GetBoolean());

        var many = Path.Combine(panel.Root, "beaucoup");
        // The loop runs from 0 to 500 inclusive, creating 501 folders. The listing returns 500 of
        // them and marks itself as truncated.
        for (var i = 0; i <= 500; i++) Directory.CreateDirectory(Path.Combine(many, "d" + i));
        var capped = await Get(c, "/api/folders?path=" + Uri.EscapeDataString(many));
        Assert.True(capped.GetProperty("truncated").GetBoolean());
        Assert.Equal(500, capped.GetProperty("folders").GetArrayLength());
        await Get(c, "/api/folders?path=" + Uri.EscapeDataString(Path.Combine(panel.Root, "absent")), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task SteamWorkshopAndAJobFollowedToItsEnd()
    {
        using var panel = new PanelFactory();
        var c = await panel.AdminAsync();
        var steam = await Get(c, "/api/steam");
        Assert.False(steam.GetProperty("installed").GetBoolean());
        Assert.True(steam.GetProperty("isDefaultDir").GetBoolean());
        // "/" is refused as the SteamCMD folder.
        await Send(c, "PUT", "/api/steam/dir", new { path = "/" }, HttpStatusCode.BadRequest);
        var dir = Path.Combine(panel.Root, "steamcmd");
        Assert.Equal(dir, (await Send(c, "PUT", "/api/steam/dir", new { path = dir })).GetProperty("steamCmdDir").GetString());
        await Send(c, "PUT", "/api/steam/account", new { username = " " }, HttpStatusCode.BadRequest);
        var account = (await Send(c, "PUT", "/api/steam/account", new { username = "joueur", password = "secret" })).GetProperty("account");
        Assert.True(account.GetProperty("hasPassword").GetBoolean());
        Assert.False((await Send(c, "DELETE", "/api/steam/account", null)).GetProperty("account").GetProperty("hasPassword").GetBoolean());
        Assert.True((await Send(c, "PUT", "/api/steam/apikey", new { key = "CLE-API" })).GetProperty("hasApiKey").GetBoolean());

        // SteamCMD cannot be downloaded here: the job ends failed, with its message and lines.
        var jobId = (await Send(c, "POST", "/api/steam/install", null)).GetProperty("jobId").GetString();
        JsonElement job;
        // Polling stops when the job leaves "running" or after four minutes. A job still running
        // at the deadline fails the "failed" assertion below.
        var until = DateTime.UtcNow.AddMinutes(4);
        while ((job = await Get(c, $"/api/jobs/{jobId}?after=0")).GetProperty("state").GetString() == "running" && DateTime.UtcNow < until)
            await Task.Delay(200);
        Assert.Equal("failed", job.GetProperty("state").GetString());
        Assert.False(string.IsNullOrEmpty(job.GetProperty("message").GetString()));
        Assert.NotEmpty(job.GetProperty("lines").EnumerateArray());
        // "next" is the position after the last line returned, so asking for lines after it
        // returns none.
        var next = job.GetProperty("next").GetInt32();
        Assert.Empty((await Get(c, $"/api/jobs/{jobId}?after={next}")).GetProperty("lines").EnumerateArray());
        await Get(c, "/api/jobs/inconnu", HttpStatusCode.NotFound);

        Assert.Empty((await Get(c, "/api/workshop/mods")).EnumerateArray());
        var folder = await Get(c, "/api/workshop/folder");
        // The default Workshop folder is "_workshop" under the servers root, and choosing another
        // folder clears isDefault.
        Assert.Equal(Path.Combine(panel.Root, "servers", "_workshop"), folder.GetProperty("path").GetString());
        var library = Path.Combine(panel.Root, "workshop");
        Assert.False((await Send(c, "PUT", "/api/workshop/folder", new { path = library })).GetProperty("isDefault").GetBoolean());
        var settings = await Get(c, "/api/workshop/settings");
        Assert.Equal(10, settings.GetProperty("checkMinutes").GetInt32());
        // The whole settings object is sent back with only checkMinutes changed. The value 30 is
        // accepted, and 1 is refused with 400.
        var changed = JsonSerializer.Deserialize<Dictionary<string, object>>(settings.GetRawText())!;
        changed["checkMinutes"] = 30;
        Assert.Equal(30, (await Send(c, "PUT", "/api/workshop/settings", changed)).GetProperty("checkMinutes").GetInt32());
        changed["checkMinutes"] = 1;
        await Send(c, "PUT", "/api/workshop/settings", changed, HttpStatusCode.BadRequest);
        await Send(c, "POST", "/api/workshop/mods", new { input = "rien" }, HttpStatusCode.BadRequest);
        // An update request with no mods is refused, and id 42 matches neither a mod nor an
        // instance here, so both answer 404.
        await Send(c, "POST", "/api/workshop/update", new { }, HttpStatusCode.BadRequest);
        await Send(c, "DELETE", "/api/workshop/mods/42", null, HttpStatusCode.NotFound);
        await Get(c, "/api/instances/42/mods", HttpStatusCode.NotFound);
    }

}

/// <summary>One panel shared by the rows below (Program is internal, hence the wrapper).</summary>
public sealed class PanelFixture : IDisposable
{
    /// <summary>
    /// IClassFixture builds this fixture once for the test class, so every row of the theory shares
    /// one panel, which is disposed after the class.
    /// </summary>
    internal PanelFactory Panel { get; } = new();
    public void Dispose() => Panel.Dispose();
}

/// <summary>
/// Setup never runs on this panel and the client has no cookie, so each route must answer 401
/// rather than 200 or 404.
/// </summary>
public class PanelSessionRuleTests(PanelFixture fixture) : IClassFixture<PanelFixture>
{
    [Theory]
    [InlineData("/api/settings")]
    [InlineData("/api/folders")]
    [InlineData("/api/steam")]
    [InlineData("/api/workshop/mods")]
    [InlineData("/api/jobs/0")]
    public async Task NewRoutesNeedASession(string url) =>
        Assert.Equal(HttpStatusCode.Unauthorized, (await fixture.Panel.Client().GetAsync(url)).StatusCode);
}
