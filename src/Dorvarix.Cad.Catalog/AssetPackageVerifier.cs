/*
 * Checks asset packages, which are ZIP archives, and extracts their source drawing and preview
 * image into files beside the package. Verify works on bytes already in memory. It compares the
 * whole-package SHA-256 with an expected value and limits which entry names and sizes may appear.
 * It then reads every entry, cross-checks asset.json and geometry.json against the
 * AssetDefinition, and checks the listed files against the digests in package-manifest.json.
 * MaterializeSource and MaterializePreview open a package path instead, write each extract to a
 * unique temporary file, then move it to a cache name that later calls reuse. Verify reports
 * failures as short error codes; the extract methods throw InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using Dorvarix.Cad.Core;

namespace Dorvarix.Cad.Catalog;

public static class AssetPackageVerifier
{
    /// <summary>
    /// Ordinal comparison makes entry names case-sensitive, so an entry named Asset.json does not
    /// satisfy asset.json.
    /// </summary>
    private static readonly HashSet<string> RequiredEntries = new(["asset.json", "geometry.json", "license.txt", "package-manifest.json"], StringComparer.Ordinal);
    /// <summary>
    /// These are the only source names accepted, both by the entry check in Verify and by
    /// MaterializeSource for asset.SourceEntry.
    /// </summary>
    private static readonly HashSet<string> SourceEntries = new(["source.dwg", "source.dxf"], StringComparer.Ordinal);
    private static readonly HashSet<string> PreviewEntries = new(["preview.png"], StringComparer.Ordinal);

    /// <summary>
    /// Returns true with a null error only when every check passes; otherwise it returns false,
    /// with a code naming the first check that failed. expectedDigest is bare hex and may be
    /// uppercase, since it is lowered before the compare.
    /// </summary>
    public static bool Verify(byte[] package, AssetDefinition asset, string expectedDigest, out string error)
    {
        var actualDigest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(package)).ToLowerInvariant();
        // FixedTimeEquals returns false when the lengths differ, so an expected value with a
        // sha256: prefix fails here as a digest mismatch.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(actualDigest), Encoding.ASCII.GetBytes(expectedDigest.ToLowerInvariant())))
        { error = "asset_package_digest_mismatch"; return false; }
        // From here on, any exception is reported as asset_package_invalid_zip_or_json. That
        // covers a malformed archive, a missing JSON property, a property of the wrong type, and a
        // duplicate entry name rejected by ToDictionary.
        try
        {
            using var stream = new MemoryStream(package, false);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            var names = archive.Entries.Select(entry => entry.FullName).ToHashSet(StringComparer.Ordinal);
            // The package is refused if a required name is missing or a name falls outside the
            // three allowed sets. It is also refused if a declared entry Length exceeds its cap
            // (previews 2 MiB, other non-source entries 1 MiB, every entry 10 MiB, which is the
            // only cap on source files), or if a name contains .. or is rooted.
            if (!RequiredEntries.IsSubsetOf(names) || names.Except(RequiredEntries).Any(name => !SourceEntries.Contains(name) && !PreviewEntries.Contains(name)) ||
                archive.Entries.Any(entry => (PreviewEntries.Contains(entry.FullName) && entry.Length > 2 * 1024 * 1024)
                    || (!SourceEntries.Contains(entry.FullName) && !PreviewEntries.Contains(entry.FullName) && entry.Length > 1024 * 1024)
                    || entry.Length > 10 * 1024 * 1024 || entry.FullName.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(entry.FullName)))
            { error = "asset_package_entry_not_allowed"; return false; }
            // Every entry is read fully into memory, and only after the size caps passed, so each
            // buffer is bounded by the 10 MiB limit.
            var files = archive.Entries.ToDictionary(entry => entry.FullName, ReadEntry, StringComparer.Ordinal);
            using var assetJson = JsonDocument.Parse(files["asset.json"]);
            var root = assetJson.RootElement;
            // The schema, asset_id and version must equal the expected values exactly, and unit
            // must be mm. GetString throws when a property is not a string, which lands in the
            // catch.
            if (root.GetProperty("schema").GetString() != "dorvarix.cad.asset.v1" || root.GetProperty("asset_id").GetString() != asset.AssetId ||
                root.GetProperty("version").GetString() != asset.Version || root.GetProperty("unit").GetString() != "mm")
            { error = "asset_package_identity_mismatch"; return false; }
            using var geometry = JsonDocument.Parse(files["geometry.json"]);
            // dynamic_block is optional in both documents, but when present it must be a JSON
            // boolean; a string or number fails here.
            if (!TryReadOptionalBoolean(root, "dynamic_block", out var assetDynamicDeclaration) ||
                !TryReadOptionalBoolean(geometry.RootElement, "dynamic_block", out var geometryDynamicDeclaration))
            { error = "asset_package_dynamic_block_declaration_invalid"; return false; }
            // A conflict is possible only when both documents declare the flag. If only one does,
            // that value is used below: for example, asset true with geometry absent gives true.
            if (assetDynamicDeclaration.HasValue && geometryDynamicDeclaration.HasValue && assetDynamicDeclaration.Value != geometryDynamicDeclaration.Value)
            { error = "asset_package_dynamic_block_declaration_mismatch"; return false; }
            var dynamicDeclaration = assetDynamicDeclaration ?? geometryDynamicDeclaration;
            // Requiring native dynamic source needs both documents to say true explicitly, not
            // just the merged value. The definition must also name source.dwg, and that entry must
            // be in the archive.
            if (asset.RequiresNativeDynamicSource &&
                (assetDynamicDeclaration != true || geometryDynamicDeclaration != true ||
                 asset.SourceEntry != "source.dwg" || !files.ContainsKey("source.dwg")))
            { error = "asset_package_native_dynamic_source_required"; return false; }
            // The merged value is used here, so a true in either document is enough to trigger the
            // rejection.
            if (asset.ForbidsNativeDynamicSource && dynamicDeclaration == true)
            { error = "asset_package_native_dynamic_source_forbidden"; return false; }
            using var manifest = JsonDocument.Parse(files["package-manifest.json"]);
            var manifestRoot = manifest.RootElement;
            if (manifestRoot.GetProperty("schema").GetString() != "dorvarix.cad.asset-package.v1")
            { error = "asset_package_manifest_schema_invalid"; return false; }
            var manifestFiles = manifestRoot.GetProperty("files");
            // Manifest values must read sha256: followed by lowercase hex, because the comparison
            // is ordinal. package-manifest.json itself is not in this list.
            foreach (var required in new[] { "asset.json", "geometry.json", "license.txt" })
            {
                var expected = manifestFiles.GetProperty(required).GetString()!;
                var actual = "sha256:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(files[required])).ToLowerInvariant();
                if (!string.Equals(expected, actual, StringComparison.Ordinal)) { error = $"asset_package_file_digest_mismatch:{required}"; return false; }
            }
            // Only the source entry named by the definition is digest-checked.
            if (!string.IsNullOrWhiteSpace(asset.SourceEntry))
            {
                if (!SourceEntries.Contains(asset.SourceEntry) || !files.TryGetValue(asset.SourceEntry, out var sourceBytes))
                { error = "asset_package_source_missing"; return false; }
                // A missing manifest key makes GetProperty throw, which yields the generic invalid
                // code.
                var expected = manifestFiles.GetProperty(asset.SourceEntry).GetString()!;
                var actual = "sha256:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(sourceBytes)).ToLowerInvariant();
                if (!string.Equals(expected, actual, StringComparison.Ordinal))
                { error = $"asset_package_file_digest_mismatch:{asset.SourceEntry}"; return false; }
            }
            // A preview is optional. If present, it must pass IsPng and have a manifest entry; a
            // missing key gives the preview error code, not the generic one.
            if (files.TryGetValue("preview.png", out var preview))
            {
                if (!IsPng(preview) || !manifestFiles.TryGetProperty("preview.png", out var previewEntry))
                { error = "asset_package_preview_invalid"; return false; }
                var expected = "sha256:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(preview)).ToLowerInvariant();
                if (!string.Equals(previewEntry.GetString(), expected, StringComparison.Ordinal))
                { error = "asset_package_file_digest_mismatch:preview.png"; return false; }
            }
            error = null;
            return true;
        }
        catch
        {
            error = "asset_package_invalid_zip_or_json";
            return false;
        }
    }

    /// <summary>
    /// Extracts the definition's source entry next to the package and returns its path. The package
    /// file must be 1 byte to 10 MiB and is hashed first. If PackageDigest is set, it must be
    /// sha256: plus 64 hex characters and match that hash. The hash is used for the cache name
    /// either way.
    /// </summary>
    public static string MaterializeSource(string packagePath, AssetDefinition asset)
    {
        if (!SourceEntries.Contains(asset.SourceEntry ?? ""))
            throw new InvalidDataException("asset package source entry is not supported");
        using var stream = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length <= 0 || stream.Length > 10 * 1024 * 1024)
            throw new InvalidDataException("asset package size is invalid");
        var packageDigest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(asset.PackageDigest) &&
            !FixedTimeDigestEquals(packageDigest, NormalizeSha256(asset.PackageDigest, "asset package digest is invalid")))
            throw new InvalidDataException("asset package digest mismatch");
        // Hashing read the stream to its end, so it must be rewound before ZipArchive reads the
        // central directory.
        stream.Position = 0;
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
        var entry = archive.GetEntry(asset.SourceEntry!) ?? throw new InvalidDataException("asset package source entry is missing");
        if (entry.Length <= 0 || entry.Length > 10 * 1024 * 1024)
            throw new InvalidDataException("asset package source size is invalid");
        var expectedSourceDigest = ReadDeclaredSourceDigest(archive, asset.SourceEntry!);
        // The cache name is derived from the package hash, the declared source digest and the
        // entry name, so a different package or manifest gives a different file. For example,
        // version 2.1 with source.dwg yields 2.1.<64 hex>.dwg.
        var targetIdentity = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.ASCII.GetBytes($"{packageDigest}:{expectedSourceDigest}:{asset.SourceEntry}"))).ToLowerInvariant();
        var target = Path.Combine(Path.GetDirectoryName(packagePath)!,
            asset.Version + "." + targetIdentity + Path.GetExtension(asset.SourceEntry));
        // An existing file is reused only if it still hashes to the declared digest. An unreadable
        // or altered file counts as a mismatch and is rewritten.
        if (File.Exists(target) && FileDigestMatches(target, expectedSourceDigest)) return target;
        // The unique temp name opened with CreateNew keeps concurrent callers from sharing a
        // half-written file. The finally block deletes the temp file on success and on failure.
        var temp = target + $".{Guid.NewGuid():N}.tmp";
        try
        {
            using (var input = entry.Open())
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                input.CopyTo(output);
                output.Flush(flushToDisk: true);
            }
            if (!FileDigestMatches(temp, expectedSourceDigest))
                throw new InvalidDataException("asset package materialized source digest mismatch");
            // Overwrite replaces a stale target. If the move fails while a target exists, for
            // example one being placed by another caller, that file is accepted only if its digest
            // matches. The check after the move then runs on both paths.
            try { File.Move(temp, target, overwrite: true); }
            catch (IOException) when (File.Exists(target))
            {
                if (!FileDigestMatches(target, expectedSourceDigest))
                    throw new InvalidDataException("asset package materialized source cache is corrupt");
            }
            if (!FileDigestMatches(target, expectedSourceDigest))
                throw new InvalidDataException("asset package materialized source cache is corrupt");
            return target;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Reads this entry's digest from the manifest, capped at 1 MiB, and returns it as bare
    /// lowercase hex. A wrong schema or a missing key throws InvalidDataException. A missing schema
    /// or files property makes GetProperty throw KeyNotFoundException.
    /// </summary>
    private static string ReadDeclaredSourceDigest(ZipArchive archive, string sourceEntry)
    {
        var manifestEntry = archive.GetEntry("package-manifest.json") ??
            throw new InvalidDataException("asset package manifest is missing");
        if (manifestEntry.Length <= 0 || manifestEntry.Length > 1024 * 1024)
            throw new InvalidDataException("asset package manifest size is invalid");
        using var manifestStream = manifestEntry.Open();
        using var document = JsonDocument.Parse(manifestStream);
        var root = document.RootElement;
        if (root.GetProperty("schema").GetString() != "dorvarix.cad.asset-package.v1" ||
            !root.GetProperty("files").TryGetProperty(sourceEntry, out var digest))
            throw new InvalidDataException("asset package source digest is missing");
        return NormalizeSha256(digest.GetString(), "asset package source digest is invalid");
    }

    /// <summary>
    /// Requires the sha256: prefix and lowercases the rest, so sha256:AB… becomes ab…. Anything
    /// other than exactly 64 hex characters after the prefix throws with the given message.
    /// </summary>
    private static string NormalizeSha256(string? value, string error)
    {
        if (value is null || !value.StartsWith("sha256:", StringComparison.Ordinal))
            throw new InvalidDataException(error);
        var digest = value["sha256:".Length..].ToLowerInvariant();
        if (digest.Length != 64 || digest.Any(character => !Uri.IsHexDigit(character)))
            throw new InvalidDataException(error);
        return digest;
    }

    /// <summary>
    /// A missing or unreadable file counts as a non-match instead of throwing, so each caller
    /// decides whether to rewrite it or report corruption.
    /// </summary>
    private static bool FileDigestMatches(string path, string expectedDigest)
    {
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return FixedTimeDigestEquals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file)).ToLowerInvariant(), expectedDigest);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Every caller passes lowercase hex on both sides, so this fixed-time byte compare gives the
    /// same answer as an ordinal string compare; different lengths return false.
    /// </summary>
    private static bool FixedTimeDigestEquals(string actual, string expected)
    {
        var actualBytes = Encoding.ASCII.GetBytes(actual);
        var expectedBytes = Encoding.ASCII.GetBytes(expected);
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(actualBytes, expectedBytes);
    }

    /// <summary>
    /// Extracts preview.png as &lt;version&gt;.preview.png, or returns null when the archive has
    /// none. An existing target is returned without opening the package, so the cache name depends
    /// only on the version. The temp file must pass IsPng before the move, and with overwrite
    /// false, a target placed meanwhile by another caller is kept and returned.
    /// </summary>
    public static string? MaterializePreview(string packagePath, AssetDefinition asset)
    {
        var target = Path.Combine(Path.GetDirectoryName(packagePath)!, asset.Version + ".preview.png");
        if (File.Exists(target)) return target;
        using var archive = ZipFile.OpenRead(packagePath);
        var entry = archive.GetEntry("preview.png");
        if (entry is null) return null;
        if (entry.Length <= 0 || entry.Length > 2 * 1024 * 1024)
            throw new InvalidDataException("asset package preview size is invalid");
        var temp = target + $".{Guid.NewGuid():N}.tmp";
        try
        {
            using (var input = entry.Open())
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                input.CopyTo(output);
                output.Flush(flushToDisk: true);
            }
            if (!IsPng(File.ReadAllBytes(temp)))
                throw new InvalidDataException("asset package preview is not a PNG");
            try { File.Move(temp, target, overwrite: false); }
            catch (IOException) when (File.Exists(target)) { }
            return target;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// The declared Length presizes the buffer. The checked cast throws on a length beyond int
    /// range, though the caller's size caps reject such entries first.
    /// </summary>
    private static byte[] ReadEntry(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var memory = new MemoryStream(checked((int)entry.Length));
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    private static bool IsPng(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 8 && bytes[..8].SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });

    /// <summary>
    /// Returns false only when the property exists but is not a boolean. An absent property returns
    /// true with a null value, so callers can tell missing from invalid.
    /// </summary>
    private static bool TryReadOptionalBoolean(JsonElement root, string propertyName, out bool? value)
    {
        value = null;
        if (!root.TryGetProperty(propertyName, out var property)) return true;
        if (property.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            return false;
        value = property.GetBoolean();
        return true;
    }
}
