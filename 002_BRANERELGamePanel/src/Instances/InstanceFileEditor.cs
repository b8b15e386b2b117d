using System.Text;
using BRANEREL.GamePanel.Games;

namespace BRANEREL.GamePanel.Instances;

/// <summary>Contenu d'un fichier du jeu, pour l'affichage et l'enregistrement.</summary>
public sealed record EditableFile(string Name, string Content, bool Exists, bool WhitelistEnabled);

/// <summary>
/// Lecture et écriture des fichiers que l'onglet Fichiers permet de modifier.
/// </summary>
public static class InstanceFileEditor
{
    /// <summary>
    /// The limit is counted in UTF-8 bytes, the encoding the file is written with, not in
    /// characters: 1024 × 1024 = 1 048 576 bytes.
    /// </summary>
    private const int MaxBytes = 1024 * 1024;

    /// <summary>Le fichier de la découverte, par son nom exact insensible à la casse. Null si inconnu pour ce jeu.</summary>
    public static EditableFileDef? Find(Instance instance, string name)
        => GameCatalog.Get(instance.Game).EditableFiles
            .FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Le fichier sur le disque, d'après le chemin découvert.</summary>
    private static string DiskPath(Instance instance, EditableFileDef file)
        => Path.Combine(instance.Path, file.Path ?? file.Name);

    /// <summary>Lit le fichier découvert ; s'il n'existe pas encore, un contenu vide.</summary>
    public static EditableFile Read(Instance instance, EditableFileDef file)
    {
        var path = DiskPath(instance, file);
        var exists = File.Exists(path);
        var whitelist = GameCatalog.Get(instance.Game).ToggleValue(instance, file.Name);
        return new EditableFile(file.Name, exists ? File.ReadAllText(path) : "", exists, whitelist);
    }

    /// <summary>Enregistre. Retourne le message d'erreur, ou null si tout s'est bien passé.</summary>
    public static string? Save(Instance instance, EditableFileDef file, string content, bool? toggle)
    {
        content ??= "";
        // The size is checked before line endings are converted, so a file near the limit can end
        // up slightly larger on disk once each lone "\n" becomes "\r\n".
        if (Encoding.UTF8.GetByteCount(content) > MaxBytes)
            return "Fichier trop volumineux (1 Mo maximum).";
        if (content.Contains('\0'))
            return "Le fichier contient un caractère invalide.";

        var def = GameCatalog.Get(instance.Game);
        // Every line ending becomes CRLF. Collapsing "\r\n" to "\n" first keeps existing CRLFs
        // from being doubled: "a\r\nb\nc" gives "a\r\nb\r\nc".
        content = content.Replace("\r\n", "\n").Replace("\n", "\r\n");
        content = def.TransformOnSave(instance, file.Name, content);
        var path = DiskPath(instance, file);

        // The content goes to a side file that is then moved over the target, so a failed write
        // leaves the previous file whole.
        var tmp = path + ".branerel-tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(tmp, content, Utf8);
            File.Move(tmp, path, overwrite: true);

            // The toggle is applied only once the file is in place, and only for files that
            // declare a toggle label. A null toggle leaves the setting unchanged.
            if (file.ToggleLabel is not null && toggle is { } t)
                def.SetToggle(instance, file.Name, t);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(tmp); } catch (IOException) { }
            return "Impossible d'écrire le fichier : " + ex.Message;
        }

        return null;
    }

    /// <summary>
    /// UTF-8 without a byte order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);
}
