using System.Security.AccessControl;
using System.Security.Principal;

namespace BRANEREL.GamePanel.Infrastructure;

/// <summary>
/// Où le panneau range ses données. L'installateur écrit les dossiers dans appsettings.local.json :
/// <c>{ "Panel": { "Port": …, "DataDir": …, "ServersRoot": … } }</c>.
/// </summary>
public sealed class PanelPaths(string dataDir, string serversRoot)
{
    /// <summary>Base, certificat, clés, jeton d'installation, mises à jour téléchargées.</summary>
    public string DataDir { get; } = Path.GetFullPath(dataDir);

    /// <summary>Dossier des serveurs choisi à l'installation (sinon « Serveurs » à côté du panneau).</summary>
    public string ServersRoot { get; } = Path.GetFullPath(serversRoot);

    /// <summary>Clés de Data Protection (cookies de session, secrets chiffrés).</summary>
    public string KeysDir => Path.Combine(DataDir, "keys");

    /// <summary>Jeton de première installation ; l'installateur le lit sous ce nom.</summary>
    public string SetupTokenFile => Path.Combine(DataDir, "setup-token.txt");

    /// <summary>
    /// Relative paths count from the content root. Without a data folder: <c>data</c> under the
    /// content root; without a servers folder: <c>Serveurs</c> beside the panel's folder (outside it,
    /// as the uninstaller empties that folder).
    /// </summary>
    public static PanelPaths Resolve(IConfiguration configuration, string contentRootPath)
    {
        string? Configured(string key) =>
            configuration[key] is { } value && !string.IsNullOrWhiteSpace(value)
                ? Path.Combine(contentRootPath, value.Trim())
                : null;

        return new PanelPaths(
            Configured("Panel:DataDir") ?? Path.Combine(contentRootPath, "data"),
            Configured("Panel:ServersRoot") ?? Path.Combine(contentRootPath, "..", "Serveurs"));
    }

    /// <summary>
    /// Crée les dossiers. En service Windows, le dossier de données (base, clés, jeton) n'est
    /// ouvert qu'au système et aux administrateurs.
    /// </summary>
    public void EnsureCreated(bool isService)
    {
        var data = Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(KeysDir);
        if (!isService || !OperatingSystem.IsWindows()) return;

        var acl = new DirectorySecurity();
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        data.SetAccessControl(acl);
    }
}
