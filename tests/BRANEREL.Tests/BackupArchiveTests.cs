using System.IO.Compression;
using BRANEREL.GamePanel.Backups;
using BRANEREL.GamePanel.Games;

namespace BRANEREL.Tests;

public sealed class BackupArchiveTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("branerel-backup-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private void Write(string relative, string text)
    {
        var file = Path.Combine(_root, relative.Replace('\\', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    private string Read(string relative) => File.ReadAllText(Path.Combine(_root, relative.Replace('\\', Path.DirectorySeparatorChar)));

    [Fact]
    public void Dayz_backup_goes_into_another_instance_with_its_storage_renamed()
    {
        Write(@"a\serverDZ.cfg", "hostname = \"A\";");
        Write(@"a\profiles\server.RPT", "journal");
        Write(@"a\mpmissions\dayzOffline.enoch\init.c", "void main() {}");
        Write(@"a\mpmissions\dayzOffline.enoch\storage_7\data\events.bin", "monde");
        Write(@"b\mpmissions\dayzOffline.enoch\storage_9\data\old.bin", "ancien");
        Write(@"b\mpmissions\dayzOffline.enoch\init.c", "ancienne mission");

        var items = BackupArchive.Select(Path.Combine(_root, "a"), "dayzOffline.enoch", [], out var skipped);
        var manifest = new BackupManifest(BackupArchive.Format, DateTime.UtcNow, "1.0.0", "manual", "essai",
            new BackupInstanceInfo(7, "A", "dayz", "dayzOffline.enoch", 10, "A", "", "admin"), [],
            BackupArchive.Stats(items), skipped);
        var zip = Path.Combine(_root, "a.zip");
        BackupArchive.Create(zip, manifest, items, _ => { }, CancellationToken.None);

        Assert.NotNull(BackupArchive.Validate(zip, out var error));
        var read = BackupArchive.ReadManifest(zip, out error)!;
        Assert.Equal([1, 1, 1], new[] { "config", "mission", "persistence" }.Select(c => read.Categories[c].Files));

        var stats = BackupArchive.ExtractAndApply(zip, read, Path.Combine(_root, "b"), ["mission", "persistence"], 9,
            _ => { }, _ => { }, CancellationToken.None, GameCatalog.Dayz);

        Assert.Equal("monde", Read(@"b\mpmissions\dayzOffline.enoch\storage_9\data\events.bin"));
        Assert.Equal("void main() {}", Read(@"b\mpmissions\dayzOffline.enoch\init.c"));
        Assert.False(File.Exists(Path.Combine(_root, "b", "mpmissions", "dayzOffline.enoch", "storage_9", "data", "old.bin")));
        Assert.False(File.Exists(Path.Combine(_root, "b", "serverDZ.cfg")));
        Assert.False(Directory.Exists(Path.Combine(_root, "b", "mpmissions", "dayzOffline.enoch", "storage_7")));
        Assert.Equal(2, stats.FilesByCategory.Values.Sum());
    }

    [Theory]
    [InlineData(true, "config/../../evil.cfg", "chemin interdit")]
    [InlineData(false, "config/serverDZ.cfg", "manifeste absent")]
    public void Received_archive_refused(bool withManifest, string entry, string message)
    {
        var zip = Path.Combine(_root, "envoi.zip.part");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            if (withManifest)
            {
                using var m = new StreamWriter(archive.CreateEntry("manifest.json").Open());
                m.Write("""{"format":"BRANEREL-BACKUP-V1","createdAt":"2025-01-01T00:00:00Z","panelVersion":"1","kind":"manual","label":"","instance":{"id":1,"name":"A","game":"dayz","map":"x","maxPlayers":1},"mods":[],"categories":{},"sharedSkipped":0}""");
            }
            using var e = new StreamWriter(archive.CreateEntry(entry).Open());
            e.Write("x");
        }

        Assert.Null(BackupArchive.Validate(zip, out var error));
        Assert.Contains(message, error);
    }
}
