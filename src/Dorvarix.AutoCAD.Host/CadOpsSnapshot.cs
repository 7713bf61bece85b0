using System.Text.Json;

namespace Dorvarix.AutoCAD.Host;

/// <summary>
/// The 4.Ops semantic snapshot of a drawing, in millimetres (schema dorvarix.cad.ops-snapshot.v1).
/// It is written and read with the web JSON defaults (camelCase names).
/// </summary>
internal sealed record CadOpsSnapshot(
    string Schema,
    string ProjectId,
    string? OpsRevisionId,
    int OpsDocVersion,
    DateTimeOffset CapturedAt,
    string Units,
    string? CoordinateSpace,
    IReadOnlyList<CadOpsWallSegment> Walls,
    IReadOnlyList<CadOpsOpening> Openings,
    IReadOnlyList<CadOpsFixture> Fixtures,
    IReadOnlyList<CadOpsMaterialFill>? MaterialFills);

internal sealed record CadOpsPoint(double X, double Y, double Z = 0);

internal sealed record CadOpsWallSegment(
    string Id,
    CadOpsPoint Start,
    CadOpsPoint End,
    double ThicknessMillimetres,
    string RunId,
    int SegmentIndex);

internal sealed record CadOpsOpening(
    string Id,
    string? Type,
    string ParentWallId,
    double OffsetRatio,
    CadOpsPoint Position,
    double WidthMillimetres,
    int SwingSide,
    bool HingeAtStart,
    string AssetId);

/// <summary>
/// HostParam is the 0..1 ratio along the host wall and HostOffsetMillimetres the signed offset
/// from its centreline; both are null for a free fixture.
/// </summary>
internal sealed record CadOpsFixture(
    string Id,
    string AssetId,
    string Category,
    CadOpsPoint Position,
    double RotationDegrees,
    double ScaleX,
    double ScaleY,
    double WidthMillimetres,
    double DepthMillimetres,
    string? ParentWallId,
    string? ParentWallStableId,
    string? LinkedWallId,
    string? HostRef,
    double? HostParam,
    double? HostOffsetMillimetres,
    string HostMode,
    IReadOnlyDictionary<string, JsonElement>? DynamicParameters);

internal sealed record CadOpsMaterialFill(
    string Id,
    string AssetId,
    string AssetVersion,
    string Category,
    IReadOnlyList<CadOpsPoint> Boundary,
    IReadOnlyList<IReadOnlyList<CadOpsPoint>> Holes,
    double PatternScale,
    string? LinkedZoneId);

/// <summary>Snapshot is the sanitised snapshot, or null when it was refused; Message explains.</summary>
internal sealed record CadOpsSnapshotValidation(CadOpsSnapshot? Snapshot, string? Message);
