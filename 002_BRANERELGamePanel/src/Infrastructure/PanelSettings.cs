namespace BRANEREL.GamePanel.Infrastructure;

/// <summary>Réglages des dossiers du panneau, modifiables depuis la page Réglages.</summary>
public sealed class PanelSettings(SettingsStore store, PanelPaths paths)
{
    private const string ServersRootKey = "servers_root";

    /// <summary>
    /// Dossier où sont créés les serveurs : celui choisi dans le panneau, sinon celui de
    /// l'installation (configuration), sinon « Serveurs » à côté du panneau.
    /// </summary>
    public string ServersRoot => store.Get(ServersRootKey) is { Length: > 0 } custom ? custom : paths.ServersRoot;

    /// <summary>
    /// Change le dossier des nouveaux serveurs (les serveurs existants restent où ils sont). Vide :
    /// retour au dossier de l'installation. On success the error is empty.
    /// </summary>
    public bool TrySetServersRoot(string? requested, out string error)
    {
        error = "";
        if (string.IsNullOrWhiteSpace(requested))
        {
            store.Remove(ServersRootKey);
            return true;
        }
        if (!FolderRules.TryValidateInstallFolder(requested, paths, out var full, out error))
            return false;
        store.Set(ServersRootKey, full);
        return true;
    }
}
