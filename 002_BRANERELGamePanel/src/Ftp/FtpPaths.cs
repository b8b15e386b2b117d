namespace BRANEREL.GamePanel.Ftp;

/// <summary>
/// Chemins FTP d'une session : des chemins virtuels (« /mpmissions/x ») dont la racine est le
/// dossier de l'instance, qu'aucun chemin ne peut quitter.
/// </summary>
public sealed class FtpPaths(string instanceRoot)
{
    private readonly string _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(instanceRoot));

    /// <summary>Suffixe des fichiers en cours d'envoi, remplacés par le fichier complet à la fin.</summary>
    public const string UploadSuffix = ".branerel-upload";

    /// <summary>Suffixes des fichiers temporaires du panneau (envois FTP, téléchargements, écritures atomiques).</summary>
    private static readonly string[] TempSuffixes = [UploadSuffix, ".branerel-part", ".branerel-tmp"];

    /// <summary>Programmes et scripts que Windows exécute : refusés à l'envoi comme au renommage.</summary>
    private static readonly HashSet<string> ForbiddenExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".bat", ".cmd", ".com", ".ps1", ".psm1", ".psd1", ".vbs", ".vbe", ".jse", ".wsf", ".wsh",
        ".msi", ".msp", ".scr", ".hta", ".cpl", ".pif", ".lnk", ".reg", ".sys",
    };

    private static readonly char[] InvalidChars = [':', '*', '?', '"', '<', '>', '|'];

    /// <summary>
    /// The real path of a virtual one; null when it would leave the instance folder, or pass through a
    /// symbolic link or junction (which could lead anywhere).
    /// </summary>
    public string? ToReal(string virtualPath)
    {
        if (NormalizeVirtual("/", virtualPath) is not { } normalized) return null;
        var real = _root;
        foreach (var part in normalized.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            real = Path.Combine(real, part);
            if ((File.Exists(real) || Directory.Exists(real))
                && (File.GetAttributes(real) & FileAttributes.ReparsePoint) != 0)
                return null;
        }
        var full = Path.GetFullPath(real);
        return full == _root || full.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? full : null;
    }

    /// <summary>"/a/b" gives "/a"; the root is its own parent.</summary>
    public static string Parent(string virtualPath)
    {
        var trimmed = virtualPath.TrimEnd('/');
        var slash = trimmed.LastIndexOf('/');
        return slash <= 0 ? "/" : trimmed[..slash];
    }

    /// <summary>
    /// The absolute virtual path of an argument, relative to the working directory unless it starts
    /// with a slash; "\" counts as "/". Null when ".." climbs above the root, or a name holds a
    /// character Windows refuses or ends with a dot or a space (Windows would drop it and open
    /// another file than the one checked).
    /// </summary>
    public static string? NormalizeVirtual(string cwd, string argument)
    {
        var path = argument.Replace('\\', '/');
        if (!path.StartsWith('/')) path = cwd.TrimEnd('/') + "/" + path;
        var parts = new List<string>();
        foreach (var part in path.Split('/'))
        {
            if (part.Length == 0 || part == ".") continue;
            if (part == "..")
            {
                if (parts.Count == 0) return null;
                parts.RemoveAt(parts.Count - 1);
                continue;
            }
            if (part.IndexOfAny(InvalidChars) >= 0 || part.Any(char.IsControl) || part.EndsWith('.') || part.EndsWith(' '))
                return null;
            parts.Add(part);
        }
        return "/" + string.Join('/', parts);
    }

    /// <summary>Vrai pour un fichier temporaire du panneau : caché des listes, ni lu ni créé par FTP.</summary>
    public static bool IsTempName(string name) =>
        TempSuffixes.Any(s => name.EndsWith(s, StringComparison.OrdinalIgnoreCase));

    /// <summary>Vrai pour un programme ou un script (.exe, .dll, .bat, .ps1…).</summary>
    public static bool IsForbiddenFile(string name) => ForbiddenExtensions.Contains(Path.GetExtension(name));
}
