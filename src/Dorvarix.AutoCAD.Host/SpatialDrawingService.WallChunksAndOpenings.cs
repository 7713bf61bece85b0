/*
 * Builds wall outlines, opening markers, hosted door and window blocks and aligned dimensions in a
 * drawing's model space. A wall run is split around its openings into material spans, and each
 * span is drawn as a closed polyline between the run's left and right offset paths. Each opening
 * gets a pair of jamb lines, and any block reference whose extension dictionary holds a matching
 * Xrecord is moved onto its wall segment. Rebuilds find their old entities through XData headers
 * keyed by run id, erase them and draw them again. Methods taking a Transaction work inside the
 * caller's; those taking a Document lock it and commit their own.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Dorvarix.AutoCAD.Host;

internal static partial class SpatialDrawingService
{
    /// <summary>
    /// Draws the given points as one closed polyline on the wall layer, tagged with the run's
    /// XData. Vertices are stored in 2D, so the Z of the first point becomes the elevation of the
    /// whole outline.
    /// </summary>
    static void AppendClosedBoundary(
        BlockTableRecord modelSpace,
        Transaction transaction,
        WallRunInfo run,
        IEnumerable<Point3d> points)
    {
        // The points are copied into an array once because both the count and indexed access are
        // needed.
        var boundaryPoints = points.ToArray();
        var boundary = new Polyline(boundaryPoints.Length)
        {
            Layer = WallLayer,
            Closed = true,
            XData = WallRunXData(run)
        };
        for (var index = 0; index < boundaryPoints.Length; index += 1)
        {
            boundary.AddVertexAt(
                index,
                new Point2d(boundaryPoints[index].X, boundaryPoints[index].Y),
                0,
                0,
                0);
        }
        // With no points, a polyline with no vertices is still appended, and its elevation is left
        // at the default.
        if (boundaryPoints.Length != 0)
        {
            boundary.Elevation = boundaryPoints[0].Z;
        }
        // The entity must be appended to the block before the transaction is told about it.
        modelSpace.AppendEntity(boundary);
        transaction.AddNewlyCreatedDBObject(boundary, true);
    }

    /// <summary>
    /// Returns the stretches of solid wall between openings. Each position is a segment index plus
    /// a distance along that segment, and an opening covers its Distance plus or minus half its
    /// Width.
    /// </summary>
    static IReadOnlyList<WallMaterialSpan> BuildWallMaterialSpans(
        WallRunInfo run,
        IReadOnlyList<OpeningInfo> openings)
    {
        var spans = new List<WallMaterialSpan>();
        var ordered = openings
            .OrderBy(item => item.SegmentIndex)
            .ThenBy(item => item.Distance)
            .ToArray();
        // Orders positions by segment first and then by distance, matching the sort applied to the
        // openings.
        int CompareWallPositions(WallPosition left, WallPosition right)
        {
            if (left.SegmentIndex != right.SegmentIndex)
            {
                return left.SegmentIndex.CompareTo(right.SegmentIndex);
            }
            return left.Distance.CompareTo(right.Distance);
        }

        // On a closed run each opening's far edge is joined to the next opening's near edge, and
        // the last opening wraps to the first. For example, openings at (0, 1) and (2, 2), each 1
        // wide, give (0, 1.5)→(2, 1.5) and (2, 2.5)→(0, 0.5). The second span is flagged as
        // wrapped because its start is not before its end. A single opening gives one wrapped span
        // from its own far edge back to its own near edge.
        if (run.IsClosed && ordered.Length != 0)
        {
            for (var index = 0; index < ordered.Length; index += 1)
            {
                var opening = ordered[index];
                var nextOpening = ordered[(index + 1) % ordered.Length];
                var start = new WallPosition(
                    opening.SegmentIndex,
                    opening.Distance + opening.Width / 2);
                var end = new WallPosition(
                    nextOpening.SegmentIndex,
                    nextOpening.Distance - nextOpening.Width / 2);
                spans.Add(new WallMaterialSpan(
                    start,
                    end,
                    CompareWallPositions(start, end) >= 0));
            }
            // A closed run without openings skips this branch and gets one plain span covering the
            // whole run.
            return spans;
        }

        // The cursor marks where solid wall resumes, starting at the beginning of the first
        // segment.
        var cursor = new WallPosition(0, 0);
        foreach (var opening in ordered)
        {
            var openingStart = new WallPosition(
                opening.SegmentIndex,
                opening.Distance - opening.Width / 2);
            var openingEnd = new WallPosition(
                opening.SegmentIndex,
                opening.Distance + opening.Width / 2);
            // A span is added only if there is a gap before the opening, so touching or
            // overlapping openings produce no zero-length or reversed spans.
            if (CompareWallPositions(cursor, openingStart) < 0)
            {
                spans.Add(new WallMaterialSpan(cursor, openingStart, false));
            }
            // The cursor only moves forward, so an opening lying inside an earlier, wider one
            // cannot pull it back.
            if (CompareWallPositions(cursor, openingEnd) < 0)
            {
                cursor = openingEnd;
            }
        }
        // The run must have at least one segment, because the end position is read from the last
        // one.
        var final = new WallPosition(
            run.Segments.Count - 1,
            run.Segments[^1].Length);
        if (CompareWallPositions(cursor, final) < 0)
        {
            spans.Add(new WallMaterialSpan(cursor, final, false));
        }
        return spans;
    }

    /// <summary>
    /// Draws one material span as a closed outline. The left face runs from start to end, the right
    /// face runs back, and intermediate run vertices become mitered corners.
    /// </summary>
    static void AppendWallChunk(
        BlockTableRecord modelSpace,
        Transaction transaction,
        WallRunInfo run,
        OffsetPath offsets,
        WallPosition start,
        WallPosition end,
        bool wrapped)
    {
        // Collects one face's points: the start point, the offset corner of each vertex passed
        // over, and the end point.
        IReadOnlyList<Point3d> SidePoints(int side)
        {
            var points = new List<Point3d> { PointAt(start, side) };
            if (!wrapped)
            {
                // For a span that does not wrap, the corners crossed are the vertices that start
                // segments start.SegmentIndex + 1 through end.SegmentIndex.
                for (var index = start.SegmentIndex + 1;
                     index <= end.SegmentIndex;
                     index += 1)
                {
                    points.Add(side > 0 ? offsets.Left[index] : offsets.Right[index]);
                }
            }
            else
            {
                // A closed run's vertex list repeats its first vertex at the end, so the distinct
                // count is one less and indices wrap modulo that count. For example, with Count 5,
                // start segment 2 and end segment 0, the corners visited are 3 and then 0.
                var vertexCount = run.Vertices.Count - 1;
                var vertexIndex = (start.SegmentIndex + 1) % vertexCount;
                for (var step = 0; step < vertexCount; step += 1)
                {
                    points.Add(side > 0 ? offsets.Left[vertexIndex] : offsets.Right[vertexIndex]);
                    // Walking stops at the vertex that begins the end segment. The step limit
                    // keeps the loop bounded even if that vertex is never reached.
                    if (vertexIndex == end.SegmentIndex)
                    {
                        break;
                    }
                    vertexIndex = (vertexIndex + 1) % vertexCount;
                }
            }
            var endPoint = PointAt(end, side);
            // When the end lands on a corner already added, it is skipped so the outline has no
            // duplicate vertex.
            if (points[^1].DistanceTo(endPoint) > Epsilon)
            {
                points.Add(endPoint);
            }
            return points;
        }

        // Positions within Epsilon of a segment end snap to the mitered offset corner, so chunks
        // line up with the joined corners. Other positions are offset half the thickness along the
        // segment normal, and side +1 or -1 picks the face.
        Point3d PointAt(WallPosition position, int side)
        {
            var segment = run.Segments[position.SegmentIndex];
            if (position.Distance <= Epsilon)
            {
                return side > 0
                    ? offsets.Left[position.SegmentIndex]
                    : offsets.Right[position.SegmentIndex];
            }
            // The far end of segment i is vertex i + 1, so offsets must hold one more entry than
            // there are segments.
            if (position.Distance >= segment.Length - Epsilon)
            {
                return side > 0
                    ? offsets.Left[position.SegmentIndex + 1]
                    : offsets.Right[position.SegmentIndex + 1];
            }
            // Multiplying by side flips the normal, so the same formula serves both faces.
            var normal = Perpendicular(segment.Tangent) * side;
            return segment.Start + segment.Tangent * position.Distance
                + normal * (segment.Thickness / 2);
        }

        var leftPoints = SidePoints(1);
        var rightPoints = SidePoints(-1);
        // Left points forward and right points reversed trace the outline once around without
        // crossing.
        var corners = leftPoints.Concat(rightPoints.Reverse()).ToArray();
        var polyline = new Polyline(corners.Length)
        {
            Layer = WallLayer,
            Closed = true,
            XData = WallRunXData(run)
        };
        for (var index = 0; index < corners.Length; index += 1)
        {
            polyline.AddVertexAt(
                index,
                new Point2d(corners[index].X, corners[index].Y),
                0,
                0,
                0);
        }
        if (corners.Length != 0)
        {
            polyline.Elevation = corners[0].Z;
        }
        modelSpace.AppendEntity(polyline);
        transaction.AddNewlyCreatedDBObject(polyline, true);
    }

    /// <summary>
    /// Marks an opening with two short lines across the wall thickness at its edges. For example,
    /// Distance 2 and Width 0.9 put the lines at 1.55 and 2.45 along the segment, each spanning the
    /// full thickness about the axis.
    /// </summary>
    static void AppendOpeningCarriers(
        Database database,
        Transaction transaction,
        WallSegmentInfo segment,
        OpeningInfo opening)
    {
        var modelSpace = ModelSpace(database, transaction, OpenMode.ForWrite);
        var axis = segment.Tangent;
        var normal = Perpendicular(axis);
        var halfThickness = segment.Thickness / 2;
        var halfWidth = opening.Width / 2;
        var center = segment.Start + axis * opening.Distance;
        var start = center - axis * halfWidth;
        var end = center + axis * halfWidth;
        // Any kind other than Door is drawn on the window layer.
        var layer = opening.Kind == OpeningKind.Door ? DoorLayer : WindowLayer;

        // Gives both jamb lines the same layer and opening XData before adding them to model
        // space.
        void AppendCarrier(Entity entity)
        {
            entity.Layer = layer;
            entity.XData = OpeningXData(opening);
            modelSpace.AppendEntity(entity);
            transaction.AddNewlyCreatedDBObject(entity, true);
        }

        AppendCarrier(new Line(
            start - normal * halfThickness,
            start + normal * halfThickness));
        AppendCarrier(new Line(
            end - normal * halfThickness,
            end + normal * halfThickness));
    }

    /// <summary>
    /// Replaces every door and window marker belonging to the run, then repositions hosted blocks
    /// and redraws opening dimensions. The new openings list becomes the only source of markers.
    /// </summary>
    static void RebuildOpeningCarriers(
        Database database,
        Transaction transaction,
        WallRunInfo run,
        IReadOnlyList<OpeningInfo> openings)
    {
        // Model space is copied to an array first so erasing entities cannot disturb the
        // enumeration.
        foreach (var id in ModelSpace(database, transaction, OpenMode.ForWrite)
                     .Cast<ObjectId>()
                     .ToArray())
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity
                || !TryReadSpatialHeader(entity, out var type, out _, out var runId)
                || (
                    !string.Equals(type, "door", StringComparison.Ordinal)
                    && !string.Equals(type, "window", StringComparison.Ordinal)))
            {
                continue;
            }
            // Markers of other runs are left in place.
            if (!string.Equals(runId, run.RunId, StringComparison.Ordinal))
            {
                continue;
            }
            entity.UpgradeOpen();
            entity.Erase();
        }

        // Openings whose segment index is out of range get no markers but are still passed to the
        // block and dimension steps below.
        foreach (var opening in openings.Where(item =>
            item.SegmentIndex >= 0 && item.SegmentIndex < run.Segments.Count))
        {
            AppendOpeningCarriers(
                database,
                transaction,
                run.Segments[opening.SegmentIndex],
                opening);
        }
        RepositionHostedOpeningBlocks(database, transaction, run, openings);
        CreateOpeningDimensions(database, transaction, run, openings);
    }

    /// <summary>
    /// Tags an inserted block reference with an opening's record and commits. It throws if the id
    /// no longer opens as a block reference, and refreshes the run's opening dimensions in a
    /// separate transaction afterwards.
    /// </summary>
    static void BindHostedOpeningBlock(
        Document document,
        ObjectId objectId,
        OpeningInfo opening)
    {
        using var documentLock = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        if (transaction.GetObject(objectId, OpenMode.ForWrite) is not BlockReference reference)
        {
            throw new InvalidOperationException(
                "삽입된 문·창문 블록을 다시 찾지 못했습니다.");
        }

        WriteHostedOpeningRecord(reference, transaction, opening);
        transaction.Commit();
        RefreshOpeningDimensions(document, opening.RunId);
    }

    /// <summary>
    /// Copies the hosted-opening Xrecord from one block reference to another. It returns false when
    /// both are the same object or the source has no dictionary, no record or no data, and the
    /// values are copied without checking the version tag.
    /// </summary>
    internal static bool CopyHostedOpeningBinding(
        BlockReference source,
        BlockReference target,
        Transaction transaction)
    {
        if (ReferenceEquals(source, target)
            || source.ExtensionDictionary.IsNull)
        {
            return false;
        }
        var sourceDictionary = (DBDictionary)transaction.GetObject(
            source.ExtensionDictionary,
            OpenMode.ForRead);
        if (!sourceDictionary.Contains(HostedOpeningRecordName)
            || transaction.GetObject(
                sourceDictionary.GetAt(HostedOpeningRecordName),
                OpenMode.ForRead) is not Xrecord sourceRecord
            || sourceRecord.Data?.AsArray() is not { Length: > 0 } rawValues)
        {
            return false;
        }

        if (target.ExtensionDictionary.IsNull)
        {
            target.CreateExtensionDictionary();
        }
        var targetDictionary = (DBDictionary)transaction.GetObject(
            target.ExtensionDictionary,
            OpenMode.ForWrite);
        // New TypedValues are built so the target's record gets its own buffer rather than sharing
        // the source's.
        var values = new ResultBuffer(rawValues
            .Select(value => new TypedValue(
                value.TypeCode,
                value.Value))
            .ToArray());
        // An existing record on the target is overwritten in place instead of adding a second
        // entry.
        if (targetDictionary.Contains(HostedOpeningRecordName))
        {
            ((Xrecord)transaction.GetObject(
                targetDictionary.GetAt(HostedOpeningRecordName),
                OpenMode.ForWrite)).Data = values;
        }
        else
        {
            var record = new Xrecord { Data = values };
            targetDictionary.SetAt(HostedOpeningRecordName, record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }
        return true;
    }

    /// <summary>
    /// Reads the run and its openings again by id and rebuilds their dimensions within one locked
    /// transaction.
    /// </summary>
    static void RefreshOpeningDimensions(
        Document document,
        string runId)
    {
        using var documentLock = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        var run = ReadWallRun(document.Database, transaction, runId);
        var openings = ReadOpenings(document.Database, transaction, runId);
        CreateOpeningDimensions(document.Database, transaction, run, openings);
        transaction.Commit();
    }

    /// <summary>
    /// Writes seven values in a fixed order: version tag, opening id, run id, segment index,
    /// distance, kind text and axis rotation. TryReadHostedOpeningBinding reads them by position,
    /// so both must change together.
    /// </summary>
    static void WriteHostedOpeningRecord(
        BlockReference reference,
        Transaction transaction,
        OpeningInfo opening)
    {
        if (reference.ExtensionDictionary.IsNull)
        {
            reference.CreateExtensionDictionary();
        }
        var dictionary = (DBDictionary)transaction.GetObject(
            reference.ExtensionDictionary,
            OpenMode.ForWrite);
        var values = new ResultBuffer(
            new TypedValue((int)DxfCode.Text, "dorvarix.spatial.hosted-opening.v1"),
            new TypedValue((int)DxfCode.Text, opening.OpeningId),
            new TypedValue((int)DxfCode.Text, opening.RunId),
            new TypedValue((int)DxfCode.Int32, opening.SegmentIndex),
            new TypedValue((int)DxfCode.Real, opening.Distance),
            new TypedValue(
                (int)DxfCode.Text,
                opening.Kind == OpeningKind.Door ? "door" : "window"),
            new TypedValue(
                (int)DxfCode.Real,
                opening.SourceAxisRotation));
        // A reference that is already bound gets its data replaced, keeping one record per
        // reference.
        if (dictionary.Contains(HostedOpeningRecordName))
        {
            ((Xrecord)transaction.GetObject(
                dictionary.GetAt(HostedOpeningRecordName),
                OpenMode.ForWrite)).Data = values;
            return;
        }

        var record = new Xrecord { Data = values };
        dictionary.SetAt(HostedOpeningRecordName, record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>
    /// Reduces a full binding to its opening id.
    /// </summary>
    static bool TryReadHostedOpeningRecord(
        BlockReference reference,
        Transaction transaction,
        out string openingId)
    {
        if (TryReadHostedOpeningBinding(
            reference,
            transaction,
            out var binding))
        {
            openingId = binding.OpeningId;
            return true;
        }
        // On failure the id is empty, and callers rely on the return value rather than the string.
        openingId = "";
        return false;
    }

    /// <summary>
    /// Fails when the dictionary or record is missing, there are fewer than seven values, the tag
    /// differs, a value will not convert, or either id is empty.
    /// </summary>
    static bool TryReadHostedOpeningBinding(
        BlockReference reference,
        Transaction transaction,
        out HostedOpeningBinding binding)
    {
        binding = default;
        if (reference.ExtensionDictionary.IsNull)
        {
            return false;
        }
        var dictionary = (DBDictionary)transaction.GetObject(
            reference.ExtensionDictionary,
            OpenMode.ForRead);
        if (!dictionary.Contains(HostedOpeningRecordName)
            || transaction.GetObject(
                dictionary.GetAt(HostedOpeningRecordName),
                OpenMode.ForRead) is not Xrecord record)
        {
            return false;
        }
        var values = record.Data?.AsArray();
        if (values is not { Length: >= 7 }
            || values[0].Value?.ToString()
                != "dorvarix.spatial.hosted-opening.v1")
        {
            return false;
        }
        // Convert throws for values of the wrong type, and that is reported as no binding instead
        // of an exception.
        try
        {
            binding = new HostedOpeningBinding(
                values[1].Value?.ToString() ?? "",
                values[2].Value?.ToString() ?? "",
                Convert.ToInt32(values[3].Value),
                Convert.ToDouble(values[4].Value),
                values[5].Value?.ToString() ?? "",
                Convert.ToDouble(values[6].Value));
            return binding.OpeningId.Length > 0 && binding.RunId.Length > 0;
        }
        catch
        {
            binding = default;
            return false;
        }
    }

    /// <summary>
    /// Moves every tagged block reference in model space onto its opening's current position and
    /// rewrites its record so the stored segment and distance match. Opening ids must be unique,
    /// because ToDictionary throws on duplicates.
    /// </summary>
    static void RepositionHostedOpeningBlocks(
        Database database,
        Transaction transaction,
        WallRunInfo run,
        IReadOnlyList<OpeningInfo> openings)
    {
        var openingsById = openings.ToDictionary(
            item => item.OpeningId,
            StringComparer.Ordinal);
        // Nothing is added or erased in this loop, so model space is enumerated directly.
        foreach (var id in ModelSpace(database, transaction, OpenMode.ForRead))
        {
            if (transaction.GetObject(id, OpenMode.ForRead)
                    is not BlockReference reference
                || !TryReadHostedOpeningRecord(
                    reference,
                    transaction,
                    out var openingId)
                || !openingsById.TryGetValue(openingId, out var opening)
                || opening.SegmentIndex < 0
                || opening.SegmentIndex >= run.Segments.Count)
            {
                continue;
            }
            var segment = run.Segments[opening.SegmentIndex];
            ApplyHostedOpeningTransform(
                reference,
                segment,
                opening,
                transaction);
            WriteHostedOpeningRecord(
                reference,
                transaction,
                opening);
        }
    }

    /// <summary>
    /// Places the block on the segment axis at the opening distance, with rotation made of the
    /// segment angle, the opening's axis rotation and the block's source rotation. The size
    /// relative to the source scale is kept, and its sign is rebuilt from hinge side and, for
    /// doors, swing side.
    /// </summary>
    static void ApplyHostedOpeningTransform(
        BlockReference reference,
        WallSegmentInfo segment,
        OpeningInfo opening,
        Transaction transaction)
    {
        var insertion = segment.Start
            + segment.Tangent * opening.Distance;
        var placement = BlockInsertionService.ReadPlacementRecord(
            reference,
            transaction);
        var currentScale = reference.ScaleFactors;
        // A divisor near zero returns the value unchanged instead of producing infinity.
        double Divide(double value, double divisor) =>
            Math.Abs(divisor) <= 0.000000000001
                ? value
                : value / divisor;
        // Scale magnitude is measured against the source scale, dropping any earlier mirroring.
        // For example, source 1 and current -2 give 2, and a hinge at the end then sets X to -2.
        var unitScaleX = Math.Abs(Divide(
            currentScale.X,
            placement.SourceScale.X));
        var unitScaleY = Math.Abs(Divide(
            currentScale.Y,
            placement.SourceScale.Y));
        var unitScaleZ = Math.Abs(Divide(
            currentScale.Z,
            placement.SourceScale.Z));
        // The reference is opened for write only after all reads are done.
        reference.UpgradeOpen();
        reference.Position = insertion;
        reference.Rotation = Math.Atan2(
            segment.Tangent.Y,
            segment.Tangent.X)
            + opening.SourceAxisRotation
            + placement.SourceRotation;
        reference.ScaleFactors = new Scale3d(
            placement.SourceScale.X
                * unitScaleX
                * (opening.HingeAtStart ? 1 : -1),
            placement.SourceScale.Y
                * unitScaleY
                * (opening.Kind == OpeningKind.Door
                    ? opening.SwingSide
                    : 1),
            placement.SourceScale.Z * unitScaleZ);
        // The new position, rotation and scale are set first, so BlockTransform maps the local
        // anchor to where it now sits. Shifting by the gap puts that anchor, not the block base
        // point, on the wall axis.
        var anchor = placement.LocalAnchor.TransformBy(reference.BlockTransform);
        reference.Position += anchor.GetVectorTo(insertion);
    }

    /// <summary>
    /// Locks the document and rebuilds one run's interior dimensions in its own committed
    /// transaction.
    /// </summary>
    static void CreateInteriorDimensions(
        Document document,
        string runId)
    {
        using var documentLock = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        var run = ReadWallRun(document.Database, transaction, runId);
        CreateInteriorDimensions(document.Database, transaction, run);
        transaction.Commit();
    }

    /// <summary>
    /// Erases the run's existing wall dimensions, then adds one aligned dimension per segment along
    /// the interior face, offset 350 mm into the room.
    /// </summary>
    static void CreateInteriorDimensions(
        Database database,
        Transaction transaction,
        WallRunInfo run)
    {
        EnsureInfrastructure(database, transaction);
        var modelSpace = ModelSpace(database, transaction, OpenMode.ForWrite);
        foreach (var id in modelSpace.Cast<ObjectId>().ToArray())
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity
                || !TryReadWallDimension(entity, out var runId, out _)
                || !string.Equals(runId, run.RunId, StringComparison.Ordinal))
            {
                continue;
            }
            entity.UpgradeOpen();
            entity.Erase();
        }

        // Offsets and text sizes are given in millimetres and converted to the drawing's units.
        var offset = ToDrawingUnits(database, 350);
        for (var index = 0; index < run.Segments.Count; index += 1)
        {
            Point3d start;
            Point3d end;
            Vector3d direction;
            // Graph runs dimension the straight face half the run thickness to the left of each
            // segment, with no mitering.
            if (run.IsGraph)
            {
                direction = Perpendicular(run.Segments[index].Tangent);
                start = run.Segments[index].Start
                    + direction * (run.Thickness / 2);
                end = run.Segments[index].End
                    + direction * (run.Thickness / 2);
            }
            else
            {
                // Other runs measure between mitered corners. Open runs always use the left face,
                // and closed runs use the left face when SignedArea of the distinct vertices is
                // positive.
                var offsets = BuildMiteredOffsets(
                    run.Vertices,
                    run.Thickness);
                var coordinateCount = run.IsClosed
                    ? run.Vertices.Count - 1
                    : run.Vertices.Count;
                var coordinates = run.Vertices.Take(coordinateCount).ToArray();
                var interiorOnLeft = !run.IsClosed || SignedArea(coordinates) > 0;
                var side = interiorOnLeft ? offsets.Left : offsets.Right;
                start = side[index];
                end = side[index + 1];
                direction = Perpendicular(run.Segments[index].Tangent)
                    * (interiorOnLeft ? 1.0 : -1.0);
            }
            // Segments whose face collapses to a point get no dimension.
            if (start.DistanceTo(end) <= Epsilon)
            {
                continue;
            }
            // The dimension line sits at the face midpoint, pushed along the chosen direction by
            // the offset.
            var dimensionPoint = new Point3d(
                (start.X + end.X) / 2,
                (start.Y + end.Y) / 2,
                start.Z) + direction * offset;
            AddDimension(database, transaction, modelSpace, start, end, dimensionPoint, WallDimensionXData(run.RunId, index));
        }
    }

    /// <summary>An aligned dimension on the dimension layer, sized in millimetres, tagged with its XData.</summary>
    private static void AddDimension(
        Database database,
        Transaction transaction,
        BlockTableRecord modelSpace,
        Point3d start,
        Point3d end,
        Point3d dimensionPoint,
        ResultBuffer xdata)
    {
        // All sizes are given in millimetres and converted, and Dimdec 0 shows the measured length
        // without decimals.
        var dimension = new AlignedDimension(
            start,
            end,
            dimensionPoint,
            "",
            database.Dimstyle)
        {
            Layer = DimensionLayer,
            XData = xdata,
            Dimtxt = ToDrawingUnits(database, 220),
            Dimasz = ToDrawingUnits(database, 160),
            Dimexo = ToDrawingUnits(database, 50),
            Dimexe = ToDrawingUnits(database, 100),
            Dimdec = 0
        };
        modelSpace.AppendEntity(dimension);
        transaction.AddNewlyCreatedDBObject(dimension, true);
    }
}
