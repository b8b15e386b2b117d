/*
 * Tests the panel's folder rules, its server URL rule, path resolution from configuration with
 * overrides from panel settings, and the stored certificate. Each test that needs real folders
 * builds a TempPanel, disposed at its end, whose Dir, Paths and Settings give the rules concrete
 * places to check against. Folder checks cover refusals and their messages, normalization of an
 * accepted path, and containment. The URL check covers which schemes and hosts pass. Path checks
 * cover defaults versus configured values and settings that replace them. The certificate check
 * covers being created once and then reloaded.
 */
using System.Security.Cryptography.X509Certificates;
using BRANEREL.GamePanel.Infrastructure;
using Microsoft.Extensions.Configuration;

namespace BRANEREL.Tests;

public class RulesTests
{
    /// <summary>
    /// Each case names a forbidden spot once its placeholder is filled in: the drive root, the
    /// panel data folder or a folder under it, the temporary panel folder itself, and a folder
    /// under the test binary directory. The expected text is only a fragment of the error, matched
    /// with Contains.
    /// </summary>
    [Theory]
    [InlineData("", "Indique un dossier.")]
    [InlineData("relatif/dossier", "chemin complet")]
    [InlineData("{root}", "disque entier")]
    [InlineData("{data}/sauvegardes", "données du panneau")]
    [InlineData("{tmp}", "données du panneau")]
    [InlineData("{app}/Serveurs", "logiciel")]
    public void Install_folder_refused(string requested, string message)
    {
        using var p = new TempPanel();
        // Placeholders are replaced with real folders of this run, so the same rows work wherever
        // the temp folder and test binaries live.
        requested = requested.Replace("{root}", Path.GetPathRoot(p.Dir)).Replace("{data}", p.Paths.DataDir)
            .Replace("{tmp}", p.Dir).Replace("{app}", AppContext.BaseDirectory);

        Assert.False(FolderRules.TryValidateInstallFolder(requested, p.Paths, out var full, out var error));
        Assert.Contains(message, error);
        // A refusal also leaves the normalized output empty rather than null.
        Assert.Equal("", full);
    }

    [Fact]
    public void Install_folder_accepted_normalized_and_import_folder_must_exist()
    {
        using var p = new TempPanel();
        // The path goes through Serveurs/.. and ends with a separator, so acceptance must collapse
        // the dot segment and drop the trailing separator: Dir/Serveurs/../Jeux/ becomes Dir/Jeux.
        var wanted = Path.Combine(p.Dir, "Serveurs", "..", "Jeux") + Path.DirectorySeparatorChar;

        // The surrounding spaces show that input is trimmed before it is validated.
        Assert.True(FolderRules.TryValidateInstallFolder($"  {wanted} ", p.Paths, out var full, out _));
        Assert.Equal(Path.Combine(p.Dir, "Jeux"), full);
        // Import validation takes the same path but also needs the folder to exist, so it fails
        // first and passes once Jeux is created.
        Assert.False(FolderRules.TryValidateImportFolder(wanted, p.Paths, out _, out var error));
        Assert.Equal("Ce dossier n'existe pas.", error);
        Directory.CreateDirectory(full);
        Assert.True(FolderRules.TryValidateImportFolder(wanted, p.Paths, out _, out _));
    }

    /// <summary>
    /// Containment works on normalized path segments, not on text prefixes. A folder counts as
    /// inside itself even with a trailing slash on the parent. The path /srv/a/b/../c is /srv/a/c,
    /// so it is inside /srv/a. The path /srv/ab only shares text with /srv/a and is outside. A
    /// parent is not inside its own child, and an empty path is not inside /srv.
    /// </summary>
    [Theory]
    [InlineData("/srv/a", "/srv/a/", true)]
    [InlineData("/srv/a/b/../c", "/srv/a", true)]
    [InlineData("/srv/ab", "/srv/a", false)]
    [InlineData("/srv", "/srv/a", false)]
    [InlineData("", "/srv", false)]
    public void IsInside(string path, string parent, bool inside) =>
        Assert.Equal(inside, FolderRules.IsInside(path, parent));

    [Theory]
    [InlineData("https://licences.example/panel", true)]
    [InlineData("http://127.0.0.1:8080/", true)]
    [InlineData("http://localhost/update.php", true)]
    [InlineData("http://[::1]:9000", true)]
    [InlineData("http://licences.example/panel", false)]
    [InlineData("ftp://licences.example/", false)]
    [InlineData("licences.example", false)]
    public void Server_url_https_or_this_machine(string url, bool ok)
    {
        Assert.Equal(ok, NetworkRules.TryValidateServerUrl(url, "les mises à jour", out var uri, out var problem));
        // A uri comes out exactly when validation succeeds. On failure the problem text must name
        // the purpose passed in.
        Assert.Equal(ok, uri is not null);
        if (!ok) Assert.Contains("les mises à jour", problem);
    }

    [Fact]
    public void Folders_from_the_configuration_then_the_panel_settings()
    {
        // With empty configuration the data folder sits under the given base folder (root/data),
        // and the servers root sits one level above it (panel/Serveurs).
        var root = Path.Combine(Path.GetTempPath(), "panel", "bin");
        var none = PanelPaths.Resolve(new ConfigurationBuilder().Build(), root);
        Assert.Equal((Path.Combine(root, "data"), Path.Combine(Path.GetTempPath(), "panel", "Serveurs")),
            (none.DataDir, none.ServersRoot));

        using var p = new TempPanel();
        // Configured values replace both defaults, and the setup token file follows whichever
        // DataDir results.
        var configured = PanelPaths.Resolve(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Panel:DataDir"] = p.Paths.DataDir,
            ["Panel:ServersRoot"] = Path.Combine(p.Dir, "Jeux"),
        }).Build(), root);
        Assert.Equal(p.Paths.DataDir, configured.DataDir);
        Assert.Equal(Path.Combine(p.Paths.DataDir, "setup-token.txt"), configured.SetupTokenFile);

        // PanelSettings starts from the configured ServersRoot. A relative override is refused and
        // an absolute one takes effect. A blank one succeeds and falls back to the configured
        // value.
        var settings = new PanelSettings(p.Settings, configured);
        Assert.Equal(Path.Combine(p.Dir, "Jeux"), settings.ServersRoot);
        Assert.False(settings.TrySetServersRoot("relatif", out _));
        Assert.True(settings.TrySetServersRoot(Path.Combine(p.Dir, "Autres"), out _));
        Assert.Equal(Path.Combine(p.Dir, "Autres"), settings.ServersRoot);
        Assert.True(settings.TrySetServersRoot(" ", out _));
        Assert.Equal(Path.Combine(p.Dir, "Jeux"), settings.ServersRoot);
    }

    /// <summary>
    /// The first call creates certificate.pfx in the data folder. The second must load that same
    /// certificate, as the equal thumbprints show. The loaded copy keeps its private key and its
    /// localhost DNS name.
    /// </summary>
    [Fact]
    public void Certificate_is_generated_once_then_reused()
    {
        using var p = new TempPanel();
        using var first = CertificateProvider.GetOrCreate(p.Paths);
        using var again = CertificateProvider.GetOrCreate(p.Paths);

        Assert.True(again.HasPrivateKey);
        Assert.Equal(first.Thumbprint, again.Thumbprint);
        Assert.Contains("localhost", again.GetNameInfo(X509NameType.DnsName, false));
        Assert.True(File.Exists(Path.Combine(p.Paths.DataDir, "certificate.pfx")));
    }
}
