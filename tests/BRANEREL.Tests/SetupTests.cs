/*
 * Runs the built net48 Setup.exe as a separate process under Mono, sometimes through xvfb-run so
 * the wizard has a display, and checks its exit code, its /LOG text and what it left on disk. Each
 * test instance gets its own temporary root. That root holds the log, a generated payload zip, the
 * target folders and Mono's registry folder, and Dispose deletes it recursively. SetupExe walks up
 * from the test binaries to the solution, and Run builds the mono or xvfb-run command line around
 * that path. The wizard tests either script clicks with xdotool or ask the installer for page
 * screenshots.
 */
using System.Diagnostics;

namespace BRANEREL.Tests;

/// <summary>Setup.exe (net48) run under Mono, as a process: exit code and /LOG file.</summary>
public sealed class SetupTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets a fresh root and no
    /// test shares folders with another.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("brn-setup-").FullName;
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Finds Setup.exe in the installer project's output for the same configuration as this test
    /// build. Example: from &lt;repo&gt;/tests/BRANEREL.Tests/bin/Debug/net10.0, bin.Parent.Name is
    /// Debug, so the result is &lt;repo&gt;/003_BRANERELSetup/bin/Debug/net48/Setup.exe.
    /// </summary>
    private static string SetupExe()
    {
        // bin/<Configuration>/net10.0 of this project → 003_BRANERELSetup/bin/<Configuration>/net48.
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var repo = bin;
        while (!File.Exists(Path.Combine(repo.FullName, "BRANEREL.sln"))) repo = repo.Parent!;
        return Path.Combine(repo.FullName, "003_BRANERELSetup", "bin", bin.Parent!.Name, "net48", "Setup.exe");
    }

    /// <summary>
    /// Returns the exit code and the /LOG contents, or an empty string when no log file exists. If
    /// the first argument is the literal "xvfb-run", that marker is dropped and the rest go to
    /// xvfb-run -a mono without /LOG. Otherwise mono runs Setup.exe with every argument plus
    /// /LOG=&lt;root&gt;/setup.log; for example, Run("/S", "/UNINSTALL") starts mono Setup.exe /S
    /// /UNINSTALL /LOG=&lt;root&gt;/setup.log.
    /// </summary>
    private (int Code, string Log) Run(params string[] args)
    {
        var log = Path.Combine(_root, "setup.log");
        // The wizard needs a display: xvfb-run gives it one.
        var display = args[0] == "xvfb-run";
        var info = new ProcessStartInfo(display ? "xvfb-run" : "mono") { UseShellExecute = false };
        // Mono's emulated registry, kept apart from any install made on this machine.
        info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(_root, "registry");
        // ArgumentList passes each element as one argument, so paths with spaces need no quoting.
        // In the display branch no /LOG is added, so Log always comes back empty there.
        foreach (var a in display ? (string[])["-a", "mono", SetupExe(), .. args[1..]] : [SetupExe(), .. args, "/LOG=" + log])
            info.ArgumentList.Add(a);
        using var process = Process.Start(info)!;
        // Caps the run at two minutes, so a hung installer fails the test with this message
        // instead of blocking the whole run.
        Assert.True(process.WaitForExit(120_000), "Setup.exe ne s'est pas terminé.");
        return (process.ExitCode, File.Exists(log) ? File.ReadAllText(log) : "");
    }

    /// <summary>
    /// Builds a zip with two empty entries. The dry-run test expects exactly those two files to be
    /// reported as copied. The using disposes the archive as the method returns, which finishes
    /// writing the zip before the caller passes its path on.
    /// </summary>
    private string Payload()
    {
        var zip = Path.Combine(_root, "payload.zip");
        using var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create);
        archive.CreateEntry("BRANEREL_GamePanel.exe");
        archive.CreateEntry("wwwroot/index.html");
        return zip;
    }

    [Fact]
    public void Silent_dry_run_logs_every_step_and_writes_nothing()
    {
        var (dir, port) = (Path.Combine(_root, "app"), InstallerTests.FreePort());
        var (code, log) = Run("/S", "/DRYRUN", "/DIR=" + dir, "/DATA=" + Path.Combine(_root, "data"), "/PORT=" + port, "/PAYLOAD=" + Payload());
        Assert.Equal(0, code);
        Assert.Contains($"2 fichiers copiés dans {dir}.", log);
        Assert.Contains("[simulation] Démarrage du service BRANEREL GamePanel", log);
        // TrimEnd drops the trailing newline, so EndsWith checks the end of the last logged line
        // against the chosen port.
        Assert.EndsWith("Panneau : https://localhost:" + port, log.TrimEnd());
        // /DRYRUN must leave the install folder uncreated, even though the log reports the copy.
        Assert.False(Directory.Exists(dir));
    }

    [Theory]
    [InlineData("/DIR=relative/app", true, "ÉCHEC : Le dossier d'installation doit être un chemin complet")]
    [InlineData("/DIR=ROOT/app", false, "ÉCHEC : Cet installateur est incomplet")]
    public void Silent_install_failures_exit_with_2(string dir, bool payload, string expected)
    {
        // In the first row the path is relative and a payload is supplied, so only the path check
        // can fail. In the second row ROOT becomes the absolute temporary root, but no /PAYLOAD is
        // added, so the incomplete-installer message is expected.
        var args = new List<string> { "/S", "/DRYRUN", dir.Replace("ROOT", _root), "/DATA=" + Path.Combine(_root, "data") };
        if (payload) args.Add("/PAYLOAD=" + Payload());
        var (code, log) = Run([.. args]);
        Assert.Equal(2, code);
        Assert.Contains(expected, log);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Silent_uninstall_removes_the_install_folder_or_reports_nothing_installed(bool installed)
    {
        var (dir, data) = (Path.Combine(_root, "app"), Path.Combine(_root, "data"));
        // Fakes an installed panel: an install folder and a data folder, each holding an empty
        // placeholder file.
        Directory.CreateDirectory(Path.Combine(dir, "wwwroot"));
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(dir, "BRANEREL_GamePanel.exe"), "");
        File.WriteAllText(Path.Combine(data, "panel.db"), "");

        // When installed is false, no /DIR or /DATA is given, and the expected result is exit code
        // 1 with the not-installed message.
        var (code, log) = installed
            ? Run("/S", "/UNINSTALL", "/REMOVEDATA", "/DIR=" + dir, "/DATA=" + data)
            : Run("/S", "/UNINSTALL");
        Assert.Equal(installed ? 0 : 1, code);
        Assert.Contains(installed ? "Désinstallation terminée." : "BRANEREL GamePanel n'est pas installé.", log);
        // The folders must survive exactly when nothing was reported installed, and must be gone
        // after a successful uninstall with /REMOVEDATA.
        Assert.Equal(!installed, Directory.Exists(dir));
        Assert.Equal(!installed, Directory.Exists(data));
    }

    [Fact]
    public void Wizard_dry_run_goes_from_welcome_to_done_and_closes_with_0()
    {
        // Under Xvfb, xdotool clicks the wizard's main button (Suivant, Suivant, Installer, Fermer).
        const string script = """
            mono "$0" "$@" & pid=$!
            w=$(xdotool search --sync --onlyvisible --name "BRANEREL GamePanel" | head -1)
            for i in 1 2 3 4; do sleep 2; xdotool mousemove --window "$w" 506 470 click 1; done
            wait $pid
            """;
        // sh -c makes Setup.exe $0 and the installer switches $@ inside the script. Mono runs in
        // the background while xdotool waits for the window and clicks four times. The final wait
        // makes the shell exit with mono's exit code, which is what gets asserted.
        var info = new ProcessStartInfo("xvfb-run") { UseShellExecute = false };
        info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(_root, "registry");
        foreach (var a in (string[])["-a", "sh", "-c", script, SetupExe(), "/DRYRUN", "/PAYLOAD=" + Payload(),
                     "/DIR=" + Path.Combine(_root, "app"), "/DATA=" + Path.Combine(_root, "data"), "/PORT=" + InstallerTests.FreePort()])
            info.ArgumentList.Add(a);
        using var process = Process.Start(info)!;
        Assert.True(process.WaitForExit(120_000), "L'assistant ne s'est pas fermé.");
        Assert.Equal(0, process.ExitCode);
        // Even after clicking through to the end, the dry run must not create the install folder.
        Assert.False(Directory.Exists(Path.Combine(_root, "app")));
    }

    [Fact]
    public void Wizard_saves_the_seven_page_screenshots()
    {
        var shots = Path.Combine(_root, "shots");
        // Goes through Run's display branch, so only the exit code is checked and no log is read.
        // /SHOTS names the folder the wizard writes its page images into.
        Assert.Equal(0, Run("xvfb-run", "/DRYRUN", "/SHOTS=" + shots, "/DIR=" + Path.Combine(_root, "app")).Code);
        // Sorting removes any dependence on directory enumeration order. Exactly these seven files
        // must exist, no more and no fewer.
        Assert.Equal(["1-accueil.png", "2-emplacements.png", "2b-emplacements-erreur.png", "3-resume.png",
            "4-installation.png", "5-termine.png", "5b-termine-mise-a-jour.png"],
            Directory.GetFiles(shots).Select(Path.GetFileName).Order());
    }
}
