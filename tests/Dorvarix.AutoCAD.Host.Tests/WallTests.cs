/*
 * Drives the wall command with typed answers on new drawings and checks the resulting wall graph.
 * The cases are an undo within a path, T and X junctions, a path that merges two runs, a template,
 * and a run split by erasing one segment. Draw sets the editor's input, discards its output and
 * runs DrawWalls with fixed options. Wall layout is compared through sorted signatures: the 150
 * prefix, then the segments as start>end joined by "|". NewDrawing and ModelSpaceEntities are also
 * used by the other host test classes.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Dorvarix.AutoCAD.Host;

// The stand-in's document manager is one for the process, so host tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorvarix.AutoCAD.Host.Tests;

public class WallTests
{
    private static readonly SpatialToolOptions Options = new(150, 4000, 3000);

    /// <summary>
    /// Each call opens a fresh empty document, so tests do not share entities.
    /// </summary>
    internal static Document NewDrawing() => Application.DocumentManager.Open(null);

    /// <summary>Runs the wall command on typed answers: points, keywords, an empty line ends the path.</summary>
    internal static OperationResult Draw(Document document, params string[] answers)
    {
        // The two trailing newlines supply the empty line that ends the path after the last
        // answer.
        document.Editor.Input = new StringReader(string.Join("\n", answers) + "\n\n");
        document.Editor.Output = TextWriter.Null;
        return SpatialDrawingService.DrawWalls(document, Options);
    }

    private static string[] Signatures(Document document) =>
        SpatialDrawingService.CaptureIndexedWallGraphSignatures(document.Database).Values.Order().ToArray();

    [Fact]
    public void DrawnPathWithUndoBecomesOneRun()
    {
        var document = NewDrawing();
        // "U" undoes the point 9000,0, so the path continues from 5000,0 up to 5000,4000.
        Assert.True(Draw(document, "0,0", "5000,0", "9000,0", "U", "5000,4000").Succeeded);

        Assert.Equal(["150#0,0,0>5000,0,0|5000,0,0>5000,4000,0"], Signatures(document));
        // Both segments live in one managed wall entity.
        Assert.Equal(1, SpatialDrawingService.CountSpatialObjects(document.Database).WallEntities);
    }

    [Fact]
    public void PathStartingMidWallJoinsAsTBranch()
    {
        var document = NewDrawing();
        Draw(document, "0,0", "10000,0");
        Draw(document, "5000,0", "5000,4000");

        // The new path starts on the existing wall at 5000,0, which splits that wall into 0→5000
        // and 10000→5000 and adds the branch.
        Assert.Equal(["150#0,0,0>5000,0,0|10000,0,0>5000,0,0|5000,0,0>5000,4000,0"], Signatures(document));
    }

    [Fact]
    public void PathCrossingWallSplitsBothIntoXJunction()
    {
        var document = NewDrawing();
        Draw(document, "0,0", "10000,0");
        Draw(document, "5000,-3000", "5000,3000");

        // The two paths cross at 5000,0, and each is split there into two segments.
        Assert.Equal(
            ["150#0,0,0>5000,0,0|10000,0,0>5000,0,0|5000,-3000,0>5000,0,0|5000,0,0>5000,3000,0"],
            Signatures(document));
    }

    [Fact]
    public void PathBetweenTwoWallEndsMergesThem()
    {
        var document = NewDrawing();
        Draw(document, "0,0", "4000,0");
        Draw(document, "6000,0", "10000,0");
        Draw(document, "4000,0", "6000,0");

        // The bridging path joins both walls into one run held by one entity; the second wall's
        // segment is kept as 10000→6000.
        Assert.Equal(["150#0,0,0>4000,0,0|10000,0,0>6000,0,0|4000,0,0>6000,0,0"], Signatures(document));
        Assert.Equal(1, SpatialDrawingService.CountSpatialObjects(document.Database).WallEntities);
    }

    [Fact]
    public void TemplateIsAClosedRunWithItsDimensions()
    {
        var document = NewDrawing();
        // The only answer is the template's insertion point.
        document.Editor.Input = new StringReader("1000,1000\n");
        document.Editor.Output = TextWriter.Null;

        Assert.True(SpatialDrawingService.InsertWallTemplate(document, Options, "l-top-left").Succeeded);
        var signature = Assert.Single(Signatures(document));
        // The l-top-left template yields one run with six segments, and six aligned dimensions are
        // added with it.
        Assert.Equal(6, signature.Split('|').Length);
        Assert.Equal(1, SpatialDrawingService.CountSpatialObjects(document.Database).WallEntities);
        Assert.Equal(6, ModelSpaceEntities(document).OfType<AlignedDimension>().Count());
    }

    [Fact]
    public void ErasingTheMiddleSegmentSplitsTheRun()
    {
        var document = NewDrawing();
        // The path has three segments, and the middle one is the vertical segment from 4000,0 to
        // 4000,4000.
        Draw(document, "0,0", "4000,0", "4000,4000", "8000,4000");
        var runId = SpatialDrawingService.CaptureIndexedWallGraphSignatures(document.Database).Keys.Single();
        var wallId = SpatialDrawingService.FindManagedWallEntityIds(document.Database, runId).Single();
        SpatialDrawingService.WallEraseSelection selection;
        using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
        {
            // The pick point 4000,2000 lies on that middle segment, so the zero-based segment
            // index is 1.
            Assert.True(SpatialDrawingService.TryGetManagedWallEraseSelection(
                transaction.GetObject(wallId, OpenMode.ForRead), new Point3d(4000, 2000, 0), out selection));
        }

        Assert.Equal(1, selection.SegmentIndex);
        Assert.True(SpatialDrawingService.DeleteErasedWallSegments(document, [selection]).Succeeded);

        // Removing the middle segment leaves two separate runs, one on each side.
        Assert.Equal(["150#0,0,0>4000,0,0", "150#4000,4000,0>8000,4000,0"], Signatures(document));
    }

    internal static List<Entity> ModelSpaceEntities(Document document)
    {
        // Every model space entity is returned in the order the model space record lists it.
        using var transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
        var blocks = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
        var modelSpace = (BlockTableRecord)transaction.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        return modelSpace.Cast<ObjectId>().Select(id => (Entity)transaction.GetObject(id, OpenMode.ForRead)).ToList();
    }
}
