using BRANEREL.GamePanel.Jobs;

namespace BRANEREL.GamePanel.Api;

/// <summary>
/// Suivi d'un travail de fond : l'interface l'interroge avec le curseur reçu (<c>next</c>) pour
/// n'avoir que les nouvelles lignes. Un travail n'a pas de propriétaire : son identifiant opaque
/// suffit, pour tout utilisateur connecté.
/// </summary>
public static class JobEndpoints
{
    public static void MapJobEndpoints(this WebApplication app)
    {
        app.MapGet("/api/jobs/{id}", (string id, int? after, JobManager jobs) =>
        {
            var job = jobs.Get(id);
            if (job is null) return ApiResults.Error(404, "Travail introuvable.");
            var (next, lines) = job.Read(after ?? 0);
            return Results.Ok(new
            {
                id = job.Id,
                title = job.Title,
                state = job.State.ToString().ToLowerInvariant(),
                progress = job.Progress,
                result = job.Result,
                message = job.Message,
                finishedAt = job.FinishedAt,
                next,
                lines
            });
        }).RequireAuthorization();
    }
}
