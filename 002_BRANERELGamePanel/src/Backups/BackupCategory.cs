namespace BRANEREL.GamePanel.Backups;

/// <summary>Les parties d'une sauvegarde, restaurables séparément.</summary>
public static class BackupCategory
{
    public const string Config = "config";
    public const string Mission = "mission";
    public const string Persistence = "persistence";

    public static IReadOnlyList<string> All { get; } = [Config, Mission, Persistence];

    /// <summary>Le nom affiché d'une catégorie ; une catégorie inconnue garde son nom.</summary>
    public static string Label(string category) => category switch
    {
        Config => "Configuration",
        Mission => "Mission",
        Persistence => "Persistance",
        _ => category,
    };
}
