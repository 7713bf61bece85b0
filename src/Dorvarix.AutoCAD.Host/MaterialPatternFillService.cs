/*
 * Fills a closed drawing region with a hatch copied from a material-pattern DWG asset. The region
 * comes either from a point the user clicks or from ring coordinates passed in by the caller. Fill
 * asks for an interior point, traces the boundary, and puts the traced curves on a hidden,
 * non-plotting boundary layer. It then clones the single hatch from the source drawing, strips its
 * loops and rebuilds them associatively from those curves, all in its own transaction. Adopt
 * builds polylines from the supplied rings inside the caller's transaction and never commits or
 * aborts it. Both tag the hatch with asset XData and an extension-dictionary Xrecord holding a
 * stable fill id, which TryReadStableFillId reads back.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using Dorvarix.Cad.Core;

namespace Dorvarix.AutoCAD.Host;

internal static class MaterialPatternFillService
{
    /// <summary>
    /// Layer that holds the visible hatches; it is created plottable and not hidden.
    /// </summary>
    private const string MaterialLayer = "DORVARIX-A-MATERIAL";
    /// <summary>
    /// Layer for the boundary curves. EnsureLayer switches it on, so every path that creates
    /// boundaries switches it off again before returning.
    /// </summary>
    private const string BoundaryLayer = "DORVARIX-A-MATERIAL-BOUNDARY";
    /// <summary>
    /// Key of the Xrecord in the hatch's extension dictionary; StoreStableFillId and
    /// TryReadStableFillId share it.
    /// </summary>
    private const string StableFillRecordName = "DORVARIX_MATERIAL_FILL";
    /// <summary>
    /// First value of the Xrecord. TryReadStableFillId accepts a record only when this value
    /// matches exactly, compared ordinally.
    /// </summary>
    private const string StableFillSchema = "dorvarix.cad.material-fill.v1";

    /// <summary>
    /// Interactive path: it validates the asset and source file before prompting, so an unusable
    /// asset never asks for a click. Pressing Enter (AllowNone) or any other non-OK status counts
    /// as cancellation.
    /// </summary>
    public static OperationResult Fill(Document document, AssetDefinition asset)
    {
        if (!asset.IsMaterialPattern)
        {
            return new OperationResult(false, "재료 패턴 자산이 아닙니다.");
        }

        if (!TryGetSourcePath(asset, out var sourcePath, out var sourceError))
        {
            return new OperationResult(false, sourceError);
        }

        Editor editor = document.Editor;
        PromptPointOptions options = new("\n" + asset.DisplayName + "을(를) 채울 막힌 영역 안쪽 클릭 <취소>: ")
        {
            AllowNone = true
        };
        PromptPointResult promptResult = editor.GetPoint(options);
        if (promptResult.Status != PromptStatus.OK)
        {
            return new OperationResult(false, "재료 영역 채우기를 취소했습니다.");
        }

        using DocumentLock documentLock = document.LockDocument();
        // Declared outside the try so the finally block can dispose trace outputs that never
        // became part of the drawing.
        DBObjectCollection? traced = null;
        try
        {
            traced = document.Editor.TraceBoundary(promptResult.Value, asIs: true);
            // An empty trace means no closed region surrounds the clicked point.
            if (traced.Count == 0)
            {
                return BoundaryFailure();
            }

            using Transaction transaction = document.Database.TransactionManager.StartTransaction();
            EnsureRegApp(document.Database, transaction);
            EnsureLayer(document.Database, transaction, MaterialLayer, 8, plottable: true, hidden: false);
            LayerTableRecord boundaryLayer = EnsureLayer(
                document.Database,
                transaction,
                BoundaryLayer,
                8,
                plottable: false,
                hidden: true);

            BlockTable blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
            BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(
                blockTable[BlockTableRecord.ModelSpace],
                OpenMode.ForWrite);
            // Only Entity outputs are appended to model space. A zero count therefore covers
            // traces that produced no entities at all.
            List<ObjectId> boundaryIds = AppendBoundaryEntities(traced, modelSpace, transaction, BoundaryLayer);
            if (boundaryIds.Count == 0)
            {
                transaction.Abort();
                return BoundaryFailure();
            }

            // The clone is already in model space and open for write in this transaction, so an
            // abort also drops it.
            Hatch hatch = CloneSourceHatch(sourcePath, transaction, modelSpace, asset);
            hatch.Layer = MaterialLayer;
            // Associativity is off while the copied loops are removed and back on before the
            // traced curves are appended, so the new loops are tied to those curves.
            hatch.Associative = false;
            for (int index = hatch.NumberOfLoops - 1; index >= 0; index--)
            {
                hatch.RemoveLoopAt(index);
            }
            hatch.Associative = true;
            AppendBoundaryLoops(hatch, boundaryIds, transaction);
            hatch.XData = AssetMetadataCodec.Encode(asset, detached: false);
            // A new fill gets "cad-material-" followed by 32 hex digits, because the "N" GUID
            // format has no hyphens.
            StoreStableFillId(hatch, transaction, $"cad-material-{Guid.NewGuid():N}");
            // Recomputes the pattern for the new loops before the commit.
            hatch.EvaluateHatch(true);
            boundaryLayer.IsOff = true;
            transaction.Commit();
            // Regenerates after the commit so the new hatch and the switched-off boundary layer
            // show on screen.
            document.Editor.Regen();

            return new OperationResult(true, asset.DisplayName + " 영역 채우기 완료 · 해치 패턴 스케일은 속성에서 조정할 수 있습니다.");
        }
        catch (Autodesk.AutoCAD.Runtime.Exception exception) when (
            exception.ErrorStatus == ErrorStatus.NotApplicable
            || exception.ErrorStatus == ErrorStatus.InvalidInput
            || exception.ErrorStatus == ErrorStatus.AmbiguousInput)
        {
            return BoundaryFailure();
        }
        catch (System.Exception exception)
        {
            return new OperationResult(false, "재료 영역을 채우지 못했습니다 · " + exception.Message);
        }
        finally
        {
            // Outputs appended to model space have a Database and belong to the drawing. Only
            // those still without one, such as skipped non-entities, are disposed here.
            if (traced is not null)
            {
                foreach (DBObject traceOutput in traced)
                {
                    if (traceOutput.Database is null)
                    {
                        traceOutput.Dispose();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds a fill from stored geometry inside the caller's transaction and never commits or
    /// aborts it. On failure it erases what it created so the caller may still commit. A null
    /// patternScale keeps the source hatch's scale. Zero, negative, NaN or infinite scales are
    /// rejected before anything is written, as is a blank stableFillId.
    /// </summary>
    internal static MaterialPatternFillResult Adopt(
        Database database,
        Transaction transaction,
        AssetDefinition asset,
        IReadOnlyList<Point3d> boundary,
        IReadOnlyList<IReadOnlyList<Point3d>> holes,
        double? patternScale,
        string stableFillId)
    {
        if (!asset.IsMaterialPattern)
        {
            return new MaterialPatternFillResult(false, "재료 패턴 자산이 아닙니다.", ObjectId.Null);
        }

        if (!TryGetSourcePath(asset, out var sourcePath, out var sourceError))
        {
            return new MaterialPatternFillResult(false, sourceError, ObjectId.Null);
        }

        if (string.IsNullOrWhiteSpace(stableFillId))
        {
            return new MaterialPatternFillResult(false, "재료 영역의 stable fill id가 없습니다.", ObjectId.Null);
        }

        if (patternScale is { } scale && (!double.IsFinite(scale) || scale <= 0d))
        {
            return new MaterialPatternFillResult(false, "재료 해치 패턴 스케일이 올바르지 않습니다.", ObjectId.Null);
        }

        // Ids are recorded in creation order: outer ring, holes, then hatch. EraseCreatedEntities
        // walks them in reverse.
        var createdIds = new List<ObjectId>();
        // Kept outside the try so the catch can switch the layer back off even after EnsureLayer
        // has switched it on.
        LayerTableRecord? boundaryLayer = null;
        try
        {
            EnsureRegApp(database, transaction);
            EnsureLayer(database, transaction, MaterialLayer, 8, plottable: true, hidden: false);
            boundaryLayer = EnsureLayer(
                database,
                transaction,
                BoundaryLayer,
                8,
                plottable: false,
                hidden: true);

            BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(
                blockTable[BlockTableRecord.ModelSpace],
                OpenMode.ForWrite);

            // NormalizeRing throws InvalidDataException for a bad ring. The catch below turns that
            // into a failed result.
            ObjectId outerId = AppendRingBoundary(boundary, modelSpace, transaction, BoundaryLayer, "외곽 경계");
            createdIds.Add(outerId);

            var innerIds = new List<ObjectId>(holes.Count);
            for (int index = 0; index < holes.Count; index++)
            {
                // Holes are labelled from 1 for error messages; for example, the second hole is
                // "내부 경계 2".
                ObjectId holeId = AppendRingBoundary(holes[index], modelSpace, transaction, BoundaryLayer, $"내부 경계 {index + 1}");
                innerIds.Add(holeId);
                createdIds.Add(holeId);
            }

            Hatch hatch = CloneSourceHatch(sourcePath, transaction, modelSpace, asset);
            // The hatch id is recorded right away so a later failure erases it along with the
            // boundaries.
            createdIds.Add(hatch.ObjectId);
            hatch.Layer = MaterialLayer;
            hatch.Associative = false;
            for (int index = hatch.NumberOfLoops - 1; index >= 0; index--)
            {
                hatch.RemoveLoopAt(index);
            }
            // The scale is applied after the loops are cleared and before the new loops are added;
            // setting the pattern again makes it take effect.
            if (patternScale is { } patternScaleValue)
            {
                hatch.PatternScale = patternScaleValue;
                hatch.SetHatchPattern(hatch.PatternType, hatch.PatternName);
            }
            hatch.Associative = true;
            // The roles are given by the caller, so no area sorting is needed here. The outer ring
            // becomes the External loop and each hole a Default loop.
            hatch.AppendLoop(
                HatchLoopTypes.External,
                new ObjectIdCollection(new[] { outerId }));
            foreach (ObjectId holeId in innerIds)
            {
                hatch.AppendLoop(
                    HatchLoopTypes.Default,
                    new ObjectIdCollection(new[] { holeId }));
            }

            hatch.XData = AssetMetadataCodec.Encode(asset, detached: false);
            // Reuses the caller's id so a restored fill keeps the identity it had before.
            StoreStableFillId(hatch, transaction, stableFillId);
            hatch.EvaluateHatch(true);
            boundaryLayer.IsOff = true;

            return new MaterialPatternFillResult(
                true,
                asset.DisplayName + " 재료 영역을 복원했습니다.",
                hatch.ObjectId);
        }
        catch (System.Exception exception)
        {
            // Only entities are erased. Layers and the registered application added earlier remain
            // in the caller's transaction.
            EraseCreatedEntities(createdIds, transaction);
            // The caller may still commit, so the boundary layer that EnsureLayer switched on is
            // switched off again.
            if (boundaryLayer is not null)
            {
                boundaryLayer.IsOff = true;
            }
            return new MaterialPatternFillResult(
                false,
                asset.DisplayName + " 재료 영역을 복원하지 못했습니다 · " + exception.Message,
                ObjectId.Null);
        }
    }

    /// <summary>
    /// Returns false and leaves stableFillId empty for any of these cases: no extension dictionary,
    /// a missing or erased record, no data, fewer than two values, a schema mismatch, a blank
    /// second value, or any exception. Values after the second are ignored.
    /// </summary>
    internal static bool TryReadStableFillId(Hatch hatch, Transaction transaction, out string stableFillId)
    {
        stableFillId = "";
        if (hatch.ExtensionDictionary.IsNull)
        {
            return false;
        }

        try
        {
            var extension = (DBDictionary)transaction.GetObject(hatch.ExtensionDictionary, OpenMode.ForRead);
            if (!extension.Contains(StableFillRecordName)
                || transaction.GetObject(
                    extension.GetAt(StableFillRecordName),
                    OpenMode.ForRead,
                    openErased: false) is not Xrecord record
                || record.Data is null)
            {
                return false;
            }

            TypedValue[] values = record.Data.AsArray();
            if (values.Length < 2
                || !string.Equals(values[0].Value?.ToString(), StableFillSchema, StringComparison.Ordinal))
            {
                return false;
            }

            string? value = values[1].Value?.ToString();
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            stableFillId = value;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Shared message for when no usable closed region was found: an empty trace, no traced
    /// entities, or a boundary-type AutoCAD error.
    /// </summary>
    private static OperationResult BoundaryFailure()
    {
        return new OperationResult(
            false,
            "막힌 영역을 찾지 못했습니다. 경계선의 틈이나 겹침을 정리한 뒤 영역 안쪽을 다시 클릭해 주세요.");
    }

    /// <summary>
    /// Each entity is moved onto the given layer, appended to model space and registered with the
    /// transaction. The returned ids follow the trace order.
    /// </summary>
    private static List<ObjectId> AppendBoundaryEntities(
        DBObjectCollection traced,
        BlockTableRecord modelSpace,
        Transaction transaction,
        string layerName)
    {
        var result = new List<ObjectId>();
        foreach (DBObject traceOutput in traced)
        {
            if (traceOutput is not Entity entity)
            {
                continue;
            }

            entity.Layer = layerName;
            result.Add(modelSpace.AppendEntity(entity));
            transaction.AddNewlyCreatedDBObject(entity, add: true);
        }

        return result;
    }

    /// <summary>
    /// Builds a closed lightweight polyline from a validated ring. The vertices are 2D, and the
    /// single Z value becomes the elevation.
    /// </summary>
    private static ObjectId AppendRingBoundary(
        IReadOnlyList<Point3d> ring,
        BlockTableRecord modelSpace,
        Transaction transaction,
        string layerName,
        string label)
    {
        IReadOnlyList<Point3d> normalized = NormalizeRing(ring, label);
        // NormalizeRing guarantees all points share one Z, so the first point's Z is the elevation
        // for the whole ring.
        var polyline = new Polyline(normalized.Count)
        {
            Layer = layerName,
            Closed = true,
            Elevation = normalized[0].Z
        };

        for (int index = 0; index < normalized.Count; index++)
        {
            // Bulge and both widths are zero, so every segment is a straight line.
            polyline.AddVertexAt(index, new Point2d(normalized[index].X, normalized[index].Y), 0d, 0d, 0d);
        }

        ObjectId objectId = modelSpace.AppendEntity(polyline);
        transaction.AddNewlyCreatedDBObject(polyline, add: true);
        return objectId;
    }

    /// <summary>
    /// Validates a ring and drops a repeated closing point. It throws InvalidDataException, with
    /// the label in the message, for fewer than three points, non-finite coordinates, mixed Z, or
    /// zero area.
    /// </summary>
    private static IReadOnlyList<Point3d> NormalizeRing(IReadOnlyList<Point3d> ring, string label)
    {
        if (ring is null || ring.Count < 3)
        {
            throw new InvalidDataException(label + "에 점이 3개 이상 필요합니다.");
        }

        var points = ring.ToList();
        // Trims only when more than three points remain. A square given as five points that end on
        // the start point becomes four. A three-point A, B, A is kept and then fails the area
        // test.
        if (points.Count > 3 && points[0].DistanceTo(points[^1]) <= 1e-7)
        {
            points.RemoveAt(points.Count - 1);
        }

        if (points.Count < 3 || points.Any(point => !double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z)))
        {
            throw new InvalidDataException(label + "의 좌표가 올바르지 않습니다.");
        }

        double elevation = points[0].Z;
        // Z is compared with the first point within 1e-7, so points at 0 and 0.00000005 pass,
        // while 0 and 0.001 do not.
        if (points.Any(point => Math.Abs(point.Z - elevation) > 1e-7))
        {
            throw new InvalidDataException(label + "가 하나의 평면에 있지 않습니다.");
        }

        // The shoelace sum is twice the signed area; for example, (0,0),(1,0),(1,1),(0,1) gives 2.
        // Only its magnitude is tested, so either winding passes and the order is kept.
        double signedArea = 0d;
        for (int index = 0; index < points.Count; index++)
        {
            Point3d current = points[index];
            Point3d next = points[(index + 1) % points.Count];
            signedArea += current.X * next.Y - next.X * current.Y;
        }

        if (Math.Abs(signedArea) <= 1e-9)
        {
            throw new InvalidDataException(label + "의 면적이 없습니다.");
        }

        return points;
    }

    /// <summary>
    /// Reads the source DWG into a side database and accepts exactly two layouts. One is a model
    /// space with one hatch and no block references. The other is one block reference whose
    /// definition holds one hatch and no nested references. Other entity types are ignored. The
    /// hatch is cloned into targetOwner and moved by the reference's transform, or by Identity for
    /// a bare hatch.
    /// </summary>
    private static Hatch CloneSourceHatch(
        string sourcePath,
        Transaction targetTransaction,
        BlockTableRecord targetOwner,
        AssetDefinition asset)
    {
        using var sourceDatabase = new Database(false, true);
        sourceDatabase.ReadDwgFile(sourcePath, FileOpenMode.OpenForReadAndAllShare, false, null);
        // Loads the whole file so the side database no longer depends on the open file.
        sourceDatabase.CloseInput(true);
        using Transaction sourceTransaction = sourceDatabase.TransactionManager.StartTransaction();
        var sourceBlockTable = (BlockTable)sourceTransaction.GetObject(
            sourceDatabase.BlockTableId,
            OpenMode.ForRead);
        var sourceModel = (BlockTableRecord)sourceTransaction.GetObject(
            sourceBlockTable[BlockTableRecord.ModelSpace],
            OpenMode.ForRead);
        Hatch[] modelHatches = sourceModel
            .Cast<ObjectId>()
            .Where(id => !id.IsNull && !id.IsErased)
            .Select(id => sourceTransaction.GetObject(id, OpenMode.ForRead, openErased: false))
            .OfType<Hatch>()
            .ToArray();
        BlockReference[] modelBlocks = sourceModel
            .Cast<ObjectId>()
            .Where(id => !id.IsNull && !id.IsErased)
            .Select(id => sourceTransaction.GetObject(id, OpenMode.ForRead, openErased: false))
            .OfType<BlockReference>()
            .ToArray();

        SourceHatchCandidate candidate;
        if (modelHatches.Length == 1 && modelBlocks.Length == 0)
        {
            candidate = new SourceHatchCandidate(modelHatches[0].ObjectId, Matrix3d.Identity);
        }
        else if (modelHatches.Length == 0 && modelBlocks.Length == 1)
        {
            BlockReference blockReference = modelBlocks[0];
            var blockDefinition = (BlockTableRecord)sourceTransaction.GetObject(
                blockReference.BlockTableRecord,
                OpenMode.ForRead,
                openErased: false);
            Hatch[] blockHatches = blockDefinition
                .Cast<ObjectId>()
                .Where(id => !id.IsNull && !id.IsErased)
                .Select(id => sourceTransaction.GetObject(id, OpenMode.ForRead, openErased: false))
                .OfType<Hatch>()
                .ToArray();
            BlockReference[] nestedBlocks = blockDefinition
                .Cast<ObjectId>()
                .Where(id => !id.IsNull && !id.IsErased)
                .Select(id => sourceTransaction.GetObject(id, OpenMode.ForRead, openErased: false))
                .OfType<BlockReference>()
                .ToArray();
            if (blockHatches.Length != 1 || nestedBlocks.Length != 0)
            {
                throw new InvalidDataException(
                    "재료 패턴 블록 내부에서 단일 HATCH를 확정할 수 없습니다 "
                    + $"(hatches={blockHatches.Length}, nested_blocks={nestedBlocks.Length}).");
            }
            candidate = new SourceHatchCandidate(blockHatches[0].ObjectId, blockReference.BlockTransform);
        }
        else
        {
            throw new InvalidDataException(
                "재료 패턴 원본에서 단일 HATCH를 확정할 수 없습니다 "
                + $"(model_hatches={modelHatches.Length}, model_blocks={modelBlocks.Length}).");
        }
        var mapping = new IdMapping();
        // Copies the hatch and what it depends on into the target owner.
        // DuplicateRecordCloning.Ignore keeps any same-named records already in the target
        // drawing.
        sourceDatabase.WblockCloneObjects(
            new ObjectIdCollection(new[] { candidate.HatchId }),
            targetOwner.ObjectId,
            mapping,
            DuplicateRecordCloning.Ignore,
            false);

        ObjectId clonedId = ObjectId.Null;
        // The mapping also holds dependent objects, so only the pair keyed by the source hatch id
        // is taken.
        foreach (IdPair pair in mapping)
        {
            if (pair.Key == candidate.HatchId)
            {
                clonedId = pair.Value;
                break;
            }
        }
        sourceTransaction.Commit();

        // Opens the clone for write in the target transaction, because callers go on to change its
        // layer and loops.
        if (clonedId.IsNull || clonedId.IsErased
            || targetTransaction.GetObject(clonedId, OpenMode.ForWrite, openErased: false) is not Hatch hatch)
        {
            throw new InvalidDataException(asset.DisplayName + "의 HATCH 정의를 도면으로 복제하지 못했습니다.");
        }
        try
        {
            // If the transform fails, the clone is erased before the exception is rethrown, so no
            // misplaced hatch stays behind.
            hatch.TransformBy(candidate.Transform);
        }
        catch
        {
            if (!hatch.IsErased)
            {
                hatch.Erase();
            }
            throw;
        }
        return hatch;
    }

    /// <summary>
    /// Used only by Fill for traced curves. When every id is a closed curve, the largest area
    /// becomes the External loop and the rest become Default loops. For example, a rectangle of
    /// area 100 is External and a circle of area about 12.6 is Default. If any id is not a closed
    /// curve, all ids form one External loop.
    /// </summary>
    private static void AppendBoundaryLoops(
        Hatch hatch,
        IReadOnlyList<ObjectId> boundaryIds,
        Transaction transaction)
    {
        // 실제 닫힌 curve의 면적을 기준으로 하나의 outer loop를 선택하고,
        // 나머지 닫힌 curve는 모두 inner loop로 저장한다.
        var curves = boundaryIds
            .Select(id => new
            {
                Id = id,
                Entity = transaction.GetObject(id, OpenMode.ForRead, openErased: false)
            })
            .Where(item => item.Entity is Curve { Closed: true })
            .Select(item => new
            {
                item.Id,
                Area = CurveArea((Entity)item.Entity)
            })
            .OrderByDescending(item => item.Area)
            .ToArray();

        if (curves.Length == boundaryIds.Count)
        {
            for (int index = 0; index < curves.Length; index++)
            {
                hatch.AppendLoop(
                    index == 0 ? HatchLoopTypes.External : HatchLoopTypes.Default,
                    new ObjectIdCollection(new[] { curves[index].Id }));
            }

            return;
        }

        hatch.AppendLoop(
            HatchLoopTypes.External,
            new ObjectIdCollection(boundaryIds.ToArray()));
    }

    /// <summary>
    /// Tries three measures in turn. It takes the polyline's own area first, then the summed area
    /// of regions built from the curve, and falls back to the bounding-box area. A zero or
    /// non-finite region area also falls back.
    /// </summary>
    private static double CurveArea(Entity entity)
    {
        if (entity is Polyline polyline)
        {
            try
            {
                return Math.Abs(polyline.Area);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
            }
        }

        try
        {
            DBObjectCollection regions = Region.CreateFromCurves(new DBObjectCollection { entity });
            try
            {
                double area = regions
                    .OfType<Region>()
                    .Sum(region => Math.Abs(region.Area));
                if (double.IsFinite(area) && area > 0d)
                {
                    return area;
                }
            }
            finally
            {
                // The regions are never added to a database, so they are disposed here whether or
                // not the sum succeeded.
                foreach (DBObject region in regions)
                {
                    region.Dispose();
                }
            }
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            // Region으로 만들 수 없는 경계는 기하 범위의 면적으로 판단한다.
        }

        return BoundsArea(entity);
    }

    /// <summary>
    /// Area of the XY bounding rectangle; for example, extents (0,0) to (4,3) give 12. It returns 0
    /// when extents are unavailable, which sorts that curve last.
    /// </summary>
    private static double BoundsArea(Entity entity)
    {
        try
        {
            Extents3d extents = entity.GeometricExtents;
            return Math.Abs((extents.MaxPoint.X - extents.MinPoint.X) * (extents.MaxPoint.Y - extents.MinPoint.Y));
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            return 0d;
        }
    }

    /// <summary>
    /// Opens an existing layer for write or creates it, then always overwrites its color, plot flag
    /// and hidden flag. The boundary layer is also forced on, which is why callers switch it off
    /// when they finish.
    /// </summary>
    private static LayerTableRecord EnsureLayer(
        Database database,
        Transaction transaction,
        string layerName,
        short colorIndex,
        bool plottable,
        bool hidden)
    {
        var table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        LayerTableRecord layer;
        if (table.Has(layerName))
        {
            layer = (LayerTableRecord)transaction.GetObject(table[layerName], OpenMode.ForWrite);
        }
        else
        {
            table.UpgradeOpen();
            layer = new LayerTableRecord { Name = layerName };
            table.Add(layer);
            transaction.AddNewlyCreatedDBObject(layer, add: true);
        }

        layer.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
        layer.IsPlottable = plottable;
        layer.IsHidden = hidden;
        if (layerName == BoundaryLayer)
        {
            layer.IsOff = false;
        }
        return layer;
    }

    /// <summary>
    /// Adds the DORVARIX application name once. Later calls find it and return without opening the
    /// table for write.
    /// </summary>
    private static void EnsureRegApp(Database database, Transaction transaction)
    {
        var table = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
        if (table.Has("DORVARIX"))
        {
            return;
        }

        table.UpgradeOpen();
        var application = new RegAppTableRecord { Name = "DORVARIX" };
        table.Add(application);
        transaction.AddNewlyCreatedDBObject(application, add: true);
    }

    /// <summary>
    /// Treats a null path as empty and rejects a missing file. It also rejects a .dxf extension in
    /// any letter case. Every other extension is passed on to ReadDwgFile.
    /// </summary>
    private static bool TryGetSourcePath(AssetDefinition asset, out string sourcePath, out string error)
    {
        sourcePath = asset.LocalSourcePath ?? "";
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            error = "검증된 재료 해치 원본이 없습니다.";
            return false;
        }

        if (Path.GetExtension(sourcePath).Equals(".dxf", StringComparison.OrdinalIgnoreCase))
        {
            error = "재료 패턴은 HATCH 정의를 보존하는 DWG 원본이 필요합니다.";
            return false;
        }

        error = "";
        return true;
    }

    /// <summary>
    /// Creates the extension dictionary when absent. It overwrites an existing record's data rather
    /// than adding a second one, so a hatch carries at most one stable fill id. The two-value
    /// layout is what TryReadStableFillId expects.
    /// </summary>
    private static void StoreStableFillId(Hatch hatch, Transaction transaction, string stableFillId)
    {
        if (hatch.ExtensionDictionary.IsNull)
        {
            hatch.CreateExtensionDictionary();
        }

        var extension = (DBDictionary)transaction.GetObject(hatch.ExtensionDictionary, OpenMode.ForWrite);
        var data = new ResultBuffer(
            new TypedValue((int)DxfCode.Text, StableFillSchema),
            new TypedValue((int)DxfCode.Text, stableFillId));

        if (extension.Contains(StableFillRecordName))
        {
            var existing = (Xrecord)transaction.GetObject(extension.GetAt(StableFillRecordName), OpenMode.ForWrite);
            existing.Data = data;
            return;
        }

        var record = new Xrecord { Data = data };
        extension.SetAt(StableFillRecordName, record);
        transaction.AddNewlyCreatedDBObject(record, add: true);
    }

    private static void EraseCreatedEntities(IEnumerable<ObjectId> objectIds, Transaction transaction)
    {
        // Reverse order erases the hatch before the boundaries it references. Null or
        // already-erased ids are skipped.
        foreach (ObjectId objectId in objectIds.Reverse())
        {
            if (objectId.IsNull || objectId.IsErased)
            {
                continue;
            }

            // Errors are swallowed per object so one failure does not stop the remaining ids from
            // being erased.
            try
            {
                if (transaction.GetObject(objectId, OpenMode.ForWrite, openErased: false) is Entity entity)
                {
                    entity.Erase();
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
            }
        }
    }

    /// <summary>
    /// HatchId is ObjectId.Null whenever Succeeded is false.
    /// </summary>
    internal readonly record struct MaterialPatternFillResult(
        bool Succeeded,
        string Message,
        ObjectId HatchId);

    /// <summary>
    /// The source hatch id, plus the matrix that places it where it appeared in the source model
    /// space.
    /// </summary>
    private readonly record struct SourceHatchCandidate(ObjectId HatchId, Matrix3d Transform);
}
