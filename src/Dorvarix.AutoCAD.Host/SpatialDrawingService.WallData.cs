/*
 * Reads and writes the wall, opening and fixture-host data that this service keeps inside an
 * AutoCAD drawing. Wall runs live in three places: as Xrecords in a named-objects dictionary (the
 * indexed form), as per-segment or per-run XData on model-space entities, or as a header-only
 * XData tag that points back to the indexed record. Fixture bindings live in an Xrecord in a block
 * reference's extension dictionary. Readers try the indexed dictionary first and fall back to
 * scanning model space. Layouts are told apart by marker strings and by value count, and malformed
 * data yields false, null or a skipped item. The XData builders at the end write the headers those
 * readers recognise.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using Dorvarix.AutoCAD.Host;
using Dorvarix.Cad.Auth;
using Dorvarix.Cad.Catalog;
using Dorvarix.Cad.Core;
using Dorvarix.Cad.UI;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Dorvarix.AutoCAD.Host;

internal static partial class SpatialDrawingService
{
    /// <summary>
    /// Returns null for every failure, whether the record is absent, too short, has the wrong
    /// marker or fails conversion, so callers cannot distinguish "no binding" from "damaged
    /// binding".
    /// </summary>
    private static ImportedFixtureHostBinding? ReadImportedFixtureHost(
        BlockReference reference,
        Transaction transaction)
    {
        var extension = reference.ExtensionDictionary;
        // A block reference without an extension dictionary has no binding. Checking here avoids
        // opening a null id.
        if (extension.IsNull)
        {
            return null;
        }

        try
        {
            var dictionary = (DBDictionary)transaction.GetObject(reference.ExtensionDictionary, OpenMode.ForRead);
            // The named entry must exist and must be an Xrecord. Any other object type there
            // counts as no binding.
            if (!dictionary.Contains(ImportedFixtureHostRecordName)
                || transaction.GetObject(dictionary.GetAt(ImportedFixtureHostRecordName), OpenMode.ForRead)
                    is not Xrecord record)
            {
                return null;
            }

            var values = record.Data?.AsArray();
            // The fixed part is seven values: version marker, asset id, placement, offset flag,
            // offset, height flag and height.
            if (values is null
                || values.Length < 7
                || values[0].Value?.ToString() != "dorvarix.ops.fixture-host.v1")
            {
                return null;
            }

            var assetId = values[1].Value?.ToString();
            if (string.IsNullOrWhiteSpace(assetId))
            {
                // A blank asset id is normalised to null. That also changes the placement fallback
                // below from "wall_attached" to "free".
                assetId = null;
            }

            var placement = CadOpsSnapshotContract.SafeCatalogToken(
                values[2].Value?.ToString(),
                assetId is null ? "free" : "wall_attached");
            // Index 3 is a flag. When it is zero the offset is absent, whatever index 4 holds.
            // Otherwise index 4 is passed through Ratio. For example, flag 1 with value 0.25 gives
            // Ratio(0.25).
            var offsetFromStart = Convert.ToInt16(
                values[3].Value,
                System.Globalization.CultureInfo.InvariantCulture) == 0
                ? (double?)null
                : CadOpsSnapshotContract.Ratio(Convert.ToDouble(
                    values[4].Value,
                    System.Globalization.CultureInfo.InvariantCulture));
            // Same flag-then-value pattern as the offset, using indexes 5 and 6 and passing the
            // value through Millimetres.
            var heightMm = Convert.ToInt16(
                values[5].Value,
                System.Globalization.CultureInfo.InvariantCulture) == 0
                ? (double?)null
                : CadOpsSnapshotContract.Millimetres(Convert.ToDouble(
                    values[6].Value,
                    System.Globalization.CultureInfo.InvariantCulture));

            IReadOnlyDictionary<string, System.Text.Json.JsonElement>? properties = null;
            if (values.Length > 7)
            {
                // Every value after the seventh is joined in order into one JSON string, so a
                // payload split across several XData entries is rebuilt before parsing.
                var payload = string.Concat(values
                    .Skip(7)
                    .Select(value => value.Value?.ToString() ?? ""));
                // A payload over 32000 UTF-8 bytes is ignored. The binding is still returned, with
                // properties left null.
                if (System.Text.Encoding.UTF8.GetByteCount(payload) <= 32000)
                {
                    // Invalid JSON throws here, and the catch below then discards the whole
                    // binding, not just the properties.
                    var parsed = System.Text.Json.JsonSerializer
                        .Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(payload);
                    // An empty object, or one with more than 128 keys, is dropped and properties
                    // stays null.
                    if (parsed is not null && parsed.Count is > 0 and <= 128)
                    {
                        properties = parsed;
                    }
                }
            }

            return new ImportedFixtureHostBinding(
                assetId,
                offsetFromStart,
                heightMm,
                placement,
                properties);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns every decodable indexed run in dictionary enumeration order. Entries that are not
    /// Xrecords or fail decoding are skipped silently.
    /// </summary>
    private static IReadOnlyList<WallRunInfo> ReadIndexedWallRuns(
        Database database,
        Transaction transaction)
    {
        var namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!namedObjects.Contains(WallRunDictionaryName))
        {
            // A drawing without the wall-run dictionary simply has no indexed runs.
            return Array.Empty<WallRunInfo>();
        }

        var directory = (DBDictionary)transaction.GetObject(namedObjects.GetAt(WallRunDictionaryName), OpenMode.ForRead);
        var runs = new List<WallRunInfo>();
        foreach (DBDictionaryEntry entry in directory)
        {
            if (transaction.GetObject(entry.Value, OpenMode.ForRead) is Xrecord record
                && TryDecodeIndexedWallRun(record.Data, out var run))
            {
                runs.Add(run);
            }
        }
        return runs;
    }

    /// <summary>
    /// Looks the run up directly by its id as the dictionary key instead of scanning all entries.
    /// </summary>
    private static bool TryReadIndexedWallRun(
        Database database,
        Transaction transaction,
        string runId,
        out WallRunInfo run)
    {
        var namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (namedObjects.Contains(WallRunDictionaryName))
        {
            var directory = (DBDictionary)transaction.GetObject(namedObjects.GetAt(WallRunDictionaryName), OpenMode.ForRead);
            if (directory.Contains(runId)
                && transaction.GetObject(directory.GetAt(runId), OpenMode.ForRead) is Xrecord record
                && TryDecodeIndexedWallRun(record.Data, out run))
            {
                return true;
            }
        }
        // On failure run is left null. Callers must check the return value before touching it.
        run = null!;
        return false;
    }

    /// <summary>
    /// The indexed record layout is: marker, run id, thickness, count, then geometry. Version 1
    /// stores count vertices as XYZ triples. Version 2 stores count independent segments as start
    /// and end XYZ.
    /// </summary>
    private static bool TryDecodeIndexedWallRun(ResultBuffer? buffer, out WallRunInfo run)
    {
        var values = buffer?.AsArray();
        var marker = values is { Length: > 0 } ? values[0].Value?.ToString() : null;
        // Both versions need at least ten values, so a version 1 record with two vertices (4 + 2*3
        // = 10) is the smallest accepted.
        if (values is null || values.Length < 10 || marker is not ("dorvarix.spatial.wall-run.v1" or "dorvarix.spatial.wall-run.v2"))
        {
            run = null!;
            return false;
        }
        try
        {
            var runId = values[1].Value?.ToString() ?? "";
            var thickness = Convert.ToDouble(values[2].Value);
            var count = Convert.ToInt32(values[3].Value);
            // An empty id or a thickness at or below Epsilon is rejected through the catch below.
            if (runId.Length == 0 || thickness <= Epsilon)
                throw new InvalidDataException();

            if (marker == "dorvarix.spatial.wall-run.v2")
            {
                // Version 2 demands an exact length. For example, count 2 needs 4 + 2*6 = 16
                // values, and any extra or missing value rejects the record.
                if (count < 1 || values.Length != 4 + count * 6)
                    throw new InvalidDataException();

                var segments = Enumerable.Range(0, count)
                    .Select(index =>
                    {
                        var offset = 4 + index * 6;
                        var start = new Point3d(
                            Convert.ToDouble(values[offset].Value),
                            Convert.ToDouble(values[offset + 1].Value),
                            Convert.ToDouble(values[offset + 2].Value));
                        var end = new Point3d(
                            Convert.ToDouble(values[offset + 3].Value),
                            Convert.ToDouble(values[offset + 4].Value),
                            Convert.ToDouble(values[offset + 5].Value));
                        return new WallSegmentInfo(runId, index, start, end, thickness);
                    })
                    .ToArray();
                // The run is flagged as having a junction if WallJunctionCount finds one, or if
                // any segment's end lies farther than GraphTolerance(thickness) from the next
                // segment's start. A single segment gives an empty Zip, which contributes nothing.
                var hasJunction = WallJunctionCount(new WallRunInfo(runId, segments, true)) > 0
                    || !segments.Zip(segments.Skip(1), (left, right) => left.End.DistanceTo(right.Start) <= GraphTolerance(thickness)).All(value => value);
                run = WallRunInfo.FromSegments(
                    runId,
                    segments,
                    thickness,
                    hasJunction);
            }
            else
            {
                // Version 1 only needs enough values. Trailing extras are tolerated, unlike
                // version 2. For example, count 3 needs at least 13 values.
                if (count < 2 || values.Length < 4 + count * 3)
                    throw new InvalidDataException();

                var vertices = Enumerable.Range(0, count)
                    .Select(index =>
                    {
                        var offset = 4 + index * 3;
                        return new Point3d(
                            Convert.ToDouble(values[offset].Value),
                            Convert.ToDouble(values[offset + 1].Value),
                            Convert.ToDouble(values[offset + 2].Value));
                    })
                    .ToArray();
                run = WallRunInfo.FromVertices(
                    runId,
                    vertices,
                    thickness);
            }
            // A run with any segment of length at or below Epsilon returns false, even though run
            // has already been assigned.
            return run.Segments.All(segment => segment.Length > Epsilon);
        }
        catch
        {
            run = null!;
            return false;
        }
    }

    /// <summary>
    /// Looks in three places in order: the indexed record, then the first model-space entity
    /// carrying run-v3 XData for this id, then the per-segment XData gathered across all entities.
    /// </summary>
    private static WallRunInfo ReadWallRun(Database database, Transaction transaction, string runId)
    {
        if (TryReadIndexedWallRun(database, transaction, runId, out var indexed)) return indexed;
        var segments = new Dictionary<int, WallSegmentInfo>();
        foreach (var id in ModelSpace(database, transaction, OpenMode.ForRead))
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity)
                continue;
            if (TryReadWallRunEntity(entity, out var hostedRun) && hostedRun.RunId == runId)
            {
                return hostedRun;
            }
            if (TryReadWallSegment(entity, out var segment) && segment.RunId == runId)
                segments[segment.SegmentIndex] = segment;
        }
        if (segments.Count == 0)
            throw new InvalidOperationException("벽체 호스트 정보를 찾을 수 없습니다.");
        // Segments are ordered by index. Gaps in the index sequence are not filled.
        return new WallRunInfo(runId, segments.OrderBy(pair => pair.Key).Select(pair => pair.Value).ToArray(), false);
    }

    /// <summary>
    /// Resolves the entity the user picked to one wall segment. A run-based wall returns the run
    /// segment closest to pickedPoint, and a per-segment entity returns its own segment.
    /// </summary>
    private static bool TryReadWallSegment(
        Database database,
        ObjectId objectId,
        Point3d pickedPoint,
        out WallSegmentInfo segment)
    {
        // Opens its own open-close transaction, which is disposed when the method returns, so the
        // segment values must not depend on objects opened here.
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        if (transaction.GetObject(objectId, OpenMode.ForRead) is Entity entity)
        {
            if (TryReadSpatialHeader(entity, out var kind, out _, out var runId)
                && kind == "wall"
                && TryReadIndexedWallRun(database, transaction, runId, out var run))
            {
                // OrderBy is stable, so when two segments are equally close the one earlier in the
                // run wins.
                segment = run.Segments.OrderBy(item => DistanceToSegment(item, pickedPoint)).First();
                return true;
            }
            if (TryReadWallRunEntity(entity, out var legacyRun))
            {
                segment = legacyRun.Segments.OrderBy(item => DistanceToSegment(item, pickedPoint)).First();
                return true;
            }
            if (TryReadWallSegment(entity, out segment))
                return true;
        }
        segment = default;
        return false;
    }

    /// <summary>
    /// Projects the point onto the segment, clamps the parameter to the range 0 to 1, and measures
    /// to that foot point. For (0,0)-(10,0) and point (4,3), t = 0.4 and the distance is 3. For
    /// point (15,3), t = 1.5 is clamped to 1 and the distance is about 5.83.
    /// </summary>
    private static double DistanceToSegment(WallSegmentInfo segment, Point3d point)
    {
        var vector = segment.Start.GetVectorTo(segment.End);
        var denominator = vector.DotProduct(vector);
        // A segment whose squared length is at or below Epsilon is treated as a point at its
        // start, which avoids dividing by zero.
        if (denominator <= Epsilon)
            return point.DistanceTo(segment.Start);
        var projection = Math.Clamp(
            segment.Start.GetVectorTo(point).DotProduct(vector) / denominator,
            0.0,
            1.0);
        return point.DistanceTo(segment.Start + vector * projection);
    }

    /// <summary>
    /// Only indexed runs are searched, so walls that exist only as entity XData are never found
    /// here.
    /// </summary>
    private static bool TryFindNearestWallSegment(
        Database database,
        Point3d pickedPoint,
        out WallSegmentInfo segment,
        out double projectedDistance)
    {
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        var runs = ReadIndexedWallRuns(database, transaction);
        var nearest = default(WallSegmentInfo);
        var smallestDistance = double.MaxValue;
        foreach (var run in runs)
        {
            foreach (var candidate in run.Segments)
            {
                var distance = DistanceToSegment(candidate, pickedPoint);
                // The strict comparison keeps the first segment found when distances tie.
                if (distance >= smallestDistance)
                    continue;
                nearest = candidate;
                smallestDistance = distance;
            }
        }
        // When there are no runs, smallestDistance stays double.MaxValue and fails this test. A
        // hit must lie within half the wall thickness plus 100 converted by ToDrawingUnits from
        // the centre line.
        if (nearest.Length <= Epsilon || smallestDistance > nearest.Thickness / 2 + ToDrawingUnits(database, 100.0))
        {
            segment = default;
            projectedDistance = 0;
            return false;
        }
        segment = nearest;
        // The second output comes from ProjectDistance only on success. Failure sets it to 0.
        projectedDistance = ProjectDistance(nearest, pickedPoint);
        return true;
    }

    /// <summary>
    /// Reads per-segment XData in two layouts. With 11 or more values it reads the segment index at
    /// 3, start at 4–6, end at 7–9 and thickness at 10, which is what WallXData writes. With
    /// exactly 10 values there is no index, the index defaults to 0, and every field sits one
    /// position earlier.
    /// </summary>
    private static bool TryReadWallSegment(Entity entity, out WallSegmentInfo segment)
    {
        Point3d Point(TypedValue[] values, int index) => new(
            Convert.ToDouble(values[index].Value),
            Convert.ToDouble(values[index + 1].Value),
            Convert.ToDouble(values[index + 2].Value));

        var values = entity.XData?.AsArray();
        // Run header XData from WallRunXData has only six values, so this reader rejects it.
        if (values is null || values.Length < 10
            || values[0].Value?.ToString() != RegAppName
            || values[1].Value?.ToString() != "wall")
        {
            segment = default;
            return false;
        }
        try
        {
            if (values.Length >= 11)
            {
                segment = new WallSegmentInfo(
                    values[2].Value.ToString()!,
                    Convert.ToInt32(values[3].Value),
                    Point(values, 4),
                    Point(values, 7),
                    Convert.ToDouble(values[10].Value));
            }
            else
            {
                segment = new WallSegmentInfo(
                    values[2].Value.ToString()!,
                    0,
                    Point(values, 3),
                    Point(values, 6),
                    Convert.ToDouble(values[9].Value));
            }
            // Zero-length segments are reported as not found, even though segment is assigned.
            return segment.Length > Epsilon;
        }
        catch
        {
            segment = default;
            return false;
        }
    }

    /// <summary>
    /// Reads the run-v3 layout: marker at 3, thickness at 4, vertex count at 5, then XYZ triples
    /// from index 6. For example, count 4 needs at least 18 values. Unlike the indexed decoder, it
    /// does not check thickness or segment length.
    /// </summary>
    private static bool TryReadWallRunEntity(Entity entity, out WallRunInfo run)
    {
        var values = entity.XData?.AsArray();
        if (values is null || values.Length < 12
            || values[0].Value?.ToString() != RegAppName
            || values[1].Value?.ToString() != "wall"
            || values[3].Value?.ToString() != "run-v3")
        {
            run = null!;
            return false;
        }
        try
        {
            var runId = values[2].Value.ToString()!;
            var thickness = Convert.ToDouble(values[4].Value);
            var count = Convert.ToInt32(values[5].Value);
            if (count < 2 || values.Length < 6 + count * 3)
                throw new InvalidOperationException();
            var vertices = Enumerable.Range(0, count)
                .Select(index =>
                {
                    var offset = 6 + index * 3;
                    return new Point3d(
                        Convert.ToDouble(values[offset].Value),
                        Convert.ToDouble(values[offset + 1].Value),
                        Convert.ToDouble(values[offset + 2].Value));
                })
                .ToArray();
            run = WallRunInfo.FromVertices(runId, vertices, thickness);
            return true;
        }
        catch
        {
            run = null!;
            return false;
        }
    }

    /// <summary>
    /// Collects every door and window in model space whose run id at index 3 matches. A 10th value
    /// marks the newer layout, where the segment index at 4 shifts the later fields by one.
    /// </summary>
    private static IReadOnlyList<OpeningInfo> ReadOpenings(
        Database database,
        Transaction transaction,
        string runId)
    {
        var openings = new Dictionary<string, OpeningInfo>(StringComparer.Ordinal);
        foreach (var id in ModelSpace(database, transaction, OpenMode.ForRead))
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity)
                continue;
            var values = entity.XData?.AsArray();
            if (values is null || values.Length < 9 || values[0].Value?.ToString() != RegAppName)
                continue;
            var kindName = values[1].Value?.ToString();
            if (kindName is not ("door" or "window"))
                continue;
            if (values[3].Value?.ToString() != runId)
                continue;
            try
            {
                var hasSegmentIndex = values.Length >= 10;
                var openingId = values[2].Value.ToString()!;
                var segmentIndex = hasSegmentIndex
                    ? Convert.ToInt32(values[4].Value)
                    : 0;
                var kind = kindName == "door" ? OpeningKind.Door : OpeningKind.Window;
                var distance = Convert.ToDouble(values[hasSegmentIndex ? 5 : 4].Value);
                var width = Convert.ToDouble(values[hasSegmentIndex ? 6 : 5].Value);
                var swingSide = Convert.ToInt32(values[hasSegmentIndex ? 7 : 6].Value);
                var hingeAtStart = Convert.ToInt32(values[hasSegmentIndex ? 8 : 7].Value) == 1;
                // The older layout has no asset field, so "legacy" is used, and the segment index
                // defaults to 0.
                var assetId = hasSegmentIndex ? values[9].Value?.ToString() ?? "" : "legacy";
                var opening = new OpeningInfo(
                    openingId,
                    runId,
                    segmentIndex,
                    kind,
                    distance,
                    width,
                    swingSide,
                    hingeAtStart,
                    assetId,
                    values.Length >= 11 ? Convert.ToDouble(values[10].Value) : 0);
                // Keyed by opening id, so a duplicate found later replaces the earlier one.
                openings[opening.OpeningId] = opening;
            }
            catch
            {
                // 손상된 개구부 항목은 건너뛴다.
            }
        }
        return openings.Values.ToArray();
    }

    /// <summary>
    /// Needs at least four values. For walls the object id itself is the run id. Other kinds take
    /// the run id from index 3.
    /// </summary>
    private static bool TryReadSpatialHeader(
        Entity entity,
        out string kind,
        out string objectId,
        out string runId)
    {
        var values = entity.XData?.AsArray();
        if (values is null || values.Length < 4 || values[0].Value?.ToString() != RegAppName)
        {
            kind = objectId = runId = "";
            return false;
        }
        kind = values[1].Value?.ToString() ?? "";
        objectId = values[2].Value?.ToString() ?? "";
        runId = kind == "wall" ? objectId : values[3].Value?.ToString() ?? "";
        // Success requires a non-empty kind and object id. An empty run id still passes.
        return kind.Length > 0 && objectId.Length > 0;
    }

    /// <summary>
    /// Writes the 11-value segment layout. Group codes follow DXF XData: 1001 is the registered
    /// application, 1000 a string, 1071 a 32-bit integer and 1040 a real.
    /// </summary>
    private static ResultBuffer WallXData(WallSegmentInfo segment) => new(
        new TypedValue(1001, RegAppName),
        new TypedValue(1000, "wall"),
        new TypedValue(1000, segment.RunId),
        new TypedValue(1071, segment.SegmentIndex),
        new TypedValue(1040, segment.Start.X),
        new TypedValue(1040, segment.Start.Y),
        new TypedValue(1040, segment.Start.Z),
        new TypedValue(1040, segment.End.X),
        new TypedValue(1040, segment.End.Y),
        new TypedValue(1040, segment.End.Z),
        new TypedValue(1040, segment.Thickness));

    /// <summary>
    /// Writes only a header marked "run-ref-v4" with id, thickness and segment count, and no
    /// geometry. TryReadSpatialHeader resolves it to the indexed run, while both XData wall readers
    /// reject it.
    /// </summary>
    private static ResultBuffer WallRunXData(WallRunInfo run) => new(
        new TypedValue(1001, RegAppName),
        new TypedValue(1000, "wall"),
        new TypedValue(1000, run.RunId),
        new TypedValue(1000, "run-ref-v4"),
        new TypedValue(1040, run.Thickness),
        new TypedValue(1071, run.Segments.Count));

    /// <summary>
    /// Writes the full 11-value opening layout that ReadOpenings reads back. Swing side and the
    /// hinge flag are stored as 16-bit integers (code 1070).
    /// </summary>
    private static ResultBuffer OpeningXData(OpeningInfo opening) => new(
        new TypedValue(1001, RegAppName),
        new TypedValue(1000, opening.Kind == OpeningKind.Door ? "door" : "window"),
        new TypedValue(1000, opening.OpeningId),
        new TypedValue(1000, opening.RunId),
        new TypedValue(1071, opening.SegmentIndex),
        new TypedValue(1040, opening.Distance),
        new TypedValue(1040, opening.Width),
        new TypedValue(1070, (short)opening.SwingSide),
        new TypedValue(1070, (short)(opening.HingeAtStart ? 1 : 0)),
        new TypedValue(1000, opening.AssetId),
        new TypedValue(1040, opening.SourceAxisRotation));

    /// <summary>
    /// Tags a dimension with its run and segment. Its kind "wall-dimension" is one that
    /// ReadOpenings and the wall readers do not accept.
    /// </summary>
    private static ResultBuffer WallDimensionXData(string runId, int segmentIndex) => new(
        new TypedValue(1001, RegAppName),
        new TypedValue(1000, "wall-dimension"),
        new TypedValue(1000, runId),
        new TypedValue(1070, (short)segmentIndex));
}
