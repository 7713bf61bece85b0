using System.Globalization;
using System.Security.Cryptography;
using Dorvarix.Cad.Auth;
using static Dorvarix.Cad.Tests.TestSigning;

namespace Dorvarix.Cad.Tests;

public class EntitlementTests
{
    const string Path = "/api/v1/account/entitlements?client=dorvarix-autocad";

    static string Grant(string? offlineUntil, string issuedAt = "2020-01-01T00:00:00Z",
        string schema = "dorvarix.entitlement.v1", string client = "dorvarix-autocad") =>
        "{\"capabilities\":{\"cad.catalog\":{\"allowed\":true},\"cad.push\":{\"allowed\":false,\"reason\":\"plan\"}},"
        + $"\"client_id\":\"{client}\",\"expires_at\":\"2099-01-01T00:00:00Z\",\"issued_at\":\"{issuedAt}\","
        + (offlineUntil is null ? "" : $"\"offline_until\":\"{offlineUntil}\",")
        + $"\"plan\":{{\"id\":\"pro\"}},\"schema\":\"{schema}\",\"state\":\"active\"}}";

    [Fact]
    public async Task OnlineGrantIsParsedButNeverAcceptedFromCacheAndForeignContractsAreRefused()
    {
        var client = new EntitlementApiClient(TestServer.Client(Path, Grant(null)), PublicPem);
        var snapshot = await client.GetAutoCadAsync("tok", default);
        Assert.Equal(("pro", "active", (DateTimeOffset?)null), (snapshot.PlanId, snapshot.State, snapshot.OfflineUntil));
        Assert.True(snapshot.Capabilities["cad.catalog"].Allowed);
        Assert.Equal((false, "plan"), (snapshot.Capabilities["cad.push"].Allowed, snapshot.Capabilities["cad.push"].Reason));

        var cached = Assert.Throws<InvalidDataException>(() => client.ParseCachedAutoCad(Grant(null)));
        Assert.Contains("entitlement_offline_grant_missing", cached.Message);
        foreach (var foreign in new[] { Grant(null, schema: "dorvarix.entitlement.v2"), Grant(null, client: "dorvarix-revit") })
            await Assert.ThrowsAsync<InvalidDataException>(() =>
                new EntitlementApiClient(TestServer.Client(Path, foreign)).GetAutoCadAsync("tok", default));
    }

    [Theory]
    [InlineData("signed", null)]
    [InlineData("skew", null)]
    [InlineData("tampered", "entitlement_signature_invalid")]
    [InlineData("other-key", "entitlement_signature_invalid")]
    [InlineData("unsigned", "entitlement_signature_missing_or_unsupported")]
    [InlineData("p384-key", "entitlement_public_key_not_p256")]
    [InlineData("no-key", "entitlement_public_key_missing")]
    [InlineData("expired", "만료")]
    [InlineData("clock-back", "시스템 시간")]
    public async Task OfflineGrantNeedsTheKeyHoldersSignatureAndALiveDeadline(string kind, string? refusal)
    {
        var now = DateTimeOffset.UtcNow;
        string At(TimeSpan offset) => (now + offset).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        var until = At(kind == "expired" ? TimeSpan.FromHours(-1) : TimeSpan.FromDays(1));
        var issued = At(kind switch { "clock-back" => TimeSpan.FromMinutes(10), "skew" => TimeSpan.FromMinutes(3), _ => TimeSpan.FromHours(-2) });
        var grant = Grant(until, issued);
        var raw = kind switch
        {
            "other-key" => Sign(grant, ECDsa.Create(ECCurve.NamedCurves.nistP256)),
            "unsigned" => Sign(grant, state: "unsigned"),
            "tampered" => Sign(grant).Replace(until, At(TimeSpan.FromDays(365))),
            _ => Sign(grant),
        };
        var pem = kind switch
        {
            "no-key" => null,
            "p384-key" => ECDsa.Create(ECCurve.NamedCurves.nistP384).ExportSubjectPublicKeyInfoPem(),
            _ => PublicPem,
        };
        var client = new EntitlementApiClient(TestServer.Client(Path, raw), pem);
        if (refusal is null)
        {
            var envelope = await client.GetAutoCadEnvelopeAsync("tok", default);
            Assert.Equal(DateTimeOffset.Parse(until, CultureInfo.InvariantCulture), envelope.Snapshot.OfflineUntil);
            Assert.Equal(envelope.Snapshot.OfflineUntil, client.ParseCachedAutoCad(envelope.Raw).OfflineUntil);
            return;
        }
        var online = await Assert.ThrowsAsync<InvalidDataException>(() => client.GetAutoCadAsync("tok", default));
        Assert.Contains(refusal, online.Message);
        Assert.Contains(refusal, Assert.Throws<InvalidDataException>(() => client.ParseCachedAutoCad(raw)).Message);
    }
}
