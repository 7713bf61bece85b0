/*
 * Holds the manifest records shared by the directory audit, normalisation and release verification
 * tools, the JSON format they are stored in, and file hashing. The release verifier reads
 * normalisation results and their scale states, then writes verification results; all go through
 * DirectoryDwgJson so property names are snake_case on disk.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Dorvarix.AutoCAD.Host;

/// <summary>
/// One audit manifest; Items carries one entry per audited drawing.
/// </summary>
internal sealed record DirectoryDwgAuditResult(
    string SchemaName,
    string CatalogId,
    int TotalFiles,
    int Passed,
    int Failed,
    IReadOnlyList<DirectoryDwgAuditItem> Items);

internal sealed record DirectoryDwgAuditItem(
    int Index,
    string RelativePath,
    string FileName,
    long SizeBytes,
    string? Sha256,
    string Units,
    string UnitsStatus,
    double? MillimetresPerUnit,
    int EntityCount,
    IReadOnlyDictionary<string, int> EntityCountsByType,
    int BoundsFailures,
    DirectoryDwgAuditBounds? BoundsUnits,
    DirectoryDwgAuditBounds? BoundsMillimetres,
    int BlockReferenceCount,
    int DynamicBlockReferenceCount,
    int ExternalReferenceCount,
    IReadOnlyList<DirectoryDwgBlockReferenceAudit> BlockReferences,
    DirectoryDwgPreviewEvidence Preview,
    string Status,
    IReadOnlyList<string> Findings);

/// <summary>
/// Width, Depth and Height are the spans along X, Y and Z of the min and max corners.
/// </summary>
internal sealed record DirectoryDwgAuditBounds(
    double MinX,
    double MinY,
    double MinZ,
    double MaxX,
    double MaxY,
    double MaxZ,
    double Width,
    double Depth,
    double Height);

internal sealed record DirectoryDwgBlockReferenceAudit(
    string Handle,
    string DefinitionName,
    bool IsDynamic,
    double ScaleX,
    double ScaleY,
    double ScaleZ,
    DirectoryDwgAuditBounds? DefinitionBounds);

/// <summary>File is the preview's name in the output directory; Error is null when a real preview was saved.</summary>
internal sealed record DirectoryDwgPreviewEvidence(
    string? File,
    string? Sha256,
    long SizeBytes,
    int Width,
    int Height,
    string? Source,
    string? OwnerHandle,
    string? Error);

/// <summary>
/// The single model-space reference of a drawing: scale, extents (Width = X, Depth = Y,
/// Height = Z), transform and dynamic property fingerprints, in the named Units.
/// </summary>
internal sealed record DirectoryDwgScaleState(
    double ScaleX,
    double ScaleY,
    double ScaleZ,
    double Width,
    double Depth,
    double Height,
    string Units,
    double PositionX,
    double PositionY,
    double PositionZ,
    double RotationRadians,
    bool IsDynamic,
    string EffectiveName,
    string? DynamicPropertySchemaSha256,
    string? DynamicPropertyValueSha256,
    IReadOnlyList<string>? DynamicPropertyRows);

/// <summary>
/// The release verifier accepts this record as a manifest only when its SchemaName is the
/// normalisation schema and Items is present.
/// </summary>
internal sealed record DirectoryDwgNormalizationResult(
    string SchemaName,
    string CatalogId,
    string SourceUnits,
    string TargetUnits,
    double ScaleFactor,
    int SourceCount,
    int NormalizedCount,
    int FailedCount,
    IReadOnlyList<DirectoryDwgNormalizationItem> Items);

/// <summary>
/// Release verification uses Status, After and NormalizedSha256; After is the expected state of the
/// released file.
/// </summary>
internal sealed record DirectoryDwgNormalizationItem(
    int Index,
    string RelativePath,
    string SourceSha256,
    string? NormalizedSha256,
    long NormalizedSizeBytes,
    string SourceUnits,
    DirectoryDwgScaleState? Before,
    DirectoryDwgScaleState? After,
    bool BlockReferenceScaleNormalized,
    bool NormalizedSemanticsPreserved,
    bool NormalizedDynamicPropertiesConverted,
    string Status,
    IReadOnlyList<string> Blockers);

/// <summary>
/// NormalizationManifest is the path of the manifest relative to the release root, with forward
/// slashes.
/// </summary>
internal sealed record DirectoryDwgReleaseVerificationResult(
    string SchemaName,
    string CatalogId,
    string NormalizationManifest,
    int TotalAssets,
    int Passed,
    int Failed,
    IReadOnlyList<DirectoryDwgReleaseVerificationItem> Items);

/// <summary>InsertedDefinition names the block definition the probe insertion resolved to.</summary>
internal sealed record DirectoryDwgReleaseVerificationItem(
    int Index,
    string RelativePath,
    string? Sha256,
    string? ExpectedSha256,
    DirectoryDwgScaleState? Released,
    string? InsertedDefinition,
    string Status,
    IReadOnlyList<string> Blockers);

/// <summary>The directory tools' manifest format: indented snake_case JSON ending in a newline.</summary>
internal static class DirectoryDwgJson
{
    /// <summary>
    /// The snake_case policy maps CatalogId to catalog_id on both write and read. Relaxed escaping
    /// keeps non-ASCII text, such as Korean, unescaped in the files.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    internal static void Write<T>(string path, T value)
    {
        // Missing parent directories are created so a manifest can be written to a fresh output
        // path.
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        // The trailing newline is part of the format, so files written twice from the same value
        // are identical byte for byte.
        File.WriteAllText(fullPath, JsonSerializer.Serialize(value, Options) + Environment.NewLine);
    }

    /// <summary>
    /// Malformed JSON throws JsonException, which the verifier's manifest probe catches; a file
    /// containing only null yields null.
    /// </summary>
    internal static T? Read<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
}

internal static class DirectoryDwgHash
{
    /// <summary>Lowercase hex SHA-256 of the file's bytes.</summary>
    internal static string FileSha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Convert.ToHexString produces uppercase, so it is lowered to match the hashes stored in
        // the manifests.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
