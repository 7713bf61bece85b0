using System.Diagnostics;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Dorvarix.AutoCAD.Host;
using Dorvarix.Cad.Core;

namespace Dorvarix.AutoCAD.Host.Tests;

public class CommandTests
{
    /// <summary>
    /// The leading empty line answers the first prompt with Enter. The five points then close a
    /// 6000 by 4000 rectangle back at 0,0, giving the four segments the console test expects.
    /// </summary>
    private static readonly string[] Room = ["", "0,0", "6000,0", "6000,4000", "0,4000", "0,0"];

    // The plug-in is started once, as AutoCAD loads it; drawings opened later are hooked.
    static CommandTests() => new DorvarixCadApplication().Initialize();

    /// <summary>Runs a typed session in the console stand-in, the way the README starts the plug-in.</summary>
    private static string Console(params string[] lines)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AutoCADConsole.dll"));
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Dorvarix.AutoCAD.Host.dll"));
        using var process = Process.Start(start)!;
        // All input is written at once and the stream is closed, so the console sees end of input
        // after the last command. The output is read to the end before WaitForExit, which keeps a
        // full pipe from blocking the child.
        process.StandardInput.Write(string.Join("\n", lines) + "\n");
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>Runs a command of the command class by its global name, with the answers typed after it.</summary>
    private static string Run(Document document, string command, params string[] answers)
    {
        var output = new StringWriter();
        // Unlike the catalogue tests' Answer, only one newline follows the answers, so the reader
        // is exhausted right after the last answer.
        document.Editor.Input = new StringReader(string.Join("\n", answers) + "\n");
        document.Editor.Output = output;
        // Single throws if no command method, or more than one, carries that global name.
        var method = typeof(DorvarixCadCommands).GetMethods().Single(m => m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName == command);
        // A fresh command object is created for each run, and the method is invoked inside the
        // document's command execution.
        document.ExecuteCommand(command, () => method.Invoke(new DorvarixCadCommands(), null));
        return output.ToString();
    }

    /// <summary>
    /// A handle is formatted as # followed by uppercase hex, for example 0x2A becomes "#2A". This
    /// is the form the commands are given as a selection answer.
    /// </summary>
    private static string Handle(DBObject entity) => "#" + entity.Handle.Value.ToString("X");

    /// <summary>Gives the block's definition a tag and the reference a value for it, as a title block has.</summary>
    private static void AddAttribute(Document document, BlockReference block, string tag, string value)
    {
        using var transaction = document.Database.TransactionManager.StartTransaction();
        var definition = (BlockTableRecord)transaction.GetObject(block.BlockTableRecord, OpenMode.ForWrite);
        // The definition's tag gets the placeholder "?". The delivery test checks that the
        // reference's value, not this placeholder, is exported.
        var tagText = new AttributeDefinition { Tag = tag, TextString = "?" };
        definition.AppendEntity(tagText);
        transaction.AddNewlyCreatedDBObject(tagText, true);
        var attribute = new AttributeReference { Tag = tag, TextString = value, Position = block.Position };
        ((BlockReference)transaction.GetObject(block.ObjectId, OpenMode.ForWrite)).AttributeCollection.AppendAttribute(attribute);
        // The attribute reference has to be added to the transaction after it is appended, or it
        // is never made database-resident.
        transaction.AddNewlyCreatedDBObject(attribute, true);
        transaction.Commit();
    }

    [Fact]
    public void ConsoleSessionDrawsErasesChecksAndSaves()
    {
        var drawing = Path.Combine(Path.GetTempPath(), $"dorvarix-session-{Guid.NewGuid():N}.dwg");
        // The second WALL is answered with 0 to trigger the thickness error. The door and window
        // each get the same point twice and then Enter. ERASE picks 0,2000 on the left wall, and
        // the drawing is saved to a unique temporary path.
        var output = Console([
            "DORVARIXNET-WALL", .. Room, "DORVARIXNET-WALL", "0",
            "DORVARIXNET-DOOR", "3000,0", "3000,0", "", "DORVARIXNET-WINDOW", "6000,2000", "6000,2000", "",
            "ERASE", "0,2000", "", "DORVARIXNET-SELF-CHECK", "SAVEAS", drawing]);

        // Each expected message confirms one step of the script in turn: four wall segments, the
        // zero-thickness refusal, the door, the window, and the erase that rebuilds the one
        // remaining connected run.
        Assert.Contains("연속 벽체 4개 구간을 생성했습니다.", output);
        Assert.Contains("벽체 두께는 0보다 커야 합니다.", output);
        Assert.Contains("문 1개를 벽체에 배치했습니다.", output);
        Assert.Contains("창문 1개를 벽체에 배치했습니다.", output);
        Assert.Contains("벽체 구간 1개를 삭제하고 남은 연결 성분 1개를 재구성했습니다.", output);
        // The self-check must report all six checks passed with none failed.
        Assert.Contains("DORVARIX_SELF_CHECK:6/6:failed=0", output);
        Assert.True(File.Exists(drawing));
        File.Delete(drawing);
    }

    [Fact]
    public void TemplateIsChosenFromTheCatalogue()
    {
        var document = WallTests.NewDrawing();
        // An unknown template name is refused by name before anything is drawn.
        Assert.Contains("알 수 없는 벽체 템플릿입니다: hexagon", Run(document, "DORVARIXNET-WALL-TEMPLATE", "hexagon"));
        // The empty answers keep the template's defaults, and 0,0 is the placement point.
        Assert.Contains("편집 가능한 벽체로 생성했습니다", Run(document, "DORVARIXNET-WALL-TEMPLATE", "u-top", "", "", "", "0,0"));
        // The single indexed run's signature has its segments joined by '|', so the u-top template
        // yields eight segments.
        Assert.Equal(8, SpatialDrawingService.CaptureIndexedWallGraphSignatures(document.Database).Values.Single().Split('|').Length);

        // An L whose bottom-left corner is cut away: six walls, none running back over another.
        var other = WallTests.NewDrawing();
        // The answers are 10000 and 8000, then Enter, then the base point 0,0.
        Run(other, "DORVARIXNET-WALL-TEMPLATE", "l-bottom-right", "10000", "8000", "", "0,0");
        Assert.Equal(6, SpatialDrawingService.CaptureIndexedWallGraphSignatures(other.Database).Values.Single().Split('|').Length);
    }

    [Fact]
    public void DimensionsAreCreatedAndDriveTheWall()
    {
        var document = WallTests.NewDrawing();
        WallTests.Draw(document, "0,0", "6000,0");
        // Picking 3000,0 on the wall creates one interior dimension, and the empty line ends the
        // prompt.
        Assert.Contains("내경 치수 1개를 생성했습니다.", Run(document, "DORVARIXNET-INTERIOR-DIMENSIONS", "3000,0", ""));
        var dimension = WallTests.ModelSpaceEntities(document).OfType<AlignedDimension>().Single();
        // The dimension is selected by its handle and set to 5000, which moves the wall.
        Assert.Contains("선택 치수에 맞춰 벽체를 이동했습니다.", Run(document, "DORVARIXNET-ADJUST-WALL-DIMENSION", Handle(dimension), "5000"));
        // The wall's end moves from 6000,0 to 5000,0, and its start stays at 0,0.
        Assert.Equal(["150#0,0,0>5000,0,0"], SpatialDrawingService.CaptureIndexedWallGraphSignatures(document.Database).Values);
        // The fourth xdata value must stay a short after the edit, not become another numeric
        // type.
        Assert.IsType<short>(dimension.XData!.AsArray()[3].Value);

        Run(document, "DORVARIXNET-DOOR", "2500,70", "2000,100", "");
        var clearance = WallTests.ModelSpaceEntities(document).OfType<AlignedDimension>()
            .First(item => item.XData!.AsArray()[1].Value as string == "opening-offset-dimension");
        Assert.IsType<short>(clearance.XData!.AsArray()[4].Value);
        // Setting the clearance to 1000 has to report that the opening moved with it.
        Assert.Contains("함께 이동했습니다.", Run(document, "DORVARIXNET-ADJUST-OPENING-DIMENSION", Handle(clearance), "1000"));
    }

    [Fact]
    public void ManagedBlockIsEditedMadeUniqueAndExploded()
    {
        var document = WallTests.NewDrawing();
        var asset = CadTestAssetCatalog.Seed[0];
        BlockInsertionService.InsertAt(document, asset, new Point3d(1000, 1000, 0), 0);
        BlockInsertionService.InsertAt(document, asset, new Point3d(5000, 1000, 0), 0);
        // References are read again on every call and ordered by X, so index 0 is the copy at
        // 1000,1000 and index 1 is the copy at 5000,1000.
        BlockReference Block(int index) => WallTests.ModelSpaceEntities(document).OfType<BlockReference>().OrderBy(block => block.Position.X).ElementAt(index);

        // The answers are scale 2 and rotation 90. The rotation is stored in radians, so 90
        // becomes π/2.
        Assert.Contains("블록 축척과 회전을 수정했습니다.", Run(document, "DORVARIXNET-BLOCK-EDIT", Handle(Block(0)), "2", "90"));
        Assert.Equal((2d, Math.PI / 2), (Block(0).ScaleFactors.X, Block(0).Rotation));
        // Enter keeps the scale as it is, a stretched one too.
        Block(0).ScaleFactors = new Scale3d(2, 3, 1);
        Run(document, "DORVARIXNET-BLOCK-EDIT", Handle(Block(0)), "", "");
        Assert.Equal(new Scale3d(2, 3, 1), Block(0).ScaleFactors);

        // A block tagged the older key=value way, with a typed-in attribute, keeps both.
        Block(1).XData = new ResultBuffer(
            new TypedValue(1001, "DORVARIX"), new TypedValue(1000, "asset_id=desk-1200"), new TypedValue(1000, "asset_version=1.0.0"),
            new TypedValue(1000, "category=업무"), new TypedValue(1000, "width_mm=1200"), new TypedValue(1000, "depth_mm=600"));
        AddAttribute(document, Block(1), "OWNER", "김민준");
        // Making it unique gives the reference its own block table record, separate from the other
        // copy's.
        Assert.Contains("고유 블록으로 분리했습니다.", Run(document, "DORVARIXNET-BLOCK-MAKE-UNIQUE", Handle(Block(1))));
        Assert.NotEqual(Block(0).BlockTableRecord, Block(1).BlockTableRecord);
        Assert.True(AssetMetadataCodec.TryDecode(Block(1).XData, out var metadata, out _));
        // The older tags still decode to the asset id, and the reference is now marked Detached.
        Assert.Equal(("desk-1200", true), (metadata!.AssetId, metadata.Detached));
        using (var read = document.Database.TransactionManager.StartOpenCloseTransaction())
            Assert.Equal("김민준", ((AttributeReference)read.GetObject(Block(1).AttributeCollection.Single(), OpenMode.ForRead)).TextString);
        // Exploding the unique copy leaves only the first copy as a block reference.
        Assert.Contains("일반 AutoCAD 객체로 분해했습니다.", Run(document, "DORVARIXNET-BLOCK-EXPLODE", Handle(Block(1))));
        Assert.Single(WallTests.ModelSpaceEntities(document).OfType<BlockReference>());
        // Answering Enter instead of a handle selects nothing and gets the refusal message.
        Assert.Contains("DORVARIX 관리 블록을 선택하지 않았습니다.", Run(document, "DORVARIXNET-BLOCK-EDIT", ""));
    }

    [Fact]
    public void DeliveryCopyIsFlattened()
    {
        var document = WallTests.NewDrawing();
        BlockInsertionService.InsertAt(document, CadTestAssetCatalog.Seed[0], new Point3d(1000, 1000, 0), 0);
        AddAttribute(document, WallTests.ModelSpaceEntities(document).OfType<BlockReference>().Single(), "OWNER", "김민준");
        var path = Path.Combine(Path.GetTempPath(), $"dorvarix-delivery-{Guid.NewGuid():N}.dxf");
        // Exporting explodes the single managed block and leaves no managed block in the copy.
        Assert.Contains("DORVARIX_DELIVERY_EXPORT:ok:exploded=1:remaining=0", Run(document, "DORVARIXNET-EXPORT-DELIVERY", path));
        // The delivered copy shows the typed-in value, not the definition's tag.
        using var delivered = new Database(false, true);
        // The DXF is read into a separate database that has no default drawing and no document,
        // and the log goes beside the export.
        delivered.DxfIn(path, Path.ChangeExtension(path, ".log"));
        using var read = delivered.TransactionManager.StartOpenCloseTransaction();
        // Only the DBText entities in model space of the imported copy are collected.
        var texts = ((BlockTableRecord)read.GetObject(((BlockTable)read.GetObject(delivered.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            .Cast<ObjectId>().Select(id => read.GetObject(id, OpenMode.ForRead)).OfType<DBText>().ToArray();
        Assert.Equal("김민준", Assert.Single(texts).TextString);
        // A path whose extension is neither DWG nor DXF is refused.
        Assert.Contains("외부 전달본은 DWG 또는 DXF만 지원합니다.", Run(document, "DORVARIXNET-EXPORT-DELIVERY", "delivery.txt"));
        File.Delete(path);
    }

    [Fact]
    public void ErasedWallTakesItsOpeningsAndIndexAlong()
    {
        var document = WallTests.NewDrawing();
        WallTests.Draw(document, "0,0", "6000,0");
        Run(document, "DORVARIXNET-DOOR", "3000,70", "2000,100", "");
        var output = new StringWriter();
        document.Editor.Output = output;
        // AutoCAD's erase without a picked point (a window selection) takes the whole run.
        document.ExecuteCommand("ERASE", () =>
        {
            using var transaction = document.Database.TransactionManager.StartTransaction();
            // Every managed wall entity is erased in one transaction, as a window selection would
            // erase them.
            foreach (var wall in WallTests.ModelSpaceEntities(document).Where(entity => SpatialDrawingService.TryGetManagedWallRunId(entity, out _)))
                transaction.GetObject(wall.ObjectId, OpenMode.ForWrite).Erase();
            transaction.Commit();
        });

        // The hooked drawing reports that the wall's data, its opening and its dimensions were
        // removed together.
        Assert.Contains("벽체 1개의 권위 데이터·개구부·치수를 함께 삭제했습니다.", output.ToString());
        Assert.Equal(0, SpatialDrawingService.CountIndexedWallRuns(document.Database));
        // Nothing remains in model space, so the door and its dimensions went with the wall.
        Assert.Empty(WallTests.ModelSpaceEntities(document));
    }

    [Fact]
    public void MovedDoorBlockFollowsTheWall()
    {
        var document = WallTests.NewDrawing();
        WallTests.Draw(document, "0,0", "6000,0");
        // The two door points are followed by an empty line that ends the prompt.
        document.Editor.Input = new StringReader("3000,70\n2000,100\n\n");
        // A seed asset with UsageKind set to door is drawn as a hosted door.
        SpatialDrawingService.DrawDoors(document, CadTestAssetCatalog.Seed[0] with { UsageKind = "door" });
        var block = WallTests.ModelSpaceEntities(document).OfType<BlockReference>().Single();
        var output = new StringWriter();
        document.Editor.Output = output;
        document.ExecuteCommand("MOVE", () =>
        {
            using var transaction = document.Database.TransactionManager.StartTransaction();
            ((Entity)transaction.GetObject(block.ObjectId, OpenMode.ForWrite)).TransformBy(Matrix3d.Displacement(new Vector3d(2500, 400, 0)));
            transaction.Commit();
        });

        // The hooked drawing writes a tagged message when it reacts to the move.
        Assert.Contains("[DORVARIX]", output.ToString());
        // The 400 offset off the wall is not kept: the block ends on the wall's line, y=0.
        Assert.Equal(new Point3d(4500, 0, 0), block.Position);
    }
}
