/*
 * Checks asset package verification and the client's download, caching and extraction of a
 * package's source entry. Package builds a zip in memory from asset.json, geometry.json,
 * license.txt and a source entry. It adds package-manifest.json with a sha256 digest for each of
 * those files, then lets a callback alter entries after the digests are fixed. Asset builds the
 * catalogue definition, whose package digest is the zip's hash. The theory maps each kind of
 * damage and each dynamic-block flag combination to the exact error Verify reports, with null
 * meaning the package is accepted.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Dorvarix.Cad.Catalog;
using Dorvarix.Cad.Core;

namespace Dorvarix.Cad.Tests;

public class AssetPackageTests
{
    /// <summary>
    /// These fixed bytes are the source entry, compared byte for byte after extraction.
    /// </summary>
    static readonly byte[] Source = Encoding.ASCII.GetBytes("0\nSECTION\n2\nENTITIES\n0\nENDSEC\n0\nEOF\n");

    /// <summary>
    /// Lowercase hex SHA-256 serves both the manifest's file digests and the catalogue's package
    /// digest.
    /// </summary>
    static string Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    static byte[] Package(string sourceEntry = "source.dxf", string assetFlag = "", string geometryFlag = "",
        Action<Dictionary<string, byte[]>>? afterManifest = null)
    {
        var files = new Dictionary<string, byte[]>
        {
            ["asset.json"] = Encoding.UTF8.GetBytes(
                "{\"schema\":\"dorvarix.cad.asset.v1\",\"asset_id\":\"door-900\",\"version\":\"1.2.0\",\"unit\":\"mm\"" + assetFlag + "}"),
            ["geometry.json"] = Encoding.UTF8.GetBytes("{\"entities\":[]" + geometryFlag + "}"),
            ["license.txt"] = Encoding.UTF8.GetBytes("test licence"),
            [sourceEntry] = Source,
        };
        // Digests are taken before the manifest is added, so the manifest never lists itself.
        var digests = string.Join(",", files.Select(file => $"\"{file.Key}\":\"sha256:{Hex(file.Value)}\""));
        files["package-manifest.json"] = Encoding.UTF8.GetBytes(
            "{\"schema\":\"dorvarix.cad.asset-package.v1\",\"files\":{" + digests + "}}");
        // Changes made here come after the digests were recorded, so they leave the manifest
        // stale.
        afterManifest?.Invoke(files);
        using var stream = new MemoryStream();
        // The archive is disposed before ToArray, so the zip is fully written to the stream.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            foreach (var (name, bytes) in files)
                using (var entry = zip.CreateEntry(name).Open()) entry.Write(bytes);
        return stream.ToArray();
    }

    /// <summary>
    /// The package digest comes from the bytes passed in, and the source entry defaults to
    /// source.dxf.
    /// </summary>
    static AssetDefinition Asset(byte[] package, string version = "1.2.0") => new(
        "door-900", "DORVARIX_DOOR_900", "Door 900", "door", 900, 120, version,
        "packages/door-900.zip", "sha256:" + Hex(package), "source.dxf");

    /// <summary>
    /// A dynamic source kind accepts only a .dwg entry with both flags true; a static kind refuses
    /// geometry marked dynamic; auto refuses flags that disagree.
    /// </summary>
    [Theory]
    [InlineData("", "", "", "auto", "source.dxf", null)]
    [InlineData("digest", "", "", "auto", "source.dxf", "asset_package_digest_mismatch")]
    [InlineData("extra-entry", "", "", "auto", "source.dxf", "asset_package_entry_not_allowed")]
    [InlineData("no-license", "", "", "auto", "source.dxf", "asset_package_entry_not_allowed")]
    [InlineData("other-asset", "", "", "auto", "source.dxf", "asset_package_identity_mismatch")]
    [InlineData("manifest-schema", "", "", "auto", "source.dxf", "asset_package_manifest_schema_invalid")]
    [InlineData("source", "", "", "auto", "source.dxf", "asset_package_file_digest_mismatch:source.dxf")]
    [InlineData("", ",\"dynamic_block\":\"yes\"", "", "auto", "source.dxf", "asset_package_dynamic_block_declaration_invalid")]
    [InlineData("", ",\"dynamic_block\":true", ",\"dynamic_block\":false", "auto", "source.dxf", "asset_package_dynamic_block_declaration_mismatch")]
    [InlineData("", ",\"dynamic_block\":true", ",\"dynamic_block\":true", "dynamic", "source.dwg", null)]
    [InlineData("", ",\"dynamic_block\":true", "", "dynamic", "source.dwg", "asset_package_native_dynamic_source_required")]
    [InlineData("", ",\"dynamic_block\":true", ",\"dynamic_block\":true", "dynamic", "source.dxf", "asset_package_native_dynamic_source_required")]
    [InlineData("", "", "", "static", "source.dxf", null)]
    [InlineData("", "", ",\"dynamic_block\":true", "static", "source.dxf", "asset_package_native_dynamic_source_forbidden")]
    public void PackageMustMatchItsDigestEntrySetSchemasAndDynamicBlockDeclaration(
        string damage, string assetFlag, string geometryFlag, string sourceKind, string sourceEntry, string? expectedError)
    {
        var package = Package(sourceEntry, assetFlag, geometryFlag, files =>
        {
            // Adding an unlisted entry and removing a listed one both give
            // asset_package_entry_not_allowed.
            if (damage == "extra-entry") files["run.cmd"] = Source;
            if (damage == "no-license") files.Remove("license.txt");
            // One extra newline changes only that file's digest, and the error names the file.
            if (damage == "source") files[sourceEntry] = [.. Source, (byte)'\n'];
            if (damage == "manifest-schema")
                files["package-manifest.json"] = Encoding.UTF8.GetBytes(
                    Encoding.UTF8.GetString(files["package-manifest.json"]).Replace("asset-package.v1", "asset-package.v0"));
        });
        // The theory's source kind and entry override the defaults.
        var asset = Asset(package) with { SourceKind = sourceKind, SourceEntry = sourceEntry };
        if (damage == "other-asset") asset = asset with { AssetId = "door-1000" };
        // Hashing the package plus one zero byte gives an expected digest that cannot match.
        var digest = damage == "digest" ? Hex([.. package, 0]) : Hex(package);

        // Verify returns true exactly when no error is expected, and the out error must then be
        // null.
        Assert.Equal(expectedError is null, AssetPackageVerifier.Verify(package, asset, digest, out var error));
        Assert.Equal(expectedError, error);
    }

    [Fact]
    public async Task SourceIsDownloadedVerifiedCachedAndExtracted()
    {
        var package = Package();
        // The handler reads this variable each time, so the test can change or withdraw what the
        // server returns.
        byte[]? served = package;
        var cacheRoot = Directory.CreateTempSubdirectory("dorvarix-assets").FullName;
        var client = new CadApiClient(
            TestServer.Client(path => path == "/packages/door-900.zip" ? served : null), cacheRoot: cacheRoot);
        var asset = Asset(package);

        var source = await client.EnsureAssetSourceAsync(asset, "tok", default);
        Assert.Equal(Source, File.ReadAllBytes(source!));
        // With nothing served, the second call must be answered from the cache with the same path.
        served = null;
        Assert.Equal(source, await client.EnsureAssetSourceAsync(asset, "tok", default));

        // A package that differs from the catalogue's digest is refused and nothing of it is kept.
        served = Package(geometryFlag: ",\"dynamic_block\":false");
        var stale = asset with { Version = "1.3.0" };
        await Assert.ThrowsAsync<InvalidDataException>(() => client.EnsureAssetSourceAsync(stale, "tok", default));
        // Apart from extracted .dxf files, only the 1.2.0 package remains in the asset folder;
        // nothing of 1.3.0 was kept.
        Assert.Equal(["1.2.0.zip"], Directory.GetFiles(Path.Combine(cacheRoot, "assets", "door-900"), "*.*")
            .Select(Path.GetFileName).Where(name => !name!.EndsWith(".dxf")));
        // An asset id that climbs out of the cache folder is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            client.EnsureAssetSourceAsync(asset with { AssetId = "../door" }, "tok", default));
    }
}
