/*
 * Exercises the installer and uninstaller in a temporary root with app and data subfolders.
 * DryRunHostOps stands in for host actions, and a PanelProbe delegate decides whether the
 * installed panel answers. Payload supplies either a zip holding the executable and an index page,
 * or three bytes that are not a zip. The tests cover option validation, a fresh install that
 * writes files and settings and reads the setup token, and an update that keeps or restores the
 * previous version. They also cover which folders the uninstaller removes.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using BRANEREL.Install;

namespace BRANEREL.Tests;

public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root, and Dispose
    /// deletes it afterwards.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("brn-inst-").FullName;
    private string Dir => Path.Combine(_root, "app");
    private string Data => Path.Combine(_root, "data");
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>A port nothing listens on (another panel may run on this machine).</summary>
    internal static int FreePort()
    {
        // Port 0 lets the system pick a free port. The listener is disposed on return, so the port
        // is free again, though another process could take it before the test uses it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// The payload is returned as a factory, so each call yields a fresh stream positioned at 0.
    /// </summary>
    private static Func<Stream> Payload(bool valid) => () =>
    {
        var ms = new MemoryStream();
        if (!valid) { ms.Write([1, 2, 3]); ms.Position = 0; return ms; }
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and disposing the
        // archive is what finishes writing the zip.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in new[] { ("BRANEREL_GamePanel.exe", "v2"), ("wwwroot\\index.html", "<p>") })
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
        ms.Position = 0;
        return ms;
    };

    [Theory]
    [InlineData("", "data", null, 0, "Choisis le dossier d'installation.")]
    [InlineData("rel/app", "data", null, 0, "doit être un chemin complet")]
    [InlineData("app", "app/data", null, 0, "distinct du dossier d'installation")]
    [InlineData("app", "data", "app/servers", 0, "serveurs de jeu ne peut pas être dans")]
    [InlineData("app", "data", null, 80, "compris entre 1024 et 65535")]
    [InlineData("app", "data", "servers", 0, null)]
    public void Validate_reports_each_problem(string dir, string data, string? servers, int port, string? expected)
    {
        // Empty input and input starting with "rel" are kept as they are, to test the empty and
        // relative cases. Every other path is rooted under _root.
        string Full(string p) => p.Length == 0 || p.StartsWith("rel") ? p : Path.Combine(_root, p);
        // Port 0 in a row means "any free port", so only the problem under test is reported.
        // Validate(null) validates as if no install exists yet.
        var problems = new InstallOptions(Full(dir), Full(data), servers is null ? null : Full(servers), port == 0 ? FreePort() : port).Validate(null);
        if (expected is null) Assert.Empty(problems);
        else Assert.Contains(problems, p => p.Contains(expected));
    }

    [Fact]
    public void Validate_refuses_a_busy_port_unless_it_is_the_current_install()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var options = new InstallOptions(Dir, Data, null, port);
        // The busy port is the only problem reported, and the same port passes once it is the
        // current install's own port.
        Assert.Equal($"Le port {port} est déjà utilisé par un autre programme : choisis-en un autre.", Assert.Single(options.Validate(null)));
        Assert.Empty(options.Validate(port));
    }

    [Fact]
    public async Task Fresh_install_writes_files_settings_and_reads_the_setup_token()
    {
        var log = new List<string>();
        // The probe writes the token file as the started panel would, with a trailing newline. The
        // expected result has no newline, so the installer trims it.
        PanelProbe panel = (_, _, _, _) => { File.WriteAllText(Path.Combine(Data, "setup-token.txt"), "K7QF-3MXA\n"); return Task.FromResult(true); };
        var port = FreePort();
        var result = await new Installer(new DryRunHostOps(), Payload(true), log.Add, true, panel)
            .RunAsync(new InstallOptions(Dir, Data, null, port), null);

        // The result must match on every field, and the panel's URL is built from the chosen port.
        Assert.Equal(new InstallResult(true, "K7QF-3MXA", $"https://localhost:{port}", false, null), result);
        Assert.Equal("<p>", File.ReadAllText(Path.Combine(Dir, "wwwroot", "index.html")));
        Assert.Contains($"2 fichiers copiés dans {Dir}.", log);
        var panelJson = JsonDocument.Parse(File.ReadAllText(Path.Combine(Dir, "appsettings.local.json"))).RootElement.GetProperty("Panel");
        Assert.Equal(port, panelJson.GetProperty("Port").GetInt32());
        Assert.Equal(Data, panelJson.GetProperty("DataDir").GetString());
        // Because no servers folder was given, ServersRoot is left out of the settings file
        // entirely.
        Assert.False(panelJson.TryGetProperty("ServersRoot", out _));
        // A fresh install records no update outcome.
        Assert.Null(UpdateOutcome.Read(Data));
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public async Task Update_keeps_the_previous_version_and_puts_it_back_when_the_new_one_fails(bool answers, bool validPayload)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, "BRANEREL_GamePanel.exe"), "v1");
        var existing = new ExistingInstall(Dir, Data, null, 9443, "0.9.0");
        // The previous version always answers; the new one only when `answers`.
        PanelProbe probe = (_, version, _, _) => Task.FromResult(version != InstallConstants.Version || answers);

        var result = await new Installer(new DryRunHostOps(), Payload(validPayload), _ => { }, true, probe)
            .RunAsync(existing.ToOptions(), existing);

        // Only the row where the new panel answers and the payload is valid succeeds. The other
        // two rows must roll back to "v1" and record "failed".
        var ok = answers && validPayload;
        Assert.Equal(!ok, result.RolledBack);
        Assert.True(result.PanelReachable);
        Assert.Equal(ok ? "v2" : "v1", File.ReadAllText(Path.Combine(Dir, "BRANEREL_GamePanel.exe")));
        Assert.Equal(ok, File.Exists(Path.Combine(Dir, "wwwroot", "index.html")));
        // The ".previous" copy of the old version is removed whether or not the update succeeded.
        Assert.False(Directory.Exists(Dir + ".previous"));
        var outcome = UpdateOutcome.Read(Data)!;
        Assert.Equal(("0.9.0", InstallConstants.Version, ok ? "success" : "failed"), (outcome.From, outcome.To, outcome.Status));
        Assert.Equal(result.Message, outcome.Message);
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    [InlineData(true, true)]
    public void Uninstaller_removes_only_recognised_folders(bool exe, bool db)
    {
        Directory.CreateDirectory(Dir);
        Directory.CreateDirectory(Data);
        // The executable marks the install folder and panel.db marks the data folder. A folder
        // without its marker must survive.
        File.WriteAllText(Path.Combine(Dir, exe ? "BRANEREL_GamePanel.exe" : "other.txt"), "");
        File.WriteAllText(Path.Combine(Data, db ? "panel.db" : "notes.txt"), "");

        Assert.True(new Uninstaller(new DryRunHostOps(), _ => { }).Run(new ExistingInstall(Dir, Data, null, 9443, null), removeData: true));
        Assert.Equal(!exe, Directory.Exists(Dir));
        Assert.Equal(!db, Directory.Exists(Data));
    }

    [Fact]
    public void Uninstaller_goes_on_when_the_data_folder_cannot_be_emptied()
    {
        var locked = Path.Combine(Data, "backups");
        Directory.CreateDirectory(Dir);
        Directory.CreateDirectory(locked);
        File.WriteAllText(Path.Combine(Dir, "BRANEREL_GamePanel.exe"), "");
        File.WriteAllText(Path.Combine(Data, "panel.db"), "");
        File.WriteAllText(Path.Combine(locked, "a.zip"), "");
        // A read-only folder (555); root ignores that, so there the immutable flag stands in for it.
        File.SetUnixFileMode(locked, (UnixFileMode)0b101_101_101);
        var root = Environment.UserName == "root";
        using var chattr = root ? System.Diagnostics.Process.Start("chattr", ["+i", locked])! : null;
        chattr?.WaitForExit();
        // A file system without that flag leaves nothing here to hold the folder.
        if (chattr is { ExitCode: not 0 }) return;
        try
        {
            var log = new List<string>();
            // Run still reports success and removes the install folder, while the data folder
            // stays partly in place and is logged.
            Assert.True(new Uninstaller(new DryRunHostOps(), log.Add).Run(new ExistingInstall(Dir, Data, null, 9443, null), removeData: true));
            Assert.Contains("Dossier de données non supprimé en entier : " + Data, log);
            Assert.False(Directory.Exists(Dir));
        }
        finally
        {
            // The flag and the write permission (0b111_101_101, octal 755) are restored so that
            // Dispose can delete the root.
            if (root) System.Diagnostics.Process.Start("chattr", ["-i", locked])!.WaitForExit();
            File.SetUnixFileMode(locked, (UnixFileMode)0b111_101_101);
        }
    }

    [Fact]
    public void Uninstaller_without_an_install_does_nothing()
    {
        var log = new List<string>();
        // With no install, Run returns false and logs a single line.
        Assert.False(new Uninstaller(new DryRunHostOps(), log.Add).Run(null, removeData: true));
        Assert.Equal(["BRANEREL GamePanel n'est pas installé."], log);
    }
}
