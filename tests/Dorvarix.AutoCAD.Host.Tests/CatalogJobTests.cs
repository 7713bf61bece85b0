/*
 * Tests the catalogue jobs against a drawing whose editor reads scripted answers, using assets
 * fetched through the class fixture's signed-in session, which xUnit shares across every test in
 * the class. Asset loads the catalogue and prepares one entry. Drawing and Answer queue the lines
 * the services prompt for, and Placed reads back what each block reference's xdata decodes to.
 * Answer has to be called before each prompting service call, because each call consumes the next
 * lines from the reader. Two tests check sign-in and the refused entitlement. The rest call the
 * insertion, replace, update, preview, fill, door and palette paths directly.
 */
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Dorvarix.Cad.Core;
using Dorvarix.Cad.UI;

namespace Dorvarix.AutoCAD.Host.Tests;

/// <summary>
/// Sign-in and the refused entitlement against the service stand-in, then the catalogue jobs the
/// commands run behind that check, on assets downloaded and verified from the service.
/// </summary>
public sealed class CatalogJobTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    /// <summary>
    /// The catalogue is loaded again on every call, and Single throws if the id is missing or
    /// listed twice. Preparing the entry fills LocalSourcePath and LocalPreviewPath, which the
    /// insert test checks exist on disk.
    /// </summary>
    private async Task<AssetDefinition> Asset(string assetId) => await service.Session.PrepareAssetAsync(
        (await service.Session.LoadCatalogAsync(default)).Single(asset => asset.AssetId == assetId), default);

    /// <summary>
    /// Prompts are sent to TextWriter.Null. A test that asserts on messages has to replace Output
    /// after calling this, as the sign-in command test does.
    /// </summary>
    private static Document Drawing(params string[] answers)
    {
        var document = WallTests.NewDrawing();
        Answer(document, answers);
        document.Editor.Output = TextWriter.Null;
        return document;
    }

    /// <summary>
    /// Two newlines follow the joined answers, so the last answer is followed by one empty line
    /// that ends a repeating prompt. For example, ("3000,0") gives "3000,0\n\n", and no answers at
    /// all gives "\n\n".
    /// </summary>
    private static void Answer(Document document, params string[] answers) =>
        document.Editor.Input = new StringReader(string.Join("\n", answers) + "\n\n");

    /// <summary>Asset id, version and position of each block reference in model space.</summary>
    private static (string AssetId, string Version, Point3d Position)[] Placed(Document document) =>
        WallTests.ModelSpaceEntities(document).OfType<BlockReference>()
            .Select(block => AssetMetadataCodec.TryDecode(block.GetXDataForApplication("DORVARIX"), out var metadata, out _)
                ? (metadata!.AssetId, metadata.Version, block.Position) : ("", "", block.Position))
            .ToArray();

    [Fact]
    public void SignInReportsTheCodeKeepsTheTokenAndFetchesTheEntitlement()
    {
        // Exactly one line is reported during sign-in. Its code is two groups of four uppercase
        // hex digits, matching how the service splits the eight hex characters of its four random
        // bytes.
        Assert.Matches("연결 코드 [0-9A-F]{4}-[0-9A-F]{4}", Assert.Single(service.Reported));
        Assert.StartsWith("dvx_at_", service.Session.AccessToken.Value);
        // The state comes from the entitlements endpoint, which answers every account with
        // "refused".
        Assert.Equal("refused", service.Session.Entitlement!.State);
    }

    [Fact]
    public void SignInCommandSucceedsAndTheRefusedEntitlementStopsTheCatalogueCommand()
    {
        // The commands are constructed without a session, so the fixture's signed-in session is
        // put in Current before they run.
        DorvarixCadSession.Current = service.Session;
        // The asset id and point are queued in case Insert prompts. The last assertion expects
        // nothing to be placed.
        var document = Drawing("desk-1200", "1000,1000");
        var output = new StringWriter();
        document.Editor.Output = output;
        var commands = new DorvarixCatalogCommands();

        var run = Task.Run(() =>
        {
            // AutoCAD runs commands on its Windows Forms thread, where waiting on a posted continuation hangs.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The context is cleared in finally, so the pool thread does not keep the Windows
            // Forms context after the commands return or throw.
            try { commands.SignIn(); commands.Insert(); }
            finally { SynchronizationContext.SetSynchronizationContext(null); }
        });

        // The 30-second bound turns a hang into a failure, and the captured output becomes the
        // failure message.
        Assert.True(run.Wait(TimeSpan.FromSeconds(30)), output.ToString());
        // The summary line carries the plan id "none" and the state "refused" from the service
        // answer, and it lists no allowed capability.
        Assert.Contains("로그인했습니다 · 구독 none (refused) · 허용 기능: 없음", output.ToString());
        // The catalogue command is stopped with the catalog capability's reason from the refusal.
        Assert.Contains("구독 권한이 허용하지 않는 기능입니다: catalog · licence_server_unavailable", output.ToString());
        Assert.Empty(WallTests.ModelSpaceEntities(document));
    }

    [Fact]
    public async Task InsertPlacesTheVerifiedBlockAndAHostedDoorCutsItsOpening()
    {
        var desk = await Asset("desk-1200");
        Assert.True(File.Exists(desk.LocalSourcePath) && File.Exists(desk.LocalPreviewPath));
        // The single answer is the insertion point the desk is placed at.
        var document = Drawing("1000,2000");
        Assert.True(BlockInsertionService.Insert(document, desk).Succeeded);
        // The block decodes to the asset's id and version, and its position is exactly the
        // answered point.
        Assert.Equal(("desk-1200", "1.0.0", new Point3d(1000, 2000, 0)), Assert.Single(Placed(document)));

        // A straight wall from 0,0 to 6000,0 is drawn, and the door's answered point 3000,0 lies
        // on it.
        WallTests.Draw(document, "0,0", "6000,0");
        Answer(document, "3000,0");
        Assert.True(BlockInsertionService.Insert(document, await Asset("door-900")).Succeeded);
        // Placing the hosted door on the wall has to produce one door opening.
        Assert.Equal(1, SpatialDrawingService.CountSpatialObjects(document.Database).DoorOpenings);
    }

    [Fact]
    public async Task InsertManyLaysCopiesOutInAGrid()
    {
        var document = Drawing();
        var desk = await Asset("desk-1200");
        // InsertManyAt asks no questions, so the drawing was created without answers. Its message
        // carries the number of copies placed.
        Assert.Equal("bulk_inserted:10", BlockInsertionService.InsertManyAt(document, desk, 10).Message);
        var placed = Placed(document);
        Assert.Equal(10, placed.Count(block => block.AssetId == "desk-1200"));
        // This pins one cell of the grid layout.
        Assert.Contains(new Point3d(1500, 1800, 0), placed.Select(block => block.Position));

        // Rebuilding the shared definition from the verified source keeps every copy's footprint.
        var extents = WallTests.ModelSpaceEntities(document).OfType<BlockReference>().Select(block => block.GeometricExtents.MaxPoint).ToArray();
        // The database is changed outside a command here, so the document has to be locked for the
        // transaction.
        using (document.LockDocument())
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            BlockInsertionService.RebuildDefinitionGeometry(document.Database, transaction, desk);
            transaction.Commit();
        }
        // Each copy must keep the same extents after the rebuild, in the same order.
        Assert.Equal(extents, WallTests.ModelSpaceEntities(document).OfType<BlockReference>().Select(block => block.GeometricExtents.MaxPoint));
    }

    [Fact]
    public async Task ReplaceKeepsThePlacementAndChangesTheAsset()
    {
        var document = Drawing("1000,2000");
        BlockInsertionService.Insert(document, await Asset("desk-1200"));
        // This point is queued for Replace, yet the reference keeps its original insertion point
        // 1000,2000, as the assertion below shows.
        Answer(document, "1600,2000");

        var result = BlockEditService.Replace(document, await Asset("window-1200"));
        Assert.True(result.Succeeded, result.Message);
        Assert.Equal(("window-1200", "1.0.0", new Point3d(1000, 2000, 0)), Assert.Single(Placed(document)));
    }

    [Fact]
    public async Task UpdateShowsTheImpactThenReplacesOlderPlacements()
    {
        var desk = await Asset("desk-1200");
        var document = Drawing();
        BlockInsertionService.InsertManyAt(document, desk, 2);
        // The same desk with a newer version makes the two placed 1.0.0 references out of date.
        AssetDefinition[] catalog = [desk with { Version = "1.1.0" }];

        var impact = BlockUpdateService.Preview(document, catalog);
        // Both copies share one block definition, so the preview finds two instances but only one
        // definition.
        Assert.Equal((2, 1), (impact.AffectedInstances, impact.AffectedDefinitions));
        Assert.True(BlockUpdateService.Apply(document, catalog).Succeeded);
        Assert.All(Placed(document), block => Assert.Equal("1.1.0", block.Version));
        // After Apply, every placement is at 1.1.0, so a second preview finds nothing to update.
        Assert.Equal(0, BlockUpdateService.Preview(document, catalog).AffectedInstances);
    }

    [Fact]
    public async Task PreviewIsRenderedFromTheVerifiedSource()
    {
        var desk = await Asset("desk-1200");
        // A preview cached by an earlier run is deleted first, so the result has to be rendered
        // from the source file now.
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORVARIX", "CAD", "catalog", "previews", desk.AssetId);
        if (Directory.Exists(cache)) Directory.Delete(cache, recursive: true);

        var preview = BlockPreviewService.FromVerifiedSource(desk, desk.LocalSourcePath!);
        Assert.True(preview.Succeeded, preview.Message);
        using var image = new System.Drawing.Bitmap(preview.PreviewPath!);
        // The rendered file must load as a bitmap of at least 8 by 8 pixels.
        Assert.True(image.Width >= 8 && image.Height >= 8);
    }

    [Fact]
    public async Task FillHatchesTheClosedRoomAroundThePickedPoint()
    {
        var document = Drawing();
        // Five points close a 4000 by 3000 rectangle of walls. The picked point 2000,1500 is its
        // centre.
        WallTests.Draw(document, "0,0", "4000,0", "4000,3000", "0,3000", "0,0");
        Answer(document, "2000,1500");

        var result = MaterialPatternFillService.Fill(document, await Asset("tile-300"));
        Assert.True(result.Succeeded, result.Message);
        // Filling the room gives exactly one hatch.
        Assert.Single(WallTests.ModelSpaceEntities(document).OfType<Hatch>());
    }

    [Fact]
    public async Task CatalogueDoorIsDrawnOnTheWall()
    {
        var document = Drawing();
        WallTests.Draw(document, "0,0", "6000,0");
        // Two point answers are queued for DrawDoors, and the empty line Answer appends ends its
        // prompts.
        Answer(document, "3000,70", "2000,100");

        Assert.True(SpatialDrawingService.DrawDoors(document, await Asset("door-900")).Succeeded);
        // The catalogue door must create a wall opening and also remain a placed block of that
        // asset.
        Assert.Equal(1, SpatialDrawingService.CountSpatialObjects(document.Database).DoorOpenings);
        Assert.Contains(Placed(document), block => block.AssetId == "door-900");
    }

    [Fact]
    public async Task DraggingFromThePalettePlacesTheAssetAtTheDropPoint()
    {
        var desk = await Asset("desk-1200");
        var document = Drawing("4000,3000");
        // Constructed after the last await: a control installs Windows Forms' synchronization context.
        using var palette = new CatalogPalette();
        // The palette is loaded with the single prepared asset, and its handle is created so its
        // list box exists.
        palette.LoadAssets([desk]);
        palette.CreateControl();
        var list = palette.Controls.OfType<ListBox>().Single();
        // OnMouseDown and OnMouseMove are protected on Control, so they are invoked by reflection
        // with a left-button event at the given client coordinates.
        void Raise(string name, int x, int y) => typeof(Control).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(list, [new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)]);

        Raise("OnMouseDown", 5, 5);
        // Moving 35 pixels in each direction with the button held is what the test expects the
        // palette to take as a drag and drop.
        Raise("OnMouseMove", 40, 40);

        Assert.True(palette.LastResult!.Succeeded, palette.LastResult.Message);
        // The position comes from the queued answer 4000,3000, not from the mouse coordinates.
        Assert.Equal(("desk-1200", "1.0.0", new Point3d(4000, 3000, 0)), Assert.Single(Placed(document)));
    }
}
