/*
 * Sends license activation, check, deactivation and anonymous ping requests as JSON to a license
 * site, and turns every outcome into a ServerReply or a bool. The three key routes share
 * PostAsync, which builds the URL from a base, sends the key, machine id, hostname and version,
 * and maps the JSON body. Transport, timeout, bad URL and unreadable JSON all become a reply whose
 * Error is "network". Every request goes through one static HttpClient with a 15-second timeout
 * and JSON headers, while PingAsync sends no key and only reports whether the status code was a
 * success.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRANEREL.GamePanel.Api;

namespace BRANEREL.GamePanel.Licensing;

/// <summary>
/// Ce qu'un site de licences répond à une activation, une vérification ou
/// une désactivation. <paramref name="Error"/> vaut « network » quand le
/// site est injoignable.
/// </summary>
public sealed record ServerReply(
    bool Ok,
    string? Error,
    string? Message,
    TokenEnvelope? Token)
{
    /// <summary>
    /// Failure reply for an unreachable site or an unreadable body; it never carries a token.
    /// </summary>
    public static ServerReply Network(string message)
        => new(false, "network", message, null);
}

/// <summary>Dialogue avec le site de licences (l'autorité d'une licence hébergée).</summary>
public sealed class LicenseServerClient
{
    /// <summary>
    /// Created once and shared by every instance, so the timeout and default headers set below
    /// apply to all calls.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"MideZa/{SystemEndpoints.Version}");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return client;
    }

    private static Task<HttpResponseMessage> PostJsonAsync(Uri url, object payload, CancellationToken ct)
    {
        // The payload is serialized straight to UTF-8 bytes, and the content type states that
        // charset explicitly.
        var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(payload));
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json")
            { CharSet = "utf-8" };
        return Http.PostAsync(url, content, ct);
    }

    public Task<ServerReply> ActivateAsync(string baseUrl, string key, string version, CancellationToken ct)
        => PostAsync(baseUrl, "api/activate.php", key, version, ct);

    public Task<ServerReply> CheckAsync(string baseUrl, string key, string version, CancellationToken ct)
        => PostAsync(baseUrl, "api/check.php", key, version, ct);

    public Task<ServerReply> DeactivateAsync(string baseUrl, string key, string version, CancellationToken ct)
        => PostAsync(baseUrl, "api/deactivate.php", key, version, ct);

    /// <summary>
    /// Battement passif (anonyme) vers la même origine : empreinte, version,
    /// édition et instances — rien d'autre. Best-effort : faux si injoignable.
    /// </summary>
    public async Task<bool> PingAsync(string baseUrl, string version, string edition,
        int instances, CancellationToken ct)
    {
        try
        {
            var url = new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), "api/ping.php");
            using var response = await PostJsonAsync(url, new
            {
                machine = MachineIdentity.Id,
                version,
                edition,
                instances
            }, ct);
            // Only the status code counts; the response body is ignored.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                      or UriFormatException or NotSupportedException)
        {
            return false;
        }
    }

    private static async Task<ServerReply> PostAsync(string baseUrl, string route,
        string key, string version, CancellationToken ct)
    {
        try
        {
            var url = new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), route);
            using var response = await PostJsonAsync(url, new
            {
                key,
                machine = MachineIdentity.Id,
                hostname = MachineIdentity.Name,
                version
            }, ct);
            // The body is read whatever the HTTP status, so a JSON error reply still passes its
            // ok, error and message through; a literal JSON null lands in the branch below.
            var body = await response.Content.ReadFromJsonAsync<ServerBody>(ct);
            if (body is null)
                return ServerReply.Network($"Réponse inattendue du site de licences (HTTP {(int)response.StatusCode}).");
            return new ServerReply(body.Ok, body.Error, body.Message, body.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                      or JsonException or UriFormatException or NotSupportedException)
        {
            // A timeout is reported the same way as an unreachable site.
            return ServerReply.Network("Le site de licences est injoignable.");
        }
    }

    /// <summary>
    /// Maps the lowercase JSON field names of the site's reply.
    /// </summary>
    private sealed record ServerBody(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("token")] TokenEnvelope? Token);
}
