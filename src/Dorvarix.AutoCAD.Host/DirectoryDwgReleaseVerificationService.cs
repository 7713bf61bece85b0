/*
 * Checks a released drawing directory against its normalisation manifest and reports one item per
 * drawing. Verify finds the single normalisation manifest and takes the union of listed and
 * released paths. It hands each path to VerifyOne. VerifyOne checks the manifest entry, the file
 * hash, the units and the scale state in an offline database, then calls VerifyInsertion.
 * VerifyInsertion places the drawing in the active document inside a transaction that is always
 * aborted. Every failure becomes a blocker string on its item rather than an exception, so one bad
 * drawing never stops the rest.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Dorvarix.Cad.Core;

namespace Dorvarix.AutoCAD.Host;

/// <summary>
/// Verifies a released directory against the normalisation manifest it holds: every drawing must
/// be listed as passed, keep its normalised hash, still read as the same millimetre scale state,
/// and insert into the active document through the managed insertion path with the same size and
/// dynamic property schema. The probe insertions are aborted, so the document is not changed.
/// </summary>
internal static class DirectoryDwgReleaseVerificationService
{
    private const string NormalizationSchema = "dorvarix.cad.directory-unit-normalization.v1";

    internal static DirectoryDwgReleaseVerificationResult Verify(Document document, string rootDirectory, string prefix)
    {
        // The root is made absolute first so that Relative and every manifest path are computed
        // against the same full path.
        var root = Path.GetFullPath(rootDirectory);
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException("directory_release_root_missing:" + root);
        // Relative paths use forward slashes whatever the platform separator, because the manifest
        // keys are compared to them ordinally.
        string Relative(string path) => Path.GetRelativePath(root, path).Replace('\\', '/');

        // Exactly one JSON file under the root must be a normalisation manifest; other JSON files
        // (audit or verification manifests) are ignored.
        var manifests = Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories)
            .Select(path => (Path: path, Manifest: TryReadNormalizationManifest(path)))
            .Where(item => item.Manifest is not null)
            .ToArray();
        // Zero manifests and two or more both throw here, before any drawing is opened; the
        // message carries the count found.
        if (manifests.Length != 1)
            throw new InvalidDataException($"directory_release_normalization_manifest_required:count={manifests.Length}");
        var manifest = manifests[0].Manifest!;
        // ToDictionary throws if the manifest lists the same relative path twice, which aborts the
        // whole verification rather than one item.
        var listed = manifest.Items.ToDictionary(item => item.RelativePath, StringComparer.Ordinal);
        // The keys are ordinal, so two paths that differ only in letter case stay separate items.
        var released = Directory.EnumerateFiles(root, "*.dwg", SearchOption.AllDirectories)
            .ToDictionary(Relative, path => path, StringComparer.Ordinal);
        // A listed file that is missing and a released file that is not listed both fail.
        var relativePaths = listed.Keys.Union(released.Keys, StringComparer.Ordinal)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The sort is case-insensitive, so the 1-based index of each item, and the definition id
        // built from it, follow that order.
        var items = new List<DirectoryDwgReleaseVerificationItem>(relativePaths.Length);
        for (var index = 0; index < relativePaths.Length; index++)
        {
            // The definition id is the prefix plus a four-digit index: with prefix "REL-", the
            // third path gets "REL-0003". An unlisted file gets a null entry, which VerifyOne
            // turns into a blocker.
            items.Add(VerifyOne(
                document,
                Path.Combine(root, relativePaths[index].Replace('/', Path.DirectorySeparatorChar)),
                relativePaths[index],
                index + 1,
                $"{prefix}{index + 1:0000}",
                listed.GetValueOrDefault(relativePaths[index])));
        }

        // Passed and Failed together always equal the item count, since every item is either
        // "passed" or "failed".
        return new DirectoryDwgReleaseVerificationResult(
            "dorvarix.cad.directory-release-verification.v1",
            manifest.CatalogId,
            Relative(manifests[0].Path),
            items.Count,
            items.Count(item => item.Status == "passed"),
            items.Count(item => item.Status != "passed"),
            items);
    }

    internal static void WriteManifest(string path, DirectoryDwgReleaseVerificationResult result)
    {
        DirectoryDwgJson.Write(path, result);
    }

    /// <summary>
    /// Returns null when the JSON does not parse, when the schema name differs, or when items are
    /// missing, so audit and verification manifests in the same tree are skipped. I/O errors are
    /// not caught and propagate out of Verify.
    /// </summary>
    private static DirectoryDwgNormalizationResult? TryReadNormalizationManifest(string path)
    {
        try
        {
            var manifest = DirectoryDwgJson.Read<DirectoryDwgNormalizationResult>(path);
            return manifest?.SchemaName == NormalizationSchema && manifest.Items is not null ? manifest : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static DirectoryDwgReleaseVerificationItem VerifyOne(
        Document document,
        string path,
        string relativePath,
        int index,
        string definitionId,
        DirectoryDwgNormalizationItem? listed)
    {
        // VerifyOne records at most one blocker, because the first exception ends the try block.
        // The sha256 and state values reached before that point are still reported.
        var blockers = new List<string>();
        string? sha256 = null;
        DirectoryDwgScaleState? state = null;
        string? insertedDefinition = null;
        try
        {
            if (listed is null)
                throw new InvalidDataException("release_file_not_in_manifest");
            // Only an entry whose status is "passed" and whose After state is in millimetres is
            // checked further; that After state is the expected state for every later comparison.
            if (listed.Status != "passed" || listed.After is not { Units: "millimetres" } expected)
                throw new InvalidDataException("release_item_not_normalized");
            if (!File.Exists(path))
                throw new FileNotFoundException("release_file_missing", path);
            sha256 = DirectoryDwgHash.FileSha256(path);
            if (!string.Equals(sha256, listed.NormalizedSha256, StringComparison.Ordinal))
                throw new InvalidDataException("release_file_sha256_mismatch");

            // This is a side database with no document, so reading the file does not touch the
            // active drawing. CloseInput(true) loads the whole file and releases it before the
            // checks.
            using (var database = new Database(false, true))
            {
                database.ReadDwgFile(path, FileShare.Read, true, "");
                database.CloseInput(true);
                if (database.Insunits != UnitsValue.Millimeters)
                    throw new InvalidDataException("release_drawing_units_not_millimetres");
                // The transaction only reads. Commit just ends it before the database is disposed.
                using var transaction = database.TransactionManager.StartOpenCloseTransaction();
                // ReadSingleModelSpaceReference is expected to require exactly one block reference
                // in model space; its failure becomes this item's blocker.
                state = DirectoryDwgScaleNormalizationService.ReadScaleState(
                    DirectoryDwgScaleNormalizationService.ReadSingleModelSpaceReference(database, transaction),
                    transaction,
                    "millimetres");
                transaction.Commit();
            }

            // Scale factors take the normaliser's scale tolerance, extents its millimetre tolerance.
            if (!Near(state.ScaleX, expected.ScaleX, DirectoryDwgScaleNormalizationService.ScaleTolerance, 1e-12)
                || !Near(state.ScaleY, expected.ScaleY, DirectoryDwgScaleNormalizationService.ScaleTolerance, 1e-12)
                || !Near(state.ScaleZ, expected.ScaleZ, DirectoryDwgScaleNormalizationService.ScaleTolerance, 1e-12)
                || !Near(state.Width, expected.Width, 0.01, 1e-6) || !Near(state.Depth, expected.Depth, 0.01, 1e-6))
                throw new InvalidDataException("release_scale_state_mismatch");
            // Both the dynamic property schema fingerprint and the value fingerprint must match,
            // along with the effective name and the dynamic flag.
            if (state.IsDynamic != expected.IsDynamic
                || !string.Equals(state.EffectiveName, expected.EffectiveName, StringComparison.Ordinal)
                || !string.Equals(state.DynamicPropertySchemaSha256, expected.DynamicPropertySchemaSha256, StringComparison.Ordinal)
                || !string.Equals(state.DynamicPropertyValueSha256, expected.DynamicPropertyValueSha256, StringComparison.Ordinal))
                throw new InvalidDataException("release_block_reference_semantics_changed");

            // The insertion check runs last, so the active document is only locked for drawings
            // that passed every offline check.
            insertedDefinition = VerifyInsertion(document, path, definitionId, expected);
        }
        catch (Exception exception)
        {
            blockers.Add($"{exception.GetType().Name}:{exception.Message}");
        }

        return new DirectoryDwgReleaseVerificationItem(
            index,
            relativePath,
            sha256,
            listed?.NormalizedSha256,
            state,
            insertedDefinition,
            blockers.Count == 0 ? "passed" : "failed",
            blockers);
    }

    /// <summary>
    /// Inserts the released drawing at the origin as the catalogue would, checks the placed
    /// reference, and aborts. Returns the name of the definition the reference resolved to.
    /// </summary>
    private static string VerifyInsertion(
        Document document,
        string path,
        string definitionId,
        DirectoryDwgScaleState expected)
    {
        // The probe asset is sized from the expected millimetre extents and points at the released
        // file on disk, so the managed insertion path loads this exact file.
        var asset = new AssetDefinition(
            definitionId,
            definitionId,
            Path.GetFileNameWithoutExtension(path),
            "release.verification",
            expected.Width,
            expected.Depth,
            "release",
            LocalSourcePath: path,
            DynamicBlock: expected.IsDynamic);
        // The document lock is needed to write to the active document's database from the command
        // context.
        using var _ = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        try
        {
            BlockInsertionService.EnsureRegApp(document.Database, transaction);
            var blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            // The reference is placed at the origin with zero rotation and unit scale, so its
            // extents should equal the expected width and depth.
            var reference = BlockInsertionService.AppendManagedReference(
                document.Database, transaction, modelSpace, asset, Point3d.Origin, 0, new Scale3d(1));
            var extents = reference.GeometricExtents;
            if (reference.IsDynamicBlock != expected.IsDynamic
                || !string.Equals(
                    DirectoryDwgScaleNormalizationService.DynamicPropertySchemaFingerprint(reference),
                    expected.DynamicPropertySchemaSha256,
                    StringComparison.Ordinal))
                throw new InvalidDataException("release_insertion_dynamic_schema_changed");
            if (!Near(extents.MaxPoint.X - extents.MinPoint.X, expected.Width, 0.01, 1e-6)
                || !Near(extents.MaxPoint.Y - extents.MinPoint.Y, expected.Depth, 0.01, 1e-6))
                throw new InvalidDataException("release_insertion_extents_mismatch");
            // For a dynamic block the reference may point to an anonymous record, so the name is
            // read from the dynamic definition instead.
            var definition = (BlockTableRecord)transaction.GetObject(
                reference.IsDynamicBlock ? reference.DynamicBlockTableRecord : reference.BlockTableRecord,
                OpenMode.ForRead);
            // The name is read before the finally block runs. It stays valid after the abort
            // because it is a managed string.
            return definition.Name;
        }
        finally
        {
            // Aborting rolls back the appended reference and anything EnsureRegApp added, so
            // verification leaves the drawing unchanged even after success.
            transaction.Abort();
        }
    }

    /// <summary>
    /// The tolerance is the larger of the absolute floor and the relative share of the expected
    /// value. For a width of 1200 mm it is max(0.01, 0.0012) = 0.01; for 50000 mm it is 0.05. A NaN
    /// or infinite actual value always fails.
    /// </summary>
    private static bool Near(double actual, double expected, double floor, double relative) =>
        double.IsFinite(actual) && Math.Abs(actual - expected) <= Math.Max(floor, Math.Abs(expected) * relative);
}
