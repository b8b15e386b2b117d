/*
 * Adds Steam Workshop items to the mod library. Collection ids are expanded into their member
 * mods, and details are then fetched in rounds so that dependencies are pulled in. Each item is
 * recorded in the mod store under a folder name that is reused if the mod already exists and
 * generated otherwise. Refresh re-reads details for every stored mod. Install passes the library
 * directory to the Steam service with a callback that marks a mod installed only once its content
 * folder holds entries. Removal refuses mods still used by a named instance.
 */
using System.Text.RegularExpressions;
using BRANEREL.GamePanel.Instances;
using BRANEREL.GamePanel.Jobs;
using BRANEREL.GamePanel.Steam;

namespace BRANEREL.GamePanel.Workshop;

/// <summary>
/// Added and AlreadyInLibrary hold titles, NotFound holds requested ids that got no details,
/// Dependencies is a count, and Ids lists every resolved id, dependencies included.
/// </summary>
public sealed record AddResult(
    IReadOnlyList<string> Added,
    IReadOnlyList<string> AlreadyInLibrary,
    IReadOnlyList<long> NotFound,
    int Dependencies,
    IReadOnlyList<long> Ids);

///<summary>Bibliothèque de mods Steam Workshop : ajout (liens ou collections, dépendances comprises), rafraîchissement
/// des infos et téléchargements via SteamCMD.</summary>
public sealed partial class WorkshopService(
    SteamWorkshopApi api, ModStore mods, WorkshopLibrary library, SteamService steam, InstanceStore instances)
{
    /// <summary>
    /// Dependencies nested deeper than this are never fetched, and they are not reported in
    /// NotFound, which checks only requested ids.
    /// </summary>
    private const int MaxDependencyRounds = 4;

    ///<summary>Ajoute collections et mods à la bibliothèque (liens Steam acceptés) ; résout les dépendances.</summary>
    public async Task<AddResult> AddAsync(string input, CancellationToken ct)
    {
        var ids = SteamWorkshopApi.ParseIds(input);
        if (ids.Count == 0)
            throw new ArgumentException("Aucun lien ni identifiant de mod reconnu.");

        // Les collections d'abord : chaque identifiant saisi peut s'ouvrir en plusieurs mods.
        var requested = new List<long>();
        foreach (var id in ids)
        {
            var children = await api.GetCollectionAsync(id, ct);
            // A collection is replaced by its members and the collection id itself is dropped; an
            // id with no children is kept as a plain mod.
            requested.AddRange(children.Count > 0 ? children : [id]);
        }
        requested = requested.Distinct().ToList();

        var known = new Dictionary<long, WorkshopItem>();
        var pending = requested;
        // Each round learns the pending ids and queues their unknown children. For A→B→C, round 0
        // learns A and queues B, round 1 learns B and queues C, and round 2 learns C.
        for (var round = 0; round < MaxDependencyRounds && pending.Count > 0; round++)
        {
            var detail = await api.GetDetailsAsync(pending, ct);
            var next = new List<long>();
            foreach (var item in detail)
            {
                known[item.Id] = item;
                next.AddRange(item.Children.Where(c => !known.ContainsKey(c)));
            }
            // Filtered again because a child queued early in the batch may be learned later in the
            // same batch.
            pending = next.Distinct().Where(c => !known.ContainsKey(c)).ToList();
        }

        var added = new List<string>();
        var already = new List<string>();
        foreach (var item in known.Values)
        {
            var existing = mods.Get(item.Id);
            // An existing mod keeps its folder so copies already synced under that name stay
            // valid.
            var folder = existing?.FolderName ?? mods.FreeFolderName(FolderFor(item.Title, item.Id), item.Id);
            mods.Upsert(item.Id, item.Title, folder, item.SizeBytes, item.PreviewUrl, item.TimeUpdated);
            (existing is null ? added : already).Add(item.Title);
        }
        var notFound = requested.Where(id => !known.ContainsKey(id)).ToList();
        var knownIds = known.Keys.ToList();
        // Example: 3 requested, 2 found, 4 dependencies gives known.Count 6, minus 2 found
        // requested, which is 4.
        return new AddResult(added, already, notFound, known.Count - requested.Count(known.ContainsKey), knownIds);
    }

    public async Task<IReadOnlyList<Mod>> RefreshAsync(CancellationToken ct)
    {
        var current = mods.List();
        if (current.Count == 0) return [];
        // Mods missing from the response keep their stored data, and returned ids no longer in the
        // store are skipped.
        var detail = await api.GetDetailsAsync(current.Select(m => m.Id), ct);
        foreach (var item in detail)
        {
            var mod = mods.Get(item.Id);
            if (mod is null) continue;
            mods.Upsert(item.Id, item.Title, mod.FolderName, item.SizeBytes, item.PreviewUrl, item.TimeUpdated);
        }
        return mods.List().Where(m => m.UpdateAvailable).ToList();
    }

    ///<summary>Télécharge les mods choisis. Retourne le job pour le suivi en direct, ou une erreur.</summary>
    public (Job? Job, string? Error) StartInstall(IReadOnlyList<long> ids)
    {
        var picked = ids.Distinct().Where(id => mods.Get(id) is not null).ToList();
        if (picked.Count == 0) return (null, "Aucun mod de la bibliothèque à télécharger.");
        var job = steam.StartWorkshopDownload(
            $"Téléchargement de {picked.Count} mod(s)", 221100, library.Dir, picked,
            (id, _) =>
            {
                var mod = mods.Get(id);
                if (mod is null || !library.HasContent(id)) return Task.FromResult(false);
                // Math.Max stores at least 1, so a remote timestamp of 0 still yields a nonzero
                // installed value.
                mods.SetInstalled(id, Math.Max(mod.RemoteUpdated, 1));
                return Task.FromResult(true);
            });
        return (job, null);
    }

    ///<summary>Retire un mod de la bibliothèque, refusé s'il est utilisé par une instance.</summary>
    public string? Remove(long id)
    {
        if (mods.Get(id) is null) return "Mod introuvable.";
        // Ids of instances that no longer resolve are dropped, so they do not block removal.
        var used = mods.InstancesUsing(id).Select(i => instances.Get(i)?.Name).Where(n => n is not null).ToList();
        if (used.Count > 0)
            return $"Ce mod est utilisé par : {string.Join(", ", used)}. Retire-le d'abord de ces instances.";
        mods.Delete(id);
        try
        {
            // The record is already deleted, so IO or access errors here are ignored and removal
            // still returns null.
            if (Directory.Exists(library.ContentDir(id))) Directory.Delete(library.ContentDir(id), recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return null;
    }

    private static string FolderFor(string title, long id)
    {
        // Example: "Community Framework!" becomes "Community-Framework" and then
        // "@Community-Framework"; a title with fewer than 2 usable characters becomes "@mod-{id}".
        var slug = UnsafeChars().Replace(title, "-").Trim('-', '.');
        if (slug.Length > 40) slug = slug[..40].TrimEnd('-', '.');
        return "@" + (slug.Length >= 2 ? slug : $"mod-{id}");
    }

    [GeneratedRegex("[^A-Za-z0-9._-]+")]
    private static partial Regex UnsafeChars();
}
