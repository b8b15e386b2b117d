using BRANEREL.GamePanel.Auth;

namespace BRANEREL.GamePanel.Licensing;

/// <summary>
/// Limite de comptes utilisateurs du panel selon la licence. Les administrateurs existants sont
/// prioritaires (jamais bloqués) : les places restantes profitent aux utilisateurs les plus anciens.
/// Résultat mis en cache quelques secondes pour ne pas interroger la base à chaque requête.
/// </summary>
public sealed class UserLimit
{
    private static readonly TimeSpan Cache = TimeSpan.FromSeconds(3);

    private readonly UserStore users;
    private readonly RoleStore roles;
    private readonly ILicenseService license;
    private readonly object _gate = new();
    private (DateTime At, int Limit, IReadOnlySet<long> Set)? _cached;

    public UserLimit(UserStore users, RoleStore roles, ILicenseService license)
    {
        this.users = users;
        this.roles = roles;
        this.license = license;
    }

    /// <summary>
    /// Ensemble des identifiants dont l'accès est bloqué, vide si tout le monde est autorisé.
    /// </summary>
    public IReadOnlySet<long> Blocked()
    {
        var limit = license.Current.MaxUsers;
        // The lock makes concurrent requests share one recomputation and one cache entry.
        lock (_gate)
        {
            // The cached set is reused for up to 3 seconds, and only while MaxUsers is unchanged.
            // A new limit recomputes at once.
            if (_cached is { } c && c.Limit == limit && DateTime.UtcNow - c.At < Cache) return c.Set;

            var all = users.List();
            var admins = all.Count(u => IsAdmin(u));
            // Places réservées : les administrateurs ne sont jamais bloqués.
            var standardSlots = Math.Max(0, limit - admins);
            // Ordering by Id keeps the lowest Ids active. With 3 slots and 7 non-admins, the 4
            // highest Ids are blocked.
            var blocked = all.Where(u => !IsAdmin(u)).OrderBy(u => u.Id).Skip(standardSlots).Select(u => u.Id).ToHashSet();
            _cached = (DateTime.UtcNow, limit, blocked);
            return blocked;
        }
    }

    public bool IsBlocked(User user) => Blocked().Contains(user.Id);

    /// <summary>Invalide le cache — à appeler après créer/désactiver/supprimer un utilisateur.</summary>
    public void Invalidate()
    {
        lock (_gate) _cached = null;
    }

    public string Message => $"Ton compte dépasse la limite de {license.Current.MaxUsers} compte(s) de la licence {license.Current.Edition} : " +
                             "un administrateur doit libérer une place, ou renouveler / améliorer la licence (tu retrouveras ton accès aussitôt).";

    /// <summary>
    /// A user whose role is not found is judged by role 4.
    /// </summary>
    private bool IsAdmin(User user) => (roles.Get(user.RoleId) ?? roles.Get(4)).IsAdmin;
}
