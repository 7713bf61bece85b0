/*
 * Describes one catalog entry as an immutable record. Its properties map to snake_case JSON keys
 * through System.Text.Json attributes, so a catalog document deserializes straight into it. The
 * nine leading values identify the asset and its package. The rest are optional hints about
 * hosting, anchoring, units and preview, and default to null.
 */
using System.Text.Json.Serialization;

namespace Dorvarix.Cad.Catalog;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, which the serializer
/// uses when binding keys to constructor parameters. Lengths come in millimetres, but
/// NominalOpeningWidth drops the mm suffix its key carries. Preview data can arrive nested in
/// Preview or flat in PreviewUrl and PreviewDigest.
/// </summary>
internal sealed record CatalogAsset(
    [property: JsonPropertyName("asset_id")] string AssetId,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("definition_id")] string DefinitionId,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("dimensions_mm")] CatalogDimensions Dimensions,
    [property: JsonPropertyName("package_path")] string PackagePath,
    [property: JsonPropertyName("package_digest")] string PackageDigest,
    [property: JsonPropertyName("source_entry")] string SourceEntry,
    [property: JsonPropertyName("usage_kind")] string? UsageKind = null,
    [property: JsonPropertyName("host_axis")] string? HostAxis = null,
    [property: JsonPropertyName("insertion_anchor")] string? InsertionAnchor = null,
    [property: JsonPropertyName("source_units")] string? SourceUnits = null,
    [property: JsonPropertyName("nominal_opening_width_mm")] double? NominalOpeningWidth = null,
    [property: JsonPropertyName("flip_policy")] string? FlipPolicy = null,
    [property: JsonPropertyName("host_mode")] string? HostMode = null,
    [property: JsonPropertyName("host_anchor")] CatalogHostAnchor? HostAnchor = null,
    [property: JsonPropertyName("anchor_policy")] string? AnchorPolicy = null,
    [property: JsonPropertyName("preview")] CatalogPreview? Preview = null,
    [property: JsonPropertyName("preview_url")] string? PreviewUrl = null,
    [property: JsonPropertyName("preview_digest")] string? PreviewDigest = null,
    [property: JsonPropertyName("source_kind")] string? SourceKind = null,
    [property: JsonPropertyName("dynamic_block")] bool? DynamicBlock = null);
