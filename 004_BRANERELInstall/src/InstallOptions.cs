using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace BRANEREL.Install;

/// <summary>Choix de l'installation : dossiers du logiciel, des données, des serveurs de jeu et port HTTPS.</summary>
public sealed record InstallOptions(string InstallDir, string DataDir, string? ServersRoot, int Port)
{
    public string PanelUrl => $"https://localhost:{Port}";

    /// <summary>
    /// Problèmes à corriger avant d'installer ; vide = tout va bien. currentPort est le port de
    /// l'installation en place : il est occupé par le panneau lui-même, pas par un autre programme.
    /// </summary>
    public IReadOnlyList<string> Validate(int? currentPort)
    {
        var problems = new List<string>();
        void Folder(string? path, string what, bool required)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                if (required) problems.Add($"Choisis le dossier {what}.");
                return;
            }
            if (!Path.IsPathRooted(path!.Trim()) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                problems.Add($"Le dossier {what} doit être un chemin complet (par exemple C:\\BRANEREL).");
            else if (Path.GetPathRoot(Normalize(path)) is { } root && Same(path, root))
                problems.Add($"Le dossier {what} ne peut pas être la racine d'un disque : choisis un sous-dossier.");
        }

        Folder(InstallDir, "d'installation", true);
        Folder(DataDir, "des données", true);
        Folder(ServersRoot, "des serveurs de jeu", false);
        if (problems.Count == 0)
        {
            // La désinstallation vide le dossier du logiciel : les données et les serveurs n'y ont pas leur place.
            if (Same(InstallDir, DataDir) || IsInside(DataDir, InstallDir) || IsInside(InstallDir, DataDir))
                problems.Add("Le dossier des données doit être distinct du dossier d'installation.");
            if (ServersRoot is { Length: > 0 } servers && (Same(servers, InstallDir) || IsInside(servers, InstallDir)))
                problems.Add("Le dossier des serveurs de jeu ne peut pas être dans le dossier d'installation.");
        }

        if (Port is < 1024 or > 65535)
            problems.Add("Le port doit être compris entre 1024 et 65535.");
        else if (Port != currentPort && PortInUse(Port))
            problems.Add($"Le port {Port} est déjà utilisé par un autre programme : choisis-en un autre.");
        return problems;
    }

    private static bool PortInUse(int port)
    {
        try
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port);
        }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException or NotImplementedException)
        {
            return false;
        }
    }

    /// <summary>Chemin complet sans séparateur final ; ne lève jamais (une entrée invalide est rendue telle quelle).</summary>
    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        try
        {
            var full = Path.GetFullPath(path.Trim());
            var root = Path.GetPathRoot(full) ?? "";
            return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            return path.Trim();
        }
    }

    public static bool Same(string a, string b) =>
        string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Vrai si path est strictement sous folder (pas folder lui-même).</summary>
    public static bool IsInside(string path, string folder)
    {
        var f = Normalize(folder);
        if (f.Length == 0) return false;
        var p = Normalize(path);
        var prefix = f.EndsWith(Path.DirectorySeparatorChar.ToString()) ? f : f + Path.DirectorySeparatorChar;
        return p.Length > prefix.Length && p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
