/*
 * Exercises the directory-wide DWG commands for audit, scale normalisation and release
 * verification against drawings built on the fly in a temporary folder. Save writes a drawing in
 * chosen insert units whose model space holds one reference of a CHAIR block, with an optional
 * loose line beside it. Run opens a new active drawing, sends its editor output into the shared
 * writer and sets the command's environment variables. It restores their earlier values
 * afterwards, even when the command throws. Each test then checks the summary line in that output
 * and the JSON manifest read back through DirectoryDwgJson.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Dorvarix.AutoCAD.Host;

namespace Dorvarix.AutoCAD.Host.Tests;

public sealed class DirectoryDwgTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp root, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("dorvarix-dwg-").FullName;
    /// <summary>
    /// Editor output from every Run in a test accumulates here; the asserts search it with
    /// Contains, so other lines in it do not matter.
    /// </summary>
    private readonly StringWriter output = new();

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void AuditWritesManifestAndPreviewsAndRejectsUnknownUnits()
    {
        Save("src/chair.dwg", UnitsValue.Meters);
        Save("src/unitless.dwg", UnitsValue.Undefined);

        Run(() => new DirectoryDwgAuditCommands().AuditDirectory(),
            ("DORVARIX_CAD_DIRECTORY_AUDIT_SOURCE", At("src")), ("DORVARIX_CAD_DIRECTORY_AUDIT_OUTPUT", At("audit")),
            ("DORVARIX_CAD_DIRECTORY_AUDIT_MANIFEST", At("audit/manifest.json")));

        // One of the two drawings passes and one fails; the failure is the drawing saved with
        // Undefined units.
        Assert.Contains("DORVARIX_DWG_DIRECTORY_AUDIT:1/2:failed=1", output.ToString());
        var result = DirectoryDwgJson.Read<DirectoryDwgAuditResult>(At("audit/manifest.json"))!;
        // The test relies on the items coming back in the order chair, then unitless.
        var chair = result.Items[0];
        // The block's line spans 0.6 drawing units in X, and in metres that is 600 mm; rounding to
        // six places absorbs floating error from the conversion.
        Assert.Equal(("passed", "CHAIR", 600.0), (chair.Status, chair.BlockReferences.Single().DefinitionName, Math.Round(chair.BoundsMillimetres!.Width, 6)));
        // Preview.File is relative to the audit output folder, and the hash recorded in the
        // manifest must equal the hash of the file actually written there.
        Assert.Equal(chair.Preview.Sha256, DirectoryDwgHash.FileSha256(At("audit/" + chair.Preview.File)));
        // Undefined insert units yield the single finding drawing_units_unknown.
        Assert.Equal(["drawing_units_unknown"], result.Items[1].Findings);
    }

    [Fact]
    public void NormalisationWritesMillimetreCopiesAndRejectsLooseGeometry()
    {
        Save("src/chair.dwg", UnitsValue.Meters);
        // The stray line gives this drawing a second model space entity next to the block
        // reference.
        Save("src/loose.dwg", UnitsValue.Meters, strayLine: true);

        Run(() => new DirectoryDwgReleaseCommands().NormalizeDirectory(),
            ("DORVARIX_CAD_DIRECTORY_NORMALIZE_SOURCE", At("src")), ("DORVARIX_CAD_DIRECTORY_NORMALIZE_OUTPUT", At("out")),
            ("DORVARIX_CAD_DIRECTORY_NORMALIZE_MANIFEST", At("out/normalization.json")));

        Assert.Contains("DORVARIX_DWG_DIRECTORY_NORMALIZE:1/2:failed=1", output.ToString());
        // The saved copy is read into a database with no document, so the active drawing is left
        // untouched.
        using var saved = new Database(false, true);
        saved.ReadDwgFile(At("out/chair.dwg"), FileShare.Read, true, "");
        using (var transaction = saved.TransactionManager.StartOpenCloseTransaction())
        {
            var reference = DirectoryDwgScaleNormalizationService.ReadSingleModelSpaceReference(saved, transaction);
            // After normalisation the insert units are millimetres and the reference scale is
            // 1000, so the 0.6-unit block still measures 600 mm. The insertion X stays 2, as Save
            // placed it at (2, 3).
            Assert.Equal((UnitsValue.Millimeters, 1000.0, 2.0), (saved.Insunits, reference.ScaleFactors.X, reference.Position.X));
        }
        var loose = DirectoryDwgJson.Read<DirectoryDwgNormalizationResult>(At("out/normalization.json"))!.Items[1];
        // The blocker reads as exception type, reason and detail; entities=2 counts the reference
        // plus the stray line.
        Assert.Equal(["InvalidDataException:single_modelspace_block_reference_required:entities=2"], loose.Blockers);
        // A drawing with blockers gets no normalised copy in the output folder.
        Assert.False(File.Exists(At("out/loose.dwg")));
    }

    [Fact]
    public void ReleaseVerificationInsertsEachListedDrawingAndRejectsAChangedOne()
    {
        Save("src/a.dwg", UnitsValue.Meters);
        Save("src/b.dwg", UnitsValue.Meters);
        // The release folder and its manifest are produced by calling the service directly, not
        // through the command.
        DirectoryDwgScaleNormalizationService.WriteManifest(At("release/normalization.json"),
            DirectoryDwgScaleNormalizationService.Normalize(At("src"), At("release")));
        // Appending one byte after the manifest was written makes b.dwg's SHA-256 differ from the
        // recorded one.
        File.AppendAllText(At("release/b.dwg"), " ");

        // Inserted definitions take the given prefix plus a four-digit counter, so the first item
        // becomes release.check.0001.
        var document = Run(() => new DirectoryDwgReleaseCommands().VerifyRelease(),
            ("DORVARIX_CAD_DIRECTORY_RELEASE_ROOT", At("release")), ("DORVARIX_CAD_DIRECTORY_RELEASE_VERIFY_MANIFEST", At("verify.json")),
            ("DORVARIX_CAD_DIRECTORY_RELEASE_VERIFY_PREFIX", "release.check."));

        Assert.Contains("DORVARIX_DWG_RELEASE_VERIFY:1/2:failed=1", output.ToString());
        var items = DirectoryDwgJson.Read<DirectoryDwgReleaseVerificationResult>(At("verify.json"))!.Items;
        Assert.Equal(("passed", "release.check.0001"), (items[0].Status, items[0].InsertedDefinition));
        Assert.Equal(["InvalidDataException:release_file_sha256_mismatch"], items[1].Blockers);
        // Verification leaves nothing in the active drawing's model space.
        Assert.Empty(WallTests.ModelSpaceEntities(document));
    }

    [Fact]
    public void MissingVariableStopsTheCommandBeforeItStarts()
    {
        Save("src/chair.dwg", UnitsValue.Meters);

        // A null value unsets the variable, and the command throws before doing any work.
        var error = Assert.Throws<InvalidOperationException>(() => Run(() => new DirectoryDwgReleaseCommands().NormalizeDirectory(),
            ("DORVARIX_CAD_DIRECTORY_NORMALIZE_SOURCE", At("src")), ("DORVARIX_CAD_DIRECTORY_NORMALIZE_OUTPUT", At("out")),
            ("DORVARIX_CAD_DIRECTORY_NORMALIZE_MANIFEST", null)));

        Assert.Equal("directory_normalization_environment_missing", error.Message);
        // The output folder is never created, which shows the environment check runs before any
        // file work.
        Assert.False(Directory.Exists(At("out")));
    }

    private string At(string relative) => Path.Combine(root, relative);

    /// <summary>Runs the command in a new active drawing with the variables set, restoring them after.</summary>
    private Autodesk.AutoCAD.ApplicationServices.Document Run(Action command, params (string Name, string? Value)[] variables)
    {
        var document = WallTests.NewDrawing();
        document.Editor.Output = output;
        // Previous values are captured before any variable is set, so the finally block can return
        // the environment to its state before the run.
        var saved = variables.Select(v => (v.Name, Value: Environment.GetEnvironmentVariable(v.Name))).ToArray();
        foreach (var (name, value) in variables) Environment.SetEnvironmentVariable(name, value);
        try { command(); }
        finally { foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value); }
        return document;
    }

    /// <summary>A drawing whose model space holds one reference of a 0.6 x 0.5 block (and a loose line if asked).</summary>
    private void Save(string relative, UnitsValue units, bool strayLine = false)
    {
        // The new database is created with default contents and no document; the units under test
        // are set on it directly.
        using var database = new Database(true, true) { Insunits = units };
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForWrite);
            var model = (BlockTableRecord)transaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            var definition = new BlockTableRecord { Name = "CHAIR" };
            // The definition is added to the block table first so it has an id for the reference
            // to point at.
            var definitionId = table.Add(definition);
            transaction.AddNewlyCreatedDBObject(definition, true);
            Append(transaction, definition, new Line(Point3d.Origin, new Point3d(0.6, 0.5, 0)));
            Append(transaction, model, new BlockReference(new Point3d(2, 3, 0), definitionId));
            if (strayLine) Append(transaction, model, new Line(Point3d.Origin, new Point3d(5, 0, 0)));
            transaction.Commit();
        }
        // The parent folder is created first, because the relative path names a subfolder such as
        // src.
        Directory.CreateDirectory(Path.GetDirectoryName(At(relative))!);
        database.SaveAs(At(relative), DwgVersion.Current);
    }

    private static void Append(Transaction transaction, BlockTableRecord owner, Entity entity)
    {
        // The entity is appended to its owner and then registered with the transaction, so it is
        // committed or discarded together with the transaction.
        owner.AppendEntity(entity);
        transaction.AddNewlyCreatedDBObject(entity, true);
    }
}
