/*
 * Rebuilds drawing geometry from an ops snapshot whose coordinates are in millimetres. Walls are
 * converted to drawing units, grouped by run id and split into connected components, and each
 * component is rebuilt as its own wall run. Openings are then fitted onto their hosting segments,
 * and fixtures and material fills are placed afterwards. The map from snapshot wall id to rebuilt
 * run and segment is shared by opening placement and fixture adoption, so the walls must be
 * rebuilt first. The result carries counts and a joined note string describing every exclusion or
 * correction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Dorvarix.Cad.Core;

namespace Dorvarix.AutoCAD.Host;

internal static partial class SpatialDrawingService
{
    internal static OpsSnapshotAdoptionResult AdoptOpsSnapshot(
        Database database,
        Transaction transaction,
        CadOpsSnapshot snapshot,
        IReadOnlyList<AssetDefinition> catalog)
    {
        // Local helper that converts snapshot millimetres into the units of this database; it is
        // reused for every wall coordinate and thickness.
        double FromMillimetres(double millimetres) => ToDrawingUnits(database, millimetres);
        EnsureInfrastructure(database, transaction);
        // Each snapshot wall is paired with a converted segment that still carries its original
        // run id and segment index, so the source record stays reachable after regrouping.
        var snapshotWalls = snapshot.Walls.Select(wall => new SnapshotWallBinding(
            wall, new WallSegmentInfo(wall.RunId, wall.SegmentIndex,
            new Point3d(FromMillimetres(wall.Start.X), FromMillimetres(wall.Start.Y), FromMillimetres(wall.Start.Z)),
            new Point3d(FromMillimetres(wall.End.X), FromMillimetres(wall.End.Y), FromMillimetres(wall.End.Z)),
            FromMillimetres(wall.ThicknessMillimetres)))).ToArray();
        var rebuiltRuns = new List<SnapshotRunBinding>();
        var hostsBySnapshotWallId = new Dictionary<string, SnapshotWallHost>(StringComparer.Ordinal);
        // Groups are processed in ordinal run-id order, which keeps the generated run ids and the
        // output order deterministic.
        foreach (var group in snapshotWalls.GroupBy(item => item.Source.RunId, StringComparer.Ordinal).OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            // A single snapshot run may hold walls that do not touch; each connected component
            // becomes a separate drawing run.
            var components = ConnectedWallComponents(group.ToArray());
            for (var componentIndex = 0; componentIndex < components.Count; componentIndex++)
            {
                var componentWalls = components[componentIndex]
                    .OrderBy(item => item.Source.SegmentIndex)
                    .ThenBy(item => item.Source.Id, StringComparer.Ordinal)
                    .ToArray();
                // A run with one component keeps its id. Otherwise, run "r1" with two components
                // yields opaque ids derived from "r1.part1" and "r1.part2".
                var runId = components.Count == 1
                    ? group.Key
                    : CadOpsSnapshotContract.OpaqueIdentifier(
                        $"{group.Key}.part{componentIndex + 1}",
                        "wallrun");
                // The first wall's thickness is applied to the whole run, and segments are
                // renumbered 0, 1, 2… in sorted order.
                var thickness = componentWalls[0].Segment.Thickness;
                var segments = componentWalls.Select((item, segmentIndex) => new WallSegmentInfo(
                    runId,
                    segmentIndex,
                    item.Segment.Start,
                    item.Segment.End,
                    thickness)).ToArray();
                // This provisional run only feeds the geometry tests below.
                var runShape = new WallRunInfo(runId, segments, true);
                // Original boundaries are kept when the run has junctions, when any consecutive
                // segment pair has a gap beyond tolerance, or when it self-intersects. A single
                // segment zips to nothing, and All on an empty sequence is true, so no gap is
                // detected.
                var preserveOriginalBoundaries = WallJunctionCount(runShape) > 0
                    || !segments.Zip(segments.Skip(1), (left, right) =>
                        left.End.DistanceTo(right.Start) <= GraphTolerance(thickness)).All(value => value)
                    || HasSelfIntersection(runShape);
                var run = WallRunInfo.FromSegments(
                    runId,
                    segments,
                    thickness,
                    preserveOriginalBoundaries);
                // Maps each new segment index to the snapshot wall id so StoreImportedWallIds can
                // record it; a repeated snapshot id overwrites the earlier host entry.
                var stableIds = new Dictionary<int, string>();
                for (var index = 0; index < componentWalls.Length; index++)
                {
                    stableIds[index] = componentWalls[index].Source.Id;
                    hostsBySnapshotWallId[componentWalls[index].Source.Id] = new SnapshotWallHost(run, index);
                }

                rebuiltRuns.Add(new SnapshotRunBinding(run, stableIds));
            }
        }

        // One opening list is created per rebuilt run id, and ToDictionary throws if two runs
        // share an id.
        var openingBuckets = rebuiltRuns.ToDictionary(
            item => item.Run.RunId,
            _ => new List<OpeningInfo>(),
            StringComparer.Ordinal);
        var excludedOpenings = 0;
        var clampedOpenings = 0;
        foreach (var opening in snapshot.Openings)
        {
            // Openings whose parent wall id is not in the host map are counted as excluded.
            if (!hostsBySnapshotWallId.TryGetValue(opening.ParentWallId, out var host))
            {
                excludedOpenings++;
                continue;
            }

            var wall = host.Run.Segments[host.SegmentIndex];
            // The edge setback is 1 mm in drawing units, or 100 × Epsilon if that is larger.
            var edgeSetback = Math.Max(ToDrawingUnits(database, 1), Epsilon * 100);
            var fittableLength = wall.Length - edgeSetback * 2;
            // After a setback at both ends, the free length must exceed one setback. With a
            // setback of 1 and a wall length of 2.5, the fittable length is 0.5, so the opening is
            // excluded.
            if (fittableLength <= edgeSetback)
            {
                excludedOpenings++;
                continue;
            }

            var requestedWidth = ToDrawingUnits(database, opening.WidthMillimetres);
            var width = requestedWidth;
            if (width > fittableLength)
            {
                width = fittableLength;
                clampedOpenings++;
            }

            // Example: wall 3000, width 900, setback 1 and ratio 0.1 give a requested centre of
            // 300 and a minimum of 451. The centre moves to 451 and the opening counts as clamped.
            // One opening can add to clampedOpenings twice, once for width and once for position.
            var minimumCenter = width / 2 + edgeSetback;
            var maximumCenter = wall.Length - width / 2 - edgeSetback;
            var requestedCenter = wall.Length * Math.Clamp(opening.OffsetRatio, 0, 1);
            var distance = Math.Clamp(requestedCenter, minimumCenter, maximumCenter);
            if (Math.Abs(distance - requestedCenter) > Epsilon)
            {
                clampedOpenings++;
            }

            var bucket = openingBuckets[host.Run.RunId];
            // Each opening is checked against openings already accepted on the same run, so
            // snapshot order decides which of two overlapping openings survives.
            if (!CanPlaceOpening(wall, distance, width, bucket, out _, opening.Id))
            {
                excludedOpenings++;
                continue;
            }

            // Any type other than "window" becomes a door, the swing side is normalised to ±1, and
            // the asset id is passed through SafeCatalogToken with "unknown" as fallback.
            bucket.Add(new OpeningInfo(
                opening.Id,
                host.Run.RunId,
                host.SegmentIndex,
                opening.Type == "window" ? OpeningKind.Window : OpeningKind.Door,
                distance,
                width,
                opening.SwingSide < 0 ? -1 : 1,
                opening.HingeAtStart,
                CadOpsSnapshotContract.SafeCatalogToken(opening.AssetId, "unknown"),
                0));
        }

        foreach (var rebuilt in rebuiltRuns)
        {
            // Openings are sorted by segment and then by distance along it before the run is
            // rebuilt.
            var openings = openingBuckets[rebuilt.Run.RunId]
                .OrderBy(item => item.SegmentIndex)
                .ThenBy(item => item.Distance)
                .ToArray();
            // The run geometry is rebuilt first; stored wall ids, opening carriers and interior
            // dimensions all work on that run.
            RebuildWallRun(database, transaction, rebuilt.Run, openings);
            StoreImportedWallIds(database, transaction, rebuilt.Run, rebuilt.StableIds);
            RebuildOpeningCarriers(database, transaction, rebuilt.Run, openings);
            CreateInteriorDimensions(database, transaction, rebuilt.Run);
        }

        // A null fill list is treated as empty.
        var materialFills = snapshot.MaterialFills ?? Array.Empty<CadOpsMaterialFill>();
        var materialAssetIds = materialFills
            .Select(fill => fill.AssetId)
            .ToHashSet(StringComparer.Ordinal);
        // Fixtures whose asset id matches any material fill are dropped, so the same asset is not
        // placed both as a block and as a hatch; the dropped count is reported.
        var fixtures = snapshot.Fixtures
            .Where(fixture => !materialAssetIds.Contains(fixture.AssetId))
            .ToArray();
        var suppressedMaterialFixtureCount = snapshot.Fixtures.Count - fixtures.Length;
        // Fixtures receive the wall host map so they can attach to the rebuilt segments.
        var placements = AdoptSnapshotFixtures(database, transaction, fixtures, catalog, hostsBySnapshotWallId);
        var materialPlacements = AdoptSnapshotMaterialFills(database, transaction, materialFills, catalog);
        // Each nonzero counter adds a note; the notes are joined with " · ", and the result holds
        // null when there are none.
        var notes = new List<string>();
        if (excludedOpenings > 0)
        {
            notes.Add($"벽 구간과 맞지 않거나 겹친 개구부 {excludedOpenings}개 제외");
        }

        if (clampedOpenings > 0)
        {
            notes.Add($"벽 끝을 벗어난 개구부 {clampedOpenings}개 폭/위치 보정");
        }

        if (placements.Unresolved > 0)
        {
            notes.Add($"카탈로그 원본이 없는 집기 {placements.Unresolved}개는 치수 보존 대체 블록으로 반입");
        }

        if (placements.Unhosted > 0)
        {
            notes.Add($"호스트 벽을 찾지 못한 집기 {placements.Unhosted}개는 자유 배치로 반입");
        }

        if (suppressedMaterialFixtureCount > 0)
        {
            notes.Add($"재료 영역과 중복된 일반 블록 {suppressedMaterialFixtureCount}개 생성 억제");
        }

        if (materialPlacements.Unresolved > 0)
        {
            notes.Add($"검증된 DWG HATCH 원본/버전이 없는 재료 영역 {materialPlacements.Unresolved}개는 CAD 해치 복원에서 제외");
        }

        return new OpsSnapshotAdoptionResult(
            rebuiltRuns.Count,
            rebuiltRuns.Sum(item => item.Run.Segments.Count),
            openingBuckets.Values.Sum(items => items.Count),
            placements.Placed,
            materialPlacements.Placed,
            notes.Count == 0 ? null : string.Join(" · ", notes));
    }

    /// <summary>
    /// Places each material fill as a hatch from a matching catalog pattern, processing fills in id
    /// order. It returns how many were placed and how many had no matching pattern or failed to
    /// adopt.
    /// </summary>
    private static (int Placed, int Unresolved) AdoptSnapshotMaterialFills(
        Database database,
        Transaction transaction,
        IReadOnlyList<CadOpsMaterialFill> materialFills,
        IReadOnlyList<AssetDefinition> catalog)
    {
        double FromMillimetres(double millimetres) => ToDrawingUnits(database, millimetres);
        if (materialFills.Count == 0)
        {
            return (0, 0);
        }

        // Only material patterns with a non-blank asset id are kept; each asset id maps to all its
        // catalog versions in catalog order.
        var patternByAssetId = catalog
            .Where(asset => asset.IsMaterialPattern && !string.IsNullOrWhiteSpace(asset.AssetId))
            .GroupBy(asset => asset.AssetId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        var placed = 0;
        var unresolved = 0;

        foreach (var fill in materialFills.OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            if (!patternByAssetId.TryGetValue(fill.AssetId, out var matchingVersions))
            {
                unresolved++;
                continue;
            }

            // A version of "unknown" takes the first catalog entry for the asset; any other
            // version needs an exact ordinal match.
            var pattern = fill.AssetVersion.Equals("unknown", StringComparison.OrdinalIgnoreCase)
                ? matchingVersions.FirstOrDefault()
                : matchingVersions.FirstOrDefault(candidate => candidate.Version.Equals(fill.AssetVersion, StringComparison.Ordinal));
            if (pattern is null)
            {
                unresolved++;
                continue;
            }

            var importedOuter = fill.Boundary.Select(point => new Point3d(
                FromMillimetres(point.X),
                FromMillimetres(point.Y),
                FromMillimetres(point.Z))).ToArray();
            var importedHoles = fill.Holes.Select(hole => (IReadOnlyList<Point3d>)hole.Select(point => new Point3d(
                FromMillimetres(point.X),
                FromMillimetres(point.Y),
                FromMillimetres(point.Z))).ToArray()).ToArray();
            var result = MaterialPatternFillService.Adopt(
                database,
                transaction,
                pattern,
                importedOuter,
                importedHoles,
                fill.PatternScale,
                fill.Id);
            // A failed adoption, or a hatch id that is null or erased, counts as unresolved.
            if (!result.Succeeded || result.HatchId.IsNull || result.HatchId.IsErased)
            {
                unresolved++;
                continue;
            }

            // The zone link is written only when a linked zone id is present and the object opens
            // as a Hatch.
            if (!string.IsNullOrWhiteSpace(fill.LinkedZoneId)
                && transaction.GetObject(result.HatchId, OpenMode.ForWrite, false) is Hatch hatch)
            {
                WriteImportedMaterialFillZone(hatch, transaction, fill.LinkedZoneId);
            }

            placed++;
        }

        return (placed, unresolved);
    }

    /// <summary>
    /// Splits walls into connected components with a breadth-first search over the connection test
    /// below.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<SnapshotWallBinding>> ConnectedWallComponents(
        IReadOnlyList<SnapshotWallBinding> source)
    {
        var components = new List<IReadOnlyList<SnapshotWallBinding>>();
        var remaining = new HashSet<int>(Enumerable.Range(0, source.Count));
        while (remaining.Count > 0)
        {
            // Seeding from the lowest remaining index keeps component membership order
            // deterministic.
            var start = remaining.Min();
            remaining.Remove(start);
            var indices = new List<int>();
            var queue = new Queue<int>();
            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                indices.Add(current);
                // The remaining set is copied because it is modified while being iterated. Every
                // dequeued wall is tested against all remaining walls, so the cost grows
                // quadratically with the number of walls.
                foreach (var candidate in remaining.ToArray())
                {
                    if (!Connected(source[current].Segment, source[candidate].Segment))
                    {
                        continue;
                    }

                    remaining.Remove(candidate);
                    queue.Enqueue(candidate);
                }
            }

            components.Add(indices.Select(index => source[index]).ToArray());
        }

        // Components are ordered by their smallest original segment index, with ties broken by
        // their smallest wall id.
        return components
            .OrderBy(component => component.Min(item => item.Source.SegmentIndex))
            .ThenBy(component => component.Min(item => item.Source.Id), StringComparer.Ordinal)
            .ToArray();

        // Two walls are connected when any pair of endpoints lies within the larger of their graph
        // tolerances, or when the segments intersect or overlap.
        static bool Connected(WallSegmentInfo left, WallSegmentInfo right)
        {
            var tolerance = Math.Max(GraphTolerance(left.Thickness), GraphTolerance(right.Thickness));
            return left.Start.DistanceTo(right.Start) <= tolerance
                || left.Start.DistanceTo(right.End) <= tolerance
                || left.End.DistanceTo(right.Start) <= tolerance
                || left.End.DistanceTo(right.End) <= tolerance
                || SegmentsIntersectOrOverlap(left, right);
        }
    }
}
