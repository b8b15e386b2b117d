/*
 * Tests UpdateService and UpdateClient with no real network or installer. Reply answers every
 * request with a fixed manifest JSON, or with installer bytes when the path is /setup.exe.
 * Launcher completes a TaskCompletionSource when asked to launch, and NoLauncher throws. Manifests
 * are signed with a fresh RSA key whose public PEM goes into UpdateOptions with the running
 * version 1.0.0. This lets CheckAsync, Status, StartInstall and ProcessStartup run their own
 * signature and version checks.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using BRANEREL.GamePanel.Infrastructure;
using BRANEREL.GamePanel.Jobs;
using BRANEREL.GamePanel.Updates;
using BRANEREL.Install;
using BRANEREL.Update;
using Microsoft.Extensions.Logging.Abstractions;

namespace BRANEREL.Tests;

public class UpdateTests
{
    /// <summary>
    /// Sixty-four 'a' characters, signed as the manifest's sha256 value.
    /// </summary>
    private static readonly string Sha = new('a', 64);

    [Theory]
    [InlineData("signed", "1.2.0", null)]
    [InlineData("forged", null, "signature est invalide")]
    [InlineData("unsigned", null, "version incomplète")]
    [InlineData("schema2", null, "format inconnu")]
    [InlineData("garbage", null, "illisible")]
    [InlineData("uptodate", null, null)]
    [InlineData("older", null, null)]
    public async Task Manifest_is_parsed_and_its_signature_checked(string kind, string? available, string? error)
    {
        using var p = new TempPanel();
        using var key = RSA.Create(2048);
        string Signed(string version, long size) =>
            $$"""{"schema":1,"version":"{{version}}","url":"https://updates.example/setup.exe","sha256":"{{Sha}}","size":{{size}},"signature":"{{UpdateSigning.Sign(key, version, size, Sha)}}"}""";
        // Each kind changes one thing. forged alters the size after signing, so the signature no
        // longer matches, and unsigned renames the signature field. schema2 and garbage are
        // unreadable manifests, and uptodate reports nothing available. The default case signs
        // 0.9.0, which is older than 1.0.0, so nothing is offered and no error is recorded.
        var json = kind switch
        {
            "signed" => Signed("1.2.0", 1000),
            "forged" => Signed("1.2.0", 1000).Replace("\"size\":1000", "\"size\":2000"),
            "unsigned" => Signed("1.2.0", 1000).Replace("\"signature\"", "\"nosignature\""),
            "schema2" => """{"schema":2}""",
            "garbage" => "<html>",
            "uptodate" => """{"schema":1,"available":false}""",
            _ => Signed("0.9.0", 1000),
        };
        var options = new UpdateOptions("1.0.0", false, key.ExportSubjectPublicKeyInfoPem());
        var service = new UpdateService(p.Settings, p.Paths, new UpdateClient(new Reply(json)), new JobManager(),
            new AuditLog(p.Db), new NoLauncher(), options, NullLogger<UpdateService>.Instance);

        await service.CheckAsync(CancellationToken.None);

        var status = service.Status();
        // Only the correctly signed newer manifest offers a version; every other kind leaves
        // Available null.
        Assert.Equal(available, status.Available?.Version);
        if (error is null) Assert.Null(status.LastError);
        else Assert.Contains(error, status.LastError);
    }

    [Fact]
    public async Task A_download_cut_midway_fails_with_an_UpdateException()
    {
        using var p = new TempPanel();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // A one-shot HTTP server reads the request, announces 1000 bytes, sends 10 and closes, so
        // the download ends short.
        Task cut = Task.Run(async () =>
        {
            using TcpClient c = await listener.AcceptTcpClientAsync();
            await c.GetStream().ReadAsync(new byte[8192]);
            await c.GetStream().WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 1000\r\nConnection: close\r\n\r\n0123456789"u8.ToArray());
        });
        // The URL points at that listener, and the declared size of 1000 matches the
        // Content-Length it announces.
        var manifest = new UpdateManifest("1.2.0", null, null, $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/setup.exe", 1000, Sha, "x");

        await Assert.ThrowsAsync<UpdateException>(() =>
            new UpdateClient().DownloadAsync(manifest, Path.Combine(p.Dir, "setup.exe"), _ => { }, CancellationToken.None));
        // Awaiting the server task surfaces any error on its side after the client assertion.
        await cut;
        listener.Stop();
    }

    [Fact]
    public async Task An_install_that_leaves_no_outcome_is_not_started_again_automatically()
    {
        using var p = new TempPanel();
        using var key = RSA.Create(2048);
        // Real bytes are used here, so their SHA-256 and length match the signed manifest and the
        // download passes its checks.
        byte[] setup = "installer"u8.ToArray();
        string sha = Convert.ToHexString(SHA256.HashData(setup)).ToLowerInvariant();
        string json = $$"""{"schema":1,"version":"1.2.0","url":"https://updates.example/setup.exe","sha256":"{{sha}}","size":{{setup.Length}},"signature":"{{UpdateSigning.Sign(key, "1.2.0", setup.Length, sha)}}"}""";
        var launched = new TaskCompletionSource();
        var options = new UpdateOptions("1.0.0", true, key.ExportSubjectPublicKeyInfoPem(), LaunchDelayOverride: TimeSpan.Zero);
        // Each call builds a new service over the same settings, paths and database, as a panel
        // restart would.
        UpdateService Panel() => new(p.Settings, p.Paths, new UpdateClient(new Reply(json, setup)), new JobManager(),
            new AuditLog(p.Db), new Launcher(launched), options, NullLogger<UpdateService>.Instance);
        var service = Panel();
        // A null return means the "auto" settings were accepted.
        Assert.Null(service.SaveSettings("auto", 0, 0, null));
        await service.CheckAsync(CancellationToken.None);
        Assert.True(service.ShouldAutoInstall());
        service.StartInstall(null, null);
        // Waits up to 30 seconds for the launch request. Launcher writes no outcome, leaving the
        // install unfinished.
        await launched.Task.WaitAsync(TimeSpan.FromSeconds(30));

        // The installer stopped without writing an outcome, and the panel restarts on 1.0.0.
        var restarted = Panel();
        restarted.ProcessStartup();

        // With no outcome on record, startup logs the attempt as failed and does not offer it for
        // auto-install again.
        Assert.Equal("failed", restarted.History()[0].Status);
        Assert.False(restarted.ShouldAutoInstall());
    }

    private sealed class Reply(string json, byte[]? setup = null) : HttpMessageHandler
    {
        /// <summary>
        /// Installer bytes go out only when they were given and the path is /setup.exe. Every other
        /// request gets the manifest JSON, whatever its host.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = setup is not null && request.RequestUri!.AbsolutePath == "/setup.exe" ? new ByteArrayContent(setup) : new StringContent(json)
            });
    }

    private sealed class Launcher(TaskCompletionSource launched) : IInstallerLauncher
    {
        public void Launch(string setupPath, string logPath) => launched.TrySetResult();
    }

    private sealed class NoLauncher : IInstallerLauncher
    {
        public void Launch(string setupPath, string logPath) => throw new InvalidOperationException();
    }
}
