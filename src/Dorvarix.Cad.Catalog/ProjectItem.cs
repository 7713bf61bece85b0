/*
 * These are wire records for one entry of the project list, read from snake_case JSON names
 * through System.Text.Json attributes. The nested cad_export object says where the exported
 * manifest and DXF are, which revision and ops document they belong to, and whether a drawing can
 * be pulled.
 */
using System.Text.Json.Serialization;

namespace Dorvarix.Cad.Catalog;

/// <summary>One entry of the project list with its CAD export state.</summary>
internal sealed record ProjectItem(
    [property: JsonPropertyName("project_id")] string ProjectId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("space_type")] string? SpaceType,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("updated_at")] string UpdatedAt,
    [property: JsonPropertyName("cad_export")] ProjectCadExport CadExport);

/// <summary>
/// A missing available field reads as false, and a missing optional field reads as null. UpdatedAt
/// stays text here, while ProjectSummary holds it as a DateTimeOffset.
/// </summary>
internal sealed record ProjectCadExport(
    [property: JsonPropertyName("manifest_path")] string? ManifestPath,
    [property: JsonPropertyName("dxf_path")] string? DxfPath,
    [property: JsonPropertyName("revision_id")] string? RevisionId,
    [property: JsonPropertyName("revision_label")] string? RevisionLabel,
    [property: JsonPropertyName("ops_revision_id")] string? OpsRevisionId,
    [property: JsonPropertyName("ops_doc_version")] int? OpsDocVersion,
    [property: JsonPropertyName("available")] bool Available,
    [property: JsonPropertyName("unavailable_reason")] string? UnavailableReason);
