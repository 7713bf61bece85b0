/*
 * Edits, swaps, detaches or explodes DORVARIX-managed block references in the open drawing. The
 * interactive methods get their target from SelectManaged, which returns ObjectId.Null on cancel
 * or on a block without DORVARIX XData, and then stop before any lock or transaction starts. Each
 * database change either commits as one unit or is aborted in the catch block. Errors are returned
 * as a failed OperationResult carrying the exception message, so callers receive a status instead
 * of an exception. The headless variants run the same steps with values from the caller and return
 * short English messages.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Dorvarix.Cad.Core;

namespace Dorvarix.AutoCAD.Host;

/// <summary>
/// Each public operation prompts for a managed block reference and then changes it inside one
/// document lock and transaction. The "At" variants skip the prompt, take an already chosen
/// ObjectId, and do not check for DORVARIX XData.
/// </summary>
internal static class BlockEditService
{
    /// <summary>
    /// XData application name whose presence on a block reference marks it as managed. Only
    /// SelectManaged reads it.
    /// </summary>
    private const string RegAppName = "DORVARIX";

    /// <summary>
    /// Asks for scale first and then rotation, with the reference's current values as the defaults.
    /// Any status other than OK or None returns before Commit, so disposing the transaction drops
    /// the write-open reference without changes.
    /// </summary>
    public static OperationResult Edit(Autodesk.AutoCAD.ApplicationServices.Document document)
    {
        ObjectId selected = SelectManaged(document, "\n수정할 DORVARIX 블록 선택: ");
        if (selected.IsNull)
        {
            return new OperationResult(false, "DORVARIX 관리 블록을 선택하지 않았습니다.");
        }

        using (document.LockDocument())
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            try
            {
                // SelectManaged has already accepted only block references, so this cast is
                // expected to succeed here.
                BlockReference reference = (BlockReference)transaction.GetObject(selected, OpenMode.ForWrite);
                // The default is only the X factor, and the zero and negative flags keep any typed
                // value strictly positive.
                PromptDoubleOptions scaleOptions = new("\n균일 축척")
                {
                    DefaultValue = reference.ScaleFactors.X,
                    UseDefaultValue = true,
                    AllowNegative = false,
                    AllowZero = false
                };
                PromptDoubleResult scale = document.Editor.GetDouble(scaleOptions);
                // None comes back when the user accepts the default with Enter, so it continues
                // like OK and leaves that value unchanged further down.
                if (scale.Status is not PromptStatus.OK and not PromptStatus.None)
                {
                    return new OperationResult(false, "블록 수정을 취소했습니다.");
                }

                // Using the insertion point as the base point lets the angle be picked by pointing
                // from where the block sits. The value is in radians, the same unit as
                // BlockReference.Rotation.
                PromptAngleOptions angleOptions = new("\n회전각")
                {
                    DefaultValue = reference.Rotation,
                    UseDefaultValue = true,
                    BasePoint = reference.Position,
                    UseBasePoint = true
                };
                PromptDoubleResult angle = document.Editor.GetAngle(angleOptions);
                if (angle.Status is not PromptStatus.OK and not PromptStatus.None)
                {
                    return new OperationResult(false, "블록 수정을 취소했습니다.");
                }

                // When the prompt returns None, or the default (the current X scale), the scale
                // factors are kept as they are, differing Y and Z factors included.
                reference.ScaleFactors = scale.Status == PromptStatus.OK && scale.Value != reference.ScaleFactors.X
                    ? new Scale3d(scale.Value)
                    : reference.ScaleFactors;
                // Accepting the default with Enter (None) keeps the current rotation. An OK result
                // replaces it.
                reference.Rotation = angle.Status == PromptStatus.OK ? angle.Value : reference.Rotation;
                transaction.Commit();
                return new OperationResult(true, "블록 축척과 회전을 수정했습니다. DORVARIX 메타데이터는 유지됩니다.");
            }
            catch (System.Exception error)
            {
                transaction.Abort();
                return new OperationResult(false, "블록을 수정하지 못했습니다 · " + error.Message);
            }
        }
    }

    /// <summary>
    /// Swaps the selected reference for a new one built from asset by BlockInsertionService. The
    /// hosted-opening binding is copied across, and the old reference is erased in the same
    /// transaction. The success message says position, rotation, scale and layer are kept, which
    /// relies on that service.
    /// </summary>
    public static OperationResult Replace(
        Autodesk.AutoCAD.ApplicationServices.Document document,
        AssetDefinition asset)
    {
        ObjectId selected = SelectManaged(document, "\n교체할 DORVARIX 블록 선택: ");
        if (selected.IsNull)
        {
            return new OperationResult(false, "DORVARIX 관리 블록을 선택하지 않았습니다.");
        }

        using (document.LockDocument())
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            try
            {
                BlockReference existing = (BlockReference)transaction.GetObject(selected, OpenMode.ForWrite);
                BlockReference replacement = BlockInsertionService.ReplaceManagedReference(
                    document.Database,
                    transaction,
                    existing,
                    asset,
                    false);
                // The binding is copied while existing is still live. Erasing follows, so either
                // all three steps are committed or none are.
                SpatialDrawingService.CopyHostedOpeningBinding(existing, replacement, transaction);
                existing.Erase();
                transaction.Commit();
                return new OperationResult(true,
                    "위치·회전·축척·레이어를 유지해 " + asset.DisplayName + "(으)로 교체했습니다.");
            }
            catch (System.Exception error)
            {
                transaction.Abort();
                return new OperationResult(false, "블록을 교체하지 못했습니다 · " + error.Message);
            }
        }
    }

    /// <summary>
    /// A dynamic block only gets the detached marker. Any other block gets a new block definition
    /// with copies of its entities and a new reference to it, carrying the attributes and marked
    /// XData. The original reference is then erased. The old definition stays in the block table.
    /// </summary>
    public static OperationResult MakeUnique(Autodesk.AutoCAD.ApplicationServices.Document document)
    {
        ObjectId selected = SelectManaged(document, "\n고유 블록으로 분리할 DORVARIX 블록 선택: ");
        if (selected.IsNull)
        {
            return new OperationResult(false, "DORVARIX 관리 블록을 선택하지 않았습니다.");
        }

        using (document.LockDocument())
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            try
            {
                BlockReference reference = (BlockReference)transaction.GetObject(selected, OpenMode.ForWrite);
                if (reference.IsDynamicBlock)
                {
                    // A native dynamic block is not split into a fixed static block;
                    // it only gets a detached marker that stops future catalog updates.
                    reference.XData = AssetMetadataCodec.MarkDetached(reference.XData);
                    transaction.Commit();
                    return new OperationResult(true,
                        "선택한 네이티브 동적 블록을 프로젝트 로컬 고유 인스턴스로 분리했습니다. " +
                        "동적 속성은 유지되고 카탈로그 업데이트만 종료됩니다.");
                }

                BlockTableRecord source = (BlockTableRecord)transaction.GetObject(
                    reference.BlockTableRecord, OpenMode.ForRead);
                BlockTable table = (BlockTable)transaction.GetObject(
                    document.Database.BlockTableId, OpenMode.ForWrite);
                // "ML_LOCAL_" is 9 characters and the "N" GUID format adds 32 hex digits, 41 in
                // all. The range keeps 25, which is the prefix plus the first 16 hex digits.
                string name = ("ML_LOCAL_" + Guid.NewGuid().ToString("N"))[..25];
                BlockTableRecord unique = new()
                {
                    Name = name,
                    Origin = source.Origin
                };
                // The new record must be added to the table and registered with the transaction
                // before entities are appended to it, so the clones are owned by a
                // database-resident record.
                ObjectId uniqueId = table.Add(unique);
                transaction.AddNewlyCreatedDBObject(unique, true);

                // Walks the source definition's own entities. Objects that are not entities are
                // skipped, and each entity is cloned into the new definition, leaving the source
                // definition untouched.
                foreach (ObjectId id in source)
                {
                    if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity)
                    {
                        continue;
                    }
                    if (entity.Clone() is Entity clone)
                    {
                        unique.AppendEntity(clone);
                        transaction.AddNewlyCreatedDBObject(clone, true);
                    }
                }

                // The owner is whichever space holds the original reference, so the new reference
                // lands beside it.
                BlockTableRecord owner = (BlockTableRecord)transaction.GetObject(reference.OwnerId, OpenMode.ForWrite);
                // Position, rotation, scale factors, layer and normal are copied so the new
                // reference sits exactly where the old one did. The XData is carried over with the
                // detached marker added.
                BlockReference clean = new(reference.Position, uniqueId)
                {
                    Rotation = reference.Rotation,
                    ScaleFactors = reference.ScaleFactors,
                    LayerId = reference.LayerId,
                    Normal = reference.Normal,
                    XData = AssetMetadataCodec.MarkDetached(reference.XData)
                };
                owner.AppendEntity(clean);
                transaction.AddNewlyCreatedDBObject(clean, true);
                // Attribute references are copied onto the replacement, so their values outlive the
                // original.
                CopyAttributes(reference, clean, transaction);
                // The original is erased only after CopyAttributes has read its attributes.
                reference.Erase();
                transaction.Commit();
                return new OperationResult(true,
                    "선택 인스턴스를 프로젝트 로컬 고유 블록으로 분리했습니다. " +
                    "이후 카탈로그 업데이트를 받지 않습니다.");
            }
            catch (System.Exception error)
            {
                transaction.Abort();
                return new OperationResult(false, "고유 블록으로 분리하지 못했습니다 · " + error.Message);
            }
        }
    }

    /// <summary>
    /// Replaces the reference with the pieces its Explode produces, placed in the same owner space.
    /// The pieces are plain entities, and the reference is erased afterwards.
    /// </summary>
    public static OperationResult Explode(Autodesk.AutoCAD.ApplicationServices.Document document)
    {
        ObjectId selected = SelectManaged(document, "\n일반 객체로 분해할 DORVARIX 블록 선택: ");
        if (selected.IsNull)
        {
            return new OperationResult(false, "DORVARIX 관리 블록을 선택하지 않았습니다.");
        }

        using (document.LockDocument())
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            try
            {
                BlockReference reference = (BlockReference)transaction.GetObject(selected, OpenMode.ForWrite);
                BlockTableRecord owner = (BlockTableRecord)transaction.GetObject(reference.OwnerId, OpenMode.ForWrite);
                DBObjectCollection exploded = new();
                // Explode only fills the collection with new objects. It does not add them to the
                // database or change the reference.
                reference.Explode(exploded);
                foreach (DBObject value in exploded)
                {
                    if (value is not Entity entity)
                    {
                        // Objects that are not entities are never added to the database, so they
                        // are disposed here rather than left orphaned.
                        value.Dispose();
                        continue;
                    }
                    // Every piece takes the reference's layer, whatever layer it had inside the
                    // definition. For example, a line on layer 0 in the block ends up on the layer
                    // of the insert.
                    entity.LayerId = reference.LayerId;
                    // The pieces go to the same space as the reference, which may be model space
                    // or a layout. They carry no DORVARIX XData, so SelectManaged will no longer
                    // accept them.
                    owner.AppendEntity(entity);
                    transaction.AddNewlyCreatedDBObject(entity, true);
                }
                // The reference is erased so the geometry is not left in the drawing twice.
                reference.Erase();
                transaction.Commit();
                return new OperationResult(true, "일반 AutoCAD 객체로 분해했습니다. DORVARIX 업데이트 연결은 종료되고 geometry는 유지됩니다.");
            }
            catch (System.Exception error)
            {
                transaction.Abort();
                return new OperationResult(false, "일반 객체로 분해하지 못했습니다 · " + error.Message);
            }
        }
    }

    // Headless overloads that work on an already selected object without prompting.
    internal static OperationResult EditAt(
        Autodesk.AutoCAD.ApplicationServices.Document document,
        ObjectId selected,
        double scale,
        double rotation)
    {
        // Without prompts, scale is written to all three factors and rotation, in radians, is
        // applied as given. Both values bypass the positive-value limits Edit puts on its prompt,
        // and any differing Y or Z factors are overwritten.
        using (document.LockDocument())
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            try
            {
                // selected is not checked for DORVARIX XData here. A non-block id makes the cast
                // throw, and that comes back as a failed result.
                BlockReference reference = (BlockReference)transaction.GetObject(selected, OpenMode.ForWrite);
                reference.ScaleFactors = new Scale3d(scale);
                reference.Rotation = rotation;
                transaction.Commit();
                return new OperationResult(true, "headless edit complete");
            }
            catch (System.Exception error)
            {
                transaction.Abort();
                return new OperationResult(false, error.Message);
            }
        }
    }

    internal static OperationResult ReplaceAt(
        Autodesk.AutoCAD.ApplicationServices.Document document,
        ObjectId selected,
        AssetDefinition asset)
    {
        using (document.LockDocument())
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            try
            {
                // Same order as Replace: the binding is copied from the existing reference before
                // it is erased, all in one transaction.
                BlockReference existing = (BlockReference)transaction.GetObject(selected, OpenMode.ForWrite);
                BlockReference replacement = BlockInsertionService.ReplaceManagedReference(
                    document.Database, transaction, existing, asset, false);
                SpatialDrawingService.CopyHostedOpeningBinding(existing, replacement, transaction);
                existing.Erase();
                transaction.Commit();
                return new OperationResult(true, "headless replace complete");
            }
            catch (System.Exception error)
            {
                transaction.Abort();
                return new OperationResult(false, error.Message);
            }
        }
    }

    internal static OperationResult MakeUniqueAt(
        Autodesk.AutoCAD.ApplicationServices.Document document,
        ObjectId selected)
    {
        using (document.LockDocument())
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            try
            {
                // The steps match MakeUnique exactly, including the dynamic-block shortcut and the
                // 25-character local name, without the selection prompt.
                BlockReference reference = (BlockReference)transaction.GetObject(selected, OpenMode.ForWrite);
                if (reference.IsDynamicBlock)
                {
                    reference.XData = AssetMetadataCodec.MarkDetached(reference.XData);
                    transaction.Commit();
                    return new OperationResult(true, "headless native dynamic make unique complete");
                }
                BlockTableRecord source = (BlockTableRecord)transaction.GetObject(
                    reference.BlockTableRecord, OpenMode.ForRead);
                BlockTable table = (BlockTable)transaction.GetObject(
                    document.Database.BlockTableId, OpenMode.ForWrite);
                string name = ("ML_LOCAL_" + Guid.NewGuid().ToString("N"))[..25];
                BlockTableRecord unique = new()
                {
                    Name = name,
                    Origin = source.Origin
                };
                ObjectId uniqueId = table.Add(unique);
                transaction.AddNewlyCreatedDBObject(unique, true);
                foreach (ObjectId id in source)
                {
                    if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity)
                    {
                        continue;
                    }
                    if (entity.Clone() is Entity clone)
                    {
                        unique.AppendEntity(clone);
                        transaction.AddNewlyCreatedDBObject(clone, true);
                    }
                }
                BlockTableRecord owner = (BlockTableRecord)transaction.GetObject(reference.OwnerId, OpenMode.ForWrite);
                BlockReference clean = new(reference.Position, uniqueId)
                {
                    Rotation = reference.Rotation,
                    ScaleFactors = reference.ScaleFactors,
                    LayerId = reference.LayerId,
                    Normal = reference.Normal,
                    XData = AssetMetadataCodec.MarkDetached(reference.XData)
                };
                owner.AppendEntity(clean);
                transaction.AddNewlyCreatedDBObject(clean, true);
                CopyAttributes(reference, clean, transaction);
                reference.Erase();
                transaction.Commit();
                return new OperationResult(true, "headless make unique complete");
            }
            catch (System.Exception error)
            {
                transaction.Abort();
                return new OperationResult(false, error.Message);
            }
        }
    }

    internal static OperationResult ExplodeAt(
        Autodesk.AutoCAD.ApplicationServices.Document document,
        ObjectId selected)
    {
        using (document.LockDocument())
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            try
            {
                // Matches Explode: pieces move to the reference's layer and owner, non-entities
                // are disposed, and the reference is erased.
                BlockReference reference = (BlockReference)transaction.GetObject(selected, OpenMode.ForWrite);
                BlockTableRecord owner = (BlockTableRecord)transaction.GetObject(reference.OwnerId, OpenMode.ForWrite);
                DBObjectCollection exploded = new();
                reference.Explode(exploded);
                foreach (DBObject value in exploded)
                {
                    if (value is not Entity entity)
                    {
                        value.Dispose();
                        continue;
                    }
                    entity.LayerId = reference.LayerId;
                    owner.AppendEntity(entity);
                    transaction.AddNewlyCreatedDBObject(entity, true);
                }
                reference.Erase();
                transaction.Commit();
                return new OperationResult(true, "headless explode complete");
            }
            catch (System.Exception error)
            {
                transaction.Abort();
                return new OperationResult(false, error.Message);
            }
        }
    }

    /// <summary>
    /// Clones each attribute reference of source and appends it to target, registering each copy
    /// with the transaction. Both callers add target to its owner before calling. The copies keep
    /// their source positions, which fit because target shares position, rotation, scale and normal
    /// with source.
    /// </summary>
    private static void CopyAttributes(BlockReference source, BlockReference target, Transaction transaction)
    {
        foreach (ObjectId id in source.AttributeCollection)
        {
            // Ids that do not open as attribute references, or clones of another type, are skipped
            // without error.
            if (transaction.GetObject(id, OpenMode.ForRead) is AttributeReference attribute
                && attribute.Clone() is AttributeReference copy)
            {
                target.AttributeCollection.AppendAttribute(copy);
                transaction.AddNewlyCreatedDBObject(copy, true);
            }
        }
    }

    /// <summary>
    /// Returns the picked id only when it is a block reference carrying DORVARIX XData. Cancel, a
    /// failed pick and an unmanaged block all return ObjectId.Null, so callers cannot tell them
    /// apart.
    /// </summary>
    private static ObjectId SelectManaged(Autodesk.AutoCAD.ApplicationServices.Document document, string message)
    {
        PromptEntityOptions options = new(message);
        options.SetRejectMessage("\nDORVARIX 블록 INSERT를 선택하세요.");
        // Passing false for exact match also accepts classes derived from BlockReference.
        options.AddAllowedClass(typeof(BlockReference), false);
        PromptEntityResult result = document.Editor.GetEntity(options);
        if (result.Status != PromptStatus.OK)
        {
            return ObjectId.Null;
        }

        // An open-close transaction is used here only for reading, with no document lock.
        using var tr = document.Database.TransactionManager.StartOpenCloseTransaction();
        // GetXDataForApplication returns null when the reference has no XData under RegAppName,
        // and that makes the selection unmanaged.
        bool managed = tr.GetObject(result.ObjectId, OpenMode.ForRead) is BlockReference reference &&
                       reference.GetXDataForApplication(RegAppName) is not null;
        tr.Commit();
        return managed ? result.ObjectId : ObjectId.Null;
    }
}
