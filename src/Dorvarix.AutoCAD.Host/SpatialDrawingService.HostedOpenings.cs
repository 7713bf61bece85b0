/*
 * Re-attaches wall-hosted opening blocks after the user moves them, reshapes a simple wall run so
 * one segment reaches a target interior length, and runs self-check routines for hosted placement.
 * Rehosting reads each block's binding to a run and an opening, snaps the opening to the nearest
 * run segment, and rebuilds the touched runs and their opening carriers in one transaction. A
 * block that cannot be placed is transformed back onto its old segment. The three verify methods
 * each build a temporary wall run, place or bind a door block, check the result against fixed
 * coordinates, and then erase the block and remove the opening.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using AcApp = Autodesk.AutoCAD.ApplicationServices;
using AcGe = Autodesk.AutoCAD.Geometry;
using AcCm = Autodesk.AutoCAD.Colors;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using AcEd = Autodesk.AutoCAD.EditorInput;
using AcGi = Autodesk.AutoCAD.GraphicsInterface;
using AcWnd = Autodesk.AutoCAD.Windows;
using Dorvarix.Cad.Auth;
using Dorvarix.Cad.Catalog;
using Dorvarix.Cad.Core;

namespace Dorvarix.AutoCAD.Host;

internal static partial class SpatialDrawingService
{
    /// <summary>
    /// Returns failure only when no block was rehosted and at least one was unresolved. Blocks that
    /// are not hosted openings are skipped without counting, so a set made only of plain blocks
    /// still reports success with a count of zero.
    /// </summary>
    internal static OperationResult RehostMovedOpeningBlocks(AcApp.Document document, IReadOnlyCollection<AcDb.ObjectId> objectIds)
    {
        // Duplicate and null ids are dropped first, so a block selected twice is processed once.
        var unique = objectIds.Where(objectId => !objectId.IsNull).Distinct().ToArray();
        if (unique.Length == 0) return new OperationResult(true, "이동한 벽체 호스트 블록이 없습니다.");

        using var documentLock = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        EnsureInfrastructure(document.Database, transaction);
        // Runs and their opening lists are cached per RunId. Several moved blocks on one run
        // therefore share one list, and each CanPlaceOpening check sees the openings already
        // rehosted earlier in this loop.
        var runs = new Dictionary<string, WallRunInfo>(StringComparer.Ordinal);
        var openingsByRun = new Dictionary<string, List<OpeningInfo>>(StringComparer.Ordinal);
        var touchedRuns = new HashSet<string>(StringComparer.Ordinal);
        var rehostedCount = 0;
        var unresolvedCount = 0;
        foreach (var objectId in unique)
        {
            // Plain block references and blocks without a hosted binding are skipped silently;
            // they count as neither rehosted nor unresolved.
            if (transaction.GetObject(objectId, AcDb.OpenMode.ForRead) is not AcDb.BlockReference reference
                || !TryReadHostedOpeningBinding(reference, transaction, out var binding))
                continue;
            if (!runs.TryGetValue(binding.RunId, out var run))
            {
                // When the run cannot be read there is no segment to restore onto, so the block
                // stays where the user left it and is only counted as unresolved.
                if (!TryReadIndexedWallRun(document.Database, transaction, binding.RunId, out run))
                {
                    unresolvedCount++;
                    continue;
                }

                runs[binding.RunId] = run;
                openingsByRun[binding.RunId] = ReadOpenings(document.Database, transaction, binding.RunId).ToList();
            }

            var openings = openingsByRun[binding.RunId];
            // A binding whose opening id is missing from the run's opening list is also left in
            // place and counted as unresolved.
            var openingIndex = openings.FindIndex(opening => opening.OpeningId == binding.OpeningId);
            if (openingIndex < 0)
            {
                unresolvedCount++;
                continue;
            }

            var opening = openings[openingIndex];
            var hostedAnchor = BlockInsertionService.ManagedAnchorWorld(reference, transaction);
            // Every segment is ranked by the distance from the block's managed anchor to the
            // segment. Ties go to the lower SegmentIndex, so the choice stays the same across
            // runs.
            var candidates = run.Segments
                .Select(segment => new HostedSegmentCandidate(
                    segment,
                    DistanceToSegment(segment, hostedAnchor),
                    ProjectDistance(segment, hostedAnchor)))
                .OrderBy(candidate => candidate.Distance)
                .ThenBy(candidate => candidate.Segment.SegmentIndex)
                .ToArray();

            // With no segments every stored index is out of range, so Restore leaves the block
            // where it is.
            if (candidates.Length == 0)
            {
                Restore(reference, run, opening, transaction);
                unresolvedCount++;
                continue;
            }

            var nearest = candidates[0];
            // Treats the drop as ambiguous when the two nearest segments are within GraphTolerance
            // of each other, are not parallel (|dot| < 0.999999), share an endpoint, and the
            // anchor lies within half the opening width plus the wall thickness of that endpoint.
            // Example: width 900 and thickness 150 give a 600 radius around the corner.
            var isAmbiguousNode = candidates.Length > 1
                && Math.Abs(candidates[1].Distance - nearest.Distance) <= GraphTolerance(run.Thickness)
                && Math.Abs(nearest.Segment.Tangent.DotProduct(candidates[1].Segment.Tangent)) < 0.999999
                && TrySharedEndpoint(nearest.Segment, candidates[1].Segment, run.Thickness, out var sharedEndpoint)
                && hostedAnchor.DistanceTo(sharedEndpoint) <= opening.Width / 2d + run.Thickness;
            if (isAmbiguousNode)
            {
                Restore(reference, run, opening, transaction);
                unresolvedCount++;
                continue;
            }

            // The opening's own id is passed so it is not checked against its old position while
            // testing the new one for overlap.
            if (!CanPlaceOpening(nearest.Segment, nearest.ProjectedDistance, opening.Width, openings, out _, opening.OpeningId))
            {
                Restore(reference, run, opening, transaction);
                unresolvedCount++;
                continue;
            }

            // If the stored segment index is invalid, the nearest segment stands in as the
            // previous one; the dot product is then 1 and no flip happens.
            var previousSegment = opening.SegmentIndex >= 0 && opening.SegmentIndex < run.Segments.Count
                ? run.Segments[opening.SegmentIndex]
                : nearest.Segment;
            // Moving onto a segment that runs the opposite way (dot < -0.999999) mirrors the local
            // frame. Negating SwingSide and inverting HingeAtStart keeps the door swinging to the
            // same world side.
            var reversedTangent = previousSegment.Tangent.DotProduct(nearest.Segment.Tangent) < -0.999999;
            // The record is replaced in the shared list, so later blocks on the same run and the
            // rebuild below both see the new position.
            openings[openingIndex] = opening with
            {
                SegmentIndex = nearest.Segment.SegmentIndex,
                Distance = nearest.ProjectedDistance,
                SwingSide = reversedTangent ? -opening.SwingSide : opening.SwingSide,
                HingeAtStart = reversedTangent ? !opening.HingeAtStart : opening.HingeAtStart,
            };
            touchedRuns.Add(binding.RunId);
            rehostedCount++;
        }

        // Only runs with at least one successful rehost are rebuilt. Restored blocks were moved
        // back directly by Restore and need no rebuild.
        foreach (var runId in touchedRuns)
        {
            var run = runs[runId];
            var openings = openingsByRun[runId];
            // The wall geometry is rebuilt before the carriers, and both use the same updated
            // opening list.
            RebuildWallRun(document.Database, transaction, run, openings);
            RebuildOpeningCarriers(document.Database, transaction, run, openings);
        }
        // The commit also runs when everything was unresolved, so the restoring transforms are
        // saved.
        transaction.Commit();
        if (rehostedCount == 0 && unresolvedCount > 0)
            return new OperationResult(false, "블록이 벽 끝·교차점 또는 다른 개구부와 겹쳐 원래 호스트 위치로 복원했습니다.");
        return new OperationResult(
            true,
            unresolvedCount == 0
                ? $"이동한 블록 {rehostedCount}개의 벽 절개와 치수를 다시 연결했습니다."
                : $"블록 {rehostedCount}개를 다시 연결했고, 유효하지 않은 {unresolvedCount}개는 원래 호스트 위치로 복원했습니다.");

        static void Restore(AcDb.BlockReference reference, WallRunInfo run, OpeningInfo opening, AcDb.Transaction transaction)
        {
            // An opening with an invalid stored segment index cannot be restored, and its block
            // stays at the moved position.
            if (opening.SegmentIndex < 0 || opening.SegmentIndex >= run.Segments.Count) return;
            ApplyHostedOpeningTransform(reference, run.Segments[opening.SegmentIndex], opening, transaction);
        }
    }

    /// <summary>
    /// Works only on non-graph runs. It makes up to three correction passes that move the far half
    /// of the run along the segment tangent until InteriorFaceLength is within 0.001 of target.
    /// </summary>
    private static WallRunInfo AdjustRunToInteriorLength(WallRunInfo source, int segmentIndex, double target)
    {
        if (source.IsGraph)
            throw new InvalidOperationException("T/X 교차 벽체는 교차 노드 이동 방식으로 치수를 조정해야 합니다.");
        var current = source;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Example: target 3000 with a current interior length of 2900 gives a delta of 100.
            // Every vertex whose projection from the segment start is past the segment's midpoint
            // shifts 100 along the tangent, and the rest stay fixed.
            var delta = target - InteriorFaceLength(current, segmentIndex);
            if (Math.Abs(delta) <= 0.001) break;
            var segment = current.Segments[segmentIndex];
            var midpoint = segment.Length / 2d;
            // A closed run repeats its first vertex at the end. That copy is left out before the
            // shift and re-added from the shifted first vertex, so the loop stays closed.
            var vertexCount = current.IsClosed ? current.Vertices.Count - 1 : current.Vertices.Count;
            var vertices = current.Vertices.Take(vertexCount).Select(vertex =>
                segment.Start.GetVectorTo(vertex).DotProduct(segment.Tangent) <= midpoint
                    ? vertex
                    : vertex + segment.Tangent * delta).ToList();
            if (current.IsClosed) vertices.Add(vertices[0]);
            // The run is rebuilt from the moved vertices with the same id and thickness. Its
            // segments are recomputed for the next pass, because the interior length can change
            // non-linearly at the joints.
            current = WallRunInfo.FromVertices(current.RunId, vertices, current.Thickness);
        }
        return current;
    }

    public static string OwnershipMessage()
        => "DORVARIX-SPATIAL-V3 · 결합 Polyline 벽체/재개 이어그리기/개구부/선택 블록 호스트는 DORVARIX DLL 내부 엔진입니다.";

    /// <summary>
    /// Builds a 10000-long horizontal run at y 20000 and binds a door block inserted 3000 along it.
    /// It then shifts the run 2000 in y and rebuilds it, and expects the block at (63000, 22000)
    /// with zero rotation and two opening dimensions. Any exception returns false.
    /// </summary>
    internal static bool VerifyHostedOpeningContract(AcApp.Document document, AssetDefinition asset)
    {
        try
        {
            // A fresh GUID run id keeps the test run apart from the drawing's existing runs.
            var runId = Guid.NewGuid().ToString("N");
            var run = WallRunInfo.FromVertices(
                runId,
                new[] { new AcGe.Point3d(60000d, 20000d, 0d), new AcGe.Point3d(70000d, 20000d, 0d) },
                150d);
            using (var documentLock = document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                EnsureInfrastructure(document.Database, transaction);
                RebuildWallRun(document.Database, transaction, run, Array.Empty<OpeningInfo>());
                transaction.Commit();
            }
            // The 3000 argument matches the insertion point 3000 from the run start at x 60000.
            var opening = CreateOpening(
                document,
                run.Segments[0],
                OpeningKind.Door,
                3000d,
                900d,
                1,
                true,
                asset.AssetId,
                0d);
            var inserted = BlockInsertionService.InsertAtTracked(
                document,
                asset,
                new AcGe.Point3d(63000d, 20000d, 0d),
                0d,
                new AcGe.Scale3d(1d));
            if (!inserted.Result.Succeeded)
                return false;
            // Binding happens after insertion, so the rebuild below carries the already-inserted
            // block with the run.
            BindHostedOpeningBlock(document, inserted.ObjectId, opening);
            var movedRun = WallRunInfo.FromVertices(
                runId,
                new[] { new AcGe.Point3d(60000d, 22000d, 0d), new AcGe.Point3d(70000d, 22000d, 0d) },
                150d);
            using (var documentLock = document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                // The moved run keeps the same runId, so the rebuild replaces the first run
                // instead of adding a second one.
                RebuildWallRun(document.Database, transaction, movedRun, new[] { opening });
                RebuildOpeningCarriers(document.Database, transaction, movedRun, new[] { opening });
                transaction.Commit();
            }
            bool verified;
            using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var insertedBlock = transaction.GetObject(inserted.ObjectId, AcDb.OpenMode.ForRead) as AcDb.BlockReference;
                verified = insertedBlock is not null
                    && TryReadHostedOpeningRecord(insertedBlock, transaction, out var readOpeningId)
                    && readOpeningId == opening.OpeningId
                    && (insertedBlock.Position.DistanceTo(new AcGe.Point3d(63000d, 22000d, 0d)) <= 0.01)
                    && Math.Abs(insertedBlock.Rotation) <= 1e-9
                    && CountOpeningDimensions(document.Database, transaction, opening.RunId, opening.OpeningId) == 2;
            }
            // Cleanup runs only after the check, so the verdict is read while the block and
            // opening still exist.
            BlockInsertionService.EraseTracked(document, inserted.ObjectId);
            RemoveOpening(document, opening);
            return verified;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks placement by click. The click is 50 units off the wall axis at x 65000, and the door
    /// is expected to snap onto the axis at (65000, 32000). The reason output records which check
    /// failed.
    /// </summary>
    internal static bool VerifyAutoHostedClickContract(
        AcApp.Document document,
        AssetDefinition asset,
        out string reason)
    {
        reason = "unknown";
        var runId = Guid.NewGuid().ToString("N");
        var run = WallRunInfo.FromVertices(
            runId,
            new[] { new AcGe.Point3d(60000d, 32000d, 0d), new AcGe.Point3d(70000d, 32000d, 0d) },
            150d);
        // The copied asset is made into a 1200 mm door that uses wall_opening hosting along x,
        // whatever the caller's asset category is.
        var doorAsset = asset with
        {
            AssetId = asset.AssetId + "-door-host-test",
            DefinitionId = asset.DefinitionId + "_DOOR_HOST_TEST",
            Category = "opening.door",
            UsageKind = "door",
            HostMode = "wall_opening",
            HostAxis = "x",
            WidthMillimetres = 1200d,
            DepthMillimetres = 100d,
            NominalOpeningWidthMillimetres = 1200d,
        };
        try
        {
            using (var documentLock = document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                EnsureInfrastructure(document.Database, transaction);
                RebuildWallRun(document.Database, transaction, run, Array.Empty<OpeningInfo>());
                transaction.Commit();
            }
            var placed = PlaceHostedAssetAt(document, doorAsset, new AcGe.Point3d(65000d, 32050d, 0d));
            if (!placed.Succeeded)
            {
                reason = "place:" + placed.Message;
                return false;
            }

            AcDb.ObjectId blockId = AcDb.ObjectId.Null;
            OpeningInfo opening = default;
            bool pass = false;
            using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var openings = ReadOpenings(document.Database, transaction, runId);
                // Exactly one opening must exist on the fresh run; any other count fails before
                // the model-space scan.
                if (openings.Count != 1)
                {
                    reason = $"opening_count:{openings.Count}";
                    return false;
                }
                opening = openings[0];
                foreach (AcDb.ObjectId id in ModelSpace(document.Database, transaction, AcDb.OpenMode.ForRead))
                {
                    if (transaction.GetObject(id, AcDb.OpenMode.ForRead) is not AcDb.BlockReference block
                        || !TryReadHostedOpeningRecord(block, transaction, out var boundId)
                        || boundId != opening.OpeningId) continue;
                    blockId = id;
                    double rotation = block.Rotation;
                    bool pointOk = block.Position.DistanceTo(new AcGe.Point3d(65000d, 32000d, 0d)) <= 0.01;
                    // Atan2 of sine and cosine folds the angle into (-π, π], so a rotation stored
                    // as 2π still counts as zero.
                    bool rotationOk = Math.Abs(Math.Atan2(Math.Sin(rotation), Math.Cos(rotation))) <= 1e-9;
                    // The 1200 mm nominal width is converted to the drawing's units before the
                    // width is compared.
                    double expectedWidth = ToDrawingUnits(document.Database, 1200d);
                    bool widthOk = Math.Abs(opening.Width - expectedWidth) <= 0.01;
                    int dims = CountOpeningDimensions(document.Database, transaction, runId, opening.OpeningId);
                    pass = pointOk && rotationOk && widthOk && dims == 2;
                    reason = $"position={pointOk},rotation={rotationOk}:{block.Rotation},width={widthOk}:{opening.Width},dimensions={dims}";
                    break;
                }
            }
            if (!blockId.IsNull) BlockInsertionService.EraseTracked(document, blockId);
            if (!string.IsNullOrEmpty(opening.OpeningId)) RemoveOpening(document, opening);
            // Set after cleanup so it overrides the default reason when no bound block was found.
            if (blockId.IsNull) reason = "hosted_block_not_found";
            return pass;
        }
        catch (Exception exception)
        {
            reason = "exception:" + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Places a door at 3000 along a run at y 40000, then drags its block to (67000, 40500) and
    /// calls RehostMovedOpeningBlocks. It expects segment 0, a distance of 7000, the block snapped
    /// back to y 40000, and two dimensions.
    /// </summary>
    internal static bool VerifyHostedMoveContract(
        AcApp.Document document,
        AssetDefinition asset,
        out string reason)
    {
        reason = "unknown";
        var runId = Guid.NewGuid().ToString("N");
        var run = WallRunInfo.FromVertices(
            runId,
            new[] { new AcGe.Point3d(60000d, 40000d, 0d), new AcGe.Point3d(70000d, 40000d, 0d) },
            150d);
        var doorAsset = asset with
        {
            AssetId = asset.AssetId + "-door-move-test",
            DefinitionId = asset.DefinitionId + "_DOOR_MOVE_TEST",
            Category = "opening.door",
            UsageKind = "door",
            HostMode = "wall_opening",
            HostAxis = "x",
            WidthMillimetres = 1200d,
            DepthMillimetres = 100d,
            NominalOpeningWidthMillimetres = 1200d,
        };
        AcDb.ObjectId blockId = AcDb.ObjectId.Null;
        OpeningInfo opening = default;
        try
        {
            using (var documentLock = document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                EnsureInfrastructure(document.Database, transaction);
                RebuildWallRun(document.Database, transaction, run, Array.Empty<OpeningInfo>());
                transaction.Commit();
            }
            var placed = PlaceHostedAssetAt(document, doorAsset, new AcGe.Point3d(63000d, 40050d, 0d));
            if (!placed.Succeeded)
            {
                reason = "place:" + placed.Message;
                return false;
            }
            using (var read = document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                // Single and First throw when the opening or its block is missing, and the catch
                // turns that into an exception reason.
                opening = ReadOpenings(document.Database, read, runId).Single();
                blockId = ModelSpace(document.Database, read, AcDb.OpenMode.ForRead).Cast<AcDb.ObjectId>().First(id =>
                    read.GetObject(id, AcDb.OpenMode.ForRead) is AcDb.BlockReference candidate
                    && TryReadHostedOpeningRecord(candidate, read, out var boundId)
                    && boundId == opening.OpeningId);
            }
            using (var documentLockForMove = document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var block = (AcDb.BlockReference)transaction.GetObject(blockId, AcDb.OpenMode.ForWrite);
                // Writing Position directly moves the block without updating its binding, which is
                // the state RehostMovedOpeningBlocks handles.
                block.Position = new AcGe.Point3d(67000d, 40500d, 0d);
                transaction.Commit();
            }
            var rehost = RehostMovedOpeningBlocks(document, new[] { blockId });
            using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var moved = ReadOpenings(document.Database, transaction, runId).Single();
                var block = (AcDb.BlockReference)transaction.GetObject(blockId, AcDb.OpenMode.ForRead);
                int dimensions = CountOpeningDimensions(document.Database, transaction, runId, moved.OpeningId);
                // The 7000 distance is the projection of x 67000 onto a segment that starts at x
                // 60000; the 500 offset in y is dropped by the snap.
                bool result = rehost.Succeeded
                    && moved.SegmentIndex == 0
                    && Math.Abs(moved.Distance - 7000d) <= 0.01
                    && block.Position.DistanceTo(new AcGe.Point3d(67000d, 40000d, 0d)) <= 0.01
                    && dimensions == 2;
                reason = $"rehost={rehost.Succeeded},segment={moved.SegmentIndex},distance={moved.Distance},position={block.Position},dimensions={dimensions}";
                return result;
            }
        }
        catch (Exception exception)
        {
            reason = "exception:" + exception.Message;
            return false;
        }
        finally
        {
            // The finally block runs after both the return and the catch, and each cleanup call
            // swallows its own exception so that one failure does not stop the other cleanup.
            if (!blockId.IsNull)
            {
                try { BlockInsertionService.EraseTracked(document, blockId); }
                catch { }
            }
            if (!string.IsNullOrWhiteSpace(opening.OpeningId))
            {
                try { RemoveOpening(document, opening); }
                catch { }
            }
        }
    }
}
