/*
 * Audits every .dwg file under a source directory tree, one file at a time in relative-path order,
 * and builds a result record that WriteManifest can serialize. Audit lists the files and hands
 * each one to AuditOne. AuditOne hashes the file, reads it into a side database, counts
 * model-space entities by DXF type, grows a MutableBounds over their extents, records each block
 * reference with its definition's own bounds, and then exports a preview PNG. Each problem becomes
 * a string in the item's findings list, and an item passes only when that list is empty. Preview
 * export tries the database thumbnail first, falls back to block preview icons, and writes through
 * a temporary file.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Text.Encodings.Web;
using System.Security.Cryptography;
using System.Text.Json;
using Extents3d = Autodesk.AutoCAD.DatabaseServices.Extents3d;
using Units = Autodesk.AutoCAD.DatabaseServices.UnitsValue;
using AutoCadDatabase = Autodesk.AutoCAD.DatabaseServices.Database;
using AutoCadTransaction = Autodesk.AutoCAD.DatabaseServices.Transaction;

namespace Dorvarix.AutoCAD.Host;

internal static class DirectoryDwgAuditService
{
    /// <summary>
    /// Throws only when the source directory is missing; read and parse failures for a single file
    /// are recorded as findings on that item instead of stopping the run.
    /// </summary>
    internal static DirectoryDwgAuditResult Audit(string sourceDirectory, string outputDirectory)
    {
        var sourceRoot = Path.GetFullPath(sourceDirectory);
        var outputRoot = Path.GetFullPath(outputDirectory);
        if (!Directory.Exists(sourceRoot))
            throw new DirectoryNotFoundException("directory_audit_source_missing:" + sourceRoot);
        Directory.CreateDirectory(outputRoot);

        // Sorting by relative path, case-insensitively, gives stable numbering, so an unchanged
        // tree produces the same index and preview name for each file on every run.
        var paths = Directory.EnumerateFiles(sourceRoot, "*.dwg", SearchOption.AllDirectories)
            .OrderBy(path => Path.GetRelativePath(sourceRoot, path), StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var items = new List<DirectoryDwgAuditItem>(paths.Length);
        for (var index = 0; index < paths.Length; index++)
        {
            // Backslashes become forward slashes so manifest paths use one separator style.
            var relativePath = Path.GetRelativePath(sourceRoot, paths[index]).Replace('\\', '/');
            // Preview names use the one-based index padded to four digits, e.g. the third file
            // gets audit-0003.preview.png.
            var previewFile = $"audit-{index + 1:0000}.preview.png";
            items.Add(AuditOne(paths[index], relativePath, index + 1, Path.Combine(outputRoot, previewFile), previewFile));
        }

        // Passed and failed counts both come from the Status string, so together they equal the
        // total. Trailing separators are trimmed first because GetFileName of a path ending in a
        // separator returns an empty string.
        return new DirectoryDwgAuditResult(
            "dorvarix.cad.directory-audit.v1",
            Path.GetFileName(sourceRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
            items.Count,
            items.Count(item => item.Status == "passed"),
            items.Count(item => item.Status != "passed"),
            items);
    }

    /// <summary>
    /// Creates the parent directory if needed and overwrites any existing file. Property names
    /// become snake_case, the relaxed encoder leaves characters such as non-ASCII letters
    /// unescaped, and a trailing newline is appended.
    /// </summary>
    internal static void WriteManifest(string path, DirectoryDwgAuditResult result)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        File.WriteAllText(
            fullPath,
            JsonSerializer.Serialize(result, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }) + Environment.NewLine);
    }

    /// <summary>
    /// Every local starts at an empty or unknown value before the try, so whatever was reached
    /// before an exception is still reported, e.g. a hash with zero entities when the DWG cannot be
    /// read.
    /// </summary>
    private static DirectoryDwgAuditItem AuditOne(
        string path,
        string relativePath,
        int index,
        string previewPath,
        string previewFile)
    {
        var findings = new List<string>();
        var fileInfo = new FileInfo(path);
        string? sha256 = null;
        Units units = Units.Undefined;
        double? mmPerUnit = null;
        var countsByType = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var entityCount = 0;
        var boundsFailures = 0;
        var blockReferenceCount = 0;
        var dynamicBlockReferenceCount = 0;
        var externalReferenceCount = 0;
        var blockReferences = new List<DirectoryDwgBlockReferenceAudit>();
        MutableBounds? modelSpaceBounds = null;
        // Stays as the audit_not_run placeholder if an exception stops the audit before preview
        // export; the catch adds its own finding instead of this string.
        var preview = new DirectoryDwgPreviewEvidence(null, null, 0, 0, 0, null, null, "audit_not_run");

        try
        {
            // Hashing runs before the read, so a file that cannot be opened as a drawing still
            // gets a checksum.
            sha256 = Sha256File(path);
            // Side database with no default drawing and no document. RetainOriginalThumbnailBitmap
            // is set before ReadDwgFile so the stored thumbnail is kept for ExportRealPreview.
            using var database = new AutoCadDatabase(false, true);
            database.RetainOriginalThumbnailBitmap = true;
            database.ReadDwgFile(path, FileShare.Read, true, "");
            // CloseInput(true) loads everything and releases the source file before the rest of
            // the audit runs.
            database.CloseInput(true);
            units = database.Insunits;
            mmPerUnit = MillimetresPerDrawingUnit(units);
            // Units with no millimetre factor, including Undefined, fail the file.
            if (mmPerUnit == null) findings.Add("drawing_units_unknown");

            using (var transaction = database.TransactionManager.StartOpenCloseTransaction())
            {
                var blockTable = (Autodesk.AutoCAD.DatabaseServices.BlockTable)transaction.GetObject(database.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                var modelSpace = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(blockTable[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in modelSpace)
                {
                    // The false argument skips erased objects, and model-space objects that are
                    // not entities are ignored.
                    if (transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, false)
                        is not Autodesk.AutoCAD.DatabaseServices.Entity entity)
                        continue;
                    entityCount++;
                    // Types are keyed by DXF name, with the .NET type name used when that name is
                    // blank; the ordinal sorted dictionary fixes key order in the output.
                    var typeName = entity.GetRXClass().DxfName;
                    if (string.IsNullOrWhiteSpace(typeName)) typeName = entity.GetType().Name;
                    countsByType[typeName] = countsByType.TryGetValue(typeName, out var count) ? count + 1 : 1;
                    if (entity is Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference)
                    {
                        blockReferenceCount++;
                        if (blockReference.IsDynamicBlock) dynamicBlockReferenceCount++;
                        try
                        {
                            // For a dynamic block the dynamic definition is read rather than the
                            // reference's own block record, so the name and bounds describe the
                            // dynamic block itself.
                            var definitionId = blockReference.IsDynamicBlock
                                ? blockReference.DynamicBlockTableRecord
                                : blockReference.BlockTableRecord;
                            var definition = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(definitionId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                            // External and overlay references are counted and still listed like
                            // any other reference.
                            if (definition.IsFromExternalReference || definition.IsFromOverlayReference) externalReferenceCount++;
                            blockReferences.Add(new DirectoryDwgBlockReferenceAudit(
                                blockReference.Handle.ToString(),
                                definition.Name,
                                blockReference.IsDynamicBlock,
                                blockReference.ScaleFactors.X,
                                blockReference.ScaleFactors.Y,
                                blockReference.ScaleFactors.Z,
                                ReadDefinitionBounds(transaction, definition)));
                        }
                        catch
                        {
                            // An unreadable definition fails the file with a finding that names
                            // the reference handle; the reference still counts toward the totals
                            // above.
                            findings.Add($"block_reference_definition_unreadable:{blockReference.Handle}");
                        }
                    }

                    try
                    {
                        // The first entity with readable extents seeds the bounds, and the Include
                        // call that follows is then a no-op. Extents that throw only raise
                        // boundsFailures, which does not fail the file on its own.
                        modelSpaceBounds ??= new MutableBounds(entity.GeometricExtents);
                        modelSpaceBounds.Include(entity.GeometricExtents);
                    }
                    catch
                    {
                        boundsFailures++;
                    }
                }
                transaction.Commit();
            }

            // Each of these fails the file. A drawing with entities still gets the extents finding
            // when every extents read threw.
            if (entityCount == 0) findings.Add("model_space_entities_missing");
            if (modelSpaceBounds == null) findings.Add("model_space_extents_missing");
            // Preview export reuses the open database, and any preview error becomes a finding.
            preview = ExportRealPreview(database, previewPath, previewFile);
            if (preview.Error != null) findings.Add(preview.Error);
        }
        catch (Exception error)
        {
            // Any exception from hashing, reading or walking the drawing ends this file's audit
            // with one finding that holds the exception type and message.
            findings.Add("dwg_audit_failed:" + error.GetType().Name + ":" + error.Message);
        }

        // Scale 1 keeps drawing units. The millimetre record exists only when the factor is known,
        // e.g. Inches with X from 0 to 10 gives MaxX 254 and a width of 254 mm.
        var boundsUnits = modelSpaceBounds?.ToRecord(1);
        var boundsMillimetres = modelSpaceBounds != null && mmPerUnit is { } scale
            ? modelSpaceBounds.ToRecord(scale) : null;
        return new DirectoryDwgAuditItem(
            index,
            relativePath,
            Path.GetFileName(path),
            fileInfo.Exists ? fileInfo.Length : 0,
            sha256,
            units.ToString(),
            mmPerUnit == null ? "unknown" : "known",
            mmPerUnit,
            entityCount,
            countsByType,
            boundsFailures,
            boundsUnits,
            boundsMillimetres,
            blockReferenceCount,
            dynamicBlockReferenceCount,
            externalReferenceCount,
            blockReferences,
            preview,
            findings.Count == 0 ? "passed" : "failed",
            findings);
    }

    /// <summary>
    /// Combines the extents of every entity in the definition in its own coordinates, without the
    /// reference's insertion, rotation or scale; returns null when no entity had readable extents.
    /// </summary>
    private static DirectoryDwgAuditBounds? ReadDefinitionBounds(
        AutoCadTransaction transaction,
        Autodesk.AutoCAD.DatabaseServices.BlockTableRecord definition)
    {
        MutableBounds? bounds = null;
        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in definition)
        {
            if (transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, false)
                is not Autodesk.AutoCAD.DatabaseServices.Entity entity)
                continue;
            try
            {
                var extents = entity.GeometricExtents;
                bounds ??= new MutableBounds(extents);
                bounds.Include(extents);
            }
            catch
            {
                // Some entities have no stable extents; skip only that entity.
            }
        }
        return bounds?.ToRecord(1);
    }

    /// <summary>
    /// Returns the first preview that SavePreview accepts: the database thumbnail first, then block
    /// definition icons. Definitions used by model-space references come before the rest of the
    /// block table, with a dynamic definition ahead of the reference's own record. Distinct keeps
    /// the first occurrence, so that order is preserved.
    /// </summary>
    private static DirectoryDwgPreviewEvidence ExportRealPreview(
        AutoCadDatabase database, string outputPath, string outputFile)
    {
        DirectoryDwgPreviewEvidence? databaseThumbnail = null;
        try
        {
            using var bitmap = database.ThumbnailBitmap;
            if (bitmap != null)
            {
                var result = SavePreview(
                    bitmap, outputPath, outputFile, "dwg_database_thumbnail_bitmap", null);
                // A thumbnail that was present but rejected is kept, so its error can explain a
                // later total failure.
                if (result.Error == null) return result;
                databaseThumbnail = result;
            }
        }
        catch (Exception error)
        {
            databaseThumbnail = FailedPreview(
                "database_thumbnail_unreadable:" + error.GetType().Name);
        }

        try
        {
            using var transaction = database.TransactionManager.StartOpenCloseTransaction();
            var blockTable = (Autodesk.AutoCAD.DatabaseServices.BlockTable)transaction.GetObject(
                database.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            var candidates = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            var modelSpace = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(
                blockTable[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace],
                Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in modelSpace)
            {
                if (transaction.GetObject(
                    id,
                    Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead,
                    false) is not Autodesk.AutoCAD.DatabaseServices.BlockReference reference)
                    continue;
                if (reference.IsDynamicBlock && !reference.DynamicBlockTableRecord.IsNull)
                    candidates.Add(reference.DynamicBlockTableRecord);
                candidates.Add(reference.BlockTableRecord);
            }
            // Every block table record is appended as a fallback after the referenced ones.
            candidates.AddRange(blockTable.Cast<Autodesk.AutoCAD.DatabaseServices.ObjectId>());
            foreach (var id in candidates.Where(id => !id.IsNull && !id.IsErased).Distinct())
            {
                if (transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, false)
                    is not Autodesk.AutoCAD.DatabaseServices.BlockTableRecord definition
                    || !definition.HasPreviewIcon) continue;
                using var bitmap = definition.PreviewIcon;
                if (bitmap == null) continue;
                var result = SavePreview(bitmap, outputPath, outputFile,
                    "dwg_block_table_record_preview_icon", definition.Handle.ToString());
                if (result.Error == null)
                {
                    transaction.Commit();
                    return result;
                }
            }
            transaction.Commit();
        }
        catch (Exception error)
        {
            // A failure while scanning icons reports only that error, without the thumbnail
            // reason.
            return FailedPreview("preview_icon_unreadable:" + error.GetType().Name);
        }
        // When nothing was accepted, the thumbnail's error is appended if there was one, e.g. a
        // 4x4 thumbnail and no icons give
        // real_preview_missing:real_preview_dimensions_invalid:4x4.
        var reason = databaseThumbnail?.Error;
        return FailedPreview(reason is { Length: > 0 } ? "real_preview_missing:" + reason : "real_preview_missing");
    }

    /// <summary>
    /// Rejects bitmaps under 8 pixels on either side. Otherwise it writes the PNG to a uniquely
    /// named temporary file beside the target, checks the header and a ceiling of 2,097,152 bytes,
    /// hashes the file and moves it onto the target. The finally block deletes any temporary file
    /// left behind, so a rejected preview never replaces the target.
    /// </summary>
    private static DirectoryDwgPreviewEvidence SavePreview(
        Bitmap bitmap, string outputPath, string outputFile, string source, string? ownerHandle)
    {
        if (bitmap.Width < 8 || bitmap.Height < 8)
            return FailedPreview($"real_preview_dimensions_invalid:{bitmap.Width}x{bitmap.Height}");
        var temporary = outputPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            bitmap.Save(temporary, ImageFormat.Png);
            var info = new FileInfo(temporary);
            if (!IsPng(temporary) || info.Length <= 0 || info.Length > 2_097_152)
                return FailedPreview("real_preview_png_invalid");
            var sha = Sha256File(temporary);
            // Length and hash come from the temporary file before the move; overwrite replaces a
            // preview left by an earlier run.
            File.Move(temporary, outputPath, true);
            return new DirectoryDwgPreviewEvidence(
                outputFile, sha, info.Length, bitmap.Width, bitmap.Height, source, ownerHandle, null);
        }
        catch (Exception error)
        {
            return FailedPreview("real_preview_write_failed:" + error.GetType().Name);
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
        }
    }

    /// <summary>
    /// Failed evidence carries only the error string; every other field is null or zero.
    /// </summary>
    private static DirectoryDwgPreviewEvidence FailedPreview(string error) =>
        new(null, null, 0, 0, 0, null, null, error);

    /// <summary>
    /// Compares the first eight bytes with the fixed signature array; a short read fails the check.
    /// </summary>
    private static bool IsPng(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        Span<byte> header = stackalloc byte[8];
        return stream.Read(header) == header.Length
            && header.SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
    }

    /// <summary>
    /// Lower-case hexadecimal SHA-256 over the whole file, 64 characters long.
    /// </summary>
    private static string Sha256File(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Millimetres per drawing unit for linear INSUNITS values. Undefined and any unlisted value
    /// give null, which marks the units unknown. Example: Feet gives 304.8, so 10 units span 3048
    /// mm.
    /// </summary>
    private static double? MillimetresPerDrawingUnit(Units units) => units switch
    {
        Units.Inches => 25.4,
        Units.Feet => 304.8,
        Units.Miles => 1_609_344.0,
        Units.Millimeters => 1.0,
        Units.Centimeters => 10.0,
        Units.Meters => 1_000.0,
        Units.Kilometers => 1_000_000.0,
        Units.MicroInches => 25.4 / 1_000_000.0,
        Units.Mils => 25.4 / 1_000.0,
        Units.Yards => 914.4,
        Units.Angstroms => 1.0e-7,
        Units.Nanometers => 1.0e-6,
        Units.Microns => 1.0e-3,
        Units.Decimeters => 100.0,
        Units.Dekameters => 10_000.0,
        Units.Hectometers => 100_000.0,
        Units.Gigameters => 1_000_000_000.0 * 1_000.0,
        Units.Astronomical => 149_597_870_700.0 * 1_000.0,
        Units.LightYears => 9_460_730_472_580_800_000.0,
        Units.Parsecs => 30_856_775_814_913_700_000.0,
        Units.USSurveyFeet => 304.8006096012192,
        Units.USSurveyInch => 25.4000508001016,
        Units.USSurveyYard => 914.4018288036576,
        Units.USSurveyMile => 1_609_347.2186944373,
        _ => null
    };

    /// <summary>
    /// Axis-aligned box that grows to contain each extents passed to Include. It is seeded from
    /// real extents, not zeros, so the origin is not forced into the box.
    /// </summary>
    private sealed class MutableBounds
    {
        private double _minX;
        private double _minY;
        private double _minZ;
        private double _maxX;
        private double _maxY;
        private double _maxZ;

        internal MutableBounds(Extents3d extents)
        {
            _minX = extents.MinPoint.X;
            _minY = extents.MinPoint.Y;
            _minZ = extents.MinPoint.Z;
            _maxX = extents.MaxPoint.X;
            _maxY = extents.MaxPoint.Y;
            _maxZ = extents.MaxPoint.Z;
        }

        internal void Include(Extents3d extents)
        {
            _minX = Math.Min(_minX, extents.MinPoint.X);
            _minY = Math.Min(_minY, extents.MinPoint.Y);
            _minZ = Math.Min(_minZ, extents.MinPoint.Z);
            _maxX = Math.Max(_maxX, extents.MaxPoint.X);
            _maxY = Math.Max(_maxY, extents.MaxPoint.Y);
            _maxZ = Math.Max(_maxZ, extents.MaxPoint.Z);
        }

        /// <summary>
        /// Scales every coordinate and size by the same factor. Sizes are absolute differences,
        /// e.g. X from -5 to 15 at scale 10 gives a width of 200.
        /// </summary>
        internal DirectoryDwgAuditBounds ToRecord(double scale) => new(
            _minX * scale,
            _minY * scale,
            _minZ * scale,
            _maxX * scale,
            _maxY * scale,
            _maxZ * scale,
            Math.Abs(_maxX - _minX) * scale,
            Math.Abs(_maxY - _minY) * scale,
            Math.Abs(_maxZ - _minZ) * scale);
    }
}
