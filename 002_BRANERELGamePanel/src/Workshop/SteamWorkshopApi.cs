using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using BRANEREL.GamePanel.Steam;

namespace BRANEREL.GamePanel.Workshop;

/// <summary>
/// Steam Web API, interface ISteamRemoteStorage : détails des éléments du Workshop et contenu des
/// collections. Adresse de base : <c>Steam:WebApiUrl</c> de la configuration (par défaut
/// https://api.steampowered.com) ; la clé d'API de la page Steam est jointe quand elle existe.
/// </summary>
public sealed partial class SteamWorkshopApi(IConfiguration configuration, SteamService steam)
{
    /// <summary>Nombre d'identifiants par requête.</summary>
    private const int Batch = 100;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private string BaseUrl => (configuration["Steam:WebApiUrl"] is { Length: > 0 } url ? url : "https://api.steampowered.com")
        .TrimEnd('/');

    [GeneratedRegex(@"[?&]id=(\d+)")]
    private static partial Regex UrlId();

    /// <summary>
    /// Workshop ids in what the user typed: bare ids and Steam addresses (…/filedetails/?id=N), separated
    /// by spaces, commas, semicolons or lines; each id once, in order.
    /// </summary>
    public static IReadOnlyList<long> ParseIds(string input)
    {
        var ids = new List<long>();
        foreach (var token in (input ?? "").Split([' ', '\t', '\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            var digits = UrlId().Match(token) is { Success: true } m ? m.Groups[1].Value : token;
            if (long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0 && !ids.Contains(id))
                ids.Add(id);
        }
        return ids;
    }

    /// <summary>
    /// The items of a collection; empty when the id is not a collection. Steam also lists a mod's
    /// required items as children, so a collection is told apart by having no content of its own.
    /// </summary>
    public async Task<IReadOnlyList<long>> GetCollectionAsync(long id, CancellationToken ct)
    {
        var children = await ChildrenAsync([id], ct);
        if (!children.TryGetValue(id, out var list) || list.Count == 0) return [];
        var details = await PublishedDetailsAsync([id], ct);
        return details.FirstOrDefault()?.SizeBytes is > 0 ? [] : list;
    }

    /// <summary>Details of the items Steam knows; unknown or hidden ids are left out.</summary>
    public async Task<IReadOnlyList<WorkshopItem>> GetDetailsAsync(IEnumerable<long> ids, CancellationToken ct)
    {
        var result = new List<WorkshopItem>();
        foreach (var chunk in ids.Distinct().Chunk(Batch))
        {
            var items = await PublishedDetailsAsync(chunk, ct);
            var children = await ChildrenAsync(chunk, ct);
            result.AddRange(items.Select(i => i with { Children = children.GetValueOrDefault(i.Id) ?? [] }));
        }
        return result;
    }

    private async Task<List<WorkshopItem>> PublishedDetailsAsync(IReadOnlyList<long> ids, CancellationToken ct)
    {
        using var doc = await PostAsync("GetPublishedFileDetails", "itemcount", ids, ct);
        var list = new List<WorkshopItem>();
        if (!doc.RootElement.TryGetProperty("response", out var response)
            || !response.TryGetProperty("publishedfiledetails", out var files)) return list;
        foreach (var file in files.EnumerateArray())
        {
            if (Number(file, "result") != 1) continue;
            list.Add(new WorkshopItem(
                Number(file, "publishedfileid"),
                file.TryGetProperty("title", out var title) ? title.GetString() ?? "" : "",
                Number(file, "file_size"),
                file.TryGetProperty("preview_url", out var preview) ? preview.GetString() ?? "" : "",
                Number(file, "time_updated"),
                []));
        }
        return list;
    }

    /// <summary>The item children (filetype 0) of each id that has some.</summary>
    private async Task<Dictionary<long, IReadOnlyList<long>>> ChildrenAsync(IReadOnlyList<long> ids, CancellationToken ct)
    {
        using var doc = await PostAsync("GetCollectionDetails", "collectioncount", ids, ct);
        var map = new Dictionary<long, IReadOnlyList<long>>();
        if (!doc.RootElement.TryGetProperty("response", out var response)
            || !response.TryGetProperty("collectiondetails", out var details)) return map;
        foreach (var detail in details.EnumerateArray())
        {
            if (Number(detail, "result") != 1 || !detail.TryGetProperty("children", out var children)) continue;
            map[Number(detail, "publishedfileid")] = children.EnumerateArray()
                .Where(c => Number(c, "filetype") == 0)
                .Select(c => Number(c, "publishedfileid"))
                .ToList();
        }
        return map;
    }

    private async Task<JsonDocument> PostAsync(string method, string countField, IReadOnlyList<long> ids, CancellationToken ct)
    {
        var form = new List<KeyValuePair<string, string>> { new(countField, ids.Count.ToString(CultureInfo.InvariantCulture)) };
        form.AddRange(ids.Select((id, n) => new KeyValuePair<string, string>($"publishedfileids[{n}]",
            id.ToString(CultureInfo.InvariantCulture))));
        if (steam.ApiKey is { Length: > 0 } key) form.Add(new("key", key));
        using var response = await Http.PostAsync($"{BaseUrl}/ISteamRemoteStorage/{method}/v1/",
            new FormUrlEncodedContent(form), ct);
        response.EnsureSuccessStatusCode();
        return await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
    }

    /// <summary>Steam writes ids and sizes as strings and other numbers as numbers; 0 when absent.</summary>
    private static long Number(JsonElement element, string name) =>
        !element.TryGetProperty(name, out var value) ? 0
        : value.ValueKind == JsonValueKind.Number ? value.GetInt64()
        : long.TryParse(value.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
}
