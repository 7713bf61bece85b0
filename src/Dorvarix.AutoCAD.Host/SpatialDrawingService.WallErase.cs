/*
 * Deletes DORVARIX wall runs, or single segments of them, together with the doors, windows,
 * dimensions and hosted opening blocks tied to them, and rebuilds whatever wall remains. The
 * selection helpers turn a picked entity into a run id plus an optional segment index.
 * DeleteErasedWallSegments groups those selections by run, erases the run's artifacts and index,
 * splits the surviving segments into connected components and rebuilds each one as a run with its
 * openings remapped. DeleteErasedWallRuns removes whole runs with their artifacts. Both work under
 * one document lock and one transaction, committed only after every run is processed.
 */
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Dorvarix.Cad.Core;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Dorvarix.AutoCAD.Host;

internal static partial class SpatialDrawingService
{
    /// <summary>
    /// Merges two wall runs only when their thicknesses differ by at most 1% of the larger. For
    /// example, 200 and 201 differ by 1, which is within 2.01, so they merge; 200 and 205 differ by
    /// 5, which exceeds 2.05, so this throws.
    /// </summary>
    private static void MergeWallRunsAtEndpoints(
        Document document,
        WallContinuation first,
        WallContinuation second,
        IReadOnlyList<Point3d> bridge)
    {
        if (Math.Abs(first.Run.Thickness - second.Run.Thickness) >
            Math.Max(first.Run.Thickness, second.Run.Thickness) * 0.01)
        {
            throw new InvalidOperationException("두 벽체의 두께가 달라 자동 병합하지 않았습니다.");
        }

        // The first run's thickness is used for the merged path, which the check above keeps
        // within 1% of the second run's.
        CommitWallPath(document, first, second, bridge, first.Run.Thickness);
    }

    /// <summary>
    /// Moves an opening from a segment of the source run onto the best-fitting segment of the
    /// target run and re-expresses its position there. An opening whose segment position is out of
    /// range for the source is returned unchanged.
    /// </summary>
    private static OpeningInfo RemapOpening(OpeningInfo opening, WallRunInfo source, WallRunInfo target)
    {
        if (opening.SegmentIndex < 0 || opening.SegmentIndex >= source.Segments.Count)
        {
            return opening;
        }

        var sourceSegment = source.Segments[opening.SegmentIndex];
        // The opening's point in drawing space is taken along the source segment's tangent at the
        // stored distance from its start, so it can be projected onto other segments.
        var center = sourceSegment.Start + sourceSegment.Tangent * opening.Distance;
        var halfWidth = opening.Width / 2.0;
        // Candidates are ranked so that segments whose projected position leaves half the opening
        // width on both sides (within graph tolerance) come first. Ties go to the most parallel
        // segment (absolute dot product of tangents), then the nearest one, then the lowest
        // segment index, which keeps the choice deterministic.
        var bestCandidate = target.Segments
            .Select(segment => new
            {
                Segment = segment,
                Distance = DistanceToSegment(segment, center),
                Alignment = Math.Abs(sourceSegment.Tangent.DotProduct(segment.Tangent)),
                Projected = ProjectDistance(segment, center)
            })
            .OrderByDescending(candidate =>
                candidate.Projected >= halfWidth - GraphTolerance(target.Thickness) &&
                candidate.Projected <= candidate.Segment.Length - halfWidth + GraphTolerance(target.Thickness))
            .ThenByDescending(candidate => candidate.Alignment)
            .ThenBy(candidate => candidate.Distance)
            .ThenBy(candidate => candidate.Segment.SegmentIndex)
            .First();
        // Even the top candidate may not fit. For example, with width 900 (half 450) on a
        // 3000-long segment, the projection must lie between 450 − tol and 2550 + tol, otherwise
        // the opening would straddle a junction.
        if (bestCandidate.Projected < halfWidth - GraphTolerance(target.Thickness) ||
            bestCandidate.Projected > bestCandidate.Segment.Length - halfWidth + GraphTolerance(target.Thickness))
        {
            throw new InvalidOperationException("문·창문 범위 안에서 벽체가 교차합니다. 개구부를 옮긴 뒤 T/X 접합해 주세요.");
        }

        var targetSegment = bestCandidate.Segment;
        // When the target segment runs opposite to the source, the swing side is negated and the
        // hinge end flipped, so the door keeps its physical orientation although distances are now
        // measured from the other end.
        var reversed = sourceSegment.Tangent.DotProduct(targetSegment.Tangent) < 0;
        return opening with
        {
            RunId = target.RunId,
            SegmentIndex = targetSegment.SegmentIndex,
            Distance = bestCandidate.Projected,
            SwingSide = reversed ? -opening.SwingSide : opening.SwingSide,
            HingeAtStart = reversed ? !opening.HingeAtStart : opening.HingeAtStart
        };
    }

    /// <summary>
    /// Erases every wall, door and window entity owned by an affected run, plus wall and opening
    /// dimensions that reference such a run. Model space is copied to an array first so that
    /// erasing does not disturb the enumeration, and only matching entities are upgraded to write.
    /// </summary>
    private static void EraseAffectedRunArtifacts(Database database, Transaction transaction, IReadOnlySet<string> affectedRunIds)
    {
        foreach (ObjectId id in ModelSpace(database, transaction, OpenMode.ForWrite).Cast<ObjectId>().ToArray())
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity)
            {
                continue;
            }

            // `is` binds tighter than `&&`, so this reads as header && (kind is one of the three).
            var isSpatial =
                TryReadSpatialHeader(entity, out var kind, out _, out var ownerRunId) &&
                kind is "wall" or "door" or "window";
            var affected =
                (isSpatial && affectedRunIds.Contains(ownerRunId)) ||
                (TryReadWallDimension(entity, out var dimensionRunId, out _) && affectedRunIds.Contains(dimensionRunId)) ||
                (TryReadOpeningDimension(entity, out var openingDimensionRunId, out _, out _) && affectedRunIds.Contains(openingDimensionRunId));
            if (!affected)
            {
                continue;
            }

            entity.UpgradeOpen();
            entity.Erase();
        }
    }

    /// <summary>
    /// Succeeds only for an entity whose spatial header says "wall" and carries a non-blank run id;
    /// otherwise runId is set to an empty string.
    /// </summary>
    internal static bool TryGetManagedWallRunId(DBObject databaseObject, out string runId)
    {
        if (databaseObject is Entity entity &&
            TryReadSpatialHeader(entity, out var kind, out _, out var candidateRunId) &&
            kind == "wall" &&
            !string.IsNullOrWhiteSpace(candidateRunId))
        {
            runId = candidateRunId;
            return true;
        }

        runId = "";
        return false;
    }

    /// <summary>
    /// Without a picked point, a plain wall-header entity can only resolve to a whole-run
    /// selection; entities that carry their own segment data still resolve to their segment.
    /// </summary>
    internal static bool TryGetManagedWallEraseSelection(
        DBObject databaseObject,
        out WallEraseSelection selection)
    {
        return TryGetManagedWallEraseSelection(databaseObject, null, out selection);
    }

    internal static bool TryGetManagedWallEraseSelection(
        DBObject databaseObject,
        Point3d? pickedPoint,
        out WallEraseSelection selection)
    {
        // An entity that stores its own segment data identifies both the run and the segment
        // exactly, so no geometric lookup is needed.
        if (databaseObject is Entity entity && TryReadWallSegment(entity, out var segment))
        {
            selection = new WallEraseSelection(segment.RunId, segment.SegmentIndex);
            return true;
        }

        if (TryGetManagedWallRunId(databaseObject, out var runId))
        {
            if (pickedPoint is { } point &&
                databaseObject.Database is { } database)
            {
                // With a pick point, the segment nearest to it is chosen, ties going to the lower
                // index. Any failure while reading the run falls through to a whole-run selection
                // instead of failing the pick.
                try
                {
                    using var transaction = database.TransactionManager.StartOpenCloseTransaction();
                    if (TryReadIndexedWallRun(database, transaction, runId, out var run) &&
                        run.Segments.Count > 0)
                    {
                        var nearest = run.Segments
                            .OrderBy(item => DistanceToSegment(item, point))
                            .ThenBy(item => item.SegmentIndex)
                            .First();
                        selection = new WallEraseSelection(runId, nearest.SegmentIndex);
                        return true;
                    }
                }
                catch
                {
                }
            }

            // A null segment index means the whole run; DeleteErasedWallSegments expands it to
            // every segment of that run.
            selection = new WallEraseSelection(runId, null);
            return true;
        }

        selection = default;
        return false;
    }

    /// <summary>
    /// Removes the selected segments run by run and rebuilds each run's surviving pieces, and
    /// reports counts of removed segments, rebuilt components and fully removed runs.
    /// </summary>
    internal static OperationResult DeleteErasedWallSegments(
        Document document,
        IReadOnlyCollection<WallEraseSelection> candidates)
    {
        // Selections with blank run ids are dropped and exact duplicates removed before grouping.
        var requested = candidates
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate.RunId))
            .Distinct()
            .ToArray();
        if (requested.Length == 0)
        {
            return new OperationResult(true, "삭제할 DORVARIX 벽체 구간 권위 데이터가 없습니다.");
        }

        using var lockDocument = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        var removedSegments = 0;
        var rebuiltRuns = 0;
        var removedWholeRuns = 0;
        foreach (var group in requested.GroupBy(candidate => candidate.RunId, StringComparer.Ordinal))
        {
            // Run ids that are no longer indexed are skipped silently, so repeated erase events
            // for the same run are harmless.
            if (!TryReadIndexedWallRun(document.Database, transaction, group.Key, out var sourceRun))
            {
                continue;
            }

            // A single whole-run selection in the group overrides any per-segment ones. Otherwise
            // unknown indexes are dropped, for example selections {2, 7} on a run with indexes 0–3
            // become {2}.
            var wholeRun = group.Any(candidate => candidate.SegmentIndex is null);
            var indexes = wholeRun
                ? sourceRun.Segments.Select(segment => segment.SegmentIndex).ToHashSet()
                : group.Where(candidate => candidate.SegmentIndex is not null)
                    .Select(candidate => candidate.SegmentIndex!.Value)
                    .Where(sourceRun.SegmentsByIndex.ContainsKey)
                    .ToHashSet();
            if (indexes.Count == 0)
            {
                continue;
            }

            var openings = ReadOpenings(document.Database, transaction, sourceRun.RunId);
            var importedWallIds = ReadImportedWallIds(document.Database, transaction, sourceRun.RunId);
            var storeImportedIds = HasImportedWallIdIndex(
                document.Database,
                transaction,
                sourceRun.RunId);
            var survivingSegments = sourceRun.Segments
                .Where(segment => !indexes.Contains(segment.SegmentIndex))
                .ToArray();
            // An opening stores a position in the Segments list, while indexes holds SegmentIndex
            // values, so the list lookup translates between the two. Openings whose segment
            // survives are kept and their hosted blocks are spared below.
            var retainedOpeningIds = openings
                .Where(opening => opening.SegmentIndex >= 0 &&
                    opening.SegmentIndex < sourceRun.Segments.Count &&
                    !indexes.Contains(sourceRun.Segments[opening.SegmentIndex].SegmentIndex))
                .Select(opening => opening.OpeningId)
                .ToHashSet(StringComparer.Ordinal);
            // Old geometry, dimensions, removed openings' blocks and the run index are all cleared
            // before rebuilding, so the rebuilt run, which may reuse the same id, does not collide
            // with stale entries.
            EraseRunArtifactsForSegmentRewrite(document.Database, transaction, sourceRun.RunId);
            EraseDeletedHostedOpeningBlocks(
                document.Database,
                transaction,
                sourceRun.RunId,
                retainedOpeningIds);
            RemoveWallRunIndex(document.Database, transaction, sourceRun.RunId);
            removedSegments += indexes.Count;
            // When no segment survives, the run stays deleted and nothing is rebuilt.
            if (survivingSegments.Length == 0)
            {
                removedWholeRuns++;
                continue;
            }

            var components = ConnectedRemainingWallComponents(
                survivingSegments,
                sourceRun.Thickness);
            for (var componentIndex = 0; componentIndex < components.Count; componentIndex++)
            {
                var orderedSegments = components[componentIndex]
                    .OrderBy(segment => segment.SegmentIndex)
                    .ToArray();
                // The first component keeps the original run id. The others get an id derived from
                // the source id and their segments, so the same split always produces the same
                // ids.
                var newRunId = componentIndex == 0
                    ? sourceRun.RunId
                    : DeterministicSplitRunId(sourceRun.RunId, orderedSegments);
                // Surviving original indexes are compacted to positions in the component; for
                // example, originals 0, 1, 3 map to 0, 1, 2.
                var indexMap = orderedSegments
                    .Select((segment, index) => (Original: segment.SegmentIndex, New: index))
                    .ToDictionary(item => item.Original, item => item.New);
                var remappedOpenings = openings
                    .Where(opening => opening.SegmentIndex >= 0 &&
                        opening.SegmentIndex < sourceRun.Segments.Count &&
                        indexMap.ContainsKey(sourceRun.Segments[opening.SegmentIndex].SegmentIndex))
                    .Select(opening =>
                    {
                        var originalIndex = sourceRun.Segments[opening.SegmentIndex].SegmentIndex;
                        return opening with
                        {
                            RunId = newRunId,
                            SegmentIndex = indexMap[originalIndex]
                        };
                    })
                    .ToArray();
                var provisionalRun = new WallRunInfo(newRunId, orderedSegments, true);
                // A component is sequential only if each segment's end point lies within graph
                // tolerance of the next segment's start.
                var sequential = orderedSegments
                    .Zip(orderedSegments.Skip(1), (previous, next) =>
                        (previous.Start + previous.Tangent * previous.Length).DistanceTo(next.Start) <=
                        GraphTolerance(sourceRun.Thickness))
                    .All(connected => connected);
                // Branched, gapped or self-crossing components are rebuilt preserving their linear
                // union, since they cannot be chained as a simple path.
                var preserveLinearUnion =
                    WallJunctionCount(provisionalRun) > 0 ||
                    !sequential ||
                    HasSelfIntersection(provisionalRun);
                var newRun = WallRunInfo.FromSegments(
                    newRunId,
                    orderedSegments,
                    sourceRun.Thickness,
                    preserveLinearUnion);
                // Imported wall ids are re-keyed from original segment indexes to the component's
                // compacted indexes.
                var importedWallIdsByIndex = orderedSegments
                    .Where(segment => importedWallIds.TryGetValue(segment.SegmentIndex, out _))
                    .ToDictionary(
                        segment => indexMap[segment.SegmentIndex],
                        segment => importedWallIds[segment.SegmentIndex]);
                RebuildWallRun(document.Database, transaction, newRun, remappedOpenings);
                // Imported ids are written back only if the source run had an imported-id index.
                if (storeImportedIds)
                {
                    StoreImportedWallIds(document.Database, transaction, newRun, importedWallIdsByIndex);
                }
                RebuildOpeningCarriers(document.Database, transaction, newRun, remappedOpenings);
                CreateInteriorDimensions(document.Database, transaction, newRun);
                rebuiltRuns++;
            }
        }

        // A single commit covers every run; an early exception leaves the drawing untouched.
        transaction.Commit();
        // Reached when every group was skipped or had no valid index.
        if (removedSegments == 0)
        {
            return new OperationResult(true, "이미 정리된 DORVARIX 벽체 구간입니다.");
        }

        return new OperationResult(
            true,
            $"벽체 구간 {removedSegments}개를 삭제하고 남은 연결 성분 {rebuiltRuns}개를 재구성했습니다" +
            (removedWholeRuns > 0 ? $" · 완전 삭제 런 {removedWholeRuns}개" : "") + ".");
    }

    /// <summary>
    /// Deletes whole runs and everything bound to them. Blank ids are ignored, and only ids that
    /// still have an index entry are processed.
    /// </summary>
    internal static OperationResult DeleteErasedWallRuns(
        Document document,
        IReadOnlyCollection<string> candidateRunIds)
    {
        var runIds = candidateRunIds
            .Where(runId => !string.IsNullOrWhiteSpace(runId))
            .ToHashSet(StringComparer.Ordinal);
        if (runIds.Count == 0)
        {
            return new OperationResult(true, "삭제할 DORVARIX 벽체 권위 데이터가 없습니다.");
        }

        using var lockDocument = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        var presentRunIds = runIds
            .Where(runId => TryReadIndexedWallRun(document.Database, transaction, runId, out _))
            .ToHashSet(StringComparer.Ordinal);
        // Returns without committing when none of the runs is still indexed.
        if (presentRunIds.Count == 0)
        {
            return new OperationResult(true, "이미 정리된 DORVARIX 벽체입니다.");
        }

        // Artifacts are erased before the index entries are removed, while the run ids are still
        // known to be present.
        EraseRunArtifactsAfterUserDelete(document.Database, transaction, presentRunIds);
        foreach (var runId in presentRunIds)
        {
            RemoveWallRunIndex(document.Database, transaction, runId);
        }

        transaction.Commit();
        return new OperationResult(
            true,
            $"벽체 {presentRunIds.Count}개의 권위 데이터·개구부·치수를 함께 삭제했습니다.");
    }

    /// <summary>
    /// Like EraseAffectedRunArtifacts, but objects are opened with erased objects allowed, and ones
    /// already erased or that fail to open are skipped, because the user's delete may already have
    /// removed some of them. It also erases block references whose hosted-opening binding points at
    /// an affected run.
    /// </summary>
    private static void EraseRunArtifactsAfterUserDelete(
        Database database,
        Transaction transaction,
        IReadOnlySet<string> affectedRunIds)
    {
        foreach (ObjectId id in ModelSpace(database, transaction, OpenMode.ForWrite).Cast<ObjectId>().ToArray())
        {
            Entity? entity;
            try
            {
                entity = transaction.GetObject(id, OpenMode.ForRead, true) as Entity;
            }
            catch
            {
                continue;
            }
            if (entity is null || entity.IsErased)
            {
                continue;
            }

            var isSpatial =
                TryReadSpatialHeader(entity, out var kind, out _, out var ownerRunId) &&
                kind is "wall" or "door" or "window";
            var affected = isSpatial && affectedRunIds.Contains(ownerRunId);
            affected |= TryReadWallDimension(entity, out var dimensionRunId, out _) &&
                        affectedRunIds.Contains(dimensionRunId);
            affected |= TryReadOpeningDimension(
                            entity,
                            out var openingDimensionRunId,
                            out _,
                            out _) &&
                        affectedRunIds.Contains(openingDimensionRunId);
            if (entity is BlockReference hostedBlock &&
                TryReadHostedOpeningBinding(hostedBlock, transaction, out var hostedBinding))
            {
                affected |= affectedRunIds.Contains(hostedBinding.RunId);
            }

            if (affected)
            {
                entity.UpgradeOpen();
                entity.Erase();
            }
        }
    }

    /// <summary>
    /// Handles a single run being rewritten. Hosted opening blocks are left out here because
    /// EraseDeletedHostedOpeningBlocks removes only those whose openings no longer exist, so blocks
    /// for retained openings survive the rebuild.
    /// </summary>
    private static void EraseRunArtifactsForSegmentRewrite(
        Database database,
        Transaction transaction,
        string runId)
    {
        foreach (ObjectId id in ModelSpace(database, transaction, OpenMode.ForWrite).Cast<ObjectId>().ToArray())
        {
            Entity? entity;
            try
            {
                entity = transaction.GetObject(id, OpenMode.ForRead, true) as Entity;
            }
            catch
            {
                continue;
            }
            if (entity is null || entity.IsErased)
            {
                continue;
            }

            var isSpatial =
                TryReadSpatialHeader(entity, out var kind, out _, out var ownerRunId) &&
                kind is "wall" or "door" or "window";
            var affected =
                (isSpatial && ownerRunId == runId) ||
                (TryReadWallDimension(entity, out var dimensionRunId, out _) &&
                 dimensionRunId == runId) ||
                (TryReadOpeningDimension(entity, out var openingDimensionRunId, out _, out _) &&
                 openingDimensionRunId == runId);
            if (!affected)
            {
                continue;
            }

            entity.UpgradeOpen();
            entity.Erase();
        }
    }

    /// <summary>
    /// Erases block references bound to this run whose opening id is not in the retained set;
    /// blocks bound to other runs or to kept openings stay.
    /// </summary>
    private static void EraseDeletedHostedOpeningBlocks(
        Database database,
        Transaction transaction,
        string runId,
        IReadOnlySet<string> retainedOpeningIds)
    {
        foreach (ObjectId id in ModelSpace(database, transaction, OpenMode.ForWrite).Cast<ObjectId>().ToArray())
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is not BlockReference block ||
                !TryReadHostedOpeningBinding(block, transaction, out var binding) ||
                binding.RunId != runId ||
                retainedOpeningIds.Contains(binding.OpeningId))
            {
                continue;
            }

            block.UpgradeOpen();
            block.Erase();
        }
    }
}
