using BRANEREL.GamePanel.Infrastructure;

namespace BRANEREL.GamePanel.Workshop;

///<summary>Où les mods téléchargés sont stockés. Un dossier commun (par défaut <c>_workshop</c> dans le dossier
/// des serveurs) garde les téléchargements faits une seule fois : SteamCMD refuse de re-télécharger un mod déjà
/// présent dans un dossier d'installation.</summary>
public sealed class WorkshopLibrary(SettingsStore store, PanelSettings settings, PanelPaths paths)
{
    private const string DirKey = "workshop_dir";

    /// <summary>
    /// An empty stored value counts as unset, so clearing the key returns the library to
    /// ServersRoot\_workshop.
    /// </summary>
    public string Dir => store.Get(DirKey) is { Length: > 0 } custom ? custom : Path.Combine(settings.ServersRoot, "_workshop");

    public bool IsDefault => store.Get(DirKey) is not { Length: > 0 };

    /// <summary><c>{Dir}\steamapps\workshop\content\221100\{id}</c> : là où atterrissent les fichiers d'un mod.</summary>
    public string ContentDir(long id) =>
        Path.Combine(Dir, "steamapps", "workshop", "content", 221100.ToString(), id.ToString());

    /// <summary>
    /// A folder that exists but holds no entries counts as not downloaded.
    /// </summary>
    public bool HasContent(long id) =>
        Directory.Exists(ContentDir(id)) && Directory.EnumerateFileSystemEntries(ContentDir(id)).Any();

    ///<summary>Change le dossier de la bibliothèque. Refusé tant que des téléchargements ont eu lieu : les fichiers
    /// existants ne seraient plus au bon endroit et tous les dossiers d'installation seraient à resynchroniser.</summary>
    public bool TrySetDir(string? requested, bool anyInstalled, out string error)
    {
        error = "";
        // Checked before the path is validated, so even a valid new folder is refused while
        // anything is installed.
        if (anyInstalled)
        {
            error = "Des mods sont déjà téléchargés : supprime-les de la bibliothèque avant de changer de dossier.";
            return false;
        }
        // A blank request resets to the default by removing the key instead of storing an empty
        // path.
        if (string.IsNullOrWhiteSpace(requested))
        {
            store.Remove(DirKey);
            return true;
        }
        if (!FolderRules.TryValidateInstallFolder(requested, paths, out var resolved, out error))
            return false;
        store.Set(DirKey, resolved);
        return true;
    }
}
