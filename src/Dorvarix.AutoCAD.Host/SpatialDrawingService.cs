/*
 * Runs an interactive continuous-wall command and captures the drawing's walls, openings, fixtures
 * and material fills as an ops snapshot. DrawWalls takes a start point and, when it lands near an
 * existing wall run, starts from that run and takes its thickness. It then loops over a drag jig,
 * collecting points until the user finishes, closes the loop or connects to another wall, and
 * passes the path and both continuations to CommitWallPath. Door and window commands both go
 * through DrawOpenings. CaptureOpsSnapshot reads in one locked transaction, keys openings and
 * hosted fixtures to the wall ids it assigns, and reports lengths in millimetres.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Dorvarix.Cad.Catalog;
using Dorvarix.Cad.Core;

namespace Dorvarix.AutoCAD.Host;

internal static partial class SpatialDrawingService
{
    private const string RegAppName = "DORVARIX_SPATIAL_V1";
    private const string WallLayer = "DORVARIX-A-WALL";
    private const string DoorLayer = "DORVARIX-A-DOOR";
    private const string WindowLayer = "DORVARIX-A-WINDOW";
    private const string DimensionLayer = "DORVARIX-A-DIMS";
    private const string FixtureLayer = "DORVARIX_FIXTURE";
    private const string WallRunDictionaryName = "DORVARIX_SPATIAL_RUNS_V1";
    private const string ImportedWallIdDictionaryName = "DORVARIX_SPATIAL_WALL_IDS_V1";
    private const string ImportedFixtureIdRecordName = "DORVARIX_OPS_FIXTURE_ID_V1";
    private const string ImportedFixtureHostRecordName = "DORVARIX_OPS_FIXTURE_HOST_V1";
    private const string ImportedMaterialFillZoneRecordName = "DORVARIX_OPS_MATERIAL_FILL_ZONE_V1";
    private const string HostedOpeningRecordName = "DORVARIX_SPATIAL_HOST_V1";
    /// <summary>
    /// Tolerance in drawing units, used for the zero-thickness check, repeated points and
    /// zero-length segments.
    /// </summary>
    private const double Epsilon = 1e-7;

    public static OperationResult DrawWalls(Document document, SpatialToolOptions options)
    {
        var editor = document.Editor;
        // The thickness is converted to drawing units before the check, so a tiny positive
        // millimetre value can still be rejected here.
        var thickness = ToDrawingUnits(document.Database, options.WallThicknessMillimetres);
        if (thickness <= Epsilon)
        {
            return new OperationResult(false, "벽체 두께는 0보다 커야 합니다.");
        }

        editor.WriteMessage("\n[DORVARIX] 연속 벽체 · 두께 " +
                            options.WallThicknessMillimetres.ToString("0.#", CultureInfo.CurrentCulture) +
                            " mm · 이동 중 중심선 안내 · 클릭 시 벽체 확정 · Enter/Space/Esc 완성");
        // AllowNone lets Enter end the command; any non-OK status returns a successful result,
        // because quitting before the first point is not an error.
        var startPrompt = new PromptPointOptions("\n벽체 시작점 지정 <종료>: ") { AllowNone = true };
        var firstResult = editor.GetPoint(startPrompt);
        if (firstResult.Status != PromptStatus.OK)
        {
            return new OperationResult(true, "벽체 명령을 종료했습니다.");
        }

        // 50 mm expressed in drawing units; the same radius is recomputed for closing the loop and
        // for connecting to walls inside the loop.
        var snapTolerance = ToDrawingUnits(document.Database, 50d);
        WallContinuation? initialContinuation = TryFindWallContinuation(
            document.Database,
            firstResult.Value,
            snapTolerance,
            null);
        if (initialContinuation is not null)
        {
            // Continuing an existing run uses that run's thickness instead of the option value, so
            // joined walls match; the message tells a mid-run branch apart from a connection at
            // the run's start or end.
            thickness = initialContinuation.Run.Thickness;
            editor.WriteMessage(initialContinuation.Branch
                ? "\n[DORVARIX] 기존 벽체 중간에 연결했습니다. T/X 분기 벽체를 이어 그리세요."
                : initialContinuation.Prepend
                    ? "\n[DORVARIX] 기존 벽체 시작점에 연결했습니다. 바깥 방향으로 이어 그리세요."
                    : "\n[DORVARIX] 기존 벽체 끝점에 연결했습니다. 이어 그리세요.");
        }

        // The path starts at the snapped point on the existing wall, not at the raw click.
        var origin = initialContinuation is not null
            ? ContinuationPoint(initialContinuation)
            : firstResult.Value;

        var points = new List<Point3d> { origin };
        WallContinuation? terminalContinuation = null;
        while (true)
        {
            // A new jig is built on each pass because the point list changes, and `using var`
            // disposes it at the end of each iteration.
            using var jig = new WallPathJig(points, thickness);
            PromptResult dragResult;
            try
            {
                // Drag throwing InvalidInput finishes the command with the points picked so far
                // instead of aborting it.
                dragResult = editor.Drag(jig);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception exception) when (exception.ErrorStatus == ErrorStatus.InvalidInput)
            {
                editor.WriteMessage("\n[DORVARIX] 현재까지 클릭한 벽체 구간을 완성합니다.");
                break;
            }

            // Undo is checked before the prompt status. Only points after the origin are removed,
            // so the list never drops below one point.
            if (jig.UndoRequested)
            {
                if (points.Count > 1)
                {
                    points.RemoveAt(points.Count - 1);
                    editor.WriteMessage($"\n[DORVARIX] 마지막 벽체 구간을 취소했습니다. 남은 구간: {points.Count - 1}");
                }
                else
                {
                    editor.WriteMessage("\n[DORVARIX] 취소할 벽체 구간이 없습니다.");
                }
                continue;
            }

            if (jig.FinishRequested)
            {
                break;
            }

            // A cancel or any other non-OK status also ends the loop. The segments already picked
            // are still committed below if there are at least two points.
            if (dragResult.Status != PromptStatus.OK)
            {
                break;
            }

            // Rejects a pick on the previous point, which would create a zero-length segment.
            if (points[points.Count - 1].DistanceTo(jig.Candidate) <= Epsilon)
            {
                editor.WriteMessage("\n[DORVARIX] 이전 점과 다른 점을 지정해 주세요.");
                continue;
            }

            var acceptedPoint = jig.Candidate;
            // With at least two segments drawn, a pick within half the thickness plus 50 mm of the
            // origin snaps exactly onto points[0] and closes the loop. In a millimetre drawing
            // with 200 mm walls, that radius is 100 + 50 = 150 mm. This test runs before the wall
            // search, so closing the loop wins over connecting to another wall.
            if (points.Count >= 3 && acceptedPoint.DistanceTo(points[0]) <= thickness / 2d + ToDrawingUnits(document.Database, 50d))
            {
                acceptedPoint = points[0];
                points.Add(acceptedPoint);
                editor.WriteMessage("\n[DORVARIX] 시작점에 연결해 폐합 벽체를 완성합니다.");
                break;
            }

            var connectionTolerance = ToDrawingUnits(document.Database, 50d);
            var continuation = TryFindWallContinuation(document.Database, acceptedPoint, connectionTolerance, null);
            if (continuation is not null)
            {
                // The first pick after starting on an existing run may fall on the same segment of
                // that run. It is kept as an ordinary point and not treated as the terminal
                // connection, which would end the path immediately.
                if (initialContinuation is not null &&
                    points.Count == 1 &&
                    continuation.Run.RunId == initialContinuation.Run.RunId &&
                    continuation.AnchorSegmentIndex == initialContinuation.AnchorSegmentIndex)
                {
                    points.Add(acceptedPoint);
                    continue;
                }

                var snappedPoint = ContinuationPoint(continuation);
                // If the snapped point coincides with the last point, the connection is dropped
                // and the raw pick is added below as an ordinary point.
                if (snappedPoint.DistanceTo(points[points.Count - 1]) > Epsilon)
                {
                    // Connecting to another wall always ends the path; the recorded continuation
                    // lets the commit merge the new walls into that run or form a T/X junction
                    // with it.
                    terminalContinuation = continuation;
                    acceptedPoint = snappedPoint;
                    points.Add(acceptedPoint);
                    editor.WriteMessage(continuation.Branch
                        ? "\n[DORVARIX] 기존 벽체 중심선에 연결했습니다. T/X 교차부를 자동 접합합니다."
                        : "\n[DORVARIX] 기존 벽체 끝점에 연결해 하나의 벽 그래프로 병합합니다.");
                    break;
                }
            }

            points.Add(acceptedPoint);
        }

        // A start point with no further picks leaves nothing to build, which is reported as
        // success.
        if (points.Count < 2)
        {
            return new OperationResult(true, "생성할 벽체 구간이 없어 종료했습니다.");
        }

        // JunctionCount and ConnectedExisting from the commit choose the messages; the segment
        // count is points minus one, and a closed loop counts its closing segment.
        var commit = CommitWallPath(document, initialContinuation, terminalContinuation, points, thickness);
        editor.WriteMessage(commit.JunctionCount > 0
            ? $"\n[DORVARIX] T/X 교차 노드 {commit.JunctionCount}개를 포함한 연속 벽체를 완성했습니다."
            : $"\n[DORVARIX] 연속 벽체 {points.Count - 1}개 구간을 완성했습니다.");
        return new OperationResult(true, commit.ConnectedExisting
            ? "기존 벽체와 새 벽체를 하나의 연속 벽 그래프로 접합했습니다."
            : $"연속 벽체 {points.Count - 1}개 구간을 생성했습니다.");
    }

    /// <summary>
    /// Doors and windows share one implementation that differs only in the OpeningKind passed.
    /// </summary>
    public static OperationResult DrawDoors(Document document, AssetDefinition? asset) =>
        DrawOpenings(document, OpeningKind.Door, asset);

    public static OperationResult DrawWindows(Document document, AssetDefinition? asset) =>
        DrawOpenings(document, OpeningKind.Window, asset);

    internal static CadOpsSnapshot CaptureOpsSnapshot(Document document, ProjectSummary project, DateTimeOffset capturedAt)
    {
        using var documentLock = document.LockDocument();
        // Every read goes through this one open-close transaction under the document lock; the
        // shown reads open objects ForRead only.
        using var transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
        Database database = document.Database;
        // Runs, segments and openings are sorted ordinally, so the same drawing always yields the
        // same snapshot order. A segment with no imported id gets one hashed from its run and end
        // points, so it cannot take the id an imported segment keeps after the run is renumbered.
        WallRunInfo[] orderedRuns = ReadIndexedWallRuns(database, transaction).OrderBy(run => run.RunId, StringComparer.Ordinal).ToArray();
        // segmentIds maps a run's own id and segment index to the snapshot wall id so openings can
        // find their wall; segmentInfos maps that wall id back to its geometry for fixture
        // hosting. If two segments share an imported id, the later one wins in segmentInfos.
        var segmentIds = new Dictionary<(string RunId, int Index), string>();
        var segmentInfos = new Dictionary<string, WallSegmentInfo>(StringComparer.Ordinal);
        var walls = new List<CadOpsWallSegment>();
        foreach (WallRunInfo run in orderedRuns)
        {
            // The opaque run id is used both as the run reference in each wall and as the prefix
            // of the hashed fallback segment id.
            string runId = CadOpsSnapshotContract.OpaqueIdentifier(run.RunId, "wallrun");
            foreach (WallSegmentInfo segment in run.Segments.OrderBy(item => item.SegmentIndex))
            {
                string? imported = ReadImportedWallId(database, transaction, run, segment);
                string id = imported ?? CadOpsSnapshotContract.OpaqueIdentifier($"{runId}:{segment.Start}>{segment.End}", "wall");
                segmentIds[(run.RunId, segment.SegmentIndex)] = id;
                segmentInfos[id] = segment;
                walls.Add(new CadOpsWallSegment(
                    id,
                    Point(database, segment.Start),
                    Point(database, segment.End),
                    CadOpsSnapshotContract.Millimetres(FromDrawingUnits(database, segment.Thickness)),
                    runId,
                    segment.SegmentIndex));
            }
        }

        var openings = new List<CadOpsOpening>();
        foreach (WallRunInfo run in orderedRuns)
        {
            foreach (OpeningInfo opening in ReadOpenings(database, transaction, run.RunId).OrderBy(item => item.OpeningId, StringComparer.Ordinal))
            {
                // The index must have a wall id and also fall inside run.Segments, because it is
                // used as a list position on the next line.
                if (!segmentIds.TryGetValue((run.RunId, opening.SegmentIndex), out string? wallId) ||
                    opening.SegmentIndex < 0 || opening.SegmentIndex >= run.Segments.Count)
                {
                    continue;
                }

                WallSegmentInfo segment = run.Segments[opening.SegmentIndex];
                // Stored distances outside the segment are clamped onto it. For a 3000-unit
                // segment, a distance of 3500 becomes 3000, giving ratio 1. A zero-length segment
                // reports ratio 0 so there is no division by zero.
                double clampedDistance = Math.Clamp(opening.Distance, 0d, segment.Length);
                Point3d position = segment.Start + segment.Tangent * clampedDistance;
                openings.Add(new CadOpsOpening(
                    CadOpsSnapshotContract.OpaqueIdentifier(opening.OpeningId, "opening"),
                    opening.Kind == OpeningKind.Door ? "door" : "window",
                    wallId,
                    CadOpsSnapshotContract.Ratio(segment.Length <= Epsilon ? 0d : clampedDistance / segment.Length),
                    Point(database, position),
                    CadOpsSnapshotContract.Millimetres(FromDrawingUnits(database, opening.Width)),
                    opening.SwingSide < 0 ? -1 : 1,
                    opening.HingeAtStart,
                    CadOpsSnapshotContract.SafeCatalogToken(opening.AssetId, "unknown")));
            }
        }

        var fixtures = new List<CadOpsFixture>();
        var materialFills = new List<CadOpsMaterialFill>();
        foreach (ObjectId id in ModelSpace(database, transaction, OpenMode.ForRead))
        {
            DBObject entity = transaction.GetObject(id, OpenMode.ForRead);
            // Only hatches whose DORVARIX xdata decodes with a category starting with
            // "material.pattern" (any case) become material fills; other hatches fall through and
            // are skipped by the block check.
            if (entity is Hatch hatch)
            {
                using ResultBuffer? hatchXData = hatch.GetXDataForApplication("DORVARIX");
                if (!AssetMetadataCodec.TryDecode(hatchXData, out AssetInstanceMetadata? hatchMetadata, out _) ||
                    hatchMetadata is null || !hatchMetadata.Category.StartsWith("material.pattern", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    // Associated boundary objects that read as closed polylines become rings,
                    // sorted by absolute doubled area with the largest first. With areas 40 and 4,
                    // the first becomes the outer ring and the second a hole.
                    IReadOnlyList<CadOpsPoint>[] rings = hatch.GetAssociatedObjectIds().Cast<ObjectId>()
                        .Where(candidate => !candidate.IsNull && !candidate.IsErased)
                        .Select(TryReadOpsClosedPolyline)
                        .Where(ring => ring is not null)
                        .Select(ring => ring!)
                        .OrderByDescending(ring => Math.Abs(DoubledSignedArea(ring)))
                        .ToArray();
                    // A hatch with no readable closed boundary is left out of the snapshot.
                    if (rings.Length == 0)
                    {
                        continue;
                    }

                    // A stable fill id is preferred; otherwise the id is built from the hatch
                    // handle in hexadecimal.
                    string fillId = MaterialPatternFillService.TryReadStableFillId(hatch, transaction, out string? stable)
                        ? stable!
                        : $"material_fill_{hatch.Handle.Value:x}";
                    materialFills.Add(new CadOpsMaterialFill(
                        fillId,
                        CadOpsSnapshotContract.SafeCatalogToken(hatchMetadata.AssetId, "material_pattern"),
                        CadOpsSnapshotContract.SafeCatalogToken(hatchMetadata.Version, "unknown"),
                        CadOpsSnapshotContract.SafeCatalogToken(hatchMetadata.Category, "material.pattern"),
                        rings[0],
                        rings.Skip(1).ToArray(),
                        CadOpsSnapshotContract.Scalar(hatch.PatternScale),
                        ReadImportedMaterialFillZone(hatch, transaction)));
                    continue;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    continue;
                }
            }

            // Blocks bound as hosted openings are skipped because they are already reported
            // through the openings list.
            if (entity is not BlockReference block ||
                TryReadHostedOpeningBinding(block, transaction, out _))
            {
                continue;
            }

            using ResultBuffer? xdata = block.GetXDataForApplication("DORVARIX");
            if (!AssetMetadataCodec.TryDecode(xdata, out AssetInstanceMetadata? metadata, out _) || metadata is null)
            {
                continue;
            }

            // The anchor point, rotation and scales come from the block's placement transform.
            BlockInsertionService.ExternalPlacementTransform xform = BlockInsertionService.ReadExternalPlacementTransform(block, transaction);
            ImportedFixtureHostBinding? host = ReadImportedFixtureHost(block, transaction);
            string? wallId = null;
            double? t = null;
            double? side = null;
            string mode = "free";
            // A fixture counts as wall-hosted only if its parent wall id names a wall in this
            // snapshot with positive length; otherwise it stays "free", with no wall, ratio or
            // side.
            if (host is not null && !string.IsNullOrWhiteSpace(host.ParentWallId) && segmentInfos.TryGetValue(host.ParentWallId, out WallSegmentInfo hostSegment) &&
                hostSegment.Length > Epsilon)
            {
                wallId = host.ParentWallId;
                // The anchor is projected onto the wall and clamped to its ends. On a segment from
                // (0,0) to (1000,0), an anchor at (400,250) gives distance 400 and t 0.4. The side
                // value comes from Cross of the tangent with the offset from that foot point to
                // the anchor.
                double distance = Math.Clamp(hostSegment.Start.GetVectorTo(xform.AnchorWorld).DotProduct(hostSegment.Tangent), 0d, hostSegment.Length);
                Point3d wallPoint = hostSegment.Start + hostSegment.Tangent * distance;
                t = CadOpsSnapshotContract.Ratio(distance / hostSegment.Length);
                side = CadOpsSnapshotContract.Millimetres(FromDrawingUnits(database, Cross(hostSegment.Tangent, wallPoint.GetVectorTo(xform.AnchorWorld))));
                mode = CadOpsSnapshotContract.SafeCatalogToken(host.HostMode, "wall_attached");
            }

            // The imported fixture id is preferred, falling back to the block handle in
            // hexadecimal. Rotation is converted from radians to degrees, and the resolved wall id
            // fills all four wall reference fields.
            fixtures.Add(new CadOpsFixture(
                ReadImportedFixtureId(block, transaction) ?? $"fixture_{block.Handle.Value:x}",
                CadOpsSnapshotContract.SafeCatalogToken(metadata.AssetId, "unknown"),
                CadOpsSnapshotContract.SafeCatalogToken(metadata.Category, "unknown"),
                Point(database, xform.AnchorWorld),
                CadOpsSnapshotContract.Scalar(xform.RotationRadians * 180d / Math.PI),
                CadOpsSnapshotContract.Scalar(xform.ScaleX),
                CadOpsSnapshotContract.Scalar(xform.ScaleY),
                CadOpsSnapshotContract.Millimetres(metadata.WidthMillimetres),
                CadOpsSnapshotContract.Millimetres(metadata.DepthMillimetres),
                wallId,
                wallId,
                wallId,
                wallId,
                t,
                side,
                mode,
                host?.DynamicParameters));
        }

        transaction.Commit();
        const string schema = "dorvarix.cad.ops-snapshot.v1";
        // A missing or negative document version becomes 0 and the capture time is normalised to
        // UTC. Walls and openings keep the loop order already set by the ordinal sorts; fixtures
        // and fills are sorted here by id.
        return new CadOpsSnapshot(
            schema,
            project.ProjectId,
            project.OpsRevisionId,
            Math.Max(0, project.OpsDocVersion ?? 0),
            capturedAt.ToUniversalTime(),
            "mm",
            "wcs",
            walls,
            openings,
            fixtures.OrderBy(item => item.Id, StringComparer.Ordinal).ToArray(),
            materialFills.OrderBy(item => item.Id, StringComparer.Ordinal).ToArray());
    }
}
