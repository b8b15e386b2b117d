namespace BRANEREL.GamePanel.Api;

/// <summary>
/// Folder-creation body: Name is created under Parent. Both are nullable, so an omitted field
/// arrives as null.
/// </summary>
public sealed record MkdirRequest(string? Parent, string? Name);

/// <summary>Un lecteur (racine) du PC : nom, chemin de montage, étiquette, taille.</summary>
public sealed record DriveEntry(
    string Name, string Path, string Label, long TotalBytes, long FreeBytes);

/// <summary>Un sous-dossier listé : son nom affiché (basename) et son chemin complet.</summary>
public sealed record FolderEntry(string Name, string Path);

/// <summary>Résultat d’un listage : chemin courant, parent (pour remonter), lecteurs et sous-dossiers.</summary>
public sealed record BrowseResult(
    string Path, string? Parent, IReadOnlyList<DriveEntry> Drives,
    IReadOnlyList<FolderEntry> Folders, bool Truncated);
