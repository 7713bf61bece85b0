/*
 * Checks that door and window commands place openings on the picked side of a wall. It also checks
 * that interior dimensions can drive the wall length and an opening's clearance, and that a moved
 * door block returns onto its wall. Each test starts from a 6000 mm straight wall drawn through
 * WallTests and feeds typed answers to the editor through Answer. Openings are read back from an
 * ops snapshot captured with a throwaway ProjectSummary, and PickDimension answers a prompt with
 * the handle of a dimension found by its XData.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Dorvarix.AutoCAD.Host;
using Dorvarix.Cad.Core;

namespace Dorvarix.AutoCAD.Host.Tests;

public class OpeningTests
{
    private static Document WallDrawing()
    {
        var document = WallTests.NewDrawing();
        WallTests.Draw(document, "0,0", "6000,0");
        return document;
    }

    /// <summary>
    /// The two trailing newlines add empty answers that end the command's prompts once the given
    /// answers run out.
    /// </summary>
    private static void Answer(Document document, params string[] answers) =>
        document.Editor.Input = new StringReader(string.Join("\n", answers) + "\n\n");

    /// <summary>
    /// Only the Openings of the snapshot are used; the fixed Unix-epoch time keeps the capture
    /// deterministic.
    /// </summary>
    private static CadOpsOpening[] Openings(Document document) =>
        SpatialDrawingService.CaptureOpsSnapshot(
            document,
            new ProjectSummary("p", "p", null, null, default, null, null, null, null, null, null, true, null),
            DateTimeOffset.UnixEpoch).Openings.ToArray();

    /// <summary>The handle answer that picks the dimension of the given kind (and side, for opening dimensions).</summary>
    private static string PickDimension(Document document, string kind, int side = 0) =>
        "#" + WallTests.ModelSpaceEntities(document).OfType<AlignedDimension>().First(dimension =>
        {
            // XData index 1 holds the dimension kind and index 4 its side as an integer; side 0
            // accepts any side. The answer is "#" followed by the handle in hex.
            var values = dimension.XData!.AsArray();
            return values[1].Value as string == kind && (side == 0 || Convert.ToInt32(values[4].Value) == side);
        }).Handle.Value.ToString("X");

    [Fact]
    public void DoorsAndWindowsArePlacedOnThePickedWallSide()
    {
        var document = WallDrawing();
        // The second door overlaps the first and is refused; the command goes on.
        Answer(document, "3000,70", "2000,100", "3000,70", "2500,100");
        // Answers come in pairs: a point on the wall (3000,70), then the opening's position, here
        // a centre at x 2000 on the positive side.
        Assert.True(SpatialDrawingService.DrawDoors(document, null).Succeeded);
        Answer(document, "3000,70", "4500,-100");
        Assert.True(SpatialDrawingService.DrawWindows(document, null).Succeeded);

        var openings = Openings(document).OrderBy(opening => opening.Position.X).ToArray();
        // With no asset the door is 900 wide and the window 1200. The y of the placement answer
        // decides the side: +100 gives 1 and -100 gives -1.
        Assert.Equal(
            [("door", 2000d, 900d, 1), ("window", 4500d, 1200d, -1)],
            openings.Select(opening => (opening.Type, opening.Position.X, opening.WidthMillimetres, opening.SwingSide)));
        // The two openings leave four aligned dimensions in model space.
        Assert.Equal(4, WallTests.ModelSpaceEntities(document).OfType<AlignedDimension>().Count());
    }

    [Fact]
    public void DimensionsMoveTheWallEndAndTheOpening()
    {
        var document = WallDrawing();
        Answer(document, "3000,70", "2000,100");
        SpatialDrawingService.DrawDoors(document, null);
        // The interior dimension command is answered with a single point inside the wall's
        // positive side.
        Answer(document, "5000,70");
        Assert.True(SpatialDrawingService.CreateInteriorDimensions(document).Succeeded);

        // Answering 7000 for the wall dimension moves the wall end from 6000 to 7000; the
        // signature shows the one segment that results.
        Answer(document, PickDimension(document, "wall-dimension"), "7000");
        Assert.True(SpatialDrawingService.AdjustWallFromDimension(document).Succeeded);
        Assert.Equal(
            ["150#0,0,0>7000,0,0"],
            SpatialDrawingService.CaptureIndexedWallGraphSignatures(document.Database).Values);

        // The start-side clearance of the 900 mm door becomes 1000 mm: its centre moves to 1450.
        Answer(document, PickDimension(document, "opening-offset-dimension", -1), "1000");
        Assert.True(SpatialDrawingService.AdjustOpeningFromDimension(document).Succeeded);
        var door = Assert.Single(Openings(document));
        Assert.Equal(1450, door.Position.X, 6);
        // The offset ratio is the centre's distance along the wall over its new length: 1450 /
        // 7000.
        Assert.Equal(1450d / 7000d, door.OffsetRatio, 8);
    }

    [Fact]
    public void MovedDoorBlockIsRehostedOnTheWall()
    {
        var document = WallDrawing();
        // With this asset the door is inserted as a block reference rather than drawn loose.
        var asset = new AssetDefinition("door-900", "ML_DOOR_900", "문 900", "opening.door", 900, 100, "1.0.0", UsageKind: "door");
        Answer(document, "3000,70", "2000,100");
        Assert.True(SpatialDrawingService.DrawDoors(document, asset).Succeeded);
        var block = WallTests.ModelSpaceEntities(document).OfType<BlockReference>().Single();
        // The block lands on the wall's centre line at y 0, although the click was at y 100.
        Assert.Equal(new Point3d(2000, 0, 0), block.Position);

        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            ((BlockReference)transaction.GetObject(block.ObjectId, OpenMode.ForWrite)).Position += new Vector3d(2500, 400, 0);
            transaction.Commit();
        }

        // The block was moved to (4500, 400); rehosting brings it back to (4500, 0) on the 6000 mm
        // wall, which gives an offset ratio of 4500 / 6000 = 0.75.
        Assert.True(SpatialDrawingService.RehostMovedOpeningBlocks(document, [block.ObjectId]).Succeeded);
        Assert.Equal(new Point3d(4500, 0, 0), block.Position);
        Assert.Equal(0.75, Assert.Single(Openings(document)).OffsetRatio, 9);
    }
}
