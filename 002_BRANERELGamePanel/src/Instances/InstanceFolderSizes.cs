using System.Collections.Concurrent;

namespace BRANEREL.GamePanel.Instances;

/// <summary>
/// Caches each instance's disk usage for 60 seconds and measures it in the background, so a request
/// never waits for a tree walk.
/// </summary>
public sealed class InstanceFolderSizes
{
    public FolderSize? Get(Instance instance)
    {
        _cache.TryGetValue(instance.Id, out var cached);
        // On the first call for an instance this returns null while the first measurement runs.
        if (cached is null || DateTimeOffset.UtcNow - cached.ComputedAt > MaxAge)
        {
            // Une seule mesure à la fois par instance ; les suivantes trouvent la précédente dans le cache.
            if (_computing.TryAdd(instance.Id, true))
                Task.Run(() =>
                {
                    // The in-progress flag is cleared even if Compute throws, so a later call can
                    // start again.
                    try { _cache[instance.Id] = Compute(instance.Path); }
                    finally { _computing.TryRemove(instance.Id, out _); }
                });
        }
        return cached; // la mesure périmée plutôt que rien pendant le recompte
    }

    /// <summary>À l'effacement de l'instance (son id peut être réattribué, et l'arbre n'existe plus).</summary>
    public void Forget(long id) => _cache.TryRemove(id, out _);

    private static FolderSize Compute(string path)
    {
        long total = 0, ownBytes = 0; // fichiers ne partageant pas d'inode = vrai coût
        if (Directory.Exists(path))
            foreach (var file in new DirectoryInfo(path).EnumerateFiles("*", new EnumerationOptions
                         { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            {
                total += file.Length;
                // A file with more than one link shares its bytes with another directory entry. It
                // counts toward the total but not toward owned bytes.
                if (HardLinks.LinkCount(file.FullName) <= 1) ownBytes += file.Length;
            }
        return new FolderSize(total, ownBytes, DateTimeOffset.UtcNow);
    }

    private static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(60);
    private readonly ConcurrentDictionary<long, FolderSize> _cache = new();
    private readonly ConcurrentDictionary<long, bool> _computing = new();
}

/// <summary>ownBytes = octets réellement possédés (non partagés par lien dur) — la vraie facture disque.</summary>
public sealed record FolderSize(long TotalBytes, long OwnBytes, DateTimeOffset ComputedAt);
