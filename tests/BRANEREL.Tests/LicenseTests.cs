/*
 * Drives LicenseManager against a local HTTP listener that answers every request with a JSON
 * refusal, then against the same URL after the listener has closed. A refused activation must keep
 * the community state and store no key. A stored key refused at a check must turn the state to
 * inactive, with the server's message and the Community edition. An unreachable site and a
 * malformed key must each give their own message.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BRANEREL.GamePanel.Licensing;
using Microsoft.Extensions.Logging.Abstractions;

namespace BRANEREL.Tests;

public class LicenseTests
{
    private const string Key = "ABCD-EFGH-J-KLM-NPQR-ST-U-VWXY";

    [Fact]
    public async Task A_refusing_or_unreachable_server_leaves_the_community_edition()
    {
        using var p = new TempPanel();
        var license = new LicenseManager(p.Settings, new LicenseServerClient(), NullLogger<LicenseManager>.Instance);
        var ct = CancellationToken.None;
        string url;
        using (var site = new RefusingSite())
        {
            url = site.Url;
            // A null return from SetServerUrl means the URL was accepted.
            Assert.Null(license.SetServerUrl(url));
            // The lower-case key gets the server's own refusal message, so it passed the local
            // format check and reached the site.
            Assert.Equal("Licence révoquée.", await license.ActivateAsync(Key.ToLowerInvariant(), ct));
            Assert.Equal("community", license.Status().State);
            Assert.Null(p.Settings.Get("license_key"));

            // A key saved earlier, refused at the next check.
            p.Settings.Set("license_key", Key);
            Assert.Equal("Licence révoquée.", await license.CheckAsync(ct));
            var status = license.Status();
            Assert.Equal(("inactive", "Licence révoquée.", "Community"), (status.State, status.Message, status.Current.Edition));
        }

        // The listener is now closed, so the same URL is unreachable and the check reports that
        // instead of the refusal.
        Assert.Equal("Le site de licences est injoignable.", await license.CheckAsync(ct));
        Assert.Equal("inactive", license.Status().State);
        // "ABCD" is rejected by the format check before any request is sent.
        Assert.StartsWith("Format de clé invalide", await license.ActivateAsync("ABCD", ct));
    }

    /// <summary>A licence site on this machine that refuses every key.</summary>
    private sealed class RefusingSite : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; }

        public RefusingSite()
        {
            // This finds a free port by binding port 0 and releasing it; the port could be taken
            // again before HttpListener binds it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The background loop serves each request with the same refusal body, whatever the
            // path or body of the request.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                try
                {
                    var context = await _listener.GetContextAsync();
                    var body = Encoding.UTF8.GetBytes("""{"ok":false,"error":"revoked","message":"Licence révoquée."}""");
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
