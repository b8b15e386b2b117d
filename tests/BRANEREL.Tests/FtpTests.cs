/*
 * Tests FtpPaths and FtpAccountStore. FtpPaths resolves a client path against a current virtual
 * folder and maps the result into the instance folder, refusing anything that would leave it. It
 * also classes file names as forbidden or temporary. The account tests check username and password
 * rules, then check that the store refuses a username that differs from an existing one only in
 * case.
 */
using BRANEREL.GamePanel.Ftp;

namespace BRANEREL.Tests;

public class FtpTests
{
    [Fact]
    public void Paths_never_leave_the_instance_folder()
    {
        var root = Directory.CreateTempSubdirectory("branerel-ftp-").FullName;
        var outside = Directory.CreateTempSubdirectory("branerel-out-").FullName;
        try
        {
            // This link lives inside the root but points outside it, so a path that passes through
            // it must be refused even though it looks like it stays inside.
            Directory.CreateSymbolicLink(Path.Combine(root, "lien"), outside);
            var paths = new FtpPaths(root);

            // Backslashes count as separators, and ".." climbs from /mpmissions to / before
            // descending again, giving /mpmissions/x.
            Assert.Equal(Path.Combine(root, "mpmissions", "x"), paths.ToReal(FtpPaths.NormalizeVirtual("/mpmissions", @"..\mpmissions\x")!));
            // Climbing above / yields null; it is not clamped to the root.
            Assert.Null(FtpPaths.NormalizeVirtual("/mpmissions", "../../x"));
            Assert.Null(FtpPaths.NormalizeVirtual("/", "evil.exe."));
            Assert.Null(paths.ToReal("/lien/secret.txt"));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
            Directory.Delete(outside, recursive: true);
        }
    }

    [Theory]
    [InlineData("init.c", false, false)]
    [InlineData("Serveur.EXE", true, false)]
    [InlineData("serverDZ.cfg.1a2b3c4d.branerel-upload", false, true)]
    public void Forbidden_and_temporary_names(string name, bool forbidden, bool temporary)
    {
        Assert.Equal(forbidden, FtpPaths.IsForbiddenFile(name));
        Assert.Equal(temporary, FtpPaths.IsTempName(name));
    }

    [Fact]
    public void Account_rules()
    {
        // The name is trimmed and lower-cased, so " Alice.B " becomes "alice.b".
        Assert.True(FtpAccountStore.TryNormalizeUsername(" Alice.B ", out var name, out _));
        Assert.Equal("alice.b", name);
        Assert.False(FtpAccountStore.TryNormalizeUsername("a!", out _, out var problem));
        Assert.Contains("3 à 32", problem);
        Assert.False(FtpAccountStore.TryValidatePassword("court", out problem));
        Assert.Contains("10 caractères", problem);

        using var panel = new TempPanel();
        var store = new FtpAccountStore(panel.Db);
        var instance = panel.AddInstance("alpha");
        var first = store.Create(instance, "alice.b", "un-mot-de-passe", false, out _);

        // Usernames are compared without case, so "ALICE.B" collides with the stored "alice.b":
        // Create returns null, and Find with "Alice.B" returns the first account.
        Assert.Null(store.Create(instance, "ALICE.B", "autre-mot-de-passe", true, out problem));
        Assert.Contains("déjà utilisé", problem);
        Assert.Equal(first!.Id, store.Find("Alice.B")!.Id);
    }
}
