using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Dorvarix.Cad.Core;

namespace Dorvarix.AutoCAD.Host;

internal static partial class SpatialDrawingService
{
    /// <summary>
    /// Places doors or windows one after another: a wall is picked, then the opening's centre,
    /// whose side of the centreline gives the swing side. A catalogue asset goes through the
    /// hosted block placement; without one the plain opening symbol is cut, 900 mm for a door and
    /// 1200 mm for a window.
    /// </summary>
    private static OperationResult DrawOpenings(Document document, OpeningKind kind, AssetDefinition? asset)
    {
        var editor = document.Editor;
        var label = kind == OpeningKind.Door ? "문" : "창문";
        if (asset is not null && (!asset.AutoHostsToWall || asset.EffectiveUsageKind != (kind == OpeningKind.Door ? "door" : "window")))
            return new OperationResult(false, $"선택한 블록은 벽체에 붙는 {label} 블록이 아닙니다.");

        double width = ToDrawingUnits(document.Database, kind == OpeningKind.Door ? 900d : 1200d);
        var placed = 0;
        while (true)
        {
            var wallOptions = new PromptEntityOptions($"\n{label}을 배치할 DORVARIX 벽체 선택 <종료>: ") { AllowNone = true };
            wallOptions.SetRejectMessage("\nDORVARIX 벽체를 선택해 주세요.");
            wallOptions.AddAllowedClass(typeof(Polyline), true);
            wallOptions.AddAllowedClass(typeof(Region), true);
            var wall = editor.GetEntity(wallOptions);
            if (wall.Status != PromptStatus.OK)
                break;
            if (!TryReadWallSegment(document.Database, wall.ObjectId, wall.PickedPoint, out var segment))
            {
                editor.WriteMessage("\n[DORVARIX] 선택한 객체에서 DORVARIX 벽체 정보를 읽지 못했습니다.");
                continue;
            }

            var position = editor.GetPoint(new PromptPointOptions($"\n{label} 중심 위치 지정 <종료>: ") { AllowNone = true });
            if (position.Status != PromptStatus.OK)
                break;
            double distance = ProjectDistance(segment, position.Value);
            var center = segment.Start + segment.Tangent * distance;
            int side = Cross(segment.Tangent, center.GetVectorTo(position.Value)) < 0 ? -1 : 1;
            if (asset is not null)
            {
                // The point handed on lies on the picked segment, on the clicked side, so the
                // hosted placement snaps to this wall and mirrors the door the same way.
                var result = PlaceHostedAssetAt(document, asset, center + Perpendicular(segment.Tangent) * (side * segment.Thickness / 4));
                editor.WriteMessage($"\n[DORVARIX] {result.Message}");
                if (result.Succeeded) placed++;
                continue;
            }

            if (!CanPlaceOpening(document.Database, segment, distance, width, out var blocker))
            {
                editor.WriteMessage($"\n[DORVARIX] {blocker}");
                continue;
            }

            CreateOpening(document, segment, kind, distance, width, side, true, "unknown");
            RefreshOpeningDimensions(document, segment.RunId);
            editor.WriteMessage($"\n[DORVARIX] {FromDrawingUnits(document.Database, width):0.#} mm {label} 개구부와 좌우 치수를 생성했습니다.");
            placed++;
        }

        return new OperationResult(true, placed == 0
            ? $"{label} 배치를 종료했습니다."
            : $"{label} {placed}개를 벽체에 배치했습니다.");
    }

    private static void AddOpeningDimension(
        Database database,
        Transaction transaction,
        BlockTableRecord modelSpace,
        WallRunInfo run,
        OpeningInfo opening,
        Point3d from,
        Point3d to,
        int side,
        Point3d dimensionLine) =>
        AddDimension(database, transaction, modelSpace, from, to, dimensionLine, OpeningDimensionXData(run.RunId, opening.OpeningId, side));

    /// <summary>A drawing point in the snapshot's millimetres.</summary>
    private static CadOpsPoint Point(Database database, Point3d point) => new(
        CadOpsSnapshotContract.Millimetres(FromDrawingUnits(database, point.X)),
        CadOpsSnapshotContract.Millimetres(FromDrawingUnits(database, point.Y)),
        CadOpsSnapshotContract.Millimetres(FromDrawingUnits(database, point.Z)));

    /// <summary>
    /// The vertices of a closed polyline in millimetres, or null for any other object. Like
    /// TryReadWallSegment it reads in its own open-close transaction.
    /// </summary>
    private static IReadOnlyList<CadOpsPoint>? TryReadOpsClosedPolyline(ObjectId objectId)
    {
        var database = objectId.Database!;
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        if (transaction.GetObject(objectId, OpenMode.ForRead) is not Polyline { Closed: true } polyline)
            return null;
        return Enumerable.Range(0, polyline.NumberOfVertices)
            .Select(index => polyline.GetPoint2dAt(index))
            .Select(vertex => Point(database, new Point3d(vertex.X, vertex.Y, polyline.Elevation)))
            .ToArray();
    }

    /// <summary>
    /// The erase fixture's door block: a managed block reference bound to the door opening and
    /// set on its wall the way hosted openings are, so erasing the wall must take it along.
    /// </summary>
    private static void AppendEraseContractHostedBlock(
        Database database,
        Transaction transaction,
        WallRunInfo run,
        OpeningInfo opening,
        string suffix)
    {
        EnsureAssetRegApp(database, transaction);
        var asset = new AssetDefinition(
            opening.AssetId, $"ML_ERASE_CONTRACT_DOOR_{suffix}", "ERASE 회귀 문", "opening.door",
            FromDrawingUnits(database, opening.Width), 100, "1.0.0", UsageKind: "door");
        var reference = BlockInsertionService.AppendManagedReference(
            database, transaction, ModelSpace(database, transaction, OpenMode.ForWrite), asset,
            Point3d.Origin, 0, new Scale3d(ToDrawingUnits(database, 1)), DoorLayer);
        WriteHostedOpeningRecord(reference, transaction, opening);
        ApplyRunOpeningTransform(reference, run, opening, transaction);
    }
}
