using Autodesk.AutoCAD.DatabaseServices;

namespace Dorvarix.AutoCAD.Host;

internal enum OpeningKind
{
    Door,
    Window
}

internal sealed record SpatialToolOptions(
    double WallThicknessMillimetres,
    double TemplateWidthMillimetres,
    double TemplateDepthMillimetres);

internal sealed record WallTemplateChoice(string TemplateId, string DisplayName);

/// <summary>
/// The 2.Plan basic shapes offered for template insertion; the ids are those TemplateVertices
/// draws.
/// </summary>
internal static class WallTemplateCatalog
{
    public static IReadOnlyList<WallTemplateChoice> Choices { get; } =
    [
        new("rectangle", "직사각형"),
        new("square", "정사각형"),
        new("cut-top-left", "모서리 절단 · 왼쪽 위"),
        new("cut-top-right", "모서리 절단 · 오른쪽 위"),
        new("cut-bottom-left", "모서리 절단 · 왼쪽 아래"),
        new("cut-bottom-right", "모서리 절단 · 오른쪽 아래"),
        new("l-top-left", "L자형 · 왼쪽 위"),
        new("l-top-right", "L자형 · 오른쪽 위"),
        new("l-bottom-left", "L자형 · 왼쪽 아래"),
        new("l-bottom-right", "L자형 · 오른쪽 아래"),
        new("u-top", "U자형 · 위"),
        new("u-bottom", "U자형 · 아래")
    ];
}

/// <summary>Counts of what an ops snapshot adoption rebuilt; Notes joins the warnings, or is null.</summary>
internal sealed record OpsSnapshotAdoptionResult(
    int Runs,
    int WallSegments,
    int Openings,
    int Fixtures,
    int MaterialFills,
    string? Notes);

internal sealed record WallEraseAuthorityFixture(
    string TargetRunId,
    string SurvivorRunId,
    ObjectId DisplayEntityId);

internal readonly record struct WallAuthorityIndexState(bool HasRunAuthority, bool HasStableIds);
