using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace BRANEREL.GamePanel.Games;

/// <summary>
/// Client de l'API HTTPS « ServerHTTPSAPI » intégrée au serveur Satisfactory (port de jeu).
/// Toutes les requêtes sont en POST sur /api/v1 ; le certificat du serveur est
/// auto-signé, donc il n'est accepté que pour les requêtes locales.
/// </summary>
public static class SatisfactoryApi
{
    /// <summary>
    /// Data is left at its default (Undefined kind) after a failure, an empty body or an errorCode,
    /// so callers check ValueKind before reading it.
    /// </summary>
    public sealed record ApiResult(bool Ok, JsonElement Data, string? Error);

    /// <summary>Durée de vie du jeton administrateur côté panneau.</summary>
    private static readonly TimeSpan TokenLife = TimeSpan.FromMinutes(20);
    /// <summary>
    /// Keyed by instance id. An entry older than TokenLife is ignored and replaced on the next
    /// successful login.
    /// </summary>
    private static readonly ConcurrentDictionary<long, (string Token, DateTime At)> Tokens = new();

    /// <summary>
    /// One client shared by every instance. The callback returns true only for a loopback URI, so
    /// the self-signed certificate is rejected for any other host.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        // Serveur livré avec un certificat auto-signé : accepté uniquement en local.
        ServerCertificateCustomValidationCallback = (request, _, _, _) => request.RequestUri?.IsLoopback == true,
    })
    {
        // Caps each call at 15 s, even when the caller's cancellation token allows longer.
        Timeout = TimeSpan.FromSeconds(15),
    };

    public static async Task<ApiResult> CallAsync(int port, string function, object? data, string? token, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"https://127.0.0.1:{port}/api/v1");
            // The API expects a function name plus a data object. Null data is sent as {} rather
            // than JSON null.
            var body = JsonSerializer.Serialize(new { function, data = data ?? new { } });
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            if (token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var response = await Http.SendAsync(request, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            // An empty body is not an error by itself; success then follows the HTTP status only.
            if (string.IsNullOrWhiteSpace(text))
                return new ApiResult(response.IsSuccessStatusCode, default, response.IsSuccessStatusCode ? null : $"HTTP {(int)response.StatusCode}");

            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // An errorCode in the body makes the call fail whatever the HTTP status was.
            if (root.TryGetProperty("errorCode", out var code))
            {
                var message = root.TryGetProperty("errorMessage", out var m) ? m.GetString() : null;
                return new ApiResult(false, default, $"{code.GetString()}{(message == null ? "" : " : " + message)}");
            }
            return new ApiResult(response.IsSuccessStatusCode,
                root.TryGetProperty("data", out var d) ? d.Clone() : default, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException
                                     or JsonException or IOException)
        {
            // Network, timeout, cancellation and parse failures become a failed result. Any other
            // exception type still propagates.
            return new ApiResult(false, default, ex.Message);
        }
    }

    /// <summary>Le serveur répond-il ? (healthcheck sans authentification)</summary>
    public static async Task<bool> IsHealthyAsync(int port, CancellationToken ct)
    {
        var r = await CallAsync(port, "HealthCheck", new { clientCustomData = "" }, null, ct);
        return r.Ok;
    }

    /// <summary>
    /// Jeton administrateur, mis en cache pour ne pas reconnexion à chaque envoi. Quand le
    /// mot de passe refuse, on tente une fois de « réclamer » le serveur avec le mot de
    /// passe de l'instance (possible tant que personne ne l'a pris).
    /// </summary>
    public static async Task<string?> LoginAsync(Instances.Instance instance, bool claimIfNeeded, CancellationToken ct)
    {
        // A token cached 19 minutes ago is reused; one cached 20 minutes ago triggers a fresh
        // login.
        if (Tokens.TryGetValue(instance.Id, out var cached) && DateTime.UtcNow - cached.At < TokenLife)
            return cached.Token;

        var login = await CallAsync(instance.GamePort, "PasswordLogin",
            new { MinimumPrivilegeLevel = "Administrator", Password = instance.AdminPassword }, null, ct);
        var token = TokenOf(login);
        // Claiming needs an InitialAdmin token from a passwordless login, and ClaimServer then
        // returns the administrator token. If any step fails, token stays null.
        if (token == null && claimIfNeeded)
        {
            var anon = TokenOf(await CallAsync(instance.GamePort, "PasswordlessLogin",
                new { MinimumPrivilegeLevel = "InitialAdmin" }, null, ct));
            if (anon != null)
                token = TokenOf(await CallAsync(instance.GamePort, "ClaimServer",
                    new { ServerName = instance.Hostname, AdminPassword = instance.AdminPassword }, anon, ct));
        }
        // Only successful logins are cached, so a refused password is retried on every call.
        if (token != null) Tokens[instance.Id] = (token, DateTime.UtcNow);
        return token;
    }

    /// <summary>Oublie le jeton (instance arrêtée ou session expirée).</summary>
    public static void Forget(long instanceId) => Tokens.TryRemove(instanceId, out _);

    /// <summary>
    /// Null unless the call succeeded and data is an object holding authenticationToken.
    /// </summary>
    private static string? TokenOf(ApiResult result)
        => result.Ok && result.Data.ValueKind == JsonValueKind.Object
           && result.Data.TryGetProperty("authenticationToken", out var t) ? t.GetString() : null;

    /// <summary>Joueurs connectés et places, ou null si le serveur ne répond pas.</summary>
    public static async Task<PlayerCount?> QueryPlayersAsync(Instances.Instance instance, CancellationToken ct)
    {
        var token = await LoginAsync(instance, claimIfNeeded: false, ct);
        if (token == null) return null;
        var result = await CallAsync(instance.GamePort, "QueryServerState", null, token, ct);
        if (!result.Ok)
        {
            // Dropping the token forces a new PasswordLogin on the next query.
            Forget(instance.Id); // session sans doute périmée : reconnexion au prochain tour
            return null;
        }
        if (result.Data.ValueKind != JsonValueKind.Object
            || !result.Data.TryGetProperty("serverGameState", out var state))
            return null;
        // A missing or non-integer count reads as 0. A missing limit falls back to the instance's
        // slot setting.
        var players = state.TryGetProperty("numConnectedPlayers", out var n) && n.TryGetInt32(out var count) ? count : 0;
        var limit = state.TryGetProperty("playerLimit", out var lim) && lim.TryGetInt32(out var l) ? l : instance.MaxPlayers;
        return new PlayerCount(players, limit);
    }
}
