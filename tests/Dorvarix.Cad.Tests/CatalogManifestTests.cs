using Dorvarix.Cad.Catalog;
using static Dorvarix.Cad.Tests.TestSigning;

namespace Dorvarix.Cad.Tests;

public class CatalogManifestTests
{
    const string Assets = "[{\"asset_id\":\"door-900\",\"category\":\"door\",\"definition_id\":\"DORVARIX_DOOR_900\","
        + "\"dimensions_mm\":{\"depth\":120,\"width\":900},\"display_name\":\"Door 900\",\"package_digest\":\"sha256:00\","
        + "\"package_path\":\"/packages/door-900.zip\",\"source_entry\":\"source.dxf\",\"version\":\"1.2.0\"}]";

    static string Manifest(string distribution, string validUntil) =>
        $"{{\"assets\":{Assets},\"digest\":\"{Sha256(Assets)}\",\"distribution\":\"{distribution}\","
        + $"\"schema\":\"dorvarix.cad.catalog.v1\",\"valid_from\":\"2020-01-01T00:00:00Z\",\"valid_until\":\"{validUntil}\"}}";

    [Theory]
    [InlineData("signed", true, false, "public", null)]
    [InlineData("asset-tampered", true, false, "public", "catalog_digest_mismatch")]
    [InlineData("window-tampered", true, false, "public", "catalog_signature_invalid")]
    [InlineData("unsigned", true, false, "public", "catalog_signature_missing_or_unsupported")]
    [InlineData("expired", true, false, "public", "catalog_expired")]
    [InlineData("unsigned", false, false, "internal_online_only", "catalog_public_key_missing")]
    [InlineData("signed", false, true, "public", "catalog_public_key_missing")]
    [InlineData("unsigned", false, true, "internal_online_only", null)]
    public async Task ManifestIsUsedAndCachedOnlyWhenDigestSignatureAndWindowHold(
        string kind, bool withKey, bool allowUnsignedInternal, string distribution, string? refusal)
    {
        var manifest = Manifest(distribution, kind == "expired" ? "2021-01-01T00:00:00Z" : "2099-01-01T00:00:00Z");
        var raw = kind switch
        {
            "unsigned" => Sign(manifest, state: "unsigned"),
            "asset-tampered" => Sign(manifest).Replace("Door 900", "Door 990"),
            "window-tampered" => Sign(manifest).Replace("2099-", "2199-"),
            _ => Sign(manifest),
        };
        var cacheRoot = Directory.CreateTempSubdirectory("dorvarix-catalog").FullName;
        CadApiClient Client(string? body) => new(
            TestServer.Client("/api/v1/cad/catalog/manifest", body ?? ""), withKey ? PublicPem : null, cacheRoot, allowUnsignedInternal);
        if (refusal is not null)
        {
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => Client(raw).LoadCatalogAsync("tok", "ko-KR", default));
            Assert.Contains(refusal, error.Message);
            await Assert.ThrowsAsync<FileNotFoundException>(() => Client(null).LoadCachedCatalogAsync(default));
            return;
        }
        var asset = Assert.Single(await Client(raw).LoadCatalogAsync("tok", "ko-KR", default));
        Assert.Equal(("door-900", "1.2.0", 900d, 120d, "/packages/door-900.zip", "source.dxf", "x", "auto"),
            (asset.AssetId, asset.Version, asset.WidthMillimetres, asset.DepthMillimetres, asset.PackagePath, asset.SourceEntry, asset.HostAxis, asset.SourceKind));
        Assert.Equal(asset, Assert.Single(await Client(null).LoadCachedCatalogAsync(default)));

        var cached = Path.Combine(cacheRoot, "manifest.json");
        File.WriteAllText(cached, File.ReadAllText(cached).Replace("Door 900", "Door 990"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Client(null).LoadCachedCatalogAsync(default));
    }
}
