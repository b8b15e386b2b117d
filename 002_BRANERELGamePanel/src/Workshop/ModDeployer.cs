using BRANEREL.GamePanel.Instances;

namespace BRANEREL.GamePanel.Workshop;

/// <summary>
/// Met les mods d'une instance dans son dossier avant le démarrage : chaque mod devient un dossier
/// @Nom de l'instance (le nom passé à -mod), fait de liens durs vers la bibliothèque Workshop (copie
/// si le lien est impossible, sur un autre disque), et ses clés .bikey rejoignent le dossier keys
/// de l'instance pour que le serveur accepte les joueurs qui l'ont.
/// </summary>
public sealed class ModDeployer(ModStore mods, WorkshopLibrary library)
{
    /// <summary>Marque d'un dossier de mod mis en place par le panneau (contient l'identifiant Workshop).</summary>
    public const string Marker = ".branerel-mod";

    /// <summary>
    /// Null when the instance's mods are in place, else why the server cannot start. Nothing is
    /// deployed unless every mod can be. A mod already deployed at its installed version is left as is.
    /// </summary>
    public string? Prepare(Instance instance)
    {
        var list = mods.ForInstance(instance.Id)
            .Select(entry => (Entry: entry, Mod: mods.Get(entry.ModId)))
            .Where(x => x.Mod is not null)
            .Select(x => (x.Entry, Mod: x.Mod!))
            .ToList();

        foreach (var (_, mod) in list)
        {
            if (!mod.IsInstalled || !library.HasContent(mod.Id))
                return $"Le mod « {mod.Title} » n'est pas encore téléchargé : télécharge-le depuis la page Workshop avant de démarrer.";
            var folder = Path.Combine(instance.Path, mod.FolderName);
            if (Directory.Exists(folder) && ReadMarker(folder) != mod.Id)
                return $"Le dossier « {mod.FolderName} » existe déjà dans l'instance sans venir de la bibliothèque Workshop : " +
                       "renomme-le ou supprime-le (par FTP) avant de démarrer avec le mod « " + mod.Title + " ».";
        }

        foreach (var (entry, mod) in list)
        {
            var folder = Path.Combine(instance.Path, mod.FolderName);
            if (entry.DeployedUpdated == mod.InstalledUpdated && Directory.Exists(folder)) continue;
            try
            {
                Deploy(library.ContentDir(mod.Id), folder, Path.Combine(instance.Path, "keys"), mod.Id);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return $"Impossible de mettre en place le mod « {mod.Title} » : {ex.Message}";
            }
            mods.SetDeployed(instance.Id, mod.Id, mod.InstalledUpdated);
        }
        return null;
    }

    /// <summary>The folder is rebuilt from scratch, so files a mod update removed go too.</summary>
    private static void Deploy(string content, string folder, string keys, long id)
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        foreach (var file in Directory.EnumerateFiles(content, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(folder, Path.GetRelativePath(content, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (!HardLinks.TryCreate(target, file)) File.Copy(file, target);
            if (file.EndsWith(".bikey", StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(keys);
                File.Copy(file, Path.Combine(keys, Path.GetFileName(file)), overwrite: true);
            }
        }
        File.WriteAllText(Path.Combine(folder, Marker), id.ToString());
    }

    private static long? ReadMarker(string folder)
    {
        try
        {
            var file = Path.Combine(folder, Marker);
            return File.Exists(file) && long.TryParse(File.ReadAllText(file).Trim(), out var id) ? id : null;
        }
        catch (IOException)
        {
            return null;
        }
    }
}
