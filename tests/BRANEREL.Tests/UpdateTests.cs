using System.Net;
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
        Assert.Equal(available, status.Available?.Version);
        if (error is null) Assert.Null(status.LastError);
        else Assert.Contains(error, status.LastError);
    }

    private sealed class Reply(string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
    }

    private sealed class NoLauncher : IInstallerLauncher
    {
        public void Launch(string setupPath, string logPath) => throw new InvalidOperationException();
    }
}
