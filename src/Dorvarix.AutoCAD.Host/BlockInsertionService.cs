/*
 * Places catalog assets into the open drawing as managed block references and maintains their
 * block definitions. The insert paths here lock the document, register RegAppName, ensure the
 * block layer and call AppendManagedReference. That method first tries to clone one dynamic block
 * from the asset's DWG source; otherwise it reuses, upgrades or creates a static definition
 * through EnsureDefinitionForEdit. Definitions carry an identity Xrecord whose v1, v2 or v3 layout
 * decides reuse or replacement. Each reference gets asset XData plus a placement Xrecord holding
 * the source anchor, rotation and scale, which ReadExternalPlacementTransform and
 * ReplaceManagedReference use to recover the caller's own rotation and scale.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Dorvarix.Cad.Core;
using ApplicationServices = Autodesk.AutoCAD.ApplicationServices;
using Colors = Autodesk.AutoCAD.Colors;
using DatabaseServices = Autodesk.AutoCAD.DatabaseServices;
using EditorInput = Autodesk.AutoCAD.EditorInput;
using Geometry = Autodesk.AutoCAD.Geometry;
using Runtime = Autodesk.AutoCAD.Runtime;

namespace Dorvarix.AutoCAD.Host;

internal static class BlockInsertionService
{
    /// <summary>
    /// Application name for XData. CountManagedInstances and VerifyHostedOpeningInsertion read
    /// XData under this name, and EnsureRegApp registers it before each insert.
    /// </summary>
    private const string RegAppName = "DORVARIX";
    /// <summary>
    /// Pairs the user-facing result with the new reference's id, so a caller can later remove that
    /// insert through EraseTracked. The id is ObjectId.Null when the insert failed.
    /// </summary>
    internal readonly record struct TrackedInsertResult(
        OperationResult Result,
        DatabaseServices.ObjectId ObjectId);
    /// <summary>
    /// Key of the per-reference Xrecord in the reference's extension dictionary.
    /// WritePlacementRecord stores under it, and ReadPlacementRecord falls back to the static
    /// placement when it is absent.
    /// </summary>
    private const string PlacementRecordName = "DORVARIX_ASSET_PLACEMENT";

    public static OperationResult Insert(
        ApplicationServices.Document document,
        AssetDefinition asset)
    {
        // Prompts for a single point. Any status other than OK, such as a cancelled prompt, ends
        // with a failed result and nothing is written.
        var pointResult = document.Editor.GetPoint($"\n{asset.DisplayName} 배치 위치 클릭: ");
        if (pointResult.Status != EditorInput.PromptStatus.OK)
            return new OperationResult(false, "블록 삽입을 취소했습니다.");

        // Wall-hosted assets are handed to SpatialDrawingService with the picked point; the
        // rotation-0 path below serves only free-standing assets.
        if (asset.AutoHostsToWall)
        {
            return SpatialDrawingService.PlaceHostedAssetAt(document, asset, pointResult.Value);
        }

        return InsertAt(document, asset, pointResult.Value, 0);
    }

    public static OperationResult InsertAt(
        ApplicationServices.Document document,
        AssetDefinition asset,
        Geometry.Point3d insertionPoint,
        double rotation,
        Geometry.Scale3d? scale = null)
    {
        // Drops the tracked id; the insert itself is identical to InsertAtTracked.
        return InsertAtTracked(document, asset, insertionPoint, rotation, scale).Result;
    }

    internal static TrackedInsertResult InsertAtTracked(
        ApplicationServices.Document document,
        AssetDefinition asset,
        Geometry.Point3d insertionPoint,
        double rotation,
        Geometry.Scale3d? scale = null)
    {
        // The document lock is held until the transaction is disposed, since writing to a
        // document's database outside a command needs it.
        using var _ = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();

        try
        {
            // The app name must exist before AppendManagedReference writes XData. Registering it
            // in the same transaction means an abort also removes it if it was new.
            EnsureRegApp(document.Database, transaction);

            var blockTable = (DatabaseServices.BlockTable)transaction.GetObject(document.Database.BlockTableId, DatabaseServices.OpenMode.ForRead);
            var modelSpace = (DatabaseServices.BlockTableRecord)transaction.GetObject(
                blockTable[DatabaseServices.BlockTableRecord.ModelSpace],
                DatabaseServices.OpenMode.ForWrite);
            // A missing scale means uniform 1. The layer is created on first use, and its name is
            // passed so the reference lands on it.
            var reference = AppendManagedReference(
                document.Database,
                transaction,
                modelSpace,
                asset,
                insertionPoint,
                rotation,
                scale ?? new Geometry.Scale3d(1),
                EnsureLayer(document.Database, transaction));

            transaction.Commit();
            return new TrackedInsertResult(new OperationResult(true, $"{asset.DisplayName} 삽입 완료 · 이동·회전·복사할 수 있습니다."), reference.ObjectId);
        }
        catch (Exception exception)
        {
            // Abort rolls back everything this call created, including a new layer, app
            // registration or block definition, so a failure leaves the drawing as it was. The
            // exception message goes into the result text.
            transaction.Abort();
            return new TrackedInsertResult(new OperationResult(false, $"블록을 삽입하지 못했습니다 · {exception.Message}"), DatabaseServices.ObjectId.Null);
        }
    }

    internal static void EraseTracked(ApplicationServices.Document document, DatabaseServices.ObjectId objectId)
    {
        // Null or already erased ids return at once, so a second call for the same insert does
        // nothing.
        if (objectId.IsNull || objectId.IsErased)
            return;

        using var _ = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        // Opens with openErased false. An id that does not resolve to an Entity is left alone, but
        // the transaction still commits.
        if (transaction.GetObject(objectId, DatabaseServices.OpenMode.ForWrite, false) is DatabaseServices.Entity entity)
            entity.Erase();
        transaction.Commit();
    }

    /// <summary>Counts managed block references in model space.</summary>
    public static int CountManagedInstances(ApplicationServices.Document document)
    {
        using var _ = document.LockDocument();
        // An open-close transaction is enough here because every object is only opened for read.
        using var transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
        var blockTable = (DatabaseServices.BlockTable)transaction.GetObject(document.Database.BlockTableId, DatabaseServices.OpenMode.ForRead);
        var modelSpace = (DatabaseServices.BlockTableRecord)transaction.GetObject(
            blockTable[DatabaseServices.BlockTableRecord.ModelSpace],
            DatabaseServices.OpenMode.ForRead);

        int count = 0;
        // Only direct children of model space are counted. References nested inside other blocks,
        // or placed in paper space, are not.
        foreach (DatabaseServices.ObjectId id in modelSpace)
        {
            if (transaction.GetObject(id, DatabaseServices.OpenMode.ForRead)
                is DatabaseServices.BlockReference br)
            {
                // The returned ResultBuffer is disposed for each entity. A reference counts when
                // it carries any XData under RegAppName, whatever that XData holds.
                using var xdata = br.GetXDataForApplication(RegAppName);
                if (xdata is not null)
                    count++;
            }
        }

        transaction.Commit();
        return count;
    }

    internal static OperationResult InsertManyAt(
        ApplicationServices.Document document,
        AssetDefinition asset,
        int count)
    {
        // Counts outside 1 to 100000 are rejected before the drawing is locked, with a
        // machine-readable code rather than a sentence.
        if (count is < 1 or > 100_000)
            return new OperationResult(false, "bulk_insert_count_out_of_range");

        using var _ = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        try
        {
            EnsureRegApp(document.Database, transaction);
            var blockTable = (DatabaseServices.BlockTable)transaction.GetObject(
                document.Database.BlockTableId, DatabaseServices.OpenMode.ForRead);
            var modelSpace = (DatabaseServices.BlockTableRecord)transaction.GetObject(
                blockTable[DatabaseServices.BlockTableRecord.ModelSpace], DatabaseServices.OpenMode.ForWrite);
            var layerName = EnsureLayer(document.Database, transaction);
            // References go on a near-square grid: columns is the ceiling of the square root, with
            // cells 1500 units apart in X and 900 in Y. For count 10, columns is 4, so index 5
            // lands at (1500, 900) and index 9 at (1500, 1800).
            int columns = (int)Math.Ceiling(Math.Sqrt(count));
            for (int index = 0; index < count; index++)
                AppendManagedReference(
                    document.Database,
                    transaction,
                    modelSpace,
                    asset,
                    new Geometry.Point3d((index % columns) * 1500d, (index / columns) * 900d, 0d),
                    0,
                    new Geometry.Scale3d(1),
                    layerName);
            // One transaction holds every reference, so a failure on any of them aborts the whole
            // batch and none remain.
            transaction.Commit();
            return new OperationResult(true, $"bulk_inserted:{count}");
        }
        catch (Exception exception)
        {
            transaction.Abort();
            return new OperationResult(false, exception.Message);
        }
    }

    /// <summary>
    /// Self-check that a mirrored, rotated managed insert keeps its negative X scale, its rotation
    /// within 1e-9 and its XData. The transaction is aborted on every path, so the drawing is
    /// unchanged whether the check passes or fails.
    /// </summary>
    internal static bool VerifyHostedOpeningInsertion(ApplicationServices.Document document, AssetDefinition asset)
    {
        using var _ = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        try
        {
            EnsureRegApp(document.Database, transaction);
            var blockTable = (DatabaseServices.BlockTable)transaction.GetObject(document.Database.BlockTableId, DatabaseServices.OpenMode.ForRead);
            var modelSpace = (DatabaseServices.BlockTableRecord)transaction.GetObject(
                blockTable[DatabaseServices.BlockTableRecord.ModelSpace], DatabaseServices.OpenMode.ForWrite);
            // Uses X scale -1 and a 45-degree rotation at a fixed point far from the origin. For a
            // native dynamic clone, the stored rotation is the source rotation plus π/4 and the X
            // scale is the source X scale times -1. The checks below therefore hold when that
            // source has zero rotation and a positive X scale.
            var reference = AppendManagedReference(
                document.Database,
                transaction,
                modelSpace,
                asset,
                new Geometry.Point3d(25000, 25000, 0),
                Math.PI / 4,
                new Geometry.Scale3d(-1, 1, 1),
                EnsureLayer(document.Database, transaction));
            using var xdata = reference.GetXDataForApplication(RegAppName);
            var verified = reference.ScaleFactors.X < 0
                && Math.Abs(reference.Rotation - Math.PI / 4) <= 1e-9
                && xdata is not null;
            transaction.Abort();
            return verified;
        }
        catch
        {
            transaction.Abort();
            return false;
        }
    }

    /// <summary>
    /// Creates one managed reference in owner inside the caller's transaction and returns it; the
    /// caller commits or aborts. It neither locks the document nor registers RegAppName itself.
    /// </summary>
    internal static DatabaseServices.BlockReference AppendManagedReference(
        DatabaseServices.Database database,
        DatabaseServices.Transaction transaction,
        DatabaseServices.BlockTableRecord owner,
        AssetDefinition asset,
        Geometry.Point3d insertionPoint,
        double rotation,
        Geometry.Scale3d scale,
        string? layerName = null,
        DatabaseServices.ObjectId? layerId = null,
        Geometry.Vector3d? normal = null)
    {
        // Dynamic snapshots are CAD-native components. They are therefore preferred
        // over block-geometry synthesis whenever the verified catalog supplies one.
        if (!TryCloneNativeDynamicReference(
                database,
                transaction,
                owner,
                asset,
                insertionPoint,
                rotation,
                scale,
                out var reference,
                out var placement))
        {
            // Static path: EnsureDefinitionForEdit reuses, upgrades or creates the definition. The
            // reference takes the caller's rotation and scale directly, so its placement record is
            // the identity ManagedPlacement.Static.
            var definitionId = EnsureDefinitionForEdit(database, transaction, asset);
            reference = new DatabaseServices.BlockReference(insertionPoint, definitionId)
            {
                Rotation = rotation,
                ScaleFactors = scale
            };
            owner.AppendEntity(reference);
            transaction.AddNewlyCreatedDBObject(reference, true);
            placement = ManagedPlacement.Static;
        }
        // An explicit layer id wins over a name, and a null id counts as absent. With neither, the
        // reference keeps the layer it received when created or cloned.
        if (layerId is { } explicitLayerId && !explicitLayerId.IsNull)
            reference.LayerId = explicitLayerId;
        else if (!string.IsNullOrWhiteSpace(layerName))
            reference.Layer = layerName;
        // A zero or near-zero normal is ignored because it defines no plane. Otherwise the
        // reference takes the given extrusion direction, as ReplaceManagedReference does with the
        // old reference's normal.
        if (normal is { } explicitNormal && explicitNormal.Length > 1e-9)
            reference.Normal = explicitNormal;
        // Asset XData from AssetMetadataCodec is written with detached false;
        // CountManagedInstances relies on XData being present.
        reference.XData = BuildAssetXData(asset, detached: false);
        // By this point both branches have put the reference in the database, which creating its
        // extension dictionary needs.
        WritePlacementRecord(reference, transaction, placement);
        return reference;
    }

    /// <summary>
    /// Maps the stored local anchor through the reference's current block transform, so the result
    /// follows later moves, rotations and scaling. With the Static record, the local anchor is the
    /// origin of the block's coordinate system.
    /// </summary>
    internal static Geometry.Point3d ManagedAnchorWorld(
        DatabaseServices.BlockReference reference,
        DatabaseServices.Transaction transaction)
    {
        var placement = ReadPlacementRecord(reference, transaction);
        return placement.LocalAnchor.TransformBy(reference.BlockTransform);
    }

    /// <summary>
    /// Returns a managed reference's placement as its caller sees it: the anchor in world
    /// coordinates, and the rotation and scale with the source transform taken out.
    /// </summary>
    internal static ExternalPlacementTransform ReadExternalPlacementTransform(
        DatabaseServices.BlockReference reference,
        DatabaseServices.Transaction transaction)
    {
        // Folds an angle into (-π, π], and non-finite input becomes 0. For 4 rad, 4 % 2π is 4,
        // which is above π, so the result is 4 − 2π ≈ −2.283. Exactly −π becomes π.
        static double NormalizeRadians(double value)
        {
            if (!double.IsFinite(value))
                return 0;
            var result = value % (2 * Math.PI);
            if (result <= -Math.PI)
                result += 2 * Math.PI;
            else if (result > Math.PI)
                result -= 2 * Math.PI;
            return result;
        }

        // Divides the current scale by the source scale to undo MultiplyScale in
        // TryCloneNativeDynamicReference. A near-zero or non-finite source leaves the current
        // value, and a near-zero or non-finite ratio becomes 1. For current 2 and source 0.5, the
        // result is 4.
        static double ExternalScaleComponent(double current, double source)
        {
            var ratio = double.IsFinite(source) && Math.Abs(source) > 1e-12
                ? current / source
                : current;
            return double.IsFinite(ratio) && Math.Abs(ratio) > 1e-12 ? ratio : 1;
        }

        // Managed references use this XRECORD to remember their source placement.
        var placement = ReadPlacementRecord(reference, transaction);
        var anchorWorld = placement.LocalAnchor.TransformBy(reference.BlockTransform);
        // A finite/non-finite guard rejects corrupt managed metadata from a copied
        // DWG; use the current reference anchor only after that safety check.
        if (!double.IsFinite(anchorWorld.X) || !double.IsFinite(anchorWorld.Y) || !double.IsFinite(anchorWorld.Z))
            anchorWorld = reference.Position;
        // The caller's rotation is the current rotation minus the part the source drawing
        // contributed. With source rotation 0.5 and a reference at 1.5, the caller sees 1.0.
        var sourceRotation = double.IsFinite(placement.SourceRotation)
            ? placement.SourceRotation
            : 0;
        var rotation = NormalizeRadians(reference.Rotation - sourceRotation);
        var scaleX = ExternalScaleComponent(reference.ScaleFactors.X, placement.SourceScale.X);
        var scaleY = ExternalScaleComponent(reference.ScaleFactors.Y, placement.SourceScale.Y);
        // Negating both X and Y equals a half-turn, so that case is reported as a rotation by π
        // with positive scales. With a single negative axis, the rotation is kept and only the
        // magnitude of that scale is returned.
        if (scaleX < 0 && scaleY < 0)
            rotation = NormalizeRadians(rotation + Math.PI);

        return new ExternalPlacementTransform(
            anchorWorld,
            rotation,
            Math.Abs(scaleX),
            Math.Abs(scaleY));
    }

    /// <summary>
    /// Placement as stored in the placement Xrecord: the kind of source that produced the
    /// reference, the anchor in block coordinates, and the rotation and scale the source
    /// contributed before the caller's own values were applied.
    /// </summary>
    internal readonly record struct ManagedPlacement(
        string SourceKind,
        Geometry.Point3d LocalAnchor,
        double SourceRotation,
        Geometry.Scale3d SourceScale)
    {
        /// <summary>
        /// Identity placement, used for synthesised static definitions and whenever the record is
        /// missing or unreadable. Subtracting rotation 0 and dividing by scale 1 leaves the
        /// reference's own values.
        /// </summary>
        public static ManagedPlacement Static { get; } = new(
            "modelspace_geometry",
            Geometry.Point3d.Origin,
            0,
            new Geometry.Scale3d(1));
    }

    /// <summary>
    /// Placement as reported to callers: world anchor, rotation in (-π, π], and positive X and Y
    /// scale magnitudes. Z scale is not reported.
    /// </summary>
    internal readonly record struct ExternalPlacementTransform(
        Geometry.Point3d AnchorWorld,
        double RotationRadians,
        double ScaleX,
        double ScaleY);

    internal static ManagedPlacement ReadPlacementRecord(
        DatabaseServices.BlockReference reference,
        DatabaseServices.Transaction transaction)
    {
        // Each failure falls back to Static rather than throwing. That covers no extension
        // dictionary, no entry, an entry that is not an Xrecord, fewer than ten values, or a
        // different format tag.
        if (reference.ExtensionDictionary.IsNull)
            return ManagedPlacement.Static;
        var dictionary = (DatabaseServices.DBDictionary)transaction.GetObject(
            reference.ExtensionDictionary, DatabaseServices.OpenMode.ForRead);
        if (!dictionary.Contains(PlacementRecordName)
            || transaction.GetObject(
                    dictionary.GetAt(PlacementRecordName),
                    DatabaseServices.OpenMode.ForRead)
                is not DatabaseServices.Xrecord xrecord)
            return ManagedPlacement.Static;
        var values = xrecord.Data?.AsArray();
        if (values is null || values.Length < 10 || values[0].Value?.ToString() != "dorvarix.cad.asset-placement.v1")
            return ManagedPlacement.Static;

        // Value 1 is the source kind, and values 2 to 8 are the anchor, rotation and scale in the
        // order WritePlacementRecord writes them. A value that cannot convert to double also
        // yields Static.
        try
        {
            var local = new Geometry.Point3d(
                Convert.ToDouble(values[2].Value, CultureInfo.InvariantCulture),
                Convert.ToDouble(values[3].Value, CultureInfo.InvariantCulture),
                Convert.ToDouble(values[4].Value, CultureInfo.InvariantCulture));
            var rotation = Convert.ToDouble(values[5].Value, CultureInfo.InvariantCulture);
            var scale = new Geometry.Scale3d(
                Convert.ToDouble(values[6].Value, CultureInfo.InvariantCulture),
                Convert.ToDouble(values[7].Value, CultureInfo.InvariantCulture),
                Convert.ToDouble(values[8].Value, CultureInfo.InvariantCulture));
            return new ManagedPlacement(
                values[1].Value?.ToString() ?? "modelspace_geometry",
                local,
                rotation,
                scale);
        }
        catch
        {
            return ManagedPlacement.Static;
        }
    }

    /// <summary>
    /// Creates a fresh managed reference at the old reference's anchor, layer and normal,
    /// optionally carrying over its dynamic property and attribute values.
    /// </summary>
    internal static DatabaseServices.BlockReference ReplaceManagedReference(
        DatabaseServices.Database database,
        DatabaseServices.Transaction transaction,
        DatabaseServices.BlockReference oldReference,
        AssetDefinition asset,
        bool preserveDynamicValues)
    {
        // Recovers the old reference's caller-level anchor, rotation and scale, so
        // AppendManagedReference can reapply them on top of the new asset's own source transform.
        // If the old source rotation was 0.3 and the reference stands at 1.3, the replacement is
        // asked for 1.0; the rotation is not folded into a range here.
        var placement = ReadPlacementRecord(oldReference, transaction);
        var worldAnchor = placement.LocalAnchor.TransformBy(oldReference.BlockTransform);
        var callerRotation = oldReference.Rotation - placement.SourceRotation;
        var callerScale = DivideScale(oldReference.ScaleFactors, placement.SourceScale);
        // The replacement goes into the block that owns the old reference, which need not be model
        // space.
        var owner = (DatabaseServices.BlockTableRecord)transaction.GetObject(
            oldReference.OwnerId,
            DatabaseServices.OpenMode.ForWrite);
        // Values are captured from the old reference before the replacement exists. With
        // preservation off, empty maps are built but never applied.
        var dynamicValues = preserveDynamicValues
            ? CaptureDynamicValues(oldReference)
            : new Dictionary<string, object?>(StringComparer.Ordinal);
        var attributeValues = preserveDynamicValues
            ? CaptureAttributeValues(oldReference, transaction)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // The old reference's layer id and normal are passed explicitly, so no layer name is
        // involved. The old reference itself is neither erased nor changed here.
        var replacement = AppendManagedReference(
            database,
            transaction,
            owner,
            asset,
            worldAnchor,
            callerRotation,
            callerScale,
            layerId: oldReference.LayerId,
            normal: oldReference.Normal);
        if (preserveDynamicValues)
        {
            // Dynamic properties are set before attributes. Only attribute references the
            // replacement already owns are updated; none are created.
            ApplyDynamicValues(replacement, dynamicValues);
            ApplyAttributeValues(replacement, transaction, attributeValues);
        }

        return replacement;
    }

    internal static bool ReferenceMatchesAsset(
        DatabaseServices.Transaction transaction,
        DatabaseServices.BlockReference reference,
        AssetDefinition asset)
    {
        // For a dynamic reference, the original dynamic definition is checked rather than the
        // anonymous block the reference may currently display.
        var definitionId = reference.IsDynamicBlock
            ? reference.DynamicBlockTableRecord
            : reference.BlockTableRecord;
        // Missing, erased or non-block definitions never match.
        if (definitionId.IsNull || definitionId.IsErased
            || transaction.GetObject(definitionId, DatabaseServices.OpenMode.ForRead, false)
                is not DatabaseServices.BlockTableRecord definition)
            return false;
        if (reference.IsDynamicBlock)
        {
            return NativeDefinitionMatches(definition, transaction, asset);
        }
        if (!DefinitionMatches(definition, transaction, asset))
            return false;
        // A static definition that only wraps a dynamic reference is a legacy
        // migration source, unless the asset forbids native dynamic sources.
        return asset.ForbidsNativeDynamicSource || !IsLegacyDynamicWrapper(definition, transaction);
    }

    /// <summary>
    /// True only when the definition holds exactly one live entity and that entity is a dynamic
    /// block reference. The loop stops at the second entity, so a definition with extra geometry
    /// returns false, and so does an empty one.
    /// </summary>
    private static bool IsLegacyDynamicWrapper(
        DatabaseServices.BlockTableRecord definition,
        DatabaseServices.Transaction transaction)
    {
        DatabaseServices.BlockReference? nested = null;
        var entityCount = 0;
        foreach (DatabaseServices.ObjectId id in definition)
        {
            if (id.IsNull || id.IsErased)
                continue;
            // Objects in the block that are not entities are skipped and do not count.
            if (transaction.GetObject(id, DatabaseServices.OpenMode.ForRead, false)
                    is not DatabaseServices.Entity)
                continue;
            entityCount++;
            if (entityCount > 1)
                return false;
            nested = transaction.GetObject(id, DatabaseServices.OpenMode.ForRead, false)
                as DatabaseServices.BlockReference;
        }

        return entityCount == 1 && nested?.IsDynamicBlock == true;
    }

    /// <summary>
    /// Tries to bring the asset in as a copy of the single dynamic block reference stored in its
    /// DWG source, positioned so the source anchor lands on insertionPoint. It returns false to let
    /// the caller synthesise a static block, or throws when the asset requires a native source and
    /// the file does not qualify. On success it also returns the placement to store.
    /// </summary>
    private static bool TryCloneNativeDynamicReference(
        DatabaseServices.Database targetDatabase,
        DatabaseServices.Transaction targetTransaction,
        DatabaseServices.BlockTableRecord targetOwner,
        AssetDefinition asset,
        Geometry.Point3d insertionPoint,
        double rotation,
        Geometry.Scale3d scale,
        out DatabaseServices.BlockReference? reference,
        out ManagedPlacement placement)
    {
        reference = null;
        placement = ManagedPlacement.Static;

        var path = asset.LocalSourcePath;
        // DXF files, empty paths and assets that forbid native sources take the static path. When
        // the asset requires a native source, that case is an error instead.
        if (asset.ForbidsNativeDynamicSource || string.IsNullOrWhiteSpace(path)
            || Path.GetExtension(path).Equals(".dxf", StringComparison.OrdinalIgnoreCase))
        {
            if (asset.RequiresNativeDynamicSource)
                throw new InvalidDataException("동적 블록 카탈로그 항목에 DWG 원본이 없습니다.");
            return false;
        }
        // Once a non-DXF path is given, a missing file is an error, even for assets that do not
        // require a native source.
        if (!File.Exists(path))
            throw new FileNotFoundException("검증된 블록 원본이 없습니다.", path);

        // A side database with no default content and no document. CloseInput(true) reads the
        // whole file into memory before any cloning starts.
        using var source = new DatabaseServices.Database(false, true);
        source.ReadDwgFile(path, DatabaseServices.FileOpenMode.OpenForReadAndAllShare, false, null);
        source.CloseInput(true);

        using var sourceTransaction = source.TransactionManager.StartTransaction();
        var sourceBlockTable = (DatabaseServices.BlockTable)sourceTransaction.GetObject(
            source.BlockTableId,
            DatabaseServices.OpenMode.ForRead);
        var sourceModelSpace = (DatabaseServices.BlockTableRecord)sourceTransaction.GetObject(
            sourceBlockTable[DatabaseServices.BlockTableRecord.ModelSpace],
            DatabaseServices.OpenMode.ForRead);
        var sourceRoots = sourceModelSpace
            .Cast<DatabaseServices.ObjectId>()
            .Where(id => !id.IsNull && !id.IsErased)
            .Select(id => sourceTransaction.GetObject(id, DatabaseServices.OpenMode.ForRead, false))
            .OfType<DatabaseServices.Entity>()
            .ToArray();
        // The source must hold exactly one live entity in model space: a dynamic reference whose
        // dynamic definition opens as a block table record. Anything else falls back or throws,
        // depending on RequiresNativeDynamicSource.
        if (sourceRoots.Length != 1
            || sourceRoots[0] is not DatabaseServices.BlockReference sourceDynamicReference
            || !sourceDynamicReference.IsDynamicBlock
            || sourceTransaction.GetObject(
                    sourceDynamicReference.DynamicBlockTableRecord,
                    DatabaseServices.OpenMode.ForRead)
                is not DatabaseServices.BlockTableRecord sourceDefinition)
        {
            if (asset.RequiresNativeDynamicSource)
                throw new InvalidDataException(
                    "동적 블록 원본 계약이 맞지 않습니다. model space에는 단일 dynamic BlockReference가 있어야 합니다 " +
                    $"(entities={sourceRoots.Length}).");
            return false;
        }

        // The source definition is renamed before cloning, so the copy arrives in the target under
        // a name derived from the asset fingerprint. The rename happens only in the in-memory side
        // database, which is not saved here.
        var definitionName = ResolveNativeDefinitionName(
            targetDatabase,
            targetTransaction,
            sourceBlockTable,
            sourceDefinition.ObjectId,
            asset);
        sourceDefinition.UpgradeOpen();
        sourceDefinition.Name = definitionName;

        // The anchor is found first in the source drawing's world coordinates. Inverse below
        // throws for a singular transform, such as a zero scale, and that becomes an
        // InvalidDataException.
        var sourceAnchor = ResolveSourceAnchor(source, sourceDynamicReference, asset);
        Geometry.Point3d sourceAnchorInBlockDefinition;
        try
        {
            // Express the source anchor in the block's own coordinates, independent
            // of the source reference's position, rotation and scale.
            sourceAnchorInBlockDefinition = sourceAnchor.TransformBy(
                sourceDynamicReference.BlockTransform.Inverse());
        }
        catch (Runtime.Exception exception)
        {
            throw new InvalidDataException(
                "동적 블록의 삽입 기준 변환을 계산할 수 없습니다.", exception);
        }

        // Source rotation and scale are read before cloning because the clone's own values are
        // overwritten below.
        var sourceRotation = sourceDynamicReference.Rotation;
        var sourceScale = sourceDynamicReference.ScaleFactors;
        var mapping = new DatabaseServices.IdMapping();
        // Clones the reference into targetOwner together with what it depends on. With
        // DuplicateRecordCloning.Ignore, a same-named definition already in the target is kept.
        // That is why ResolveNativeDefinitionName returns a taken name only when that definition
        // already matches the asset.
        source.WblockCloneObjects(
            new DatabaseServices.ObjectIdCollection(new[] { sourceDynamicReference.ObjectId }),
            targetOwner.ObjectId,
            mapping,
            DatabaseServices.DuplicateRecordCloning.Ignore,
            false);
        var clonedId = DatabaseServices.ObjectId.Null;
        // The mapping lists every cloned object; only the pair for the source reference yields the
        // new reference's id.
        foreach (DatabaseServices.IdPair pair in mapping)
        {
            if (pair.Key == sourceDynamicReference.ObjectId)
            {
                clonedId = pair.Value;
                break;
            }
        }
        if (clonedId.IsNull || clonedId.IsErased
            || targetTransaction.GetObject(clonedId, DatabaseServices.OpenMode.ForWrite, false)
                is not DatabaseServices.BlockReference target
            || !target.IsDynamicBlock)
            throw new InvalidDataException("동적 블록을 네이티브 참조로 복제하지 못했습니다.");

        // The source rotation and scale are composed with the caller's. The reference is then
        // placed at insertionPoint to see where the anchor lands, and shifted by the difference.
        // Example: anchor (600, 0) in block coordinates, no rotation, scale 1, insertion (10000,
        // 5000). The anchor first lands at (10600, 5000), so the position moves by (−600, 0) to
        // (9400, 5000).
        target.Rotation = sourceRotation + rotation;
        target.ScaleFactors = MultiplyScale(sourceScale, scale);
        target.Position = insertionPoint;
        var clonedAnchor = sourceAnchorInBlockDefinition.TransformBy(target.BlockTransform);
        target.Position = target.Position + clonedAnchor.GetVectorTo(insertionPoint);
        // The v3 identity goes on the dynamic definition in the target, so ReferenceMatchesAsset
        // and ResolveNativeDefinitionName can recognise it later.
        WriteNativeDefinitionIdentity(
            (DatabaseServices.BlockTableRecord)targetTransaction.GetObject(
                target.DynamicBlockTableRecord,
                DatabaseServices.OpenMode.ForWrite),
            targetTransaction,
            asset);
        reference = target;
        placement = new ManagedPlacement(
            "dynamic_block_reference",
            sourceAnchorInBlockDefinition,
            sourceRotation,
            sourceScale);

        // This commit applies only to the side database. An exception before here disposes the
        // source transaction without committing it.
        sourceTransaction.Commit();
        return true;
    }

    /// <summary>
    /// Picks a block name of at most 60 characters for the cloned definition. It tries the
    /// fingerprint-based name, then that name with _1, _2 and so on up to _999, cutting the prefix
    /// so the suffix fits. A candidate is skipped when another source definition already uses it.
    /// It is returned when the target lacks it, or when the target's definition of that name
    /// already carries matching v3 identity.
    /// </summary>
    private static string ResolveNativeDefinitionName(
        DatabaseServices.Database targetDatabase,
        DatabaseServices.Transaction targetTransaction,
        DatabaseServices.BlockTable sourceBlockTable,
        DatabaseServices.ObjectId sourceDefinitionId,
        AssetDefinition asset)
    {
        const int maxLength = 60;
        var targetBlockTable = (DatabaseServices.BlockTable)targetTransaction.GetObject(
            targetDatabase.BlockTableId,
            DatabaseServices.OpenMode.ForRead);
        var preferred = NativeDefinitionName(asset);

        for (var attempt = 0; attempt < 1000; attempt++)
        {
            var suffix = attempt == 0 ? "" : $"_{attempt}";
            // For attempt 12 the suffix is _12, so at most 57 characters of the preferred name are
            // kept.
            var available = Math.Max(1, maxLength - suffix.Length);
            var prefix = preferred.Length > available
                ? preferred[..available]
                : preferred;
            var candidate = prefix + suffix;
            if (sourceBlockTable.Has(candidate)
                && sourceBlockTable[candidate] != sourceDefinitionId)
                continue;
            if (!targetBlockTable.Has(candidate))
                return candidate;
            if (NativeDefinitionMatches(
                    (DatabaseServices.BlockTableRecord)targetTransaction.GetObject(
                        targetBlockTable[candidate],
                        DatabaseServices.OpenMode.ForRead),
                    targetTransaction,
                    asset))
                return candidate;
        }

        // When all 1000 candidates are taken by non-matching definitions, the result is treated as
        // invalid data.
        throw new InvalidDataException("동적 블록 정의 이름 충돌을 안전하게 해결하지 못했습니다.");
    }

    private static Geometry.Point3d ResolveSourceAnchor(
        DatabaseServices.Database sourceDatabase,
        DatabaseServices.BlockReference sourceReference,
        AssetDefinition asset)
    {
        // Returns the anchor in the source drawing's world coordinates. A verified host anchor
        // wins and is converted from millimetres to source units, with Z set to 0: in a metre
        // drawing, 600 mm becomes 0.6.
        var hostAnchor = asset.HostAnchor;
        if (hostAnchor?.Verified == true)
        {
            var millimetresPerUnit = MillimetresPerDrawingUnit(sourceDatabase.Insunits);
            return new Geometry.Point3d(hostAnchor.XMillimetres / millimetresPerUnit,
                hostAnchor.YMillimetres / millimetresPerUnit, 0);
        }
        // Any anchor mode other than center uses the source reference's insertion point.
        if (!asset.InsertionAnchor.Equals("center", StringComparison.OrdinalIgnoreCase))
            return sourceReference.Position;

        DatabaseServices.Extents3d extents;
        try
        {
            // Extents are needed only for centring, and an error reading them is reported as
            // invalid data.
            extents = sourceReference.GeometricExtents;
        }
        catch (Runtime.Exception exception)
        {
            throw new InvalidDataException(
                "동적 블록의 배치 기준 경계를 읽지 못했습니다.", exception);
        }

        // Wall-hosted assets are centred only along the host axis, and the other coordinates stay
        // at the reference's position. Otherwise the full box centre is used, including Z.
        if (asset.AutoHostsToWall)
        {
            return asset.EffectiveHostAxis == "y"
                ? new Geometry.Point3d(
                    sourceReference.Position.X,
                    (extents.MinPoint.Y + extents.MaxPoint.Y) / 2,
                    sourceReference.Position.Z)
                : new Geometry.Point3d(
                    (extents.MinPoint.X + extents.MaxPoint.X) / 2,
                    sourceReference.Position.Y,
                    sourceReference.Position.Z);
        }

        return new Geometry.Point3d(
            (extents.MinPoint.X + extents.MaxPoint.X) / 2,
            (extents.MinPoint.Y + extents.MaxPoint.Y) / 2,
            (extents.MinPoint.Z + extents.MaxPoint.Z) / 2);
    }

    /// <summary>
    /// Millimetres per unit of the drawing's INSUNITS value. Unitless drawings and any unit not
    /// listed count as millimetres.
    /// </summary>
    private static double MillimetresPerDrawingUnit(DatabaseServices.UnitsValue units)
    {
        return units switch
        {
            DatabaseServices.UnitsValue.Inches => 25.4,
            DatabaseServices.UnitsValue.Feet => 304.8,
            DatabaseServices.UnitsValue.Millimeters => 1,
            DatabaseServices.UnitsValue.Centimeters => 10,
            DatabaseServices.UnitsValue.Decimeters => 100,
            DatabaseServices.UnitsValue.Meters => 1000,
            DatabaseServices.UnitsValue.Kilometers => 1000000,
            DatabaseServices.UnitsValue.MicroInches => 0.0000254,
            DatabaseServices.UnitsValue.Mils => 0.0254,
            DatabaseServices.UnitsValue.Yards => 914.4,
            DatabaseServices.UnitsValue.Miles => 1609344,
            _ => 1
        };
    }

    /// <summary>
    /// Componentwise product, used to compose the source scale with the caller's scale.
    /// </summary>
    private static Geometry.Scale3d MultiplyScale(
        Geometry.Scale3d left,
        Geometry.Scale3d right)
    {
        return new Geometry.Scale3d(
            left.X * right.X,
            left.Y * right.Y,
            left.Z * right.Z);
    }

    /// <summary>
    /// Componentwise quotient. A divisor within 1e-12 of zero leaves that component undivided, so a
    /// degenerate source scale does not produce infinity.
    /// </summary>
    private static Geometry.Scale3d DivideScale(
        Geometry.Scale3d value,
        Geometry.Scale3d divisor)
    {
        return new Geometry.Scale3d(
            SafeDivide(value.X, divisor.X),
            SafeDivide(value.Y, divisor.Y),
            SafeDivide(value.Z, divisor.Z));
    }

    private static double SafeDivide(double value, double divisor)
    {
        return Math.Abs(divisor) > 1e-12 ? value / divisor : value;
    }

    /// <summary>
    /// Collects dynamic property values by exact property name. A static reference gives an empty
    /// map, and when a name repeats, the first property's value is kept.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> CaptureDynamicValues(
        DatabaseServices.BlockReference reference)
    {
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (!reference.IsDynamicBlock)
            return values;
        foreach (DatabaseServices.DynamicBlockReferenceProperty property
            in reference.DynamicBlockReferencePropertyCollection)
        {
            if (!string.IsNullOrWhiteSpace(property.PropertyName)
                && !values.ContainsKey(property.PropertyName))
                values[property.PropertyName] = property.Value;
        }
        return values;
    }

    /// <summary>
    /// Sets each writable property that has a saved value; missing names and null values are
    /// skipped. A value the block rejects is ignored, so the remaining properties are still
    /// applied.
    /// </summary>
    private static void ApplyDynamicValues(
        DatabaseServices.BlockReference reference,
        IReadOnlyDictionary<string, object?> values)
    {
        if (!reference.IsDynamicBlock || values.Count == 0)
            return;
        foreach (DatabaseServices.DynamicBlockReferenceProperty property
            in reference.DynamicBlockReferencePropertyCollection)
        {
            if (property.ReadOnly || !values.TryGetValue(property.PropertyName, out var value)
                || value is null)
                continue;
            try { property.Value = value; }
            catch (Runtime.Exception) { }
            catch (ArgumentException) { }
        }
    }

    /// <summary>
    /// Attribute text by tag, ignoring case. A later duplicate tag overwrites an earlier one, and
    /// blank tags are skipped.
    /// </summary>
    private static IReadOnlyDictionary<string, string> CaptureAttributeValues(
        DatabaseServices.BlockReference reference,
        DatabaseServices.Transaction transaction)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DatabaseServices.ObjectId id in reference.AttributeCollection)
        {
            if (id.IsNull || id.IsErased)
                continue;
            if (transaction.GetObject(id, DatabaseServices.OpenMode.ForRead, false)
                    is not DatabaseServices.AttributeReference attribute
                || string.IsNullOrWhiteSpace(attribute.Tag))
                continue;
            values[attribute.Tag] = attribute.TextString;
        }
        return values;
    }

    /// <summary>
    /// Writes saved text onto attribute references whose tag matches, ignoring case. Attributes
    /// with no saved value keep their text.
    /// </summary>
    private static void ApplyAttributeValues(
        DatabaseServices.BlockReference reference,
        DatabaseServices.Transaction transaction,
        IReadOnlyDictionary<string, string> values)
    {
        if (values.Count == 0)
            return;
        foreach (DatabaseServices.ObjectId id in reference.AttributeCollection)
        {
            if (id.IsNull || id.IsErased)
                continue;
            if (transaction.GetObject(id, DatabaseServices.OpenMode.ForWrite, false)
                    is not DatabaseServices.AttributeReference attribute
                || !values.TryGetValue(attribute.Tag, out var value))
                continue;
            attribute.TextString = value;
        }
    }

    /// <summary>
    /// Stores the placement as ten values, using group code 1 for text and 40 for reals. The order
    /// is: format tag, source kind, anchor X, Y and Z, source rotation, source scale X, Y and Z,
    /// and a trailing label. ReadPlacementRecord needs at least ten entries with the first nine in
    /// this order. An existing record is overwritten in place, so each reference keeps a single
    /// placement record.
    /// </summary>
    private static void WritePlacementRecord(
        DatabaseServices.BlockReference reference,
        DatabaseServices.Transaction transaction,
        ManagedPlacement placement)
    {
        if (reference.ExtensionDictionary.IsNull)
            reference.CreateExtensionDictionary();
        var dictionary = (DatabaseServices.DBDictionary)transaction.GetObject(
            reference.ExtensionDictionary, DatabaseServices.OpenMode.ForWrite);
        var data = new DatabaseServices.ResultBuffer(
            new DatabaseServices.TypedValue(1, "dorvarix.cad.asset-placement.v1"),
            new DatabaseServices.TypedValue(1, placement.SourceKind),
            new DatabaseServices.TypedValue(40, placement.LocalAnchor.X),
            new DatabaseServices.TypedValue(40, placement.LocalAnchor.Y),
            new DatabaseServices.TypedValue(40, placement.LocalAnchor.Z),
            new DatabaseServices.TypedValue(40, placement.SourceRotation),
            new DatabaseServices.TypedValue(40, placement.SourceScale.X),
            new DatabaseServices.TypedValue(40, placement.SourceScale.Y),
            new DatabaseServices.TypedValue(40, placement.SourceScale.Z),
            new DatabaseServices.TypedValue(1, "wcs-anchor"));
        if (dictionary.Contains(PlacementRecordName))
        {
            var existing = (DatabaseServices.Xrecord)transaction.GetObject(
                dictionary.GetAt(PlacementRecordName),
                DatabaseServices.OpenMode.ForWrite);
            existing.Data = data;
        }
        else
        {
            var xrecord = new DatabaseServices.Xrecord { Data = data };
            dictionary.SetAt(PlacementRecordName, xrecord);
            transaction.AddNewlyCreatedDBObject(xrecord, true);
        }
    }

    /// <summary>
    /// Self-check that a source whose geometry lies far from its origin is re-anchored, and that a
    /// legacy v1 definition of the same name is upgraded in place rather than duplicated. It writes
    /// a fixture DWG to a unique temporary folder, builds the definition inside an aborted
    /// transaction and reports the remaining tangent and normal errors in millimetres. If it fails
    /// before measuring, the out values stay at double.MaxValue and false.
    /// </summary>
    internal static bool VerifyNonZeroOriginHostAnchor(
        ApplicationServices.Document document,
        out double tangentErrorMillimetres,
        out double normalErrorMillimetres,
        out bool legacyDefinitionUpgradedInPlace)
    {
        tangentErrorMillimetres = double.MaxValue;
        normalErrorMillimetres = double.MaxValue;
        legacyDefinitionUpgradedInPlace = false;
        var temporaryDirectory = Path.Combine(
            Path.GetTempPath(),
            "DORVARIX-CAD-ANCHOR-CHECK",
            Guid.NewGuid().ToString("N"));
        var sourcePath = Path.Combine(temporaryDirectory, "nonzero-origin.dwg");
        Directory.CreateDirectory(temporaryDirectory);
        try
        {
            // Source geometry occupies X 4400-5600 and Y 0-200. A corrected anchor maps
            // the wall axis to X=0 and the nearest wall face to Y=0.
            CreateNonZeroOriginFixture(sourcePath);
            var fixtureId = Guid.NewGuid().ToString("N");
            var fixture = new AssetDefinition(
                "anchor-fixture-" + fixtureId,
                ("ML_ANCHOR_FIXTURE_" + fixtureId)[..Math.Min(60, 18 + fixtureId.Length)],
                "비영점 원점 회귀 블록",
                "opening.door",
                1200,
                200,
                "1.0.0",
                null,
                null,
                null,
                sourcePath,
                "door",
                "x",
                "center",
                "millimetres",
                null,
                "xy",
                "wall_opening",
                null,
                "host-axis-midpoint",
                null,
                null,
                null,
                "auto",
                null);

            // Tangent point placed far from both the origin and the fixture geometry.
            var tangentPoint = new Geometry.Point3d(65000, 50000, 0);
            using var documentLock = document.LockDocument();
            using var transaction = document.Database.TransactionManager.StartTransaction();
            var blockTable = (DatabaseServices.BlockTable)transaction.GetObject(
                document.Database.BlockTableId, DatabaseServices.OpenMode.ForRead);
            blockTable.UpgradeOpen();
            // This deliberately models an already-installed legacy v1 definition.
            // Creating it before correction, then ensuring it for edit, proves that
            // installed v1 definitions are upgraded in place rather than shadowed by
            // suffixed copies.
            var preCorrectionDefinition = new DatabaseServices.BlockTableRecord
            {
                Name = fixture.DefinitionId,
                Origin = Geometry.Point3d.Origin
            };
            var originalDefinitionId = blockTable.Add(preCorrectionDefinition);
            transaction.AddNewlyCreatedDBObject(preCorrectionDefinition, true);
            // The legacy definition gets the raw, unnormalised fixture geometry and the v1
            // identity layout that LegacyDefinitionMatches expects for this asset.
            CloneSourceGeometry(sourcePath, preCorrectionDefinition);
            WriteLegacyFixtureIdentity(preCorrectionDefinition, transaction, fixture);
            // With v1 identity present, DefinitionMatches fails, and TryUpgradeLegacyDefinition
            // clears, repopulates, normalises and rewrites the definition while keeping its id. A
            // different id here means a new definition was created instead.
            var ensuredDefinitionId = EnsureDefinitionForEdit(
                document.Database, transaction, fixture);
            legacyDefinitionUpgradedInPlace = ensuredDefinitionId == originalDefinitionId;
            var modelSpace = (DatabaseServices.BlockTableRecord)transaction.GetObject(
                blockTable[DatabaseServices.BlockTableRecord.ModelSpace],
                DatabaseServices.OpenMode.ForWrite);
            // Place a plain reference so the check measures only the corrected
            // definition anchor.
            var reference = new DatabaseServices.BlockReference(tangentPoint, ensuredDefinitionId);
            modelSpace.AppendEntity(reference);
            transaction.AddNewlyCreatedDBObject(reference, true);
            // If normalisation shifted the geometry by (−5000, 0), its extents are X −600 to 600
            // and Y 0 to 200. Placed at (65000, 50000), the midpoint X is then 65000 and the
            // minimum Y is 50000, so both errors are 0 against a 0.01 tolerance.
            var extents = reference.GeometricExtents;
            tangentErrorMillimetres = Math.Abs((extents.MinPoint.X + extents.MaxPoint.X) / 2 - tangentPoint.X);
            normalErrorMillimetres = Math.Abs(extents.MinPoint.Y - tangentPoint.Y);
            var ok = legacyDefinitionUpgradedInPlace
                && tangentErrorMillimetres <= 0.01
                && normalErrorMillimetres <= 0.01;
            // Abort discards the test definition and reference.
            transaction.Abort();
            return ok;
        }
        catch
        {
            return false;
        }
        finally
        {
            // The folder is removed on every path, and a failure to delete it is ignored.
            try { Directory.Delete(temporaryDirectory, true); } catch { }
        }
    }

    /// <summary>
    /// Writes the v1 identity layout: tag, asset id, version, width, depth and definition id.
    /// </summary>
    private static void WriteLegacyFixtureIdentity(
        DatabaseServices.BlockTableRecord definition,
        DatabaseServices.Transaction transaction,
        AssetDefinition asset)
    {
        definition.CreateExtensionDictionary();
        var dictionary = (DatabaseServices.DBDictionary)transaction.GetObject(
            definition.ExtensionDictionary, DatabaseServices.OpenMode.ForWrite);
        var record = new DatabaseServices.Xrecord
        {
            Data = new DatabaseServices.ResultBuffer(
                new DatabaseServices.TypedValue(1, "dorvarix.cad.asset-definition.v1"),
                new DatabaseServices.TypedValue(1, asset.AssetId),
                new DatabaseServices.TypedValue(1, asset.Version),
                new DatabaseServices.TypedValue(40, asset.WidthMillimetres),
                new DatabaseServices.TypedValue(40, asset.DepthMillimetres),
                new DatabaseServices.TypedValue(1, asset.DefinitionId)),
        };
        dictionary.SetAt("DORVARIX_ASSET_DEFINITION", record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>
    /// Writes a millimetre DWG whose model space holds a closed 1200 by 200 rectangle made of four
    /// lines. Index 3 wraps back to the first point through the modulo.
    /// </summary>
    private static void CreateNonZeroOriginFixture(string sourcePath)
    {
        using var source = new DatabaseServices.Database(true, true);
        source.Insunits = DatabaseServices.UnitsValue.Millimeters;
        using var transaction = source.TransactionManager.StartTransaction();
        var blockTable = (DatabaseServices.BlockTable)transaction.GetObject(
            source.BlockTableId, DatabaseServices.OpenMode.ForRead);
        var modelSpace = (DatabaseServices.BlockTableRecord)transaction.GetObject(
            blockTable[DatabaseServices.BlockTableRecord.ModelSpace],
            DatabaseServices.OpenMode.ForWrite);
        var points = new[]
        {
            new Geometry.Point3d(4400, 0, 0),
            new Geometry.Point3d(5600, 0, 0),
            new Geometry.Point3d(5600, 200, 0),
            new Geometry.Point3d(4400, 200, 0),
        };
        for (var index = 0; index < points.Length; index++)
        {
            var line = new DatabaseServices.Line(points[index], points[(index + 1) % points.Length]);
            modelSpace.AppendEntity(line);
            transaction.AddNewlyCreatedDBObject(line, true);
        }
        transaction.Commit();
        source.SaveAs(sourcePath, DatabaseServices.DwgVersion.Current);
    }

    /// <summary>
    /// Returns the id of a static definition whose v2 identity matches the asset, creating or
    /// upgrading one as needed in the caller's transaction. It tries the asset's definition id as
    /// the name, then a name with an 8-hex fingerprint suffix, then that name with a random suffix.
    /// Definitions that neither match nor qualify for a legacy upgrade are left as they are.
    /// </summary>
    internal static DatabaseServices.ObjectId EnsureDefinitionForEdit(
        DatabaseServices.Database database,
        DatabaseServices.Transaction transaction,
        AssetDefinition asset)
    {
        var blockTable = (DatabaseServices.BlockTable)transaction.GetObject(database.BlockTableId, DatabaseServices.OpenMode.ForRead);
        if (blockTable.Has(asset.DefinitionId))
        {
            var existingId = blockTable[asset.DefinitionId];
            var existing = (DatabaseServices.BlockTableRecord)transaction.GetObject(existingId, DatabaseServices.OpenMode.ForRead);
            if (DefinitionMatches(existing, transaction, asset))
                return existing.ObjectId;
            if (TryUpgradeLegacyDefinition(existing, transaction, asset))
                return existing.ObjectId;
        }

        // The plain name is used only when it is free. If a block that neither matched nor
        // upgraded holds it, the fingerprint-based name is tried.
        var definitionName = blockTable.Has(asset.DefinitionId)
            ? VersionedDefinitionName(asset)
            : asset.DefinitionId;
        if (blockTable.Has(definitionName))
        {
            var existing = (DatabaseServices.BlockTableRecord)transaction.GetObject(blockTable[definitionName], DatabaseServices.OpenMode.ForRead);
            if (DefinitionMatches(existing, transaction, asset))
                return existing.ObjectId;
            if (TryUpgradeLegacyDefinition(existing, transaction, asset))
                return existing.ObjectId;
            // Takes the name, an underscore and the first 8 hex digits of a new GUID, capped at 60
            // characters, so a 20-character name becomes 29 characters.
            definitionName = $"{definitionName}_{Guid.NewGuid():N}"[..Math.Min(60, definitionName.Length + 9)];
        }

        // Origin is the block's base point; normalisation shifts the geometry so the anchor ends
        // up here.
        blockTable.UpgradeOpen();
        var definition = new DatabaseServices.BlockTableRecord
        {
            Name = definitionName,
            Origin = Geometry.Point3d.Origin
        };
        var definitionId = blockTable.Add(definition);
        transaction.AddNewlyCreatedDBObject(definition, true);
        PopulateDefinitionGeometry(transaction, definition, asset);
        WriteDefinitionIdentity(definition, transaction, asset);
        return definitionId;
    }

    /// <summary>
    /// Copies every object in the source model space into destination with a single
    /// WblockCloneObjects call. DXF files are imported through DxfIn with a log file beside the
    /// source, and other files are read as DWG. An empty model space is an error.
    /// </summary>
    private static void CloneSourceGeometry(
        string sourcePath,
        DatabaseServices.BlockTableRecord destination)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("검증된 블록 원본이 없습니다.", sourcePath);

        using var source = new DatabaseServices.Database(false, true);
        if (Path.GetExtension(sourcePath).Equals(".dxf", StringComparison.OrdinalIgnoreCase))
        {
            source.DxfIn(sourcePath, Path.ChangeExtension(sourcePath, ".dxf.log"));
        }
        else
        {
            source.ReadDwgFile(sourcePath, DatabaseServices.FileOpenMode.OpenForReadAndAllShare, false, null);
            source.CloseInput(true);
        }

        using var transaction = source.TransactionManager.StartTransaction();
        var blockTable = (DatabaseServices.BlockTable)transaction.GetObject(
            source.BlockTableId, DatabaseServices.OpenMode.ForRead);
        var modelSpace = (DatabaseServices.BlockTableRecord)transaction.GetObject(
            blockTable[DatabaseServices.BlockTableRecord.ModelSpace],
            DatabaseServices.OpenMode.ForRead);
        var rootIds = new DatabaseServices.ObjectIdCollection(
            modelSpace.Cast<DatabaseServices.ObjectId>().ToArray());
        if (rootIds.Count == 0)
            throw new InvalidDataException("블록 원본 model space가 비어 있습니다.");

        var mapping = new DatabaseServices.IdMapping();
        source.WblockCloneObjects(
            rootIds,
            destination.ObjectId,
            mapping,
            DatabaseServices.DuplicateRecordCloning.Ignore,
            false);
        transaction.Commit();
    }

    /// <summary>
    /// A local source path means copied geometry; otherwise the simple outline from BuildGeometry
    /// is used. Either way, the result is then shifted so the anchor sits at the definition origin.
    /// </summary>
    private static void PopulateDefinitionGeometry(
        DatabaseServices.Transaction transaction,
        DatabaseServices.BlockTableRecord definition,
        AssetDefinition asset)
    {
        if (!string.IsNullOrWhiteSpace(asset.LocalSourcePath))
            CloneSourceGeometry(asset.LocalSourcePath, definition);
        else
            foreach (var entity in BuildGeometry(asset))
            {
                definition.AppendEntity(entity);
                transaction.AddNewlyCreatedDBObject(entity, true);
            }

        NormalizeDefinitionGeometry(transaction, definition, asset);
    }

    /// <summary>
    /// Moves every entity of the definition by the same vector so the chosen anchor becomes the
    /// block origin. The anchor comes from a verified host anchor or from the union of entity
    /// extents. Nothing moves when the insertion anchor is not center.
    /// </summary>
    private static void NormalizeDefinitionGeometry(
        DatabaseServices.Transaction transaction,
        DatabaseServices.BlockTableRecord definition,
        AssetDefinition asset)
    {
        var entities = definition
            .Cast<DatabaseServices.ObjectId>()
            .Where(id => !id.IsNull && !id.IsErased)
            .Select(id => transaction.GetObject(id, DatabaseServices.OpenMode.ForWrite, false))
            .OfType<DatabaseServices.Entity>()
            .ToArray();
        if (entities.Length == 0)
            return;

        var hasGeometry = false;
        var bounds = default(DatabaseServices.Extents3d);
        foreach (var entity in entities)
        {
            try
            {
                var entityBounds = entity.GeometricExtents;
                if (!hasGeometry)
                {
                    bounds = entityBounds;
                    hasGeometry = true;
                }
                else
                {
                    // Extents accumulate into one box over every entity that reports them.
                    bounds.AddExtents(entityBounds);
                }
            }
            catch (Runtime.Exception)
            {
                // Annotation-like entities may not expose an overall extent. They are
                // still shifted together with the rest below.
            }
        }
        // Nothing is moved when no entity reports extents.
        if (!hasGeometry)
            return;

        var hostAnchor = asset.HostAnchor;
        Geometry.Point3d anchor;
        if (hostAnchor?.Verified == true)
            // Apply the catalog contract directly rather than inferring a second
            // anchor. Thus a previously correct legacy v1 definition upgraded in
            // place receives exactly one axis transform, not an additional
            // midpoint correction.
            anchor = new Geometry.Point3d(hostAnchor.XMillimetres, hostAnchor.YMillimetres, 0);
        else if (!asset.InsertionAnchor.Equals("center", StringComparison.OrdinalIgnoreCase))
            return;
        else if (asset.AutoHostsToWall)
            // Only the host axis is centred; the other coordinate keeps the
            // source origin.
            anchor = asset.EffectiveHostAxis == "y"
                ? new Geometry.Point3d(0,
                    (bounds.MinPoint.Y + bounds.MaxPoint.Y) / 2, 0)
                : new Geometry.Point3d(
                    (bounds.MinPoint.X + bounds.MaxPoint.X) / 2, 0, 0);
        else
            anchor = new Geometry.Point3d(
                (bounds.MinPoint.X + bounds.MaxPoint.X) / 2,
                (bounds.MinPoint.Y + bounds.MaxPoint.Y) / 2,
                0);
        // A non-finite anchor is an error, and an anchor already within 1e-9 of the origin needs
        // no shift.
        if (!double.IsFinite(anchor.X) || !double.IsFinite(anchor.Y))
            throw new InvalidDataException("블록의 벽 부착 기준점을 계산할 수 없습니다.");
        if (Math.Abs(anchor.X) <= 1e-9 && Math.Abs(anchor.Y) <= 1e-9)
            return;

        // Example: a wall-hosted asset along x with extents X 4400 to 5600 gives anchor (5000, 0),
        // so every entity moves by (−5000, 0).
        var shift = Geometry.Matrix3d.Displacement(new Geometry.Vector3d(-anchor.X, -anchor.Y, 0));
        foreach (var entity in entities)
            entity.TransformBy(shift);
    }

    /// <summary>
    /// Every reference placed through this class is written with detached false.
    /// </summary>
    internal static DatabaseServices.ResultBuffer BuildAssetXData(AssetDefinition asset, bool detached)
        => AssetMetadataCodec.Encode(asset, detached);

    /// <summary>
    /// Forces the definition's geometry and identity to be rebuilt from the current asset even when
    /// it already matched, so every reference to that definition redraws with the new content.
    /// </summary>
    internal static void RebuildDefinitionGeometry(
        DatabaseServices.Database database,
        DatabaseServices.Transaction transaction,
        AssetDefinition asset)
    {
        var definitionId = EnsureDefinitionForEdit(database, transaction, asset);
        var definition = (DatabaseServices.BlockTableRecord)transaction.GetObject(
            definitionId, DatabaseServices.OpenMode.ForWrite);
        ClearDefinitionGeometry(transaction, definition);
        PopulateDefinitionGeometry(transaction, definition, asset);
        WriteDefinitionIdentity(definition, transaction, asset);
    }

    /// <summary>
    /// Name used when the asset's plain definition id is held by a non-matching block. It is up to
    /// 48 characters of the id, an underscore and the first 8 uppercase hex digits of the SHA-256
    /// of the v2 fingerprint, so at most 57 characters, changing with the fingerprint.
    /// </summary>
    private static string VersionedDefinitionName(AssetDefinition asset)
    {
        var fingerprint = DefinitionFingerprint(asset);
        var suffix = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)))[..8];
        var prefix = asset.DefinitionId.Length > 48
            ? asset.DefinitionId[..48]
            : asset.DefinitionId;
        return prefix + "_" + suffix;
    }

    /// <summary>
    /// Same scheme for cloned dynamic definitions, with a _DYN_ marker and 10 hex digits from the
    /// v3 fingerprint: at most 44 + 5 + 10 = 59 characters.
    /// </summary>
    private static string NativeDefinitionName(AssetDefinition asset)
    {
        var fingerprint = NativeDefinitionFingerprint(asset);
        var suffix = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)))[..10];
        var prefix = asset.DefinitionId.Length > 44
            ? asset.DefinitionId[..44]
            : asset.DefinitionId;
        return prefix + "_DYN_" + suffix;
    }

    /// <summary>
    /// Matches only v2 identity records: the format tag, full fingerprint, asset id, version and
    /// definition id must all equal the asset's. Any change to a fingerprinted field makes an
    /// existing definition stale.
    /// </summary>
    private static bool DefinitionMatches(
        DatabaseServices.BlockTableRecord definition,
        DatabaseServices.Transaction transaction,
        AssetDefinition asset)
    {
        if (definition.ExtensionDictionary.IsNull)
            return false;
        var dictionary = (DatabaseServices.DBDictionary)transaction.GetObject(
            definition.ExtensionDictionary, DatabaseServices.OpenMode.ForRead);
        if (!dictionary.Contains("DORVARIX_ASSET_DEFINITION"))
            return false;
        var record = (DatabaseServices.Xrecord)transaction.GetObject(
            dictionary.GetAt("DORVARIX_ASSET_DEFINITION"), DatabaseServices.OpenMode.ForRead);
        var values = record.Data?.AsArray();
        if (values is null || values.Length < 5)
            return false;
        return values[0].Value?.ToString() == "dorvarix.cad.asset-definition.v2"
            && values[1].Value?.ToString() == DefinitionFingerprint(asset)
            && values[2].Value?.ToString() == asset.AssetId
            && values[3].Value?.ToString() == asset.Version
            && values[4].Value?.ToString() == asset.DefinitionId;
    }

    /// <summary>
    /// Wrapper that also rejects null, erased or non-block ids before comparing identity.
    /// </summary>
    internal static bool DefinitionMatchesAsset(
        DatabaseServices.Transaction transaction,
        DatabaseServices.ObjectId definitionId,
        AssetDefinition asset)
    {
        return !definitionId.IsNull
            && !definitionId.IsErased
            && transaction.GetObject(definitionId, DatabaseServices.OpenMode.ForRead, false)
                is DatabaseServices.BlockTableRecord definition
            && DefinitionMatches(definition, transaction, asset);
    }

    /// <summary>
    /// The v3 counterpart for cloned dynamic definitions: six values, ending in the dynamic source
    /// kind.
    /// </summary>
    private static bool NativeDefinitionMatches(
        DatabaseServices.BlockTableRecord definition,
        DatabaseServices.Transaction transaction,
        AssetDefinition asset)
    {
        if (definition.ExtensionDictionary.IsNull)
            return false;
        var dictionary = (DatabaseServices.DBDictionary)transaction.GetObject(
            definition.ExtensionDictionary, DatabaseServices.OpenMode.ForRead);
        if (!dictionary.Contains("DORVARIX_ASSET_DEFINITION"))
            return false;
        var record = (DatabaseServices.Xrecord)transaction.GetObject(
            dictionary.GetAt("DORVARIX_ASSET_DEFINITION"), DatabaseServices.OpenMode.ForRead);
        var values = record.Data?.AsArray();
        if (values is null || values.Length < 6)
            return false;
        return values[0].Value?.ToString() == "dorvarix.cad.asset-definition.v3"
            && values[1].Value?.ToString() == NativeDefinitionFingerprint(asset)
            && values[2].Value?.ToString() == asset.AssetId
            && values[3].Value?.ToString() == asset.Version
            && values[4].Value?.ToString() == asset.DefinitionId
            && values[5].Value?.ToString() == "dynamic_block_reference";
    }

    /// <summary>
    /// Upgrades a v1 definition in place. It must match the asset's v1 identity; its entities are
    /// then erased, it is repopulated and normalised, and it receives v2 identity. The object id
    /// stays the same, so existing references show the new geometry.
    /// </summary>
    private static bool TryUpgradeLegacyDefinition(
        DatabaseServices.BlockTableRecord definition,
        DatabaseServices.Transaction transaction,
        AssetDefinition asset)
    {
        if (!LegacyDefinitionMatches(definition, transaction, asset))
            return false;
        // A packaged asset without a local source cannot be repopulated in place.
        if (!string.IsNullOrWhiteSpace(asset.PackagePath)
            && string.IsNullOrWhiteSpace(asset.LocalSourcePath))
            return false;

        definition.UpgradeOpen();
        ClearDefinitionGeometry(transaction, definition);
        PopulateDefinitionGeometry(transaction, definition, asset);
        WriteDefinitionIdentity(definition, transaction, asset);
        return true;
    }

    /// <summary>
    /// v1 records have no fingerprint and compare width and depth as numbers within 1e-6.
    /// </summary>
    private static bool LegacyDefinitionMatches(
        DatabaseServices.BlockTableRecord definition,
        DatabaseServices.Transaction transaction,
        AssetDefinition asset)
    {
        if (definition.ExtensionDictionary.IsNull)
            return false;
        var dictionary = (DatabaseServices.DBDictionary)transaction.GetObject(
            definition.ExtensionDictionary, DatabaseServices.OpenMode.ForRead);
        if (!dictionary.Contains("DORVARIX_ASSET_DEFINITION"))
            return false;
        var record = (DatabaseServices.Xrecord)transaction.GetObject(
            dictionary.GetAt("DORVARIX_ASSET_DEFINITION"), DatabaseServices.OpenMode.ForRead);
        var values = record.Data?.AsArray();
        if (values is null || values.Length < 6)
            return false;
        return values[0].Value?.ToString() == "dorvarix.cad.asset-definition.v1"
            && values[1].Value?.ToString() == asset.AssetId
            && values[2].Value?.ToString() == asset.Version
            && Math.Abs(Convert.ToDouble(values[3].Value, CultureInfo.InvariantCulture) - asset.WidthMillimetres) < 1e-6
            && Math.Abs(Convert.ToDouble(values[4].Value, CultureInfo.InvariantCulture) - asset.DepthMillimetres) < 1e-6
            && values[5].Value?.ToString() == asset.DefinitionId;
    }

    /// <summary>
    /// The id list is copied before erasing, so the erasures do not disturb the enumeration; erased
    /// ids are skipped.
    /// </summary>
    private static void ClearDefinitionGeometry(
        DatabaseServices.Transaction transaction,
        DatabaseServices.BlockTableRecord definition)
    {
        foreach (var id in definition
                     .Cast<DatabaseServices.ObjectId>()
                     .Where(id => !id.IsErased)
                     .ToArray())
        {
            if (transaction.GetObject(id, DatabaseServices.OpenMode.ForWrite, false)
                    is DatabaseServices.Entity entity)
                entity.Erase();
        }
    }

    /// <summary>
    /// Pipe-joined text of every field that affects the synthesised definition. Doubles use the
    /// round-trip R format, and a missing host anchor or package digest becomes empty fields. The
    /// final flag separates verified catalog anchors from fallback centring.
    /// </summary>
    private static string DefinitionFingerprint(AssetDefinition asset)
    {
        var fields = new[]
        {
            "dorvarix.cad.asset-definition.v2",
            asset.AssetId,
            asset.Version,
            asset.DefinitionId,
            asset.WidthMillimetres.ToString("R", CultureInfo.InvariantCulture),
            asset.DepthMillimetres.ToString("R", CultureInfo.InvariantCulture),
            asset.PackageDigest ?? "",
            asset.EffectiveHostMode,
            asset.EffectiveHostAxis,
            asset.InsertionAnchor,
            asset.AnchorPolicy,
            asset.HostAnchor?.XMillimetres.ToString("R", CultureInfo.InvariantCulture) ?? "",
            asset.HostAnchor?.YMillimetres.ToString("R", CultureInfo.InvariantCulture) ?? "",
            asset.HostAnchor?.TangentX.ToString("R", CultureInfo.InvariantCulture) ?? "",
            asset.HostAnchor?.TangentY.ToString("R", CultureInfo.InvariantCulture) ?? "",
            asset.HostAnchor?.Verified == true ? "verified" : "fallback"
        };
        return string.Join("|", fields);
    }

    /// <summary>
    /// Extends the v2 fingerprint with the source entry, the source kind and the dynamic-block
    /// setting, written as true, false or auto.
    /// </summary>
    private static string NativeDefinitionFingerprint(AssetDefinition asset)
    {
        var fields = new[]
        {
            "dorvarix.cad.asset-definition.v3",
            DefinitionFingerprint(asset),
            "dynamic_block_reference",
            asset.SourceEntry ?? "",
            asset.SourceKind,
            asset.DynamicBlock switch { true => "true", false => "false", null => "auto" }
        };
        return string.Join("|", fields);
    }

    /// <summary>
    /// Writes the five-value v2 identity that DefinitionMatches reads, replacing any earlier
    /// identity record, including a v1 record being upgraded.
    /// </summary>
    private static void WriteDefinitionIdentity(
        DatabaseServices.BlockTableRecord definition,
        DatabaseServices.Transaction transaction,
        AssetDefinition asset)
    {
        if (definition.ExtensionDictionary.IsNull)
            definition.CreateExtensionDictionary();
        var dictionary = (DatabaseServices.DBDictionary)transaction.GetObject(
            definition.ExtensionDictionary, DatabaseServices.OpenMode.ForWrite);
        var data = new DatabaseServices.ResultBuffer(
            new DatabaseServices.TypedValue(1, "dorvarix.cad.asset-definition.v2"),
            new DatabaseServices.TypedValue(1, DefinitionFingerprint(asset)),
            new DatabaseServices.TypedValue(1, asset.AssetId),
            new DatabaseServices.TypedValue(1, asset.Version),
            new DatabaseServices.TypedValue(1, asset.DefinitionId));
        if (dictionary.Contains("DORVARIX_ASSET_DEFINITION"))
        {
            var existing = (DatabaseServices.Xrecord)transaction.GetObject(
                dictionary.GetAt("DORVARIX_ASSET_DEFINITION"),
                DatabaseServices.OpenMode.ForWrite);
            existing.Data = data;
        }
        else
        {
            var xrecord = new DatabaseServices.Xrecord { Data = data };
            dictionary.SetAt("DORVARIX_ASSET_DEFINITION", xrecord);
            transaction.AddNewlyCreatedDBObject(xrecord, true);
        }
    }

    /// <summary>
    /// Writes the six-value v3 identity read by NativeDefinitionMatches, replacing any earlier
    /// identity record.
    /// </summary>
    private static void WriteNativeDefinitionIdentity(
        DatabaseServices.BlockTableRecord definition,
        DatabaseServices.Transaction transaction,
        AssetDefinition asset)
    {
        if (definition.ExtensionDictionary.IsNull)
            definition.CreateExtensionDictionary();
        var dictionary = (DatabaseServices.DBDictionary)transaction.GetObject(
            definition.ExtensionDictionary, DatabaseServices.OpenMode.ForWrite);
        var data = new DatabaseServices.ResultBuffer(
            new DatabaseServices.TypedValue(1, "dorvarix.cad.asset-definition.v3"),
            new DatabaseServices.TypedValue(1, NativeDefinitionFingerprint(asset)),
            new DatabaseServices.TypedValue(1, asset.AssetId),
            new DatabaseServices.TypedValue(1, asset.Version),
            new DatabaseServices.TypedValue(1, asset.DefinitionId),
            new DatabaseServices.TypedValue(1, "dynamic_block_reference"));
        if (dictionary.Contains("DORVARIX_ASSET_DEFINITION"))
        {
            var existing = (DatabaseServices.Xrecord)transaction.GetObject(
                dictionary.GetAt("DORVARIX_ASSET_DEFINITION"),
                DatabaseServices.OpenMode.ForWrite);
            existing.Data = data;
        }
        else
        {
            var xrecord = new DatabaseServices.Xrecord { Data = data };
            dictionary.SetAt("DORVARIX_ASSET_DEFINITION", xrecord);
            transaction.AddNewlyCreatedDBObject(xrecord, true);
        }
    }

    /// <summary>
    /// Lazily yields unowned entities centred on the origin, for assets without a source file; the
    /// caller appends each one. Two asset ids draw a circle of radius min(width, depth)/2, and one
    /// of them adds a cross. Every other asset draws a width-by-depth rectangle: for width 1200 and
    /// depth 600 the corners are (±600, ±300).
    /// </summary>
    internal static IEnumerable<DatabaseServices.Entity> BuildGeometry(AssetDefinition asset)
    {
        var halfWidth = asset.WidthMillimetres / 2;
        var halfDepth = asset.DepthMillimetres / 2;
        var id = asset.AssetId;
        if (id == "table-4p-1200" || id == "clearance-1500")
        {
            yield return new DatabaseServices.Circle(
                Geometry.Point3d.Origin,
                Geometry.Vector3d.ZAxis,
                Math.Min(halfWidth, halfDepth));
            if (asset.AssetId == "clearance-1500")
            {
                yield return new DatabaseServices.Line(
                    new Geometry.Point3d(-halfWidth, 0, 0),
                    new Geometry.Point3d(halfWidth, 0, 0));
                yield return new DatabaseServices.Line(
                    new Geometry.Point3d(0, -halfDepth, 0),
                    new Geometry.Point3d(0, halfDepth, 0));
            }
            yield break;
        }

        yield return new DatabaseServices.Line(
            new Geometry.Point3d(-halfWidth, -halfDepth, 0),
            new Geometry.Point3d(halfWidth, -halfDepth, 0));
        yield return new DatabaseServices.Line(
            new Geometry.Point3d(halfWidth, -halfDepth, 0),
            new Geometry.Point3d(halfWidth, halfDepth, 0));
        yield return new DatabaseServices.Line(
            new Geometry.Point3d(halfWidth, halfDepth, 0),
            new Geometry.Point3d(-halfWidth, halfDepth, 0));
        yield return new DatabaseServices.Line(
            new Geometry.Point3d(-halfWidth, halfDepth, 0),
            new Geometry.Point3d(-halfWidth, -halfDepth, 0));

        // Extra line at 0.6 of the half depth; for depth 600 that is y = 180.
        if (asset.AssetId == "service-counter-1200")
        {
            yield return new DatabaseServices.Line(
                new Geometry.Point3d(-halfWidth, halfDepth * 0.6, 0),
                new Geometry.Point3d(halfWidth, halfDepth * 0.6, 0));
        }

        // Two lines at plus and minus a third of the half depth, splitting the depth into thirds;
        // for depth 600 that is y = ±100.
        if (asset.AssetId == "retail-shelf-900")
        {
            yield return new DatabaseServices.Line(
                new Geometry.Point3d(-halfWidth, -halfDepth / 3, 0),
                new Geometry.Point3d(halfWidth, -halfDepth / 3, 0));
            yield return new DatabaseServices.Line(
                new Geometry.Point3d(-halfWidth, halfDepth / 3, 0),
                new Geometry.Point3d(halfWidth, halfDepth / 3, 0));
        }
    }

    /// <summary>
    /// Registers RegAppName once per database; the table is opened for write only when the name is
    /// missing.
    /// </summary>
    internal static void EnsureRegApp(DatabaseServices.Database database, DatabaseServices.Transaction transaction)
    {
        var regApps = (DatabaseServices.RegAppTable)transaction.GetObject(database.RegAppTableId, DatabaseServices.OpenMode.ForRead);
        if (regApps.Has(RegAppName))
            return;

        regApps.UpgradeOpen();
        var record = new DatabaseServices.RegAppTableRecord { Name = RegAppName };
        regApps.Add(record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>
    /// Creates the block layer with AutoCAD Color Index 4 on first use and returns its name. An
    /// existing layer is used as it is, whatever its colour.
    /// </summary>
    private static string EnsureLayer(DatabaseServices.Database database, DatabaseServices.Transaction transaction)
    {
        var layers = (DatabaseServices.LayerTable)transaction.GetObject(database.LayerTableId, DatabaseServices.OpenMode.ForRead);
        const string layerName = "DORVARIX_BLOCK";
        if (layers.Has(layerName))
            return layerName;

        layers.UpgradeOpen();
        var layer = new DatabaseServices.LayerTableRecord
        {
            Name = layerName,
            Color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 4)
        };
        layers.Add(layer);
        transaction.AddNewlyCreatedDBObject(layer, true);
        return layerName;
    }
}
