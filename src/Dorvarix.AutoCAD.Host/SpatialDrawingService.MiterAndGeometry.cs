/*
 * Supports an AutoCAD wall-drawing service by tagging and reading dimension entities through
 * extended data, building mitered left and right offset lines for a wall centreline, and
 * previewing the segment being placed. It also ensures the registered application names and layers
 * exist before entities are written, and converts between millimetres and drawing units. Geometry
 * is planar: perpendiculars and cross products use only X and Y. Offsets built by
 * BuildMiteredOffsets are reused by CalculatePreviewTail, so the two must stay index-aligned with
 * the vertex list.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using Dorvarix.Cad.Catalog;

namespace Dorvarix.AutoCAD.Host;

internal static partial class SpatialDrawingService
{
    /// <summary>
    /// Record layout read back by TryReadOpeningDimension: the app name (code 1001), a type marker,
    /// run id, opening id, then the side as a 16-bit integer (code 1070) at index 4.
    /// </summary>
    private static ResultBuffer OpeningDimensionXData(string runId, string openingId, int side)
    {
        return new ResultBuffer(
            new TypedValue(1001, RegAppName),
            new TypedValue(1000, "opening-offset-dimension"),
            new TypedValue(1000, runId),
            new TypedValue(1000, openingId),
            new TypedValue(1070, (short)side));
    }

    /// <summary>
    /// Recognises only XData with at least four values whose app name and "wall-dimension" marker
    /// match; otherwise it reports an empty run id and segment index -1.
    /// </summary>
    private static bool TryReadWallDimension(Entity entity, out string runId, out int segmentIndex)
    {
        var values = entity.XData?.AsArray();
        if (values is { Length: >= 4 } &&
            values[0].Value?.ToString() == RegAppName &&
            values[1].Value?.ToString() == "wall-dimension")
        {
            runId = values[2].Value?.ToString() ?? "";
            segmentIndex = Convert.ToInt32(values[3].Value);
            // A matching record with an empty run id still fails, but segmentIndex keeps the value
            // read rather than -1.
            return runId.Length > 0;
        }

        runId = "";
        segmentIndex = -1;
        return false;
    }

    private static bool TryReadOpeningDimension(Entity entity, out string runId, out string openingId, out int side)
    {
        var values = entity.XData?.AsArray();
        if (values is { Length: >= 5 } &&
            values[0].Value?.ToString() == RegAppName &&
            values[1].Value?.ToString() == "opening-offset-dimension")
        {
            runId = values[2].Value?.ToString() ?? "";
            openingId = values[3].Value?.ToString() ?? "";
            side = Convert.ToInt32(values[4].Value);
            // Side must be exactly -1 or 1, so a record carrying 0 is rejected even though all
            // outputs were filled from it.
            return runId.Length > 0 && openingId.Length > 0 && side is -1 or 1;
        }

        runId = "";
        openingId = "";
        side = 0;
        return false;
    }

    /// <summary>
    /// One straight piece of a wall run; Length and Tangent are recomputed from the endpoints on
    /// every access.
    /// </summary>
    private readonly record struct WallSegmentInfo(
        string RunId,
        int SegmentIndex,
        Point3d Start,
        Point3d End,
        double Thickness)
    {
        public double Length => Start.DistanceTo(End);
        public Vector3d Tangent => Start.GetVectorTo(End).GetNormal();
    }

    /// <summary>
    /// Returns left and right point arrays the same length as the vertices, where left is the
    /// centreline pushed along the counter-clockwise perpendicular by half the thickness and right
    /// the opposite way.
    /// </summary>
    private static OffsetPath BuildMiteredOffsets(
        IReadOnlyList<Point3d> vertices,
        double thickness)
    {
        if (vertices.Count < 2)
        {
            throw new ArgumentException("벽체 경로에는 두 점 이상이 필요합니다.", nameof(vertices));
        }

        var leftPoints = new Point3d[vertices.Count];
        var rightPoints = new Point3d[vertices.Count];
        // A path of at least four points whose last point repeats the first is treated as closed,
        // so every corner, including the start, is mitered against its wrap-around neighbour.
        if (vertices.Count >= 4 && vertices[0].DistanceTo(vertices[^1]) <= Epsilon)
        {
            var unique = vertices.Count - 1;
            var half = thickness / 2;
            for (var index = 0; index < unique; index++)
            {
                // For a square given as five points, unique is 4, so index 0 takes index 3 as its
                // previous corner.
                var previous = (index - 1 + unique) % unique;
                var next = (index + 1) % unique;
                var previousTangent = vertices[previous].GetVectorTo(vertices[index]).GetNormal();
                var nextTangent = vertices[index].GetVectorTo(vertices[next]).GetNormal();
                leftPoints[index] = MiterPoint(vertices[index], previousTangent, nextTangent, half);
                rightPoints[index] = MiterPoint(vertices[index], previousTangent, nextTangent, -half);
            }
            // Copying the first offsets onto the duplicate last vertex makes the outline close
            // exactly.
            leftPoints[^1] = leftPoints[0];
            rightPoints[^1] = rightPoints[0];
            return new OffsetPath(leftPoints, rightPoints);
        }

        // Open paths get square ends: for (0,0) to (1000,0) with thickness 200, left starts at
        // (0,100) and right at (0,-100).
        var first = Perpendicular(vertices[0].GetVectorTo(vertices[1]).GetNormal());
        var halfThickness = thickness / 2;
        leftPoints[0] = vertices[0] + first * halfThickness;
        rightPoints[0] = vertices[0] - first * halfThickness;
        for (var index = 1; index < vertices.Count - 1; index++)
        {
            var previous = vertices[index - 1].GetVectorTo(vertices[index]).GetNormal();
            var next = vertices[index].GetVectorTo(vertices[index + 1]).GetNormal();
            leftPoints[index] = MiterPoint(vertices[index], previous, next, halfThickness);
            rightPoints[index] = MiterPoint(vertices[index], previous, next, -halfThickness);
        }

        var last = Perpendicular(
            vertices[^2].GetVectorTo(vertices[^1]).GetNormal());
        leftPoints[^1] = vertices[^1] + last * halfThickness;
        rightPoints[^1] = vertices[^1] - last * halfThickness;
        return new OffsetPath(leftPoints, rightPoints);
    }

    /// <summary>
    /// Benchmark that times repeated preview-tail calculations over a zigzag path stepping 100 in X
    /// and alternating 0/25 in Y with thickness 150, returning elapsed milliseconds. Counts are
    /// clamped to 2..10000 vertices and 1..100000 iterations.
    /// </summary>
    internal static long MeasureWallPreviewTail(int fixedVertexCount = 1000, int iterations = 10000)
    {
        fixedVertexCount = Math.Clamp(fixedVertexCount, 2, 10000);
        iterations = Math.Clamp(iterations, 1, 100000);
        var fixedVertices = Enumerable.Range(0, fixedVertexCount)
            .Select(index => new Point3d(index * 100, index % 2 == 0 ? 0 : 25, 0))
            .ToArray();
        var fixedOffsets = BuildMiteredOffsets(fixedVertices, 150);
        var stopwatch = Stopwatch.StartNew();
        PreviewTail last = default;
        for (var index = 0; index < iterations; index++)
        {
            last = CalculatePreviewTail(
                fixedVertices,
                fixedOffsets,
                new Point3d(fixedVertices[^1].X + 100, fixedVertices[^1].Y + index % 17, 0),
                150);
        }
        stopwatch.Stop();
        // Keeps the last computed tail referenced after timing so the loop's results are still
        // used.
        GC.KeepAlive(last);
        return stopwatch.ElapsedMilliseconds;
    }

    /// <summary>
    /// Computes the outline of the segment from the last fixed vertex to the candidate without
    /// rebuilding the whole path. fixedVertices must be non-empty and fixedOffsets must come from
    /// BuildMiteredOffsets on the same vertices.
    /// </summary>
    private static PreviewTail CalculatePreviewTail(
        IReadOnlyList<Point3d> fixedVertices,
        OffsetPath fixedOffsets,
        Point3d candidate,
        double thickness)
    {
        // The anchor is recomputed because the stored offsets end it with a square cap, which no
        // longer fits once a new direction leaves it.
        var anchor = fixedVertices[^1];
        var tangent = anchor.GetVectorTo(candidate).GetNormal();
        var normal = Perpendicular(tangent);
        var halfThickness = thickness / 2;
        var previousTangent = fixedVertices.Count >= 2
            ? fixedVertices[^2].GetVectorTo(anchor).GetNormal()
            : tangent;
        var currentLeft = fixedVertices.Count >= 2
            ? MiterPoint(anchor, previousTangent, tangent, halfThickness)
            : anchor + normal * halfThickness;
        var currentRight = fixedVertices.Count >= 2
            ? MiterPoint(anchor, previousTangent, tangent, -halfThickness)
            : anchor - normal * halfThickness;
        // With a single fixed vertex there is no earlier offset, so the first pair repeats the
        // anchor's square offsets.
        return new PreviewTail(
            fixedVertices.Count >= 2 ? fixedOffsets.Left[^2] : currentLeft,
            fixedVertices.Count >= 2 ? fixedOffsets.Right[^2] : currentRight,
            currentLeft,
            currentRight,
            candidate + normal * halfThickness,
            candidate - normal * halfThickness);
    }

    /// <summary>
    /// Intersects the two lines parallel to the incoming and outgoing directions at the given
    /// signed offset. For previous (1,0), next (0,1), offset 100 at the origin, the lines pass
    /// through (0,100) and (-100,0), distance is -100/1, and the result is (-100,100).
    /// </summary>
    private static Point3d MiterPoint(
        Point3d vertex,
        Vector3d previous,
        Vector3d next,
        double offset)
    {
        var previousLine = vertex + Perpendicular(previous) * offset;
        var nextLine = vertex + Perpendicular(next) * offset;
        var denominator = Cross(previous, next);
        // Parallel directions have no single intersection, so the midpoint is used: for a straight
        // run both points coincide, and for a full reversal the opposite perpendiculars average
        // back to the vertex.
        if (Math.Abs(denominator) <= Epsilon)
        {
            return new Point3d(
                (previousLine.X + nextLine.X) / 2,
                (previousLine.Y + nextLine.Y) / 2,
                vertex.Z);
        }
        var distance = Cross(nextLine - previousLine, next) / denominator;
        var mitered = previousLine + previous * distance;
        // Guards against near-parallel directions producing non-finite coordinates by falling back
        // to the incoming offset point.
        if (!double.IsFinite(mitered.X) || !double.IsFinite(mitered.Y))
        {
            return previousLine;
        }
        // Very sharp turns would push the miter far out, so anything beyond eight times the offset
        // (600 for offset 75) is replaced by the midpoint instead.
        var limit = Math.Max(Math.Abs(offset) * 8, Epsilon);
        if (mitered.DistanceTo(vertex) > limit)
        {
            return new Point3d(
                (previousLine.X + nextLine.X) / 2,
                (previousLine.Y + nextLine.Y) / 2,
                vertex.Z);
        }
        return mitered;
    }

    /// <summary>
    /// Self-check of the mitering on fixed straight, bent and acute paths. Each must yield finite
    /// offsets, with the two sides at the middle vertex not collapsed together.
    /// </summary>
    private static (
        bool Straight,
        bool Bend,
        bool Acute)
        ValidateMiterExamples(double thickness)
    {
        bool Valid(Point3d[] points)
        {
            static bool Finite(Point3d point) =>
                double.IsFinite(point.X) &&
                double.IsFinite(point.Y) &&
                double.IsFinite(point.Z);

            var offset = BuildMiteredOffsets(points, thickness);
            return offset.Left.All(Finite) &&
                offset.Right.All(Finite) &&
                offset.Left[1].DistanceTo(offset.Right[1]) > Epsilon;
        }

        // This path turns almost straight back on itself, exercising the miter length cap.
        var sharp = new[]
        {
            new Point3d(0, 0, 0), new Point3d(1000, 0, 0), new Point3d(1, 0.1, 0)
        };
        // Four times the thickness equals eight times the half-thickness offset, matching the cap
        // in MiterPoint.
        var limit = thickness * 4 + Epsilon;
        var sharpOffset = BuildMiteredOffsets(sharp, thickness);
        var sharpWithinLimit = sharpOffset.Left[1].DistanceTo(sharp[1]) <= limit &&
            sharpOffset.Right[1].DistanceTo(sharp[1]) <= limit;
        var straight = new[]
        {
            new Point3d(0, 0, 0), new Point3d(1000, 0, 0), new Point3d(2000, 0, 0)
        };
        var bend = new[]
        {
            new Point3d(0, 0, 0), new Point3d(1000, 0, 0), new Point3d(1250, 1000, 0)
        };
        var acute = new[]
        {
            new Point3d(0, 0, 0), new Point3d(1000, 0, 0), new Point3d(1800, -300, 0)
        };
        return (
            Valid(straight),
            Valid(bend),
            Valid(acute) && sharpWithinLimit);
    }

    /// <summary>
    /// The application name must be registered before XData using it can be attached. The table is
    /// upgraded to write only when a record is actually added, and the four layers get fixed colour
    /// indices.
    /// </summary>
    private static void EnsureInfrastructure(Database database, Transaction transaction)
    {
        var appTable = (RegAppTable)transaction.GetObject(
            database.RegAppTableId,
            OpenMode.ForRead);
        if (!appTable.Has(RegAppName))
        {
            appTable.UpgradeOpen();
            var record = new RegAppTableRecord { Name = RegAppName };
            appTable.Add(record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }

        EnsureLayer(database, transaction, WallLayer, 7);
        EnsureLayer(database, transaction, DoorLayer, 3);
        EnsureLayer(database, transaction, WindowLayer, 4);
        EnsureLayer(database, transaction, DimensionLayer, 2);
    }

    /// <summary>
    /// Registers the fixed "DORVARIX" application name separately from RegAppName, leaving the
    /// table untouched if it already exists.
    /// </summary>
    private static void EnsureAssetRegApp(Database database, Transaction transaction)
    {
        var appTable = (RegAppTable)transaction.GetObject(
            database.RegAppTableId,
            OpenMode.ForRead);
        if (appTable.Has("DORVARIX"))
        {
            return;
        }
        appTable.UpgradeOpen();
        var record = new RegAppTableRecord { Name = "DORVARIX" };
        appTable.Add(record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>
    /// An existing layer of the same name is left as is, including its colour.
    /// </summary>
    private static void EnsureLayer(
        Database database,
        Transaction transaction,
        string name,
        short colorIndex)
    {
        var table = (LayerTable)transaction.GetObject(
            database.LayerTableId,
            OpenMode.ForRead);
        if (table.Has(name))
        {
            return;
        }
        table.UpgradeOpen();
        var record = new LayerTableRecord
        {
            Name = name,
            Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex)
        };
        table.Add(record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>
    /// Opens the block table read-only and returns model space in the caller's requested mode.
    /// </summary>
    private static BlockTableRecord ModelSpace(
        Database database,
        Transaction transaction,
        OpenMode mode)
    {
        var blocks = (BlockTable)transaction.GetObject(
            database.BlockTableId,
            OpenMode.ForRead);
        return (BlockTableRecord)transaction.GetObject(
            blocks[BlockTableRecord.ModelSpace],
            mode);
    }

    /// <summary>True when the named sub-dictionary of parent exists and holds key.</summary>
    private static bool DictionaryContains(DBDictionary parent, Transaction transaction, string dictionaryName, string key)
    {
        // Yields false when the named entry exists but is not a dictionary.
        return parent.Contains(dictionaryName)
            && transaction.GetObject(parent.GetAt(dictionaryName), OpenMode.ForRead) is DBDictionary dictionary
            && dictionary.Contains(key);
    }

    /// <summary>
    /// Gives how far along the segment the point projects, clamped to the segment. For (0,0) to
    /// (1000,0), point (1200,50) gives 1000 and (-30,5) gives 0.
    /// </summary>
    private static double ProjectDistance(
        WallSegmentInfo segment,
        Point3d point)
    {
        return Math.Max(
            0,
            Math.Min(segment.Length, segment.Start.GetVectorTo(point).DotProduct(segment.Tangent)));
    }

    /// <summary>
    /// Tries start-start, start-end, end-start, then end-end; the first pair within tolerance wins
    /// and its midpoint is returned.
    /// </summary>
    private static bool TrySharedEndpoint(
        WallSegmentInfo left,
        WallSegmentInfo right,
        double thickness,
        out Point3d endpoint)
    {
        var tolerance = GraphTolerance(thickness);
        foreach (var leftPoint in new[] { left.Start, left.End })
        foreach (var rightPoint in new[] { right.Start, right.End })
        {
            if (leftPoint.DistanceTo(rightPoint) <= tolerance)
            {
                endpoint = new Point3d(
                    (leftPoint.X + rightPoint.X) / 2,
                    (leftPoint.Y + rightPoint.Y) / 2,
                    (leftPoint.Z + rightPoint.Z) / 2);
                return true;
            }
        }

        endpoint = default;
        return false;
    }

    /// <summary>
    /// Rotates the tangent 90 degrees counter-clockwise in the XY plane and drops any Z component.
    /// </summary>
    private static Vector3d Perpendicular(Vector3d tangent)
    {
        return new Vector3d(-tangent.Y, tangent.X, 0);
    }

    /// <summary>
    /// Z component of the 3D cross product, positive when b turns left from a.
    /// </summary>
    private static double Cross(Vector3d a, Vector3d b)
    {
        return a.X * b.Y - a.Y * b.X;
    }

    private static double ToDrawingUnits(Database database, double millimetres)
    {
        // Units other than those listed, including unitless, are treated as millimetres; 2500 mm
        // in a metre drawing becomes 2.5.
        var millimetresPerUnit = database.Insunits switch
        {
            UnitsValue.Centimeters => 10d,
            UnitsValue.Meters => 1000d,
            UnitsValue.Inches => 25.4d,
            UnitsValue.Feet => 304.8d,
            _ => 1d,
        };
        return millimetres / millimetresPerUnit;
    }

    /// <summary>
    /// Inverse of ToDrawingUnits, using the same unit table, so the two round-trip.
    /// </summary>
    private static double FromDrawingUnits(Database database, double drawingUnits)
    {
        var millimetresPerUnit = database.Insunits switch
        {
            UnitsValue.Centimeters => 10d,
            UnitsValue.Meters => 1000d,
            UnitsValue.Inches => 25.4d,
            UnitsValue.Feet => 304.8d,
            _ => 1d,
        };
        return drawingUnits * millimetresPerUnit;
    }

    /// <summary>
    /// Shoelace sum giving twice the signed area, positive for counter-clockwise order. The unit
    /// square (0,0),(1,0),(1,1),(0,1) yields 2; an empty list yields 0.
    /// </summary>
    internal static double DoubledSignedArea(IReadOnlyList<CadOpsPoint> points)
    {
        var area = 0d;
        for (var i = 0; i < points.Count; i++)
        {
            var next = points[(i + 1) % points.Count];
            area += points[i].X * next.Y - next.X * points[i].Y;
        }

        return area;
    }

    private static void ApplyRunOpeningTransform(BlockReference reference, WallRunInfo run, OpeningInfo opening, Transaction transaction)
    {
        // Openings whose segment index falls outside the run are skipped silently.
        if (opening.SegmentIndex < 0 || opening.SegmentIndex >= run.Segments.Count)
        {
            return;
        }

        ApplyHostedOpeningTransform(
            reference,
            run.Segments[opening.SegmentIndex],
            opening,
            transaction);
    }

    /// <summary>
    /// Builds a culture-independent key from coordinates rounded to six decimals, so points
    /// differing only below that precision usually share a key.
    /// </summary>
    internal static string PointKey(Point3d point)
    {
        return string.Join(",",
            Math.Round(point.X, 6).ToString("R", CultureInfo.InvariantCulture),
            Math.Round(point.Y, 6).ToString("R", CultureInfo.InvariantCulture),
            Math.Round(point.Z, 6).ToString("R", CultureInfo.InvariantCulture));
    }

    internal static void AddParameter(ICollection<double> values, double value)
    {
        // Admits parameters within 1e-9 of the 0..1 range and clamps them: -5e-10 is stored as 0,
        // while 1.5 is dropped.
        if (value >= -1e-9 && value <= 1 + 1e-9)
        {
            values.Add(Math.Clamp(value, 0, 1));
        }
    }

    /// <summary>
    /// Reads three consecutive values starting at index as X, Y, Z, so index+2 must lie within the
    /// array.
    /// </summary>
    internal static Point3d ReadPoint(TypedValue[] values, int index)
    {
        return new Point3d(
            Convert.ToDouble(values[index].Value),
            Convert.ToDouble(values[index + 1].Value),
            Convert.ToDouble(values[index + 2].Value));
    }
}
