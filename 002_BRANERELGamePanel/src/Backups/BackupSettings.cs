using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Backups;

/// <summary>
/// <para>
/// Le dossier où l'on range les sauvegardes est un réglage du panneau. On le
/// choisit une fois pour toutes dans les réglages, pour ne plus être embêté et
/// pour pouvoir le mettre ailleurs que sous les serveurs (typiquement sur un
/// autre disque, là où il y a de la place).
/// </para>
/// <para>
/// Par défaut il est sous le dossier des serveurs. Le fixer ici ne touche à
/// aucune sauvegarde déjà faite.
/// </para>
/// </summary>
public sealed class BackupSettings(
     SettingsStore store,
     PanelSettings panel,
     PanelPaths paths,
     InstanceStore instances,
     GameServerService servers,
     BackupStore backups) {
    private const string Key = "backups_dir";

    /// <summary>Le dossier par défaut, sous le dossier des serveurs.</summary>
    public string DefaultFolder => Path.Combine(panel.ServersRoot, "_sauvegardes");

    /// <summary>
    /// Le dossier où ranger les archives de sauvegarde. Jamais vide : s'il n'y
    /// en a pas, c'est le dossier par défaut.
    /// </summary>
    public string Folder {
        get {
            var stored = store.Get(Key);
            // An empty stored value counts as unset, so the default is used. IsDefault applies the
            // same test, so the two always agree.
            return stored is { Length: > 0 } ? stored : DefaultFolder;
        }
    }

    /// <summary>Faux quand on l'a changé.</summary>
    public bool IsDefault => string.IsNullOrEmpty(store.Get(Key));

    /// <summary>Le dossier, avec ce qu'il a en espace et le nombre de sauvegardes.</summary>
    public BackupFolderInfo Describe() {
        var folder = Folder;
        long? free = null;
        long? total = null;

        // L'espace du disque où se trouve le dossier. Si on ne peut pas le lire,
        // on le dit sans ennuyer.
        try {
            // DriveInfo takes the folder itself: its drive on Windows, its file system elsewhere.
            // If that can't be read, it throws and both sizes stay null.
            var drive = new DriveInfo(folder);

            free = drive.AvailableFreeSpace;
            total = drive.TotalSize;
        } catch (Exception e) when (e is ArgumentException or IOException) {
        }

        // Count and UsedBytes cover every recorded backup across all instances, not just the files
        // found in the folder.
        var all = backups.List();

        return new(folder, IsDefault, DefaultFolder, free, total, all.Count, all.Sum(b => b.SizeBytes));
    }

    /// <summary>
    /// Le dossier tel qu'on l'enregistrerait, en message d'erreur si ça ne passe pas.
    ///
    /// Sans ça, on pourrait viser les binaires du panneau, les serveurs, un
    /// disque dur entier.
    /// </summary>
    public string? Check() => Check(Folder);

    private string? Check(string folder) {
        // The later checks use the full path returned here, not the raw input.
        if (!FolderRules.TryValidateInstallFolder(folder, paths, out var full, out var problem))
            return "Dossier des sauvegardes : " + problem;

        // Il ne doit ni contenir le dossier d'un serveur maître, ni être dedans.
        if (servers.AllMasterDirs().Any(master => FolderRules.IsInside(full, master) || FolderRules.IsInside(master, full)))
            return "Le dossier des sauvegardes ne peut pas contenir ni être dans le dossier d'un serveur maître.";

        // The check runs both ways: the backup folder may neither sit inside an instance nor
        // contain one.
        if (instances.List().Any(i => FolderRules.IsInside(full, i.Path) || FolderRules.IsInside(i.Path, full)))
            return "Le dossier des sauvegardes ne peut pas être dans le dossier d'une instance, ni le contenir.";

        // Enfin, il faut pouvoir y écrire : c'est tout son intérêt.
        try {
            // This creates the folder as part of checking it, so a folder that passes exists on
            // disk afterwards.
            Directory.CreateDirectory(full);

            // A fresh GUID name keeps the probe from clashing with a real file or with another
            // check running at the same time.
            var test = Path.Combine(full, $".branerel-write-test-{Guid.NewGuid():N}");

            File.WriteAllText(test, "");
            File.Delete(test);
        } catch (Exception e) when (e is UnauthorizedAccessException or IOException) {
            return "Impossible d'écrire dans le dossier des sauvegardes (droits insuffisants, disque absent ou protégé).";
        }

        return null;
    }

    /// <summary>
    /// Choisit le dossier des sauvegardes, ou remet celui par défaut quand il
    /// n'y a rien.
    /// </summary>
    public bool TrySet(string? requested, out string error) {
        // A blank or whitespace-only request clears the setting and returns to DefaultFolder. No
        // existing archive is moved.
        if (string.IsNullOrWhiteSpace(requested)) {
            store.Remove(Key);

            error = "";

            return true;
        }

        // Only the normalized form is checked and stored, so Folder later returns exactly the
        // value that passed Check.
        if (!FolderRules.TryNormalize(requested, out var folder, out error))
            return false;

        if (Check(folder) is { } problem) {
            error = problem;

            return false;
        }

        store.Set(Key, folder);

        error = "";

        return true;
    }
}
