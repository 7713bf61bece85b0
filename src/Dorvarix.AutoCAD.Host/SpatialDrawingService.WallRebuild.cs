/*
 * Splits wall segments into connected groups, derives stable ids for split runs, drops run index
 * entries, and adds, checks, removes and redraws door and window openings together with the wall
 * geometry they cut. CreateOpening and RemoveOpening each lock the document, open one transaction,
 * read the run and its openings, and end in RebuildWallRun before committing. RebuildWallRun
 * stores the run index and erases the run's wall entities. It then picks one of three drawing
 * paths: a unified region for graph or self-crossing runs, a ring region for closed runs without
 * openings, or chunked spans otherwise. Opening carriers are entities whose spatial header carrier
 * is not "wall", matched by opening id.
 */
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Dorvarix.Cad.Catalog;
using System.Security.Cryptography;

namespace Dorvarix.AutoCAD.Host;

internal static partial class SpatialDrawingService
{
    /// <summary>
    /// Breadth-first flood fill in which two segments are linked only when some pair of their
    /// endpoints lies within the graph tolerance, so a segment ending mid-span of another stays in
    /// a separate component.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<WallSegmentInfo>> ConnectedRemainingWallComponents(
        IReadOnlyList<WallSegmentInfo> segments,
        double thickness)
    {
        var tolerance = GraphTolerance(thickness);
        // Sorting first makes each new component start from the lowest SegmentIndex still
        // unclaimed.
        var remaining = segments.OrderBy(item => item.SegmentIndex).ToList();
        var components = new List<IReadOnlyList<WallSegmentInfo>>();
        while (remaining.Count > 0)
        {
            var queue = new Queue<WallSegmentInfo>();
            var component = new List<WallSegmentInfo>();
            queue.Enqueue(remaining[0]);
            remaining.RemoveAt(0);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                component.Add(current);
                // Walks backwards so RemoveAt never shifts an entry that this loop has not yet
                // visited.
                for (var index = remaining.Count - 1; index >= 0; index -= 1)
                {
                    var candidate = remaining[index];
                    if (!WallSegmentsTouch(current, candidate, tolerance))
                    {
                        continue;
                    }

                    queue.Enqueue(candidate);
                    remaining.RemoveAt(index);
                }
            }

            components.Add(component.OrderBy(item => item.SegmentIndex).ToArray());
        }

        // Components come out ordered by their smallest SegmentIndex; the canonical key only
        // breaks ties, which arise only when SegmentIndex values repeat.
        return components
            .OrderBy(component => component.Min(item => item.SegmentIndex))
            .ThenBy(CanonicalWallComponentKey)
            .ToArray();
    }

    /// <summary>
    /// Compares endpoints only, inclusive of the tolerance; crossings through segment interiors are
    /// not detected here.
    /// </summary>
    private static bool WallSegmentsTouch(
        WallSegmentInfo left,
        WallSegmentInfo right,
        double tolerance) =>
        left.Start.DistanceTo(right.Start) <= tolerance ||
        left.Start.DistanceTo(right.End) <= tolerance ||
        left.End.DistanceTo(right.Start) <= tolerance ||
        left.End.DistanceTo(right.End) <= tolerance;
    /// <summary>
    /// Any existing "~split~" suffix is cut off first, so splitting an already split run yields
    /// base~split~hash, not a stacked suffix. The hash is the first 6 bytes of SHA-256 as 12
    /// lowercase hex characters. Identical geometry therefore gets the same id whatever the segment
    /// order or direction.
    /// </summary>
    private static string DeterministicSplitRunId(
        string sourceRunId,
        IReadOnlyList<WallSegmentInfo> component)
    {
        var markerIndex = sourceRunId.IndexOf("~split~", StringComparison.Ordinal);
        var baseRunId = markerIndex >= 0 ? sourceRunId[..markerIndex] : sourceRunId;
        var digest = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(CanonicalWallComponentKey(component)));
        return baseRunId + "~split~" + Convert.ToHexString(digest.AsSpan(0, 6)).ToLowerInvariant();
    }

    /// <summary>
    /// Each segment is written in whichever direction sorts first ordinally, and the segment
    /// strings are then sorted. For example, (1,0,0)-&gt;(0,0,0) and (0,0,0)-&gt;(1,0,0) both
    /// become "0,0,0&gt;1,0,0", making the key independent of direction and order.
    /// </summary>
    private static string CanonicalWallComponentKey(IEnumerable<WallSegmentInfo> component) =>
        string.Join("|", component
            .Select(segment =>
            {
                var forward = CanonicalPoint(segment.Start) + ">" + CanonicalPoint(segment.End);
                var reverse = CanonicalPoint(segment.End) + ">" + CanonicalPoint(segment.Start);
                return string.CompareOrdinal(forward, reverse) <= 0 ? forward : reverse;
            })
            .OrderBy(value => value, StringComparer.Ordinal));

    /// <summary>
    /// Rounding to 6 decimals lets coordinates that differ only by tiny floating noise produce the
    /// same text. The invariant culture keeps the decimal separator fixed.
    /// </summary>
    private static string CanonicalPoint(Point3d point) => string.Join(",",
        Math.Round(point.X, 6).ToString("R", CultureInfo.InvariantCulture),
        Math.Round(point.Y, 6).ToString("R", CultureInfo.InvariantCulture),
        Math.Round(point.Z, 6).ToString("R", CultureInfo.InvariantCulture));
    /// <summary>
    /// Deletes the run's entries from both index dictionaries; a missing dictionary or key is a
    /// no-op.
    /// </summary>
    private static void RemoveWallRunIndex(Database database, Transaction transaction, string runId)
    {
        var named = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (named.Contains(WallRunDictionaryName))
        {
            var dictionary = (DBDictionary)transaction.GetObject(named.GetAt(WallRunDictionaryName), OpenMode.ForWrite);
            if (dictionary.Contains(runId))
            {
                dictionary.Remove(runId);
            }
        }

        // Runs even when the wall run dictionary does not exist, because the imported-id
        // dictionary is checked on its own.
        RemoveImportedWallIdIndex(named, transaction, runId);
    }

    private static void RemoveImportedWallIdIndex(
        DBDictionary namedObjects,
        Transaction transaction,
        string runId)
    {
        if (!namedObjects.Contains(ImportedWallIdDictionaryName))
        {
            return;
        }

        var dictionary = (DBDictionary)transaction.GetObject(
            namedObjects.GetAt(ImportedWallIdDictionaryName),
            OpenMode.ForWrite);
        if (dictionary.Contains(runId))
        {
            dictionary.Remove(runId);
        }
    }
    /// <summary>
    /// Rewrites XData on every non-wall spatial entity whose opening id is in the list; entities
    /// with other opening ids are left alone. ToDictionary throws if two openings share an id.
    /// </summary>
    private static void UpdateOpeningCarriers(
        Database database,
        Transaction transaction,
        IReadOnlyList<OpeningInfo> openings)
    {
        var byId = openings.ToDictionary(item => item.OpeningId, StringComparer.Ordinal);
        foreach (ObjectId id in ModelSpace(database, transaction, OpenMode.ForRead))
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity ||
                !TryReadSpatialHeader(entity, out var carrier, out var openingId, out _) ||
                carrier == "wall" ||
                !byId.TryGetValue(openingId, out var opening))
            {
                continue;
            }

            // Entities were opened for read during the scan, so write access is requested only for
            // the ones actually changed.
            entity.UpgradeOpen();
            entity.XData = OpeningXData(opening);
        }
    }

    /// <summary>
    /// Appends the new opening, draws its carriers, then rebuilds the run from the full opening
    /// list in one transaction. The rebuild erases only entities tagged "wall", so the carriers
    /// just appended survive it. If anything throws before Commit, disposing the transaction
    /// discards all changes.
    /// </summary>
    private static OpeningInfo CreateOpening(
        Document document,
        WallSegmentInfo segment,
        OpeningKind kind,
        double distance,
        double width,
        int swingSide,
        bool hingeAtStart,
        string assetId,
        double sourceAxisRotation = 0.0)
    {
        using var _ = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        EnsureInfrastructure(document.Database, transaction);
        var run = ReadWallRun(document.Database, transaction, segment.RunId);
        var openings = ReadOpenings(document.Database, transaction, segment.RunId).ToList();
        // The new id is a GUID in "N" format, 32 hex digits without hyphens.
        var opening = new OpeningInfo(
            Guid.NewGuid().ToString("N"),
            segment.RunId,
            segment.SegmentIndex,
            kind,
            distance,
            width,
            swingSide,
            hingeAtStart,
            assetId,
            sourceAxisRotation);
        openings.Add(opening);
        AppendOpeningCarriers(document.Database, transaction, segment, opening);
        RebuildWallRun(document.Database, transaction, run, openings);
        transaction.Commit();
        return opening;
    }

    /// <summary>
    /// Erases the opening's carriers, rebuilds the wall without it, then regenerates the carriers
    /// of the remaining openings, all in one transaction.
    /// </summary>
    private static void RemoveOpening(Document document, OpeningInfo opening)
    {
        using var documentLock = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        // Snapshotting the ids with ToArray avoids erasing entities while enumerating the model
        // space record.
        foreach (var id in ModelSpace(document.Database, transaction, OpenMode.ForWrite).Cast<ObjectId>().ToArray())
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity ||
                !TryReadSpatialHeader(entity, out var carrier, out var openingId, out _) ||
                carrier == "wall" ||
                openingId != opening.OpeningId)
            {
                continue;
            }

            entity.UpgradeOpen();
            entity.Erase();
        }

        var run = ReadWallRun(document.Database, transaction, opening.RunId);
        // Filtering by id guarantees the removed opening is excluded from the rebuild even if it
        // is still readable from the stored data.
        var openings = ReadOpenings(document.Database, transaction, opening.RunId)
            .Where(item => item.OpeningId != opening.OpeningId)
            .ToArray();
        RebuildWallRun(document.Database, transaction, run, openings);
        RebuildOpeningCarriers(document.Database, transaction, run, openings);
        transaction.Commit();
    }

    /// <summary>
    /// Read-only check: the open-close transaction is never committed and no document lock is
    /// taken.
    /// </summary>
    private static bool CanPlaceOpening(
        Database database,
        WallSegmentInfo segment,
        double distance,
        double width,
        out string message,
        string? ignoredOpeningId = null)
    {
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        var existing = ReadOpenings(database, transaction, segment.RunId);
        return CanPlaceOpening(segment, distance, width, existing, out message, ignoredOpeningId);
    }

    /// <summary>
    /// Accepts an opening only if both its ends stay more than Epsilon inside the segment and it
    /// keeps clear of every other opening on the same SegmentIndex. Example: length 3, width 1,
    /// distance 0.5 gives 0.5 - 0.5 = 0 &lt;= Epsilon, so it is rejected. Passing ignoredOpeningId
    /// makes the check skip that opening's own entry.
    /// </summary>
    private static bool CanPlaceOpening(
        WallSegmentInfo segment,
        double distance,
        double width,
        IReadOnlyList<OpeningInfo> openings,
        out string message,
        string? ignoredOpeningId = null)
    {
        var halfWidth = width / 2;
        if (distance - halfWidth <= Epsilon || distance + halfWidth >= segment.Length - Epsilon)
        {
            message = "블록 폭이 벽 구간 끝을 벗어납니다. 더 안쪽을 선택하거나 더 작은 블록을 선택해 주세요.";
            return false;
        }

        foreach (var existing in openings.Where(item => item.SegmentIndex == segment.SegmentIndex))
        {
            if (existing.OpeningId == ignoredOpeningId)
            {
                continue;
            }

            // Two openings overlap when their centre gap is below half their summed widths. For
            // example, widths 0.9 and 0.7 give a limit of 0.8; a gap of exactly 0.8 is still
            // rejected because of the added Epsilon, so openings may not touch edge to edge.
            var limit = (existing.Width + width) / 2;
            if (Math.Abs(existing.Distance - distance) < limit + Epsilon)
            {
                message = "기존 문·창문과 겹칩니다. 다른 위치를 선택해 주세요.";
                return false;
            }
        }

        message = "배치 가능";
        return true;
    }


    /// <summary>
    /// Replaces all wall geometry tagged with this run id; carrier entities are untouched.
    /// </summary>
    private static void RebuildWallRun(
        Database database,
        Transaction transaction,
        WallRunInfo run,
        IReadOnlyList<OpeningInfo> openings)
    {
        StoreWallRunIndex(database, transaction, run);
        var modelSpace = ModelSpace(database, transaction, OpenMode.ForWrite);
        foreach (var id in modelSpace.Cast<ObjectId>().ToArray())
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity ||
                !TryReadSpatialHeader(entity, out var carrier, out _, out var runId) ||
                carrier != "wall" ||
                runId != run.RunId)
            {
                continue;
            }

            entity.UpgradeOpen();
            entity.Erase();
        }

        // Graph runs and runs whose segments cross are drawn as one united region instead of
        // mitered offset strips.
        if (run.IsGraph || HasSelfIntersection(run))
        {
            AppendUnifiedWallRegion(modelSpace, transaction, run, openings);
            return;
        }

        var offsets = BuildMiteredOffsets(run.Vertices, run.Thickness);
        // A closed run with no openings becomes a single ring region. If that fails, it is drawn
        // as two closed offset boundaries, dropping the final vertex as AppendClosedWallRegion
        // does.
        if (run.IsClosed && openings.Count == 0)
        {
            if (AppendClosedWallRegion(modelSpace, transaction, run, offsets))
            {
                return;
            }

            AppendClosedBoundary(modelSpace, transaction, run, offsets.Left.Take(run.Vertices.Count - 1));
            AppendClosedBoundary(modelSpace, transaction, run, offsets.Right.Take(run.Vertices.Count - 1));
            return;
        }

        // Otherwise each material span between openings becomes a separate chunk built from the
        // shared mitered offsets.
        foreach (var span in BuildWallMaterialSpans(run, openings))
        {
            AppendWallChunk(modelSpace, transaction, run, offsets, span.Start, span.End, span.Wrapped);
        }
    }
    /// <summary>
    /// Builds one rectangle per segment, one thickness wide, and extends an end by half the
    /// thickness where it joins another segment, or at every end of a closed run, so corners fill.
    /// Example: (0,0)-(4,0) with thickness 0.2, joined only at its start, spans x from -0.1 to 4
    /// and y from -0.1 to 0.1. The rectangles are united, openings are subtracted, and one region
    /// is appended.
    /// </summary>
    private static void AppendUnifiedWallRegion(
        BlockTableRecord modelSpace,
        Transaction transaction,
        WallRunInfo run,
        IReadOnlyList<OpeningInfo> openings)
    {
        var regions = new List<Region>();
        var halfThickness = run.Thickness / 2;
        for (var index = 0; index < run.Segments.Count; index++)
        {
            var segment = run.Segments[index];
            var startJoined = run.IsClosed || HasOtherIncidentSegment(run, index, segment.Start);
            var endJoined = run.IsClosed || HasOtherIncidentSegment(run, index, segment.End);
            var start = segment.Start - segment.Tangent * (startJoined ? halfThickness : 0);
            var end = segment.End + segment.Tangent * (endJoined ? halfThickness : 0);
            var normal = Perpendicular(segment.Tangent) * halfThickness;
            using var polyline = new Polyline(4) { Closed = true };
            var points = new[]
            {
                start + normal,
                end + normal,
                end - normal,
                start - normal,
            };
            for (var vertex = 0; vertex < points.Length; vertex++)
            {
                polyline.AddVertexAt(vertex, new Point2d(points[vertex].X, points[vertex].Y), 0, 0, 0);
            }

            var curveRegions = Region.CreateFromCurves(
                new DBObjectCollection { polyline });
            // Only the first region from each rectangle is used; a rectangle producing none is
            // simply skipped.
            if (curveRegions.Count > 0 && curveRegions[0] is Region curveRegion)
            {
                regions.Add(curveRegion);
            }
        }

        // With no regions the method throws, and the caller's uncommitted transaction discards the
        // erasures already made.
        if (regions.Count == 0)
        {
            throw new InvalidOperationException("교차 벽체 영역을 생성하지 못했습니다.");
        }

        // The first region becomes the result. Each other region is disposed after the union, even
        // if the union throws.
        var unified = regions[0];
        for (var index = 1; index < regions.Count; index++)
        {
            try
            {
                unified.BooleanOperation(BooleanOperationType.BoolUnite, regions[index]);
            }
            finally
            {
                regions[index].Dispose();
            }
        }

        foreach (var opening in openings)
        {
            // Openings whose segment index is outside the run are silently left uncut.
            if (opening.SegmentIndex < 0 || opening.SegmentIndex >= run.Segments.Count)
            {
                continue;
            }

            using var cutRegion = CreateOpeningCutRegion(run.Segments[opening.SegmentIndex], opening);
            unified.BooleanOperation(BooleanOperationType.BoolSubtract, cutRegion);
        }

        unified.Layer = WallLayer;
        unified.XData = WallRunXData(run);
        modelSpace.AppendEntity(unified);
        transaction.AddNewlyCreatedDBObject(unified, true);
    }

    /// <summary>
    /// Excludes the segment by matching SegmentIndex against the given index, then reports whether
    /// any remaining segment has an endpoint within tolerance of the point.
    /// </summary>
    private static bool HasOtherIncidentSegment(
        WallRunInfo run,
        int segmentIndex,
        Point3d point)
    {
        var tolerance = GraphTolerance(run.Thickness);
        return run.Segments.Where(segment => segment.SegmentIndex != segmentIndex).Any(
            segment => segment.Start.DistanceTo(point) <= tolerance ||
                       segment.End.DistanceTo(point) <= tolerance);
    }

    /// <summary>
    /// The cut rectangle is centred Distance along the segment from Start and spans the full
    /// opening width. It reaches 0.6 thickness to each side, past the wall faces at 0.5, so no
    /// sliver remains. For example, thickness 0.2 gives a half-depth of 0.12 against faces at 0.1.
    /// </summary>
    private static Region CreateOpeningCutRegion(WallSegmentInfo segment, OpeningInfo opening)
    {
        var center = segment.Start + segment.Tangent * opening.Distance;
        var along = segment.Tangent * (opening.Width / 2);
        var across = Perpendicular(segment.Tangent) * (segment.Thickness * 0.6);
        using var polyline = new Polyline(4) { Closed = true };
        var points = new[]
        {
            center - along - across,
            center + along - across,
            center + along + across,
            center - along + across,
        };
        for (var index = 0; index < points.Length; index++)
        {
            polyline.AddVertexAt(index, new Point2d(points[index].X, points[index].Y), 0, 0, 0);
        }

        var curveRegions = Region.CreateFromCurves(new DBObjectCollection { polyline });
        if (curveRegions.Count == 0 || curveRegions[0] is not Region region)
        {
            throw new InvalidOperationException("문·창문 개구 영역을 생성하지 못했습니다.");
        }

        return region;
    }


    /// <summary>
    /// Subtracts the inner offset ring from the outer one. A positive signed area, meaning
    /// counterclockwise, makes the right offset the outer ring. Any failure or exception returns
    /// false so the caller can fall back.
    /// </summary>
    private static bool AppendClosedWallRegion(
        BlockTableRecord modelSpace,
        Transaction transaction,
        WallRunInfo run,
        OffsetPath offsets)
    {
        static Polyline RegionBoundary(IReadOnlyList<Point3d> points)
        {
            var polyline = new Polyline(points.Count) { Closed = true };
            for (var index = 0; index < points.Count; index++)
            {
                polyline.AddVertexAt(index, new Point2d(points[index].X, points[index].Y), 0, 0, 0);
            }

            return polyline;
        }

        var count = run.Vertices.Count - 1;
        var ccw = SignedArea(run.Vertices.Take(count)) > 0;
        var outer = (ccw ? offsets.Right : offsets.Left).Take(count).ToArray();
        var inner = (ccw ? offsets.Left : offsets.Right).Take(count).ToArray();
        try
        {
            using var outerPolyline = RegionBoundary(outer);
            using var innerPolyline = RegionBoundary(inner);
            var outerRegions = Region.CreateFromCurves(new DBObjectCollection { outerPolyline });
            var innerRegions = Region.CreateFromCurves(new DBObjectCollection { innerPolyline });
            if (outerRegions.Count == 0 || innerRegions.Count == 0 ||
                outerRegions[0] is not Region outerRegion ||
                innerRegions[0] is not Region innerRegion)
            {
                // Regions that were created but cannot be used are disposed before reporting
                // failure.
                foreach (DBObject created in outerRegions) created.Dispose();
                foreach (DBObject created in innerRegions) created.Dispose();
                return false;
            }

            // The inner region is only an operand and is disposed. The outer region is handed to
            // the database through AppendEntity and AddNewlyCreatedDBObject.
            using (innerRegion)
            {
                outerRegion.BooleanOperation(BooleanOperationType.BoolSubtract, innerRegion);
                outerRegion.Layer = WallLayer;
                outerRegion.XData = WallRunXData(run);
                modelSpace.AppendEntity(outerRegion);
                transaction.AddNewlyCreatedDBObject(outerRegion, true);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tests every pair of non-adjacent segments; neighbours share a vertex and would always touch.
    /// In a closed run, the first and last segments also count as neighbours.
    /// </summary>
    private static bool HasSelfIntersection(WallRunInfo run)
    {
        for (var left = 0; left < run.Segments.Count; left += 1)
        {
            for (var right = left + 1; right < run.Segments.Count; right += 1)
            {
                if (right == left + 1 || (run.IsClosed && left == 0 && right == run.Segments.Count - 1))
                {
                    continue;
                }

                if (SegmentsIntersectOrOverlap(run.Segments[left], run.Segments[right]))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Treats segments as p + t·r and q + u·s. When they are not parallel, both parameters must
    /// fall within [0,1] widened by Epsilon. With Cross as the planar cross product, (0,0)-(2,0)
    /// against (1,-1)-(1,1) gives denominator 4 and t = u = 0.5, so they intersect.
    /// </summary>
    private static bool SegmentsIntersectOrOverlap(
        WallSegmentInfo left,
        WallSegmentInfo right)
    {
        var p = left.Start;
        var r = left.Start.GetVectorTo(left.End);
        var q = right.Start;
        var s = right.Start.GetVectorTo(right.End);
        var denominator = Cross(r, s);
        var qp = q - p;
        if (Math.Abs(denominator) > Epsilon)
        {
            var leftT = Cross(qp, s) / denominator;
            var rightT = Cross(qp, r) / denominator;
            return leftT >= -Epsilon && leftT <= 1.0 + Epsilon &&
                rightT >= -Epsilon && rightT <= 1.0 + Epsilon;
        }

        // Parallel but offset lines never meet.
        if (Math.Abs(Cross(qp, r)) > Epsilon)
        {
            return false;
        }

        var rr = r.DotProduct(r);
        // A zero-length left segment has no direction to project onto, so it is reported as not
        // overlapping.
        if (rr <= Epsilon)
        {
            return false;
        }

        // Projects the right segment's endpoints onto the left segment's parameter and checks
        // whether [t0,t1] meets [0,1]. Example: (0,0)-(2,0) against (3,0)-(5,0) gives t0 = 1.5 and
        // t1 = 2.5; since 1.5 > 1 + Epsilon, the result is false.
        var t0 = qp.DotProduct(r) / rr;
        var t1 = t0 + s.DotProduct(r) / rr;
        return Math.Max(Math.Min(t0, t1), 0.0) <= Math.Min(Math.Max(t0, t1), 1.0) + Epsilon;
    }
}
