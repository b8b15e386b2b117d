using System.Linq;
using System.Security.Claims;

namespace BRANEREL.GamePanel.Auth;

/// <summary>
/// Catalog of permissions: the unit of right granted to a type (`roles`). Each type owns an explicit
/// set of those keys; the administrator type owns all of them.
/// </summary>
public static class Perm
{
    // panel level
    public const string Dashboard = "panel.dashboard";
    /// <summary>
    /// These strings are what role_permissions stores. Renaming one leaves stored rows that
    /// Normalize rejects as unknown, and Label shows them raw.
    /// </summary>
    public const string Workshop = "panel.workshop";
    public const string Users = "panel.users";
    public const string Steam = "panel.steam";
    public const string Settings = "panel.settings";
    public const string License = "panel.license";

    // instance level
    public const string View = "instance.view";
    public const string Control = "instance.control";
    public const string Backup = "instance.backup";
    public const string Config = "instance.config";
    public const string UpdateFiles = "instance.update_files";
    public const string Ftp = "instance.ftp";
    public const string BackupManage = "instance.backup_manage"; // restore / download / upload / delete (highly destructive)
    public const string Schedule = "instance.schedule";          // automatic restarts (creating a restart can stop the server)

    /// <summary>
    /// The trailing dot keeps a key that merely begins with the word "instance" out of the group.
    /// Normalize relies on this to add View whenever any instance right is granted.
    /// </summary>
    public static bool IsInstance(string key) => key.StartsWith(GroupInstance + ".", System.StringComparison.Ordinal);

    public const string GroupPanel = "panel";
    public const string GroupInstance = "instance";

    /// <summary>Catalog in display order (also the source of the administrator type's full set).</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<PermissionInfo> Catalog =
    [
        new(Dashboard, GroupPanel, "Tableau de bord", "Voir l'état de la machine (processeur, mémoire, disques), la licence et les mises à jour."),
        new(Workshop, GroupPanel, "Workshop", "Gérer la bibliothèque de mods Steam (ajouter, télécharger, supprimer)."),
        new(Users, GroupPanel, "Utilisateurs", "Créer et modifier les comptes des autres utilisateurs (jamais un administrateur, ni les types)."),
        new(Steam, GroupPanel, "Steam", "SteamCMD et compte Steam du panneau."),
        new(Settings, GroupPanel, "Réglages", "Dossiers de stockage, mises à jour du logiciel, serveur FTP, dossier des sauvegardes."),
        new(License, GroupPanel, "Licence", "Voir et changer la licence du logiciel."),

        new(View, GroupInstance, "Voir", "État, joueurs connectés et journaux de ses instances."),
        new(Control, GroupInstance, "Démarrer / arrêter", "Démarrer, arrêter, redémarrer ; modifier la liste blanche et les joueurs bannis."),
        new(Backup, GroupInstance, "Sauvegarder", "Voir la liste des sauvegardes et en créer."),
        new(Config, GroupInstance, "Régler", "Nom, places, mots de passe, serverDZ.cfg et mods de l'instance."),
        new(UpdateFiles, GroupInstance, "Mettre à jour les fichiers", "Appliquer la dernière version du serveur maître à l'instance."),
        new(Ftp, GroupInstance, "Accès FTP", "Créer et gérer les comptes FTP de l'instance."),
        new(BackupManage, GroupInstance, "Gérer les sauvegardes", "Restaurer, télécharger, envoyer et supprimer des sauvegardes."),
        new(Schedule, GroupInstance, "Planifier", "Créer, modifier et supprimer les redémarrages automatiques de l'instance (heures, jours, avertissements)."),
    ];

    /// <summary>
    /// This must stay below Catalog, because static fields initialize in textual order. The
    /// administrator type is handed this exact set, so a new catalog entry reaches administrators
    /// without a database change. The comparer is the default ordinal one, so keys are
    /// case-sensitive.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> Keys =
        Catalog.Select(p => p.Key).ToHashSet();

    /// <summary>Claim carrying a member's type id in their authentication cookie.</summary>
    public const string RoleClaim = "branerel:role";

    /// <summary>
    /// Keys absent from the catalog display as the raw key instead of failing.
    /// </summary>
    public static string Label(string key) => Catalog.FirstOrDefault(p => p.Key == key)?.Label ?? key;

    /// <summary>Type id carried by the authenticated principal, 0 when absent or malformed.</summary>
    public static long RoleId(ClaimsPrincipal principal) =>
        long.TryParse(principal.FindFirstValue(RoleClaim), out var id) ? id : 0;
}
