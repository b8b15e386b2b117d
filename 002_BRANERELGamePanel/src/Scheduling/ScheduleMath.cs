using System.Globalization;
using System.Text.RegularExpressions;

namespace BRANEREL.GamePanel.Scheduling;

/// <summary>
/// Calcul pur des déclenchements. Aucun accès disque, aucun service : l'unité
/// de référence est la minute, le fuseau celui de la machine locale.
/// </summary>
public static partial class ScheduleMath
{
    /// <summary>Largeur de la fenêtre de déclenchement : 60 s.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(60);

    public const int MaxTimes = 24;
    public const int MaxWarnings = 5;
    public const int MaxWarnMinutes = 120;
    public const int MaxMessageLength = 150;

    /// <summary>
    /// A two-digit hour is required: 04:00 passes, while 4:00 and 24:00 fail.
    /// </summary>
    [GeneratedRegex(@"^([01]\d|2[0-3]):[0-5]\d$")]
    private static partial Regex TimePattern();

    public static bool IsValidTime(string? value) =>
        value is not null && TimePattern().IsMatch(value);

    /// <summary>
    /// Callers pass only strings that passed IsValidTime, so this never throws.
    /// </summary>
    private static TimeSpan ParseTime(string value) =>
        TimeSpan.ParseExact(value, "hh\\:mm", CultureInfo.InvariantCulture);

    /// <summary>Le lundi vaut 1 (ISO), comme le stockage.</summary>
    public static int IsoDay(DateTime date) => ((int)date.DayOfWeek + 6) % 7 + 1;

    /// <summary>
    /// Occurrences d'une journée donnée. Une règle marche aux heures de début,
    /// pas à un intervalle glissant : c'est ce qui rend la signature stable
    /// quand l'heure d'une règle est modifiée.
    /// </summary>
    public static IEnumerable<DateTime> Occurrences(ScheduleRule rule, DateTime date)
    {
        // IsoDay gives Sunday (0 + 6) % 7 + 1 = 7 and Monday 1.
        if (!rule.Days.Contains(IsoDay(date))) yield break;
        // Malformed stored times are skipped, not rejected.
        foreach (var t in rule.Times.Where(IsValidTime))
            yield return date.Date + ParseTime(t);
    }

    /// <summary>
    /// Prochaine occurrence postérieure à <paramref name="now"/>. Cherche sur
    /// 9 jours : une semaine complète plus une marge, sans boucle infinie.
    /// </summary>
    public static DateTime? NextRun(ScheduleRule rule, DateTime now)
    {
        for (var i = 0; i <= 8; i++)
        {
            var found = Occurrences(rule, now.Date.AddDays(i))
                .Where(t => t > now)
                .OrderBy(t => t)
                .FirstOrDefault();
            // default(DateTime) is never after now, so it marks a day with no later occurrence.
            if (found != default) return found;
        }
        return null;
    }

    /// <summary>
    /// Opérations dont l'instant est atteint, non encore couvert par
    /// <see cref="ScheduleRule.LastKey"/>. Couvrir hier, aujourd'hui et demain
    /// permet de rattraper une occurrence dont la fenêtre chevauche minuit.
    /// </summary>
    public static IReadOnlyList<DueItem> Due(ScheduleRule rule, DateTime now)
    {
        var due = new List<DueItem>();
        // An operation at 00:30 with a 60-minute warning is warned at 23:30 the day before, so one
        // day each way is needed.
        for (var offset = -1; offset <= 1; offset++)
        {
            foreach (var op in Occurrences(rule, now.Date.AddDays(offset)))
            {
                // The stamp has minute precision, so each occurrence gives one key per kind, such
                // as "a|" or "w15|" followed by the stamp.
                var stamp = op.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture);
                // Atteinte de l'opération elle-même : fenêtre de 60 s.
                if (now >= op && now < op + Window)
                    due.Add(new DueItem("a|" + stamp, op, null));

                // Un démarrage ne s'annonce pas (pas d'avertissement pour une
                // remise en service).
                if (rule.Action == ScheduleAction.Start) continue;
                foreach (var w in rule.WarnMinutes)
                {
                    var warnAt = op.AddMinutes(-w);
                    // now < op stops a warning from firing once the operation's own window has
                    // opened.
                    if (now >= warnAt && now < warnAt + Window && now < op)
                        due.Add(new DueItem($"w{w}|{stamp}", op, w));
                }
            }
        }
        // Earliest occurrence first, then longest warning down to the operation itself (null sorts
        // as -1): w15, w5, a.
        return due.OrderBy(d => d.Occurrence).ThenByDescending(d => d.WarnMinutes ?? -1).ToList();
    }

    /// <summary>
    /// Texte annoncé via le relais. Sans message personnalisé, un arrêt
    /// s'annonce comme tel, toute autre action comme un redémarrage.
    /// </summary>
    public static string Announcement(ScheduleRule rule, int minutes)
    {
        var text = string.IsNullOrWhiteSpace(rule.Message)
            ? (rule.Action == ScheduleAction.Stop
                ? "Arrêt du serveur dans {minutes} minute(s)."
                : "Redémarrage du serveur dans {minutes} minute(s).")
            : rule.Message;
        // A custom message without {minutes} is sent unchanged.
        return text.Replace("{minutes}", minutes.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Valide et normalise une règle saisie dans le panel. Retourne le message
    /// d'erreur, ou null si tout est acceptable ; les valeurs "normalisées"
    /// (dédupliquées, ordonnées, espaces retirés) sont écrites dans les
    /// paramètres sortants.
    /// </summary>
    public static string? Validate(
        string? action,
        IReadOnlyList<int>? days,
        IReadOnlyList<string>? times,
        IReadOnlyList<int>? warn,
        string? message,
        out string normalizedAction,
        out List<int> normalizedDays,
        out List<string> normalizedTimes,
        out List<int> normalizedWarn,
        out string normalizedMessage)
    {
        normalizedAction = action?.Trim().ToLowerInvariant() ?? "";
        // Outputs are filled before any check, so they hold normalized values even when an error
        // is returned.
        normalizedDays = (days ?? Array.Empty<int>()).Distinct().Order().ToList();
        // Null entries become empty and fail the format check; fixed-width HH:mm makes ordinal
        // order chronological.
        normalizedTimes = (times ?? Array.Empty<string>()).Select(t => t?.Trim() ?? "")
            .Distinct().Order(StringComparer.Ordinal).ToList();
        normalizedWarn = (warn ?? Array.Empty<int>()).Distinct().OrderDescending().ToList();
        // Control characters are removed before the length limit is measured.
        normalizedMessage = new string((message ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();

        if (!ScheduleAction.All.Contains(normalizedAction))
            return "Action inconnue (redémarrer, arrêter ou démarrer).";
        if (normalizedDays.Count == 0 || normalizedDays.Any(d => d < 1 || d > 7))
            return "Choisis au moins un jour de la semaine.";
        if (normalizedTimes.Count == 0)
            return "Indique au moins une heure.";
        if (normalizedTimes.Count > MaxTimes)
            return $"{MaxTimes} heures au maximum par règle.";
        if (normalizedTimes.Any(t => !IsValidTime(t)))
            return "Heure invalide : utilise le format HH:mm (par exemple 04:00).";
        // Cleared before the limit check, so a start rule never fails on warnings.
        if (normalizedAction == ScheduleAction.Start)
            normalizedWarn = new List<int>();
        if (normalizedWarn.Count > MaxWarnings || normalizedWarn.Any(m => m < 1 || m > MaxWarnMinutes))
            return $"Avertissements : {MaxWarnings} au maximum, de 1 à {MaxWarnMinutes} minutes avant.";
        if (normalizedMessage.Length > MaxMessageLength)
            return $"Message : {MaxMessageLength} caractères au maximum.";
        return null;
    }
}
