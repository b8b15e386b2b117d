namespace BRANEREL.GamePanel.Jobs;

/// <summary>
/// Un travail de fond du panel. Le travail alimente un tampon de lignes avec curseur (l'interface
/// l'interroge périodiquement), conservé en mémoire parce qu'éphémère par nature.
/// Borne dure : au-delà de la limite, les plus anciennes lignes sont abandonnées par blocs.
/// </summary>
public sealed class Job
{
    private const int MaxLines = 3_000;
    private const int DropChunk = 500;

    private readonly object _gate = new();
    private readonly List<string> _lines = new();
    private int _dropped;

    public Job(string key, string title)
    {
        Key = key;
        Title = title;
        Id = Guid.NewGuid().ToString("N");
    }

    /// <summary>Identifiant opaque exposé à l'interface.</summary>
    public string Id { get; }
    /// <summary>Clé métier (ex : "instance:3:paper"), usage interne.</summary>
    public string Key { get; }
    /// <summary>Titre affichable.</summary>
    public string Title { get; }
    public JobState State { get; private set; } = JobState.Running;
    public string? Result { get; private set; }
    public string? Message { get; private set; }
    public DateTimeOffset? FinishedAt { get; private set; }

    /// <summary>Avancement 0-100 si connu.</summary>
    public double? Progress { get; private set; }
    /// <summary>
    /// Values outside 0-100 are clamped, so 140 is stored as 100.
    /// </summary>
    public void SetProgress(double percent) => Progress = Math.Clamp(percent, 0, 100);

    public void Log(string line)
    {
        lock (_gate)
        {
            _lines.Add(line);
            // Past 3000 lines the oldest 500 go at once. The buffer falls to 2501 lines, so a trim
            // happens every 500 lines after that.
            if (_lines.Count > MaxLines)
            {
                _lines.RemoveRange(0, DropChunk);
                // _dropped counts every discarded line, which keeps cursors absolute across trims.
                _dropped += DropChunk;
            }
        }
    }

    /// <summary>Lignes à partir d'un curseur : (curseur suivant, lignes).</summary>
    public (int Next, string[] Lines) Read(int after)
    {
        lock (_gate)
        {
            // Example: with 500 dropped, cursor 700 starts at index 200. A cursor inside the
            // dropped range clamps to 0 and gets all remaining lines.
            var index = Math.Clamp(after - _dropped, 0, _lines.Count);
            // The next cursor is the total number of lines ever logged.
            return (_dropped + _lines.Count, _lines.Skip(index).ToArray());
        }
    }

    public void Finish(JobState state, string? result = null, string? message = null)
    {
        lock (_gate)
        {
            // Only the first Finish counts, and later calls change nothing.
            if (State != JobState.Running) return;
            State = state;
            Result = result;
            Message = message;
            FinishedAt = DateTimeOffset.UtcNow;
        }
    }
}
