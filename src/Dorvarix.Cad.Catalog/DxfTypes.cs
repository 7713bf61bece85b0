using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dorvarix.Cad.Catalog;

/// <summary>Host anchor with point and tangent in a named coordinate space.</summary>
internal sealed record CatalogHostAnchor(
    [property: JsonPropertyName("schema")] string Schema,
    [property: JsonPropertyName("coordinate_space")] string CoordinateSpace,
    [property: JsonPropertyName("point_mm")] IReadOnlyList<double> PointMillimetres,
    [property: JsonPropertyName("tangent")] IReadOnlyList<double> Tangent,
    [property: JsonPropertyName("verified")] bool Verified = false,
    [property: JsonPropertyName("method")] string? Method = null);

/// <summary>Catalog part width and depth.</summary>
internal sealed record CatalogDimensions(
    [property: JsonPropertyName("width")] double Width,
    [property: JsonPropertyName("depth")] double Depth);

/// <summary>Result of pushing local factory truth to 4.Ops.</summary>
public sealed record CadPushResult(
    string RemoteCommitId,
    string? Status,
    string? CanonicalRevisionId);

/// <summary>Pulled factory snapshot with its revision and 4.Ops identity.</summary>
public sealed record CadPullResult(
    byte[] Content,
    string RevisionId,
    string ContentDigest,
    string OpsRevisionId,
    int OpsDocVersion);

/// <summary>
/// Ensures that the DXF belongs to the Ops revision and doc version named in the manifest.
/// </summary>
public static class CadCanonicalAuthority
{
    /// <summary>
    /// Throws InvalidDataException on any mismatch and returns nothing on success, so callers must
    /// not use the pulled DXF until this call returns.
    /// </summary>
    public static void EnsureSnapshotMatches(
        string pulledOpsRevisionId,
        int pulledOpsDocVersion,
        string snapshotOpsRevisionId,
        int snapshotOpsDocVersion)
    {
        // A blank pulled revision fails even when the snapshot revision is also blank. Revision
        // ids are compared ordinally, so case differences count as a mismatch, and the doc version
        // must be exactly equal.
        if (string.IsNullOrWhiteSpace(pulledOpsRevisionId)
            || !string.Equals(pulledOpsRevisionId, snapshotOpsRevisionId, StringComparison.Ordinal)
            || pulledOpsDocVersion != snapshotOpsDocVersion)
        {
            throw new InvalidDataException(
                "다운로드한 DXF와 manifest의 4.Ops revision/doc-version이 일치하지 않습니다.");
        }
    }
}

/// <summary>Response envelope of a CAD push.</summary>
internal sealed record CadPushResponse(
    [property: JsonPropertyName("commit")] CadPushCommit Commit,
    [property: JsonPropertyName("canonical_revision_id")] string? CanonicalRevisionId);

/// <summary>
/// Commit entry inside CadPushResponse whose id and status feed CadPushResult.
/// </summary>
internal sealed record CadPushCommit(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string? Status);

/// <summary>Minimal project list envelope.</summary>
internal sealed record ProjectListResponse(
    [property: JsonPropertyName("items")] IReadOnlyList<ProjectItem> Items);
