/*
 * Send builds a request with an optional JSON body, asserts the status, and returns the parsed
 * JSON. Until polls a condition every 250 ms until a deadline of a given number of seconds.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace BRANEREL.Tests;

/// <summary>Shared by the HTTP tests: a call whose status is asserted and whose JSON comes back, and a bounded wait.</summary>
internal static class HttpCalls
{
    public static async Task<JsonElement> Send(HttpClient c, string method, string url, object? body = null,
        HttpStatusCode expected = HttpStatusCode.OK)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), url) { Content = body is null ? null : JsonContent.Create(body) };
        using var response = await c.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // When the status does not match, the failure message carries the method, the URL, the
        // numeric status and the raw body.
        Assert.True(expected == response.StatusCode, $"{method} {url}: {(int)response.StatusCode} {text}");
        // An empty body, such as a 204's, gives a default JsonElement. Clone keeps the element
        // usable apart from its JsonDocument.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    public static async Task Until(Func<Task<bool>> condition, int seconds, Func<string>? why = null)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            // The deadline is checked only after the condition has returned false, so the
            // condition always runs at least once.
            Assert.True(DateTime.UtcNow < end, $"Délai de {seconds} s dépassé. {why?.Invoke()}");
            await Task.Delay(250);
        }
    }
}
