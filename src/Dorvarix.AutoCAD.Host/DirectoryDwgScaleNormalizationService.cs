/*
 * Converts every .dwg file under a source folder, including subfolders, into a copy with the same
 * relative path under an output folder, and returns a manifest of per-file outcomes. Normalize
 * walks the files in a stable order and hands each one to NormalizeOne. NormalizeOne reads the
 * lone ModelSpace block reference and multiplies its scale by 1000. It saves the copy, reopens it,
 * and checks that scale, extents, placement and dynamic properties all match the source after
 * conversion. Failures in one file are recorded as blockers on its item rather than stopping the
 * run.
 */
namespace Dorvarix.AutoCAD.Host;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Canonicalizes source drawings from metres to millimetres by scaling the single
/// top-level ModelSpace block reference, then reopening the saved file
/// and requiring the converted scale/extents to match the source evidence.
/// </summary>
internal static class DirectoryDwgScaleNormalizationService
{
    /// <summary>
    /// Absolute floor shared by the scale-factor checks, the zero-scale guard and the position and
    /// rotation comparisons.
    /// </summary>
    internal const double ScaleTolerance = 1e-9;
    private const double MetresToMillimetres = 1000.0;

    internal static DirectoryDwgNormalizationResult Normalize(string sourceDirectory, string outputDirectory)
    {
        // Full paths make the relative-path math and the catalog id independent of the caller's
        // working directory.
        var sourceRoot = Path.GetFullPath(sourceDirectory);
        var outputRoot = Path.GetFullPath(outputDirectory);
        if (!Directory.Exists(sourceRoot))
        {
            throw new DirectoryNotFoundException($"directory_normalization_source_missing:{sourceRoot}");
        }

        Directory.CreateDirectory(outputRoot);
        // Sorting by relative path, ignoring case, gives each file a stable 1-based index across
        // runs regardless of enumeration order.
        var sourcePaths = Directory.EnumerateFiles(sourceRoot, "*.dwg", SearchOption.AllDirectories)
            .OrderBy(path => Path.GetRelativePath(sourceRoot, path), StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var items = new List<DirectoryDwgNormalizationItem>(sourcePaths.Length);
        for (var index = 0; index < sourcePaths.Length; index++)
        {
            var sourcePath = sourcePaths[index];
            // The manifest stores forward-slash paths, and the output path converts them back so
            // the source folder tree is mirrored under the output root.
            var relativePath = Path.GetRelativePath(sourceRoot, sourcePath).Replace('\\', '/');
            var outputPath = Path.Combine(outputRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));
            items.Add(NormalizeOne(sourcePath, outputPath, relativePath, index + 1));
        }

        // CatalogId is the source folder's own name, with trailing separators trimmed first so a
        // path such as "C:\lib\" still yields "lib". The passed and failed counts always add up to
        // SourceCount.
        return new DirectoryDwgNormalizationResult(
            SchemaName: "dorvarix.cad.directory-unit-normalization.v1",
            CatalogId: Path.GetFileName(sourceRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
            SourceUnits: "metres",
            TargetUnits: "millimetres",
            ScaleFactor: MetresToMillimetres,
            SourceCount: items.Count,
            NormalizedCount: items.Count(item => item.Status == "passed"),
            FailedCount: items.Count(item => item.Status != "passed"),
            Items: items);
    }

    internal static void WriteManifest(string path, DirectoryDwgNormalizationResult result)
    {
        // Serialisation is left entirely to DirectoryDwgJson.
        DirectoryDwgJson.Write(path, result);
    }

    private static DirectoryDwgNormalizationItem NormalizeOne(
        string sourcePath,
        string outputPath,
        string relativePath,
        int index)
    {
        var blockers = new List<string>();
        // Hashed outside the try, so a failure here is not recorded as a blocker and ends the
        // whole directory run.
        var sourceSha256 = DirectoryDwgHash.FileSha256(sourcePath);
        DirectoryDwgScaleState? before = null;
        DirectoryDwgScaleState? after = null;
        // These locals keep whatever was learned before a failure, so a failed item can still
        // report the before state and any flags already set.
        var sourceUnits = "Undefined";
        string? normalizedSha256 = null;
        long normalizedSize = 0;
        var blockReferenceScaleNormalized = false;
        var normalizedSemanticsPreserved = false;
        var normalizedDynamicPropertiesConverted = false;

        try
        {
            using (var source = new Database(false, true))
            {
                source.RetainOriginalThumbnailBitmap = true;
                // CloseInput(true) finishes loading the drawing and releases the source file, so
                // the in-memory database can be edited and saved elsewhere.
                source.ReadDwgFile(sourcePath, FileShare.Read, true, "");
                source.CloseInput(true);
                sourceUnits = source.Insunits.ToString();

                using (var transaction = source.TransactionManager.StartTransaction())
                {
                    var reference = ReadSingleModelSpaceReference(source, transaction);
                    before = ReadScaleState(reference, transaction, "metres");
                    // Absolute values are compared, so a mirrored axis with a negative scale is
                    // accepted as long as the magnitudes agree.
                    var scaleValues = new[] { Math.Abs(before.ScaleX), Math.Abs(before.ScaleY), Math.Abs(before.ScaleZ) };
                    // Zero, near-zero, NaN or infinite factors would make the 1000x conversion
                    // meaningless, so they are rejected before any change.
                    if (scaleValues.Any(value => !double.IsFinite(value) || value <= ScaleTolerance))
                    {
                        throw new InvalidDataException("source_block_reference_scale_invalid");
                    }

                    if (Math.Abs(scaleValues[0] - scaleValues[1]) > ScaleTolerance
                        || Math.Abs(scaleValues[0] - scaleValues[2]) > ScaleTolerance)
                    {
                        throw new InvalidDataException("source_block_reference_scale_non_uniform");
                    }

                    // The reference was opened for read by ReadSingleModelSpaceReference and must
                    // be upgraded before ScaleFactors can be set.
                    reference.UpgradeOpen();
                    // The original signs are kept, so a scale of (1, -1, 1) becomes (1000, -1000,
                    // 1000).
                    reference.ScaleFactors = new Scale3d(
                        before.ScaleX * MetresToMillimetres,
                        before.ScaleY * MetresToMillimetres,
                        before.ScaleZ * MetresToMillimetres);
                    blockReferenceScaleNormalized = true;
                    transaction.Commit();
                }

                var outputDirectory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(outputDirectory))
                {
                    Directory.CreateDirectory(outputDirectory);
                }

                // The units header is changed after the transaction commits and before saving; the
                // reopen below checks that it persisted.
                source.Insunits = UnitsValue.Millimeters;
                source.SaveAs(outputPath, DwgVersion.Newest);
            }

            using (var saved = new Database(false, true))
            {
                saved.RetainOriginalThumbnailBitmap = true;
                saved.ReadDwgFile(outputPath, FileShare.Read, true, "");
                saved.CloseInput(true);
                if (saved.Insunits != UnitsValue.Millimeters)
                {
                    throw new InvalidDataException("normalized_drawing_units_not_millimetres");
                }

                // The reopened drawing is only read, so an open-close transaction is enough here.
                using var transaction = saved.TransactionManager.StartOpenCloseTransaction();
                after = ReadScaleState(ReadSingleModelSpaceReference(saved, transaction), transaction, "millimetres");
                transaction.Commit();
            }

            // Both states are assigned on the success path above, so this only guards against a
            // state that was never read.
            if (after is null || before is null)
            {
                throw new InvalidDataException("normalization_state_missing");
            }

            // The check is done per axis on signed values. For example, a before ScaleX of 1
            // expects 1000 within 1e-9.
            if (!WithinScaleTolerance(before.ScaleX * MetresToMillimetres, after.ScaleX)
                || !WithinScaleTolerance(before.ScaleY * MetresToMillimetres, after.ScaleY)
                || !WithinScaleTolerance(before.ScaleZ * MetresToMillimetres, after.ScaleZ))
            {
                throw new InvalidDataException("normalized_block_reference_scale_conversion_mismatch");
            }

            // The definition name, the dynamic flag and the property schema hash (which excludes
            // values) must survive the save unchanged.
            var semanticsPreserved = before.IsDynamic == after.IsDynamic
                && string.Equals(before.EffectiveName, after.EffectiveName, StringComparison.Ordinal)
                && string.Equals(before.DynamicPropertySchemaSha256, after.DynamicPropertySchemaSha256, StringComparison.Ordinal);
            if (!semanticsPreserved)
            {
                throw new InvalidDataException("normalized_block_reference_semantics_changed");
            }
            normalizedSemanticsPreserved = true;

            if (!DynamicPropertiesRespectUnitConversion(before, after))
            {
                throw new InvalidDataException("normalized_dynamic_property_unit_conversion_mismatch");
            }
            normalizedDynamicPropertiesConverted = true;

            // Only scale is altered, so the insertion point and rotation must come back identical
            // within the absolute tolerance.
            var translationAndRotatePreserved = Math.Abs(before.PositionX - after.PositionX) <= ScaleTolerance
                && Math.Abs(before.PositionY - after.PositionY) <= ScaleTolerance
                && Math.Abs(before.PositionZ - after.PositionZ) <= ScaleTolerance
                && Math.Abs(before.RotationRadians - after.RotationRadians) <= ScaleTolerance;
            if (!translationAndRotatePreserved)
            {
                throw new InvalidDataException("normalized_block_reference_transform_changed_beyond_scale");
            }

            // Width and depth come from the X and Y extents. Height is recorded but not checked.
            if (after.Width <= 0 || after.Depth <= 0)
            {
                throw new InvalidDataException("normalized_extents_invalid");
            }

            // Rescaling about the insertion point multiplies the extents by 1000. For example, a
            // 2.5 by 1.2 source gives 2500 by 1200 expected.
            var expectedWidth = before.Width * MetresToMillimetres;
            var expectedDepth = before.Depth * MetresToMillimetres;
            if (!WithinDimensionTolerance(expectedWidth, after.Width) || !WithinDimensionTolerance(expectedDepth, after.Depth))
            {
                throw new InvalidDataException(
                    $"normalized_extents_scale_mismatch:expected={expectedWidth:R}x{expectedDepth:R}:actual={after.Width:R}x{after.Depth:R}");
            }

            // The hash and size are recorded only when every check passed. A failed item keeps
            // them null and 0 even if a file was already written.
            normalizedSha256 = DirectoryDwgHash.FileSha256(outputPath);
            normalizedSize = new FileInfo(outputPath).Length;
        }
        catch (Exception exception)
        {
            // Each exception is recorded as "TypeName:message", which makes the item's status
            // "failed".
            blockers.Add($"{exception.GetType().Name}:{exception.Message}");
        }

        return new DirectoryDwgNormalizationItem(
            index,
            relativePath,
            sourceSha256,
            normalizedSha256,
            normalizedSize,
            sourceUnits,
            before,
            after,
            blockReferenceScaleNormalized,
            normalizedSemanticsPreserved,
            normalizedDynamicPropertiesConverted,
            blockers.Count == 0 ? "passed" : "failed",
            blockers);
    }

    /// <summary>
    /// The ModelSpace must hold exactly one live entity, and that entity must be a block reference
    /// to a definition that is not an xref or overlay. The reference is returned open for read
    /// within the caller's transaction.
    /// </summary>
    internal static BlockReference ReadSingleModelSpaceReference(Database database, Transaction transaction)
    {
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        var model = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        // Erased ids are skipped, and OfType drops anything that is not an Entity. The count in
        // the error message therefore covers only live entities.
        var entities = model.Cast<ObjectId>()
            .Where(id => !id.IsNull && !id.IsErased)
            .Select(id => transaction.GetObject(id, OpenMode.ForRead, false))
            .OfType<Entity>()
            .ToArray();
        if (entities.Length != 1 || entities[0] is not BlockReference reference)
        {
            throw new InvalidDataException($"single_modelspace_block_reference_required:entities={entities.Length}");
        }

        var definition = (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
        if (definition.IsFromExternalReference || definition.IsFromOverlayReference)
        {
            throw new InvalidDataException("external_reference_not_allowed");
        }

        return reference;
    }

    /// <summary>
    /// Captures a snapshot of a reference's scale, extent sizes, placement, definition identity and
    /// dynamic property fingerprints, tagged with the given units label. NormalizeOne compares two
    /// such snapshots.
    /// </summary>
    internal static DirectoryDwgScaleState ReadScaleState(
        BlockReference reference,
        Transaction transaction,
        string units)
    {
        // GeometricExtents are in world coordinates, so they reflect the reference's scale and
        // rotation, not the raw definition size.
        var extents = reference.GeometricExtents;
        // For a dynamic block, DynamicBlockTableRecord points to the named dynamic definition
        // rather than the anonymous record the reference may use. This keeps EffectiveName stable
        // between the source and the saved copy.
        var definitionId = reference.IsDynamicBlock
            ? reference.DynamicBlockTableRecord
            : reference.BlockTableRecord;
        var definition = (BlockTableRecord)transaction.GetObject(definitionId, OpenMode.ForRead);
        var dynamicProperties = DynamicProperties(reference);
        return new DirectoryDwgScaleState(
            reference.ScaleFactors.X,
            reference.ScaleFactors.Y,
            reference.ScaleFactors.Z,
            Math.Abs(extents.MaxPoint.X - extents.MinPoint.X),
            Math.Abs(extents.MaxPoint.Y - extents.MinPoint.Y),
            Math.Abs(extents.MaxPoint.Z - extents.MinPoint.Z),
            units,
            reference.Position.X,
            reference.Position.Y,
            reference.Position.Z,
            reference.Rotation,
            reference.IsDynamicBlock,
            definition.Name,
            dynamicProperties.SchemaFingerprint,
            dynamicProperties.ValueFingerprint,
            dynamicProperties.Rows);
    }

    /// <summary>
    /// Returns three nulls for a non-dynamic reference. Otherwise each property becomes a row of
    /// name, units type, read-only flag, visibility flag and value, joined by U+001F. One hash
    /// covers the first four fields and a second also includes the value.
    /// </summary>
    private static (string? SchemaFingerprint, string? ValueFingerprint, IReadOnlyList<string>? Rows) DynamicProperties(BlockReference reference)
    {
        static string Fingerprint(IEnumerable<string> values)
        {
            // Rows are joined with U+001E before hashing, so row order affects the fingerprint.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\u001E", values)))).ToLowerInvariant();
        }

        if (!reference.IsDynamicBlock)
        {
            return (null, null, null);
        }

        var shapeRows = new List<string>();
        var rows = new List<string>();
        foreach (DynamicBlockReferenceProperty property in reference.DynamicBlockReferencePropertyCollection)
        {
            // Values are formatted with the invariant culture so the Distance parsing in
            // DynamicPropertiesRespectUnitConversion reads them back consistently. A null value
            // becomes an empty string.
            var valueText = Convert.ToString(property.Value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
            shapeRows.Add($"{property.PropertyName}\u001F{property.UnitsType}\u001F{property.ReadOnly}\u001F{property.Show}");
            rows.Add($"{property.PropertyName}\u001F{property.UnitsType}\u001F{property.ReadOnly}\u001F{property.Show}\u001F{valueText}");
        }

        return (Fingerprint(shapeRows), Fingerprint(rows), rows);
    }

    /// <summary>
    /// This exposes only the schema hash, which is null for a non-dynamic reference.
    /// </summary>
    internal static string? DynamicPropertySchemaFingerprint(BlockReference reference)
    {
        return DynamicProperties(reference).SchemaFingerprint;
    }

    private static bool WithinDimensionTolerance(double expected, double actual)
    {
        const double absoluteFloorMillimetres = 0.01;
        // Relative tolerance is 1 ppm with a 0.01 floor. At 2500 the floor of 0.01 applies, and at
        // 50000 the tolerance is 0.05.
        var tolerance = Math.Max(absoluteFloorMillimetres, Math.Abs(expected) * 1e-6);
        return double.IsFinite(expected)
            && double.IsFinite(actual)
            && Math.Abs(expected - actual) <= tolerance;
    }

    private static bool WithinScaleTolerance(double expected, double actual)
    {
        // For an expected 1000 the tolerance is max(1e-9, 1e-9) = 1e-9, and for 5000 it is 5e-9.
        var tolerance = Math.Max(ScaleTolerance, Math.Abs(expected) * 1e-12);
        return double.IsFinite(expected)
            && double.IsFinite(actual)
            && Math.Abs(expected - actual) <= tolerance;
    }

    /// <summary>
    /// Rows are paired by position. Name, units type and flags must match exactly. Distance values
    /// must scale by 1000 within dimension tolerance, and every other value must be textually
    /// identical.
    /// </summary>
    private static bool DynamicPropertiesRespectUnitConversion(
        DirectoryDwgScaleState before,
        DirectoryDwgScaleState after)
    {
        if (!before.IsDynamic)
        {
            // A non-dynamic source passes only if the reopened reference also has no property
            // rows.
            return after.DynamicPropertyRows is null;
        }

        if (before.DynamicPropertyRows is null
            || after.DynamicPropertyRows is null
            || before.DynamicPropertyRows.Count != after.DynamicPropertyRows.Count)
        {
            return false;
        }

        for (var index = 0; index < before.DynamicPropertyRows.Count; index++)
        {
            var beforeColumns = before.DynamicPropertyRows[index].Split('\u001F');
            var afterColumns = after.DynamicPropertyRows[index].Split('\u001F');
            // A row that does not split into exactly five columns fails. This happens if a name or
            // value itself contains U+001F.
            if (beforeColumns.Length != 5 || afterColumns.Length != 5)
            {
                return false;
            }

            if (!beforeColumns.Take(4).SequenceEqual(afterColumns.Take(4), StringComparer.Ordinal))
            {
                return false;
            }

            // Column 1 holds the units type. For example, a Distance of 2.5 before must read back
            // within 0.01 of 2500 after.
            if (string.Equals(beforeColumns[1], "Distance", StringComparison.Ordinal))
            {
                // A Distance value that does not parse as a double on either side counts as a
                // mismatch.
                if (!double.TryParse(beforeColumns[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var beforeValue)
                    || !double.TryParse(afterColumns[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var afterValue)
                    || !WithinDimensionTolerance(beforeValue * MetresToMillimetres, afterValue))
                {
                    return false;
                }

                continue;
            }

            if (!string.Equals(beforeColumns[4], afterColumns[4], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }
}
