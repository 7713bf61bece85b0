/*
 * Each asset folder, taken in ordinal order, yields a zip of its fixed files plus a package
 * manifest of their SHA-256 digests, served under a package path and a preview path, and a
 * catalogue entry carrying those digests. The manifest is signed over its canonical bytes before
 * the signature field is added, and the public key is saved as PEM only when a path is given.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dorvarix.Cad.Auth;

namespace DorvarixService;

/// <summary>
/// The signed catalogue manifest and the package and preview files it advertises, built once at
/// start from data/assets/&lt;asset-id&gt;/ with a key pair made for this run.
/// </summary>
internal sealed record CatalogStore(string Manifest, IReadOnlyDictionary<string, (byte[] Bytes, string ContentType)> Files)
{
    private static readonly string[] PackageEntries = ["asset.json", "geometry.json", "license.txt", "source.dwg", "preview.png"];

    public static CatalogStore Build(string assetsRoot, string? publicKeyPath)
    {
        var files = new Dictionary<string, (byte[], string)>(StringComparer.Ordinal);
        var assets = new JsonArray();
        foreach (var folder in Directory.GetDirectories(assetsRoot).Order(StringComparer.Ordinal))
        {
            var asset = JsonNode.Parse(File.ReadAllBytes(Path.Combine(folder, "asset.json")))!.AsObject();
            var package = BuildPackage(folder);
            var preview = File.ReadAllBytes(Path.Combine(folder, "preview.png"));
            // Advertised paths are relative to the service address and have no leading slash, which
            // Uri.TryCreate would read as an absolute file path on Unix.
            var prefix = $"api/v1/cad/catalog/assets/{asset["asset_id"]}/{asset["version"]}";
            files["/" + prefix + "/package.zip"] = (package, "application/zip");
            files["/" + prefix + "/preview.png"] = (preview, "image/png");
            // The catalogue entry is the package's asset.json without its file-only fields.
            var entry = new JsonObject();
            foreach (var (name, value) in asset)
                if (name is not "schema" and not "unit") entry[name] = value?.DeepClone();
            entry["package_path"] = prefix + "/package.zip";
            entry["package_digest"] = Sha256(package);
            entry["source_entry"] = "source.dwg";
            entry["preview"] = new JsonObject { ["url"] = prefix + "/preview.png", ["digest"] = Sha256(preview) };
            assets.Add(entry);
        }

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = key.ExportSubjectPublicKeyInfo();
        var now = DateTimeOffset.UtcNow;
        var manifest = new JsonObject
        {
            ["schema"] = "dorvarix.cad.catalog.v1",
            ["assets"] = assets,
            ["digest"] = Sha256(EntitlementSignatureVerifier.CanonicalPayloadBytes(assets.ToJsonString())),
            ["valid_from"] = now.AddMinutes(-5).ToString("O"),
            ["valid_until"] = now.AddDays(30).ToString("O"),
            ["key_id"] = "catalog-" + Convert.ToHexString(SHA256.HashData(publicKey))[..16].ToLowerInvariant(),
            ["signature_algorithm"] = "ECDSA_P256_SHA256",
            ["signature_state"] = "signed",
        };
        manifest["signature"] = Convert.ToBase64String(key.SignData(
            EntitlementSignatureVerifier.CanonicalPayloadBytes(manifest.ToJsonString()),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        if (!string.IsNullOrWhiteSpace(publicKeyPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(publicKeyPath))!);
            File.WriteAllText(publicKeyPath, key.ExportSubjectPublicKeyInfoPem());
        }
        return new CatalogStore(manifest.ToJsonString(), files);
    }

    private static byte[] BuildPackage(string folder)
    {
        var contents = PackageEntries.ToDictionary(name => name, name => File.ReadAllBytes(Path.Combine(folder, name)));
        contents["package-manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = "dorvarix.cad.asset-package.v1",
            files = contents.ToDictionary(pair => pair.Key, pair => Sha256(pair.Value)),
        });
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, bytes) in contents)
            {
                // A fixed entry time keeps the package and its digest the same across restarts.
                var zipEntry = zip.CreateEntry(name, CompressionLevel.Optimal);
                zipEntry.LastWriteTime = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var stream = zipEntry.Open();
                stream.Write(bytes);
            }
        return memory.ToArray();
    }

    public static string Sha256(byte[] bytes) => "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
