/*
 * Tests the pure schedule computations: turning a rule's raw fields into normalized values or an
 * error message, finding which warnings or actions are due at a given instant, and computing a
 * rule's next run. Rules are built in place as ScheduleRule records, and instants are fixed
 * DateTime values, so the results do not depend on the clock.
 */
using System.Globalization;
using BRANEREL.GamePanel.Scheduling;

namespace BRANEREL.Tests;

public class ScheduleTests
{
    /// <summary>
    /// Each row gives comma-separated strings that are split into lists. The failing rows probe an
    /// unknown action, days outside 1 to 7, a missing or non HH:mm time, a 121-minute warning, six
    /// warnings, and a 151-character message.
    /// </summary>
    [Theory]
    [InlineData("reboot", "1", "04:00", "", "", "Action inconnue")]
    [InlineData("restart", "", "04:00", "", "", "au moins un jour")]
    [InlineData("restart", "8", "04:00", "", "", "au moins un jour")]
    [InlineData("restart", "1", "", "", "", "au moins une heure")]
    [InlineData("restart", "1", "4:00", "", "", "Heure invalide")]
    [InlineData("restart", "1", "04:00", "121", "", "Avertissements")]
    [InlineData("restart", "1", "04:00", "1,2,3,4,5,6", "", "Avertissements")]
    [InlineData("stop", "1", "04:00", "", "151", "Message")]
    [InlineData(" START ", "3,1,3", "05:00,04:00", "999", "", null)]
    public void Validate(string action, string days, string times, string warn, string messageLength, string? error)
    {
        static List<T> Split<T>(string s, Func<string, T> parse) =>
            s.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(parse).ToList();
        // messageLength becomes a message of that many x characters, and an empty value yields an
        // empty message.
        var message = new string('x', messageLength.Length == 0 ? 0 : int.Parse(messageLength));

        var result = ScheduleMath.Validate(action, Split(days, int.Parse), Split(times, t => t), Split(warn, int.Parse), message,
            out var a, out var d, out var t, out var w, out _);

        if (error is null)
        {
            Assert.Null(result);
            // The passing row shows normalization: the action is trimmed and lowercased, the
            // duplicate day is removed, and days and times are sorted. A start rule's warnings are
            // dropped, so even 999 raises no error here.
            Assert.Equal("start|1,3|04:00,05:00|", $"{a}|{string.Join(',', d)}|{string.Join(',', t)}|{string.Join(',', w)}");
        }
        else Assert.Contains(error, result);
    }

    [Theory]
    [InlineData("restart", "2025-01-06 03:00:00", "w60|202501060400")]
    [InlineData("restart", "2025-01-06 03:45:59", "w15|202501060400")]
    [InlineData("restart", "2025-01-06 04:00:30", "a|202501060400")]
    [InlineData("restart", "2025-01-06 04:01:00", "")]
    [InlineData("restart", "2025-01-05 23:30:00", "w60|202501060030")]
    [InlineData("start", "2025-01-06 03:45:00", "")]
    [InlineData("start", "2025-01-06 00:30:00", "a|202501060030")]
    public void Due(string action, string now, string keys)
    {
        // Days 1 and 7, times 04:00 and 00:30, and warnings 60 and 15 minutes ahead. A warning key
        // is w plus its minutes, and an action key is a; both are followed by the run's date and
        // minute as yyyyMMddHHmm.
        var rule = new ScheduleRule(1, 1, action, [1, 7], ["04:00", "00:30"], [60, 15], "", true, "");

        // Traces: on the Monday at 03:00 the 60-minute warning for 04:00 is due, at 03:45:59 the
        // 15-minute one is due, and at 04:00:30 the action is still within its minute. At 04:01
        // nothing is due. At 23:30 on day 7 the 60-minute warning for the next day's 00:30 is due,
        // so warnings cross midnight. A start rule gets no warnings, only its action.
        var due = ScheduleMath.Due(rule, DateTime.Parse(now, CultureInfo.InvariantCulture));

        // Keys are joined with semicolons, so an empty string means nothing is due.
        Assert.Equal(keys, string.Join(";", due.Select(d => d.Key)));
    }

    [Fact]
    public void Next_run_is_the_next_matching_day_and_time()
    {
        // 2025-01-06 is a Monday (ISO day 1).
        var rule = new ScheduleRule(1, 1, "restart", [1], ["04:00"], [], "", true, "");

        // An instant exactly at a run time is not its own next run: Monday 04:00 yields the
        // following Monday 04:00.
        Assert.Equal(new DateTime(2025, 1, 13, 4, 0, 0), ScheduleMath.NextRun(rule, new DateTime(2025, 1, 6, 4, 0, 0)));
        // A time that cannot exist, such as 25:00, yields null rather than an exception.
        Assert.Null(ScheduleMath.NextRun(rule with { Times = ["25:00"] }, new DateTime(2025, 1, 6)));
    }
}
