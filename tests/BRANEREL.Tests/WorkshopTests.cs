/*
 * Checks that workshop ids are read from typed text, and that the deployer refuses to deploy a mod
 * whose download is missing or whose target folder already exists in the instance.
 */
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Instances;
using BRANEREL.GamePanel.Workshop;

namespace BRANEREL.Tests;

public class WorkshopTests
{
    /// <summary>
    /// Each form, whether a bare id or a workshop page link with extra query text, must yield
    /// exactly the one id 1559212036.
    /// </summary>
    [Theory]
    [InlineData("1559212036")]
    [InlineData("https://steamcommunity.com/sharedfiles/filedetails/?id=1559212036&searchtext=")]
    [InlineData("https://steamcommunity.com/workshop/filedetails/?id=1559212036")]
    public void Ids_from_what_is_typed(string input) =>
        Assert.Equal([1559212036L], SteamWorkshopApi.ParseIds(input));

    [Fact]
    public void Mods_are_not_deployed_over_a_missing_download_or_a_foreign_folder()
    {
        using var panel = new TempPanel();
        var mods = new ModStore(panel.Db);
        var library = new WorkshopLibrary(panel.Settings, new PanelSettings(panel.Settings, panel.Paths), panel.Paths);
        var id = panel.AddInstance("alpha");
        var instance = new InstanceStore(panel.Db).Get(id)!;
        mods.Upsert(1559212036, "Community Framework", "@CF", 10, "", 5);
        mods.ReplaceForInstance(id, [(1559212036L, false)]);
        var deployer = new ModDeployer(mods, library);

        // SetInstalled has not run yet, so Prepare reports the mod as not yet downloaded.
        Assert.Contains("pas encore téléchargé", deployer.Prepare(instance));

        mods.SetInstalled(1559212036, 5);
        Directory.CreateDirectory(library.ContentDir(1559212036));
        File.WriteAllText(Path.Combine(library.ContentDir(1559212036), "meta.cpp"), "name = \"CF\";");
        // This @CF folder was made by the test, not by the deployer, so Prepare must refuse to
        // overwrite it.
        Directory.CreateDirectory(Path.Combine(instance.Path, "@CF"));

        Assert.Contains("« @CF » existe déjà", deployer.Prepare(instance));
    }
}
