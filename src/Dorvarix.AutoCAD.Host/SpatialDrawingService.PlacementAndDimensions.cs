/*
 * Places snapshot fixtures and hosted door or window blocks on wall segments, and moves walls and
 * openings to match interior or side dimensions the user picks. Snapshot adoption resolves each
 * fixture's asset from the catalog or builds a fallback asset. It then projects the fixture onto
 * its parent wall segment and tags the inserted block with its id and host data. The interactive
 * commands follow the same order: prompt, read in an open-close transaction, compute, then write
 * inside a locked document transaction. Hosted placement creates the wall opening before inserting
 * the block, and removes it again if insertion or binding fails.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Dorvarix.Cad.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorvarix.AutoCAD.Host;

internal static partial class SpatialDrawingService
{
    /// <summary>
    /// Inserts every fixture once, in ordinal Id order, and returns (total inserted, catalog misses
    /// that used a fallback asset, fixtures whose parent reference could not be hosted).
    /// </summary>
    private static (int Placed, int Unresolved, int Unhosted) AdoptSnapshotFixtures(
        Database database, Transaction transaction, IReadOnlyList<CadOpsFixture> fixtures,
        IReadOnlyList<AssetDefinition> catalog, IReadOnlyDictionary<string, SnapshotWallHost> parentHosts)
    {
        // An empty snapshot returns before the app registration or layer is touched, so the
        // database is left unchanged.
        if (fixtures.Count == 0) return (0, 0, 0);
        EnsureAssetRegApp(database, transaction);
        EnsureLayer(database, transaction, FixtureLayer, 2);
        // Blank AssetIds are dropped and duplicates keep their first catalog entry, so a fixture
        // with a blank or unknown AssetId falls through to the fallback asset.
        var catalogById = catalog
            .Where(asset => !string.IsNullOrWhiteSpace(asset.AssetId))
            .GroupBy(asset => asset.AssetId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

        AssetDefinition SnapshotFallbackAsset(CadOpsFixture fixture)
        {
            var widthMillimetres = fixture.WidthMillimetres / Math.Max(Math.Abs(fixture.ScaleX), 1e-9);
            var depthMillimetres = fixture.DepthMillimetres / Math.Max(Math.Abs(fixture.ScaleY), 1e-9);
            var blockName = CadOpsSnapshotContract.OpaqueIdentifier(
                "ML_OPS_FIXTURE_" + fixture.AssetId, "ML_OPS_FIXTURE");
            return new AssetDefinition(
                fixture.AssetId, blockName,
                fixture.AssetId, fixture.Category,
                widthMillimetres,
                depthMillimetres,
                "ops-snapshot", null, null, null, null,
                "generic", "x", "center", "millimetres",
                null, "xy", "free", null, "auto", null, null, null,
                "modelspace_geometry", false);
        }

        // Model space is opened for write once and reused for every insertion in the loop.
        var owner = ModelSpace(database, transaction, OpenMode.ForWrite);
        // Drawing units per millimetre. It is multiplied into the fixture's X/Y scale, while Z
        // uses it alone.
        double scale = ToDrawingUnits(database, 1);
        int fallback = 0, hostFallback = 0;
        // Sorting by Id with ordinal comparison makes the insertion order independent of the input
        // order.
        foreach (var fixture in fixtures.OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            if (!catalogById.TryGetValue(fixture.AssetId, out var asset))
            {
                fallback++;
                asset = SnapshotFallbackAsset(fixture);
            }
            var position = new Point3d(
                ToDrawingUnits(database, fixture.Position.X),
                ToDrawingUnits(database, fixture.Position.Y), 0);
            var translation = position;
            string? markerHost = null;
            double? markerRatio = null;
            double? markerOffset = null;

            // Takes the first non-blank reference in this priority order: parent wall id, parent
            // stable id, linked wall id, then host reference.
            var parentId = new[] {
                    fixture.ParentWallId, fixture.ParentWallStableId,
                    fixture.LinkedWallId, fixture.HostRef
                }.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
            if (!string.IsNullOrWhiteSpace(parentId))
            {
                // If the reference is not among the hosts, or its segment has no length,
                // markerHost stays null and the fixture keeps its raw position.
                if (parentHosts.TryGetValue(parentId, out var host))
                {
                    var segment = host.Run.Segments[host.SegmentIndex];
                    if (segment.Length > Epsilon)
                    {
                        bool hasDocumentedParameter =
                            fixture.HostParam is { } hostParameter
                            && double.IsFinite(hostParameter);
                        // A finite HostParam is clamped to 0..1 and scaled by the segment length.
                        // Otherwise the raw position is projected onto the tangent and clamped to
                        // the segment. For a 3000-unit segment, a HostParam of 1.4 gives 3000, and
                        // a point lying 500 before the start gives 0.
                        double along = hasDocumentedParameter
                            ? segment.Length * Math.Clamp(
                                fixture.HostParam!.Value, 0, 1)
                            : Math.Clamp(segment.Start.GetVectorTo(position)
                                .DotProduct(segment.Tangent), 0, segment.Length);
                        var center = segment.Start + segment.Tangent * along;
                        bool hasDocumentedOffset =
                            fixture.HostOffsetMillimetres is { } hostOffset
                            && double.IsFinite(hostOffset);
                        // A finite documented offset is converted from millimetres. Otherwise the
                        // signed offset comes from Cross of the tangent and the vector from the
                        // projected centre to the raw position.
                        double offset = hasDocumentedOffset
                            ? ToDrawingUnits(database,
                                fixture.HostOffsetMillimetres!.Value)
                            : Cross(segment.Tangent, center.GetVectorTo(position));
                        translation = center + Perpendicular(segment.Tangent) * offset;
                        markerHost = parentId;
                        // The ratio stays within 0..1 because along is clamped to the segment
                        // length in both branches.
                        markerRatio = CadOpsSnapshotContract.Ratio(along / segment.Length);
                        markerOffset = CadOpsSnapshotContract.Millimetres(
                            FromDrawingUnits(database, offset));
                    }
                }
                // Only fixtures that named a parent but could not be hosted are counted; fixtures
                // with no parent reference are not.
                if (markerHost == null) hostFallback++;
            }
            // The rotation is converted from degrees to radians. The block goes on the fixture
            // layer with drawing-unit scale applied.
            var block = BlockInsertionService.AppendManagedReference(
                database, transaction, owner, asset, translation,
                fixture.RotationDegrees * Math.PI / 180.0,
                new Scale3d(scale * fixture.ScaleX, scale * fixture.ScaleY, scale),
                FixtureLayer);
            // Stores the snapshot id and the host marker on the block. The marker values stay null
            // when hosting did not happen.
            WriteImportedFixtureId(block, transaction, fixture.Id);
            WriteImportedFixtureHost(
                block, transaction, fixture, markerHost, markerRatio, markerOffset);
        }
        // Placed counts every fixture, including those that used a fallback asset or fallback
        // position.
        return (fixtures.Count, fallback, hostFallback);
    }

    /// <summary>
    /// Assets that do not auto-host are inserted at the pick point with zero rotation. Hosted
    /// assets snap to the nearest wall centreline and cut an opening of their effective width.
    /// </summary>
    internal static OperationResult PlaceHostedAssetAt(
        Document document, AssetDefinition asset, Point3d pickedPoint)
    {
        if (!asset.AutoHostsToWall)
            return BlockInsertionService.InsertAt(document, asset, pickedPoint, 0);
        if (!TryFindNearestWallSegment(
            document.Database, pickedPoint, out var wall, out var parameter))
            return new OperationResult(
                false, "벽체 가까이를 클릭해 주세요. 블록은 가장 가까운 벽 중심선에 자동으로 붙습니다.");
        // Only center-anchored blocks are accepted, compared case-insensitively.
        if (!asset.InsertionAnchor.Equals("center", StringComparison.OrdinalIgnoreCase))
            return new OperationResult(
                false, "현재 벽체 호스트는 중심 삽입 기준점으로 검수된 블록만 배치합니다.");

        double width = ToDrawingUnits(document.Database, asset.EffectiveHostedOpeningWidthMillimetres);
        if (width <= Epsilon)
            return new OperationResult(false, "선택 블록의 개구 폭이 올바르지 않습니다.");
        // All checks run before anything is written, so a rejected pick leaves the drawing
        // unchanged.
        if (!CanPlaceOpening(document.Database, wall, parameter, width, out var blocker))
            return new OperationResult(false, blocker);

        // Only an exact "door" usage kind counts as a door; any other value, including a different
        // case, is treated as a window.
        var kind = asset.EffectiveUsageKind == "door"
            ? OpeningKind.Door : OpeningKind.Window;
        double symbolRotation = -asset.EffectiveHostTangentAngleRadians;
        var insertion = wall.Start + wall.Tangent * parameter;
        var pickVector = insertion.GetVectorTo(pickedPoint);
        // The side is chosen by which side of the centreline the pick lies on; a pick exactly on
        // the line gives +1.
        int side = Cross(wall.Tangent, pickVector) < 0 ? -1 : 1;
        var opening = CreateOpening(
            document, wall, kind, parameter, width, side, true,
            asset.AssetId, symbolRotation);

        double unit = ToDrawingUnits(document.Database, 1);
        // Doors picked on the negative side are mirrored through a negative Y scale so they swing
        // toward the pick. Windows are never mirrored.
        int flip = kind == OpeningKind.Door ? side : 1;
        var tracked = BlockInsertionService.InsertAtTracked(
            document, asset, insertion,
            Math.Atan2(wall.Tangent.Y, wall.Tangent.X) + symbolRotation,
            new Scale3d(unit, flip * unit, unit));
        // When insertion fails, the opening created above is removed so the wall returns to its
        // earlier state.
        if (!tracked.Result.Succeeded)
        {
            RemoveOpening(document, opening);
            return new OperationResult(
                false, "블록 삽입 실패로 벽체를 복원했습니다 · " + tracked.Result.Message);
        }
        try
        {
            BindHostedOpeningBlock(document, tracked.ObjectId, opening);
            return new OperationResult(
                true,
                $"{asset.DisplayName}을 벽에 자동 정렬하고 {FromDrawingUnits(document.Database, width):0.#} mm 개구부를 생성했습니다.");
        }
        catch (Exception exception)
        {
            // On a binding failure the inserted block is erased first and then the opening is
            // removed, undoing both steps.
            BlockInsertionService.EraseTracked(document, tracked.ObjectId);
            RemoveOpening(document, opening);
            return new OperationResult(
                false,
                "벽체 호스트 연결 실패로 블록과 개구부를 복원했습니다 · " + exception.Message);
        }
    }

    public static OperationResult InsertWallTemplate(
        Document document, SpatialToolOptions options, string templateId)
    {
        double width = ToDrawingUnits(document.Database, options.TemplateWidthMillimetres);
        double depth = ToDrawingUnits(document.Database, options.TemplateDepthMillimetres);
        double thickness = ToDrawingUnits(document.Database, options.WallThicknessMillimetres);
        // Both sides must exceed twice the wall thickness; with a 200-unit thickness, each side
        // must be over 400.
        if (width <= thickness * 2 || depth <= thickness * 2)
            return new OperationResult(false, "기본 형태의 가로·세로는 벽체 두께의 두 배보다 커야 합니다.");

        var editor = document.Editor;
        var pointOptions = new PromptPointOptions(
            "\n기본 형태 삽입점 지정 <종료>: ")
        { AllowNone = true };
        var point = editor.GetPoint(pointOptions);
        // Pressing Enter or cancelling ends the command as a success rather than an error, because
        // AllowNone is set.
        if (point.Status != PromptStatus.OK)
            return new OperationResult(true, "기본 형태 생성을 종료했습니다.");

        var vertices = TemplateVertices(templateId, point.Value, width, depth);
        // The wall run is created first because the dimension call needs the run id it returns.
        string runId = CreateWallRun(document, vertices, thickness);
        CreateInteriorDimensions(document, runId);
        document.Editor.WriteMessage(
            $"\n[DORVARIX] {templateId} 기본 형태와 내경 치수를 생성했습니다.");
        return new OperationResult(true, "선택한 2.Plan 기본 형태를 편집 가능한 벽체로 생성했습니다.");
    }

    public static OperationResult CreateInteriorDimensions(Document document)
    {
        var options = new PromptEntityOptions(
            "\n내경 치수를 생성할 DORVARIX 벽체 선택 <종료>: ")
        { AllowNone = true };
        options.SetRejectMessage("\nDORVARIX 벽체를 선택해 주세요.");
        // Passing true limits selection to exactly Polyline and Region, excluding derived classes.
        options.AddAllowedClass(typeof(Polyline), true);
        options.AddAllowedClass(typeof(Region), true);
        var selection = document.Editor.GetEntity(options);
        if (selection.Status != PromptStatus.OK)
            return new OperationResult(true, "내경 치수 생성을 종료했습니다.");

        // This transaction only reads the wall header and run. It is committed before the
        // document-level dimension overload runs.
        using var transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
        if (transaction.GetObject(
            selection.ObjectId, OpenMode.ForRead) is not Entity entity
            || !TryReadSpatialHeader(entity, out var kind, out _, out var runId)
            || kind != "wall")
            return new OperationResult(false, "선택한 객체에서 DORVARIX 벽체 정보를 읽지 못했습니다.");

        var run = ReadWallRun(document.Database, transaction, runId);
        transaction.Commit();
        CreateInteriorDimensions(document, run.RunId);
        return new OperationResult(
            true, $"내경 치수 {run.Segments.Count}개를 생성했습니다.");
    }

    public static OperationResult AdjustWallFromDimension(Document document)
    {
        var options = new PromptEntityOptions(
            "\n수정할 DORVARIX 내경 치수 선택 <종료>: ")
        { AllowNone = true };
        options.SetRejectMessage("\nDORVARIX 내경 치수를 선택해 주세요.");
        // Passing false admits any Dimension subclass, such as aligned or rotated dimensions.
        options.AddAllowedClass(typeof(Dimension), false);
        var selection = document.Editor.GetEntity(options);
        if (selection.Status != PromptStatus.OK)
            return new OperationResult(true, "치수 기반 벽 이동을 종료했습니다.");

        string runId;
        int segmentIndex;
        double currentMillimetres;
        using (var readTransaction = document.Database.TransactionManager.StartOpenCloseTransaction())
        {
            if (readTransaction.GetObject(
                selection.ObjectId, OpenMode.ForRead) is not Dimension dimension
                || !TryReadWallDimension(dimension, out runId, out segmentIndex))
                return new OperationResult(
                    false, "선택한 치수는 DORVARIX 벽체 치수가 아닙니다.");
            var run = ReadWallRun(document.Database, readTransaction, runId);
            // InteriorFaceLength returns drawing units; the value is converted to millimetres just
            // below, after the read transaction closes.
            currentMillimetres = InteriorFaceLength(run, segmentIndex);
        }

        currentMillimetres = FromDrawingUnits(document.Database, currentMillimetres);
        // Only positive values are accepted, and pressing Enter keeps the current length as the
        // default.
        var valueOptions = new PromptDoubleOptions(
            $"\n새 내경 치수(mm) <{currentMillimetres:0.#}>: ")
        {
            AllowNegative = false,
            AllowZero = false,
            DefaultValue = currentMillimetres,
            UseDefaultValue = true
        };
        var value = document.Editor.GetDouble(valueOptions);
        if (value.Status != PromptStatus.OK)
            return new OperationResult(true, "치수 변경을 취소했습니다.");

        // The write runs under a document lock in a full transaction. The run and openings are
        // reread here rather than reused from the read transaction.
        using (document.LockDocument())
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            var run = ReadWallRun(document.Database, transaction, runId);
            var openings = ReadOpenings(document.Database, transaction, runId);
            double desired = ToDrawingUnits(document.Database, value.Value);
            // The run is adjusted first so that the wall rebuild, the opening carriers and the
            // dimensions all use the new geometry, in that order.
            run = AdjustRunToInteriorLength(run, segmentIndex, desired);
            RebuildWallRun(document.Database, transaction, run, openings);
            RebuildOpeningCarriers(document.Database, transaction, run, openings);
            CreateInteriorDimensions(document.Database, transaction, run);
            transaction.Commit();
            document.Editor.WriteMessage(
                $"\n[DORVARIX] 내경 치수를 {value.Value:0.#} mm로 조정하고 연결 벽체를 이동했습니다.");
            return new OperationResult(true, "선택 치수에 맞춰 벽체를 이동했습니다.");
        }
    }

    public static OperationResult AdjustOpeningFromDimension(Document document)
    {
        var options = new PromptEntityOptions(
            "\n수정할 문·창문 좌우 치수 선택 <종료>: ")
        { AllowNone = true };
        options.SetRejectMessage("\nDORVARIX 문·창문 좌우 치수를 선택해 주세요.");
        options.AddAllowedClass(typeof(Dimension), false);
        var selection = document.Editor.GetEntity(options);
        if (selection.Status != PromptStatus.OK)
            return new OperationResult(
                true, "문·창문 위치 조정을 종료했습니다.");

        string runId;
        string openingId;
        int edgeSign;
        WallRunInfo run;
        OpeningInfo opening;
        using (var readTransaction = document.Database.TransactionManager
            .StartOpenCloseTransaction())
        {
            if (readTransaction.GetObject(
                selection.ObjectId, OpenMode.ForRead) is not Dimension dimension
                || !TryReadOpeningDimension(dimension, out runId,
                    out openingId, out edgeSign))
                return new OperationResult(
                    false, "선택한 치수는 DORVARIX 문·창문 좌우 치수가 아닙니다.");
            run = ReadWallRun(document.Database, readTransaction, runId);
            opening = ReadOpenings(document.Database, readTransaction, runId)
                .FirstOrDefault(item => item.OpeningId == openingId);
            if (string.IsNullOrWhiteSpace(opening.OpeningId)
                || opening.SegmentIndex < 0
                || opening.SegmentIndex >= run.Segments.Count)
                return new OperationResult(
                    false, "치수에 연결된 문·창문을 찾지 못했습니다.");
        }
        // Uses the segment from the read transaction; the index was range-checked above.
        var segment = run.Segments[opening.SegmentIndex];
        // A negative edgeSign measures from the segment start to the opening's near edge;
        // otherwise it measures from the far edge to the segment end. With length 3000, distance
        // 1000 and width 900, these give 550 and 1550.
        double currentClearance = edgeSign < 0
            ? opening.Distance - opening.Width / 2
            : segment.Length - opening.Distance - opening.Width / 2;
        double currentMillimetres = FromDrawingUnits(document.Database, currentClearance);

        var valueOptions = new PromptDoubleOptions(
            $"\n새 여유 치수(mm) <{currentMillimetres:0.#}>: ")
        {
            AllowNegative = false,
            AllowZero = true,
            DefaultValue = currentMillimetres,
            UseDefaultValue = true
        };
        var value = document.Editor.GetDouble(valueOptions);
        if (value.Status != PromptStatus.OK)
            return new OperationResult(
                true, "문·창문 위치 변경을 취소했습니다.");

        double clearance = ToDrawingUnits(document.Database, value.Value);
        // This inverts the clearance formula above. A 300 clearance on the end side of a 3000
        // segment with a 900 opening gives a distance of 2250.
        double distance = edgeSign < 0
            ? clearance + opening.Width / 2
            : segment.Length - clearance - opening.Width / 2;
        // The check runs before locking, against the read-time segment, and passes the opening's
        // own id along with its new distance.
        if (!CanPlaceOpening(document.Database, segment, distance,
            opening.Width, out var blocker, opening.OpeningId))
            return new OperationResult(false, blocker);

        using (document.LockDocument())
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            var currentRun = ReadWallRun(document.Database, transaction, runId);
            // Only the selected opening gets the new distance; the other openings pass through as
            // they are.
            var openings = ReadOpenings(document.Database, transaction, runId).Select(item =>
                item.OpeningId == openingId
                    ? item with { Distance = distance } : item).ToArray();
            RebuildWallRun(document.Database, transaction, currentRun, openings);
            RebuildOpeningCarriers(document.Database, transaction, currentRun, openings);
            transaction.Commit();
            document.Editor.WriteMessage(
                $"\n[DORVARIX] 문·창문 위치를 선택한 쪽에서 {value.Value:0.#} mm로 조정했습니다.");
            return new OperationResult(
                true, "문·창문 블록·벽 절개·좌우 치수를 함께 이동했습니다.");
        }
    }
}
