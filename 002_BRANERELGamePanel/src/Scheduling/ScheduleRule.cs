namespace BRANEREL.GamePanel.Scheduling;

/// <summary>
/// Actions possibles d'une règle planifiée. "start" sert par exemple à sortir
/// du mode maintenance à heure fixe.
/// </summary>
public static class ScheduleAction
{
    /// <summary>
    /// Stored and compared as is; Validate lowercases input before matching, so these values must
    /// stay lowercase.
    /// </summary>
    public const string Restart = "restart";
    public const string Stop = "stop";
    /// <summary>
    /// Due never issues warnings for this action.
    /// </summary>
    public const string Start = "start";

    /// <summary>
    /// La valeur est stockée et comparée en interne (invariant) ; seule
    /// l'affichage est localisé.
    /// </summary>
    public static string Label(string action) => action switch
    {
        Restart => "Redémarrer",
        Stop => "Arrêter",
        Start => "Démarrer",
        _ => action,
    };

    /// <summary>
    /// Validate accepts only actions in this list; a new action also needs a Label entry and a
    /// decision in Due and Announcement.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[] { Restart, Stop, Start };
}

/// <summary>
/// Une règle active : quand, quoi, et le suivi de ce qui a déjà été déclenché.
/// </summary>
public sealed record ScheduleRule(
    long Id,
    long InstanceId,
    string Action,
    IReadOnlyList<int> Days,
    IReadOnlyList<string> Times,
    IReadOnlyList<int> WarnMinutes,
    string Message,
    bool Enabled,
    string LastKey);

/// <summary>
/// Une entrée du journal du planificateur (rejouable dans onglet Logs).
/// </summary>
public sealed record ScheduleEvent(
    long Id,
    DateTime At,
    long InstanceId,
    long? RuleId,
    string Event,
    string Detail);

/// <param name="Key">Identifie l'opération ("a" = maintenant, "w15" = avertissement à T-15).</param>
/// <param name="Occurrence">L'instant planifié, pas celui du passage.</param>
/// <param name="WarnMinutes">Null pour l'opération elle-même.</param>
public sealed record DueItem(string Key, DateTime Occurrence, int? WarnMinutes);
