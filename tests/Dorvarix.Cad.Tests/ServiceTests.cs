using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Dorvarix.Cad.Auth;
using Dorvarix.Cad.Catalog;
using Dorvarix.Cad.Core;
using Microsoft.AspNetCore.Builder;

namespace Dorvarix.Cad.Tests;

/// <summary>The real clients of 002 and 003 against the service stand-in on loopback.</summary>
public sealed class ServiceTests : IAsyncLifetime
{
    readonly string _root = Path.Combine(Path.GetTempPath(), $"dorvarix-service-{Guid.NewGuid():N}");
    WebApplication _app = null!;
    HttpClient _http = null!;

    public async Task InitializeAsync()
    {
        _app = DorvarixService.ServiceApp.Build(["--urls", "http://127.0.0.1:0", "--state", Path.Combine(_root, "state"),
            "--catalog-public-key", Path.Combine(_root, "catalog-public.pem")]);
        await _app.StartAsync();
        _http = new HttpClient { BaseAddress = new Uri(_app.Urls.Single()) };
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _app.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    async Task<DevicePollResponse> SignInAsync()
    {
        var auth = new DeviceAuthClient(_http);
        var start = await auth.StartAutoCadAsync("2025", "ko-KR", default);
        return await auth.PollAsync(start.DeviceCode, default);
    }

    static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    [Fact]
    public async Task SignInRefreshAndRevokeAndTheEntitlementIsAlwaysRefused()
    {
        var auth = new DeviceAuthClient(_http);
        var signedIn = await SignInAsync();
        Assert.Equal("approved", signedIn.Status);
        var refreshed = await auth.RefreshAsync(signedIn.RefreshCredential!, default);
        Assert.NotEqual(signedIn.AccessToken, refreshed.AccessToken);

        var entitlement = await new EntitlementApiClient(_http).GetAutoCadAsync(refreshed.AccessToken!, default);
        Assert.Equal("refused", entitlement.State);
        Assert.NotEmpty(entitlement.Capabilities);
        Assert.DoesNotContain(entitlement.Capabilities.Values, decision => decision.Allowed);

        await new CadTelemetryClient(_http).SendAsync(refreshed.AccessToken!,
            new PrivacySafeTelemetryEvent("catalog.loaded", DateTimeOffset.UtcNow, new Dictionary<string, string>()), "ok", default);
        Assert.Contains("catalog.loaded", File.ReadAllText(Path.Combine(_root, "state", "telemetry.jsonl")));

        await auth.RevokeAsync(refreshed.RefreshCredential!, default);
        foreach (var token in new[] { signedIn.AccessToken!, refreshed.AccessToken!, "unknown" })
        {
            var refused = await Assert.ThrowsAsync<HttpRequestException>(() => new EntitlementApiClient(_http).GetAutoCadAsync(token, default));
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        }
        await Assert.ThrowsAsync<HttpRequestException>(() => auth.RefreshAsync(refreshed.RefreshCredential!, default));
    }

    [Fact]
    public async Task SignedCatalogueLoadsAndEveryPackageIsDownloadedVerifiedAndExtracted()
    {
        var token = (await SignInAsync()).AccessToken!;
        var client = new CadApiClient(_http, File.ReadAllText(Path.Combine(_root, "catalog-public.pem")), Path.Combine(_root, "cache"));
        var assets = await client.LoadCatalogAsync(token, "ko-KR", default);

        Assert.Contains(assets, asset => asset.AutoHostsToWall && asset.EffectiveUsageKind == "door");
        Assert.Contains(assets, asset => asset.AutoHostsToWall && asset.EffectiveUsageKind == "window");
        Assert.Contains(assets, asset => asset.IsMaterialPattern);
        Assert.Contains(assets, asset => asset.EffectiveHostMode == "free" && !asset.IsMaterialPattern);
        foreach (var asset in assets)
        {
            var source = await client.EnsureAssetSourceAsync(asset, token, default);
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "assets", asset.AssetId, "source.dwg")), File.ReadAllBytes(source!));
            Assert.True(File.Exists(await client.EnsureAssetPreviewAsync(asset, token, default)));
        }
    }

    [Fact]
    public async Task ACommitIsPushedThenListedAndPulledBackWithItsStampedSnapshot()
    {
        var token = (await SignInAsync()).AccessToken!;
        var client = new CadApiClient(_http, cacheRoot: Path.Combine(_root, "cache"));
        var project = (await client.LoadProjectsAsync(token, default)).First(item => !item.Available);
        var drawing = Path.Combine(_root, "drawing.dxf");
        var snapshot = Path.Combine(_root, "ops-snapshot.json");
        File.WriteAllText(drawing, "{\"drawing\":\"walls\"}");
        File.WriteAllText(snapshot, $"{{\"schema\":\"dorvarix.cad.ops-snapshot.v1\",\"projectId\":\"{project.ProjectId}\",\"opsRevisionId\":null,\"opsDocVersion\":0}}");
        var commit = new CadLocalCommitSummary($"cadlocal_{Guid.NewGuid():N}", project.ProjectId, "", "벽체 초안",
            Sha256(File.ReadAllBytes(drawing)), 0, DateTimeOffset.UtcNow, null, null, Sha256(File.ReadAllBytes(snapshot)), null, 0, 4, 1, 0);

        var pushed = await client.PushCadCommitAsync(project, commit, drawing, snapshot, token, default);
        var listed = (await client.LoadProjectsAsync(token, default)).Single(item => item.ProjectId == project.ProjectId);
        Assert.Equal(("accepted", pushed.CanonicalRevisionId, 1, true), (pushed.Status, listed.RevisionId, listed.OpsDocVersion, listed.Available));

        var pulled = await client.PullCanonicalCadAsync(project.ProjectId, token, default);
        Assert.Equal((commit.ContentDigest, listed.RevisionId, listed.OpsRevisionId), (pulled.ContentDigest, pulled.RevisionId, pulled.OpsRevisionId));
        using var manifest = await _http.SendAsync(client.CreateAuthorizedRequest(HttpMethod.Get, listed.ManifestPath!, token));
        var stamped = JsonDocument.Parse(await manifest.Content.ReadAsStringAsync()).RootElement;
        CadCanonicalAuthority.EnsureSnapshotMatches(pulled.OpsRevisionId, pulled.OpsDocVersion,
            stamped.GetProperty("opsRevisionId").GetString()!, stamped.GetProperty("opsDocVersion").GetInt32());

        // A second push from the same base is refused: the drawing has to be pulled first.
        var stale = await Assert.ThrowsAsync<HttpRequestException>(() => client.PushCadCommitAsync(project, commit, drawing, snapshot, token, default));
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
    }
}
