namespace BRANEREL.GamePanel.Infrastructure;

/// <summary>
/// Règles des dossiers choisis dans le panneau (serveurs, sauvegardes, SteamCMD, Workshop) : un
/// chemin complet, jamais un disque entier, ni le dossier du logiciel, ni ses données, ni Windows.
/// </summary>
public static class FolderRules
{
    /// <summary>Windows paths ignore case; elsewhere they don't.</summary>
    private static StringComparison Comparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Chemin complet, sans séparateur final ; faux avec un message sinon.</summary>
    public static bool TryNormalize(string requested, out string normalized, out string error)
    {
        normalized = "";
        error = "";
        var text = requested?.Trim() ?? "";
        if (text.Length == 0)
        {
            error = "Indique un dossier.";
            return false;
        }
        if (!Path.IsPathFullyQualified(text))
        {
            error = "Indique le chemin complet du dossier (par exemple D:\\Serveurs).";
            return false;
        }
        try
        {
            var full = Path.GetFullPath(text);
            var root = Path.GetPathRoot(full) ?? "";
            var invalid = Path.GetInvalidFileNameChars();
            if (full[root.Length..].Split(Path.DirectorySeparatorChar).Any(part => part.IndexOfAny(invalid) >= 0))
            {
                error = "Ce chemin contient des caractères interdits dans un nom de dossier.";
                return false;
            }
            normalized = Path.TrimEndingDirectorySeparator(full);
            return true;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            error = "Chemin de dossier invalide.";
            return false;
        }
    }

    /// <summary>Un dossier où le panneau va écrire (il peut ne pas exister encore).</summary>
    public static bool TryValidateInstallFolder(string requested, PanelPaths paths, out string full, out string error)
    {
        if (!TryNormalize(requested, out full, out error)) return false;
        var folder = full;

        if (string.Equals(full, Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full) ?? ""), Comparison))
            error = "Choisis un dossier, pas un disque entier.";
        else if (Overlaps(full, AppContext.BaseDirectory))
            error = "Ce dossier est celui du logiciel (ou le contient) : choisis-en un autre.";
        else if (Overlaps(full, paths.DataDir))
            error = "Ce dossier est celui des données du panneau (ou le contient) : choisis-en un autre.";
        else if (Environment.GetFolderPath(Environment.SpecialFolder.Windows) is { Length: > 0 } windows && Overlaps(full, windows))
            error = "Le dossier de Windows est interdit.";
        else if (new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                     .Select(Environment.GetFolderPath).Any(p => p.Length > 0 && IsInside(p, folder)))
            error = "Choisis un sous-dossier, pas le dossier des programmes entier.";
        else
            return true;
        full = "";
        return false;
    }

    /// <summary>Le dossier d'un jeu déjà installé ailleurs : mêmes règles, et il doit exister.</summary>
    public static bool TryValidateImportFolder(string requested, PanelPaths paths, out string full, out string error)
    {
        if (!TryValidateInstallFolder(requested, paths, out full, out error)) return false;
        if (Directory.Exists(full)) return true;
        error = "Ce dossier n'existe pas.";
        full = "";
        return false;
    }

    /// <summary>Vrai si <paramref name="path"/> est <paramref name="parent"/> lui-même ou se trouve dessous.</summary>
    public static bool IsInside(string path, string parent)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(parent)) return false;
        var child = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent));
        if (string.Equals(child, folder, Comparison)) return true;
        var prefix = Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar;
        return child.StartsWith(prefix, Comparison);
    }

    private static bool Overlaps(string a, string b) => IsInside(a, b) || IsInside(b, a);
}
