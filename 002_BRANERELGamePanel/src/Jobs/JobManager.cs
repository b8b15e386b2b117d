/*
 * Runs background work under a business key, holding jobs in a dictionary indexed by their opaque
 * Id behind one lock. Start either returns the job already running for that key or registers a new
 * one and runs its work on the thread pool. A timeout token and two exception handlers turn the
 * end of the work into a single Finish call. Finished jobs are pruned lazily, on each Start, once
 * they are older than the keep window.
 */
namespace BRANEREL.GamePanel.Jobs;

/// <summary>
/// Travaux de fond du panel.
/// Un seul travail actif par clé (ex : "instance:3:paper") — relancer rattache au travail existant.
/// </summary>
public sealed class JobManager
{
    /// <summary>Durée maximale d'un travail par défaut : arrêt propre au-delà.</summary>
    private static readonly TimeSpan MaxDuration = TimeSpan.FromMinutes(30);

    /// <summary>Travaux terminés conservés en mémoire.</summary>
    private static readonly TimeSpan KeepFinished = TimeSpan.FromHours(1);

    private readonly object _gate = new();
    private readonly Dictionary<string, Job> _jobs = new();

    public Job Start(string key, string title, Func<Job, CancellationToken, Task> work, TimeSpan? maxDuration = null)
    {
        Job job;
        lock (_gate)
        {
            // Running jobs have a null FinishedAt, and a lifted comparison with null is false, so
            // only finished jobs can be pruned; ToList snapshots them so removal does not disturb
            // the enumeration.
            foreach (var old in _jobs.Values.Where(j => j.FinishedAt < DateTimeOffset.UtcNow - KeepFinished).ToList())
                _jobs.Remove(old.Id);
            // The lookup and the insert share one lock, so two concurrent Starts with the same key
            // yield a single job.
            var existing = _jobs.Values.FirstOrDefault(j => j.Key == key && j.State == JobState.Running);
            if (existing is not null) return existing;
            job = new Job(key, title);
            _jobs[job.Id] = job;
        }

        // The task is not awaited: the caller gets the job at once and follows it through its
        // state and log lines.
        _ = Task.Run(async () =>
        {
            using var timeout = new CancellationTokenSource(maxDuration ?? MaxDuration);
            try
            {
                await work(job, timeout.Token);
                job.Finish(JobState.Succeeded);
            }
            catch (OperationCanceledException)
            {
                job.Log("Interrompu : durée maximale dépassée.");
                job.Finish(JobState.Failed, "timeout", "Durée maximale dépassée.");
            }
            catch (Exception ex)
            {
                job.Log("Erreur : " + ex.Message);
                job.Finish(JobState.Failed, "error", ex.Message);
            }
        });
        return job;
    }

    public Job? Get(string id)
    {
        lock (_gate) return _jobs.GetValueOrDefault(id);
    }

    public Job? FindRunning(string key)
    {
        lock (_gate) return _jobs.Values.FirstOrDefault(j => j.Key == key && j.State == JobState.Running);
    }

    public bool AnyRunning
    {
        get { lock (_gate) return _jobs.Values.Any(j => j.State == JobState.Running); }
    }
}
