/*
 * Request body holding a schedule's action, days, times, warnings, message, enabled flag.
 */
namespace BRANEREL.GamePanel.Api;

public sealed record ScheduleRequest(string Action, IReadOnlyList<int> Days, IReadOnlyList<string> Times,
    IReadOnlyList<int> WarnMinutes, string? Message, bool? Enabled);
