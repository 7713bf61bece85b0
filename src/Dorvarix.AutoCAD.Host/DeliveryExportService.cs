/*
 * Builds a flattened copy of a drawing's model space for delivery as DWG or DXF. It checks the
 * extension and target folder, then locks the document and copies model space into a new in-memory
 * database. Block references are exploded repeatedly until none remain, and the block definitions
 * left unreferenced are purged. The database is saved, and the written file is read back to count
 * leftover block references and entities. Outcomes, including caught exceptions, come back as a
 * DeliveryExportResult rather than as thrown errors. The steps run in a fixed order: explode
 * before purge, so the definitions are already unreferenced when purging starts.
 */
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Dorvarix.AutoCAD.Host;

internal static class DeliveryExportService
{
    internal static DeliveryExportResult ExportFlattened(Document document, string outputPath)
    {
        ArgumentNullException.ThrowIfNull(document);
        // This call sits outside the try block, so a path that GetFullPath rejects throws to the
        // caller instead of producing a failed result.
        var fullPath = Path.GetFullPath(outputPath);
        var extension = Path.GetExtension(fullPath).ToLowerInvariant();
        if (extension is not ".dwg" and not ".dxf")
        {
            // Failure results made before any file is read back report -1 remaining references,
            // which keeps them apart from a verified count of 0.
            return new DeliveryExportResult(false, "외부 전달본은 DWG 또는 DXF만 지원합니다.", fullPath, 0, -1, 0);
        }

        var directory = Path.GetDirectoryName(fullPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return new DeliveryExportResult(false, "내보낼 폴더를 확인하지 못했습니다.", fullPath, 0, -1, 0);
        }

        try
        {
            Directory.CreateDirectory(directory);
            // The lock and the export database are disposed when the try block exits, on both the
            // success and the exception paths.
            using var lockDocument = document.LockDocument();
            // Builds the default tables so the copy has a model space. The database is not tied to
            // any open document.
            using var export = new Database(true, true);
            // The drawing units are copied because Wblock copies geometry but not this header
            // value.
            export.Insunits = document.Database.Insunits;
            CloneModelSpace(document.Database, export);
            var explodedReferences = ExplodeAllBlockReferences(export);
            PurgeUnusedBlockDefinitions(export);
            if (extension == ".dwg")
            {
                export.SaveAs(fullPath, DwgVersion.Newest);
            }
            else
            {
                // Here 16 is the number of decimal places written to the DXF.
                export.DxfOut(fullPath, 16, DwgVersion.AC1024);
            }

            // The check reads the saved file from disk, so it reflects what was actually written
            // rather than the in-memory database.
            var verification = VerifyFlattened(fullPath);
            if (verification.BlockReferences > 0)
            {
                return new DeliveryExportResult(
                    false,
                    $"외부 전달본에 블록 참조 {verification.BlockReferences}개가 남아 저장을 완료 처리하지 않았습니다.",
                    fullPath,
                    explodedReferences,
                    verification.BlockReferences,
                    verification.Entities);
            }

            return new DeliveryExportResult(
                true,
                $"외부 전달본 생성 완료 · 블록 {explodedReferences}개 분해 · 기본 객체 {verification.Entities}개",
                fullPath,
                explodedReferences,
                0,
                verification.Entities);
        }
        catch (Exception ex)
        {
            return new DeliveryExportResult(false, $"외부 전달본 생성 실패 · {ex.Message}", fullPath, 0, -1, 0);
        }
    }

    private static void CloneModelSpace(Database source, Database destination)
    {
        using var transaction = source.TransactionManager.StartOpenCloseTransaction();
        var sourceBlockTable = (BlockTable)transaction.GetObject(source.BlockTableId, OpenMode.ForRead);
        var sourceModelSpace = (BlockTableRecord)transaction.GetObject(sourceBlockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        var objects = new ObjectIdCollection(sourceModelSpace.Cast<ObjectId>().ToArray());
        if (objects.Count > 0)
        {
            // DuplicateRecordCloning.Ignore keeps the destination's existing record when a name
            // clashes, such as its default layer. The empty-model-space case skips the call and
            // saves the blank default drawing.
            source.Wblock(destination, objects, Point3d.Origin, DuplicateRecordCloning.Ignore);
        }

        transaction.Commit();
    }

    private static int ExplodeAllBlockReferences(Database database)
    {
        var total = 0;
        // Exploding a nested block yields its inner references, and the next pass picks those up.
        // The limit of 64 passes bounds the nesting depth handled.
        for (var pass = 0; pass < 64; pass++)
        {
            using var transaction = database.TransactionManager.StartTransaction();
            var modelSpace = ModelSpace(database, transaction, OpenMode.ForWrite);
            // The references are materialised into an array first, because the loop appends to and
            // erases from model space while it walks them.
            var references = modelSpace.Cast<ObjectId>()
                .Select(id => transaction.GetObject(id, OpenMode.ForRead))
                .OfType<BlockReference>()
                .ToArray();
            if (references.Length == 0)
            {
                transaction.Commit();
                return total;
            }

            var explodedThisPass = 0;
            foreach (var reference in references)
            {
                var children = new DBObjectCollection();
                try
                {
                    // A reference that fails to explode stays in model space. It is then caught by
                    // the remaining-reference check below.
                    reference.Explode(children);
                }
                catch
                {
                    continue;
                }

                foreach (DBObject raw in children)
                {
                    // A non-constant attribute definition would show its tag; the reference's own
                    // value is kept as text below instead.
                    if (raw is Entity entity and not AttributeDefinition { Constant: false })
                    {
                        modelSpace.AppendEntity(entity);
                        transaction.AddNewlyCreatedDBObject(entity, true);
                    }
                    else
                    {
                        // Only entities can be appended to model space; other exploded objects, and
                        // the skipped attribute definitions, are disposed so they are not leaked.
                        raw.Dispose();
                    }
                }

                // Invisible attributes are dropped. Only position, height, rotation, text and
                // layer are copied, so style and alignment take the DBText defaults.
                foreach (ObjectId attributeId in reference.AttributeCollection)
                {
                    if (transaction.GetObject(attributeId, OpenMode.ForRead) is AttributeReference { Invisible: false } attribute)
                    {
                        var text = new DBText
                        {
                            Position = attribute.Position,
                            Height = attribute.Height,
                            Rotation = attribute.Rotation,
                            TextString = attribute.TextString,
                            LayerId = attribute.LayerId
                        };
                        modelSpace.AppendEntity(text);
                        transaction.AddNewlyCreatedDBObject(text, true);
                    }
                }

                // The reference was opened for read above, so it has to be upgraded before Erase.
                reference.UpgradeOpen();
                reference.Erase();
                total++;
                explodedThisPass++;
            }

            transaction.Commit();
            // A pass in which every reference failed ends the loop. For example, 3 unexplodable
            // references lead to this break, and then to the exception below with a count of 3.
            if (explodedThisPass == 0)
            {
                break;
            }
        }

        // This count runs after a clean pass, after all 64 passes, or after a stalled pass. Any
        // reference still present throws, and ExportFlattened turns that into a failed result.
        var remaining = CountModelSpaceBlockReferences(database);
        if (remaining > 0)
        {
            throw new InvalidDataException($"분해할 수 없는 블록 참조가 {remaining}개 남았습니다.");
        }

        return total;
    }

    private static void PurgeUnusedBlockDefinitions(Database database)
    {
        // Erasing one definition can leave the definitions nested inside it unreferenced, so the
        // purge repeats, up to 4 times.
        for (var pass = 0; pass < 4; pass++)
        {
            using var transaction = database.TransactionManager.StartTransaction();
            var blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            var candidates = new ObjectIdCollection();
            foreach (ObjectId id in blocks)
            {
                var record = (BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead);
                // Layout blocks such as model space and paper space, and blocks from external or
                // overlay references, are never candidates.
                if (!record.IsLayout && !record.IsFromExternalReference && !record.IsFromOverlayReference)
                {
                    candidates.Add(id);
                }
            }

            // Purge strips from the collection every id that is still referenced, so only erasable
            // definitions remain.
            database.Purge(candidates);
            var erased = 0;
            foreach (ObjectId id in candidates)
            {
                // Definitions that cannot be erased are skipped silently. The pass count only
                // advances while something was erased.
                try
                {
                    ((BlockTableRecord)transaction.GetObject(id, OpenMode.ForWrite)).Erase(true);
                    erased++;
                }
                catch
                {
                }
            }

            transaction.Commit();
            if (erased == 0)
            {
                break;
            }
        }
    }

    private static (int BlockReferences, int Entities) VerifyFlattened(string path)
    {
        // No default drawing is built, because all content comes from the file.
        using var verify = new Database(false, true);
        if (Path.GetExtension(path).Equals(".dxf", StringComparison.OrdinalIgnoreCase))
        {
            // The DXF import log is written beside the file, for example "out.dxf" logs to
            // "out.verify.log".
            verify.DxfIn(path, Path.ChangeExtension(path, ".verify.log"));
        }
        else
        {
            verify.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
            // CloseInput(true) loads the whole file into memory and releases it before the
            // database is disposed.
            verify.CloseInput(true);
        }

        using var transaction = verify.TransactionManager.StartOpenCloseTransaction();
        var entities = ModelSpace(verify, transaction, OpenMode.ForRead).Cast<ObjectId>()
            .Select(id => transaction.GetObject(id, OpenMode.ForRead))
            .OfType<Entity>()
            .ToArray();
        var blockCount = entities.Count(entity => entity is BlockReference);
        transaction.Commit();
        // The entity count includes any block references, so a clean file returns (0, total).
        return (blockCount, entities.Length);
    }

    private static int CountModelSpaceBlockReferences(Database database)
    {
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        var count = ModelSpace(database, transaction, OpenMode.ForRead).Cast<ObjectId>()
            .Select(id => transaction.GetObject(id, OpenMode.ForRead))
            .OfType<BlockReference>()
            .Count();
        transaction.Commit();
        return count;
    }

    private static BlockTableRecord ModelSpace(Database database, Transaction transaction, OpenMode mode)
    {
        // The block table is always opened for read. The mode argument applies only to the model
        // space record.
        var blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        return (BlockTableRecord)transaction.GetObject(blocks[BlockTableRecord.ModelSpace], mode);
    }
}
