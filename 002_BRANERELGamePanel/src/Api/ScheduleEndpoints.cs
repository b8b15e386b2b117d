/*
 * Exposes REST endpoints to list, create, replace and delete the timed rules attached to one game
 * instance. Each handler first calls InstanceEndpoints.Guard and returns its result unchanged when
 * it is not null. Reading needs "instance.view", and every change needs "instance.schedule".
 * Changes pass the form through ScheduleMath via Validate, are written through ScheduleStore and
 * are recorded in the audit log with text built by Describe. The reply is the rule rebuilt by
 * ToDto, so the UI gets the next run computed by the server.
 */
using System.Security.Claims;
using BRANEREL.GamePanel.Auth;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Instances;
using BRANEREL.GamePanel.Scheduling;

namespace BRANEREL.GamePanel.Api;

public static class ScheduleEndpoints
{
    public static void MapScheduleEndpoints(this WebApplication app)
    {
        // The group only requires an authenticated user; the permission for the instance is
        // checked inside each handler, using the id taken from the route.
        var group = app.MapGroup("/api/instances/{id:long}/schedules")
            .RequireAuthorization();

        // ----- lecture du planning -----
        group.MapGet("/", (long id, InstanceStore instances, InstanceAccess access,
            ScheduleStore store, ScheduleService schedules, ClaimsPrincipal principal) =>
        {
            var blocked = InstanceEndpoints.Guard(id, "instance.view", principal,
                instances, access, out _);
            if (blocked is not null) { return blocked; }

            var rules = store.ForInstance(id);
            // Along with the rules and the events returned by store.Events for a count of 20, the
            // server clock and local time zone name are sent so the UI can read times and next
            // runs as the server computes them.
            return Results.Ok(new
            {
                rules = rules.Select(r => ToDto(r, schedules)),
                events = store.Events(id, 20).Select(e => new
                {
                    e.Id,
                    e.At,
                    ruleId = e.RuleId,
                    @event = e.Event,
                    detail = e.Detail
                }),
                now = schedules.Now,
                timeZone = TimeZoneInfo.Local.DisplayName
            });
        });

        // ----- création -----
        group.MapPost("/", (long id, ScheduleRequest body, InstanceStore instances,
            InstanceAccess access, ScheduleStore store, ScheduleService schedules,
            AuditLog audit, ClaimsPrincipal principal, HttpContext http) =>
        {
            var blocked = InstanceEndpoints.Guard(id, "instance.schedule", principal,
                instances, access, out var instance);
            if (blocked is not null) { return blocked; }

            // The cap is checked before validation and only on creation; the update handler
            // replaces a rule in place, so it never raises the count.
            if (store.ForInstance(id).Count >= ScheduleStore.MaxRulesPerInstance)
            {
                return ApiResults.Error(400,
                    "20 règles au maximum par instance.");
            }

            var validation = Validate(body, out var action, out var days, out var times,
                out var warn, out var message);
            if (validation is not null) { return ApiResults.Error(400, validation); }

            // The ! operators rely on Validate returning null only after filling the out lists; a
            // new rule is enabled unless the body says otherwise.
            var rule = store.Insert(id, action, days!, times!, warn!, message,
                body.Enabled ?? true);
            audit.Write(ApiResults.UserId(principal), "schedule.create",
                $"{instance!.Name}: {Describe(rule)}", ApiResults.ClientIp(http));
            return Results.Ok(ToDto(rule, schedules));
        });

        // ----- mise à jour (tout le formulaire, pas champ par champ) -----
        group.MapPut("/{ruleId:long}", (long id, long ruleId, ScheduleRequest body,
            InstanceStore instances, InstanceAccess access, ScheduleStore store,
            ScheduleService schedules, AuditLog audit,
            ClaimsPrincipal principal, HttpContext http) =>
        {
            var blocked = InstanceEndpoints.Guard(id, "instance.schedule", principal,
                instances, access, out var instance);
            if (blocked is not null) { return blocked; }

            var existing = store.Get(ruleId);
            // A rule belonging to another instance gets the same 404 as a missing one, so
            // permission on the route's instance cannot reach a different instance's rules.
            if (existing is null || existing.InstanceId != id)
            {
                return ApiResults.Error(404, "Règle introuvable.");
            }

            var validation = Validate(body, out var action, out var days, out var times,
                out var warn, out var message);
            if (validation is not null) { return ApiResults.Error(400, validation); }

            // Leaving Enabled out keeps the stored state instead of re-enabling the rule, unlike
            // creation, which defaults to true.
            store.Update(ruleId, action, days!, times!, warn!, message,
                body.Enabled ?? existing.Enabled);
            // The rule is read back after the write so the audit text and the response show what
            // the store now holds.
            var rule = store.Get(ruleId)!;
            audit.Write(ApiResults.UserId(principal), "schedule.update",
                $"{instance!.Name}: {Describe(rule)}", ApiResults.ClientIp(http));
            return Results.Ok(ToDto(rule, schedules));
        });

        // ----- suppression -----
        group.MapDelete("/{ruleId:long}", (long id, long ruleId, InstanceStore instances,
            InstanceAccess access, ScheduleStore store, AuditLog audit,
            ClaimsPrincipal principal, HttpContext http) =>
        {
            var blocked = InstanceEndpoints.Guard(id, "instance.schedule", principal,
                instances, access, out var instance);
            if (blocked is not null) { return blocked; }

            // The rule is loaded before deletion because its fields are still needed for the audit
            // description.
            var rule = store.Get(ruleId);
            if (rule is null || rule.InstanceId != id)
            {
                return ApiResults.Error(404, "Règle introuvable.");
            }

            store.Delete(ruleId);
            audit.Write(ApiResults.UserId(principal), "schedule.delete",
                $"{instance!.Name}: {Describe(rule)}", ApiResults.ClientIp(http));
            return Results.NoContent();
        });
    }

    /// <summary>Renvoie un message d’erreur, ou null si le formulaire est valide — la
    /// logique est dans <see cref="ScheduleMath"/>.</summary>
    private static string? Validate(ScheduleRequest body, out string action, out List<int>? days,
        out List<string>? times, out List<int>? warn, out string message)
        => ScheduleMath.Validate(body.Action, body.Days, body.Times, body.WarnMinutes,
            body.Message, out action, out days, out times, out warn, out message);

    /// <summary>
    /// Builds the audit text, joining times with commas but days with no separator, so times 06:00
    /// and 18:00 on days 1, 3 and 5 give "… à 06:00, 18:00 (jours 135)"; a disabled rule gets ",
    /// désactivée" appended.
    /// </summary>
    private static string Describe(ScheduleRule rule)
        => $"{ScheduleAction.Label(rule.Action)} à {string.Join(", ", rule.Times)} " +
           $"(jours {string.Join("", rule.Days)})" + (rule.Enabled ? "" : ", désactivée");

    /// <summary>Une règle telle que l’UI l’affiche : le formulaire (heures en texte,
    /// pour pré-remplir l’éditeur) + le prochain déclenchement calculé par le serveur.</summary>
    private static object ToDto(ScheduleRule r, ScheduleService schedules) => new
    {
        r.Id,
        r.Action,
        r.Days,
        r.Times,
        r.WarnMinutes,
        r.Message,
        r.Enabled,
        next = r.Enabled ? ScheduleMath.NextRun(r, schedules.Now) : null
    };
}
