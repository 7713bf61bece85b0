/*
 * Covers pulling a project from the local service into a drawing, committing that drawing to the
 * local repository, and pushing the commit back. InitializeAsync points XDG_DATA_HOME at a per-run
 * temp folder before starting the ServiceFixture, and DisposeAsync undoes these steps in reverse
 * order. Pulled opens a new drawing, pulls into it, and fails the test with the result's message
 * if the pull did not succeed. Signatures sorts the wall graph signatures so comparisons do not
 * depend on the order of runs.
 */
using System.Security.Cryptography;
using Autodesk.AutoCAD.ApplicationServices;
using Dorvarix.AutoCAD.Host;
using Dorvarix.Cad.Core;

namespace Dorvarix.AutoCAD.Host.Tests;

/// <summary>
/// The project commands' jobs behind the entitlement check, each on a fresh service whose
/// proj_cafe_seongsu starts with a room of four walls and a door as revision 1.
/// </summary>
public sealed class ProjectJobTests : IAsyncLifetime
{
    /// <summary>
    /// The prefix 150 is followed by the four segments of a 4000 by 3000 rectangle, each written
    /// start&gt;end and separated by "|".
    /// </summary>
    private const string Room = "150#0,0,0>0,3000,0|0,0,0>4000,0,0|0,3000,0>4000,3000,0|4000,0,0>4000,3000,0";
    // CadLocalRepository keeps the local application data folder it first sees, so it is one per run.
    private static readonly string DataHome = Path.Combine(Path.GetTempPath(), $"dorvarix-projects-{Guid.NewGuid():N}");
    /// <summary>
    /// The caller's value is captured at construction so DisposeAsync can put it back.
    /// </summary>
    private readonly string? savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly ServiceFixture service = new();

    public Task InitializeAsync()
    {
        Directory.CreateDirectory(DataHome);
        // The variable is set before the service and its session start, so the repository sees the
        // temp folder from the start.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        return service.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        await service.DisposeAsync();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedDataHome);
        Directory.Delete(DataHome, recursive: true);
    }

    /// <summary>
    /// Single throws if the seeded project is missing or listed twice.
    /// </summary>
    private ProjectSummary Project(string projectId = "proj_cafe_seongsu") =>
        DorvarixProjectCommands.LoadProjects(service.Session).Single(project => project.ProjectId == projectId);

    private async Task<Document> Pulled(ProjectSummary project)
    {
        var document = WallTests.NewDrawing();
        var result = await DorvarixProjectCommands.PullAsync(document, service.Session, project, default);
        Assert.True(result.Succeeded, result.Message);
        return document;
    }

    private static string[] Signatures(Document document) =>
        SpatialDrawingService.CaptureIndexedWallGraphSignatures(document.Database).Values.Order().ToArray();

    [Fact]
    public async Task PullAdoptsTheSnapshotsWallsAndOpeningsAndBindsTheDrawing()
    {
        var project = Project();
        var document = await Pulled(project);

        // All four pulled walls form one run.
        Assert.Equal([Room], Signatures(document));
        // The drawing's own managed entities are left to the snapshot: one wall entity, not two.
        Assert.Equal(1, SpatialDrawingService.CountSpatialObjects(document.Database).WallEntities);
        var door = Assert.Single(SpatialDrawingService.CaptureOpsSnapshot(document, project, default).Openings);
        // The seeded door sits at x 1200 and is 900 wide.
        Assert.Equal(("door", 1200d, 900d), (door.Type, door.Position.X, door.WidthMillimetres));
        Assert.True(CadDrawingProjectBindingValidator.Validate(document, project).Succeeded);
    }

    [Fact]
    public async Task CommitIsRefusedWithoutTheProjectsBindingAndWritesFilesAndManifest()
    {
        var project = Project();
        // A fresh drawing with no binding is refused; only a fragment of the message is checked.
        Assert.Contains("연결되지 않았습니다", CadDrawingProjectBindingValidator.Validate(WallTests.NewDrawing(), project).Message);
        var document = await Pulled(project);
        // A drawing bound to one project is refused for a different project.
        Assert.Contains("다른 프로젝트", CadDrawingProjectBindingValidator.Validate(document, Project("proj_office_pangyo")).Message);

        var commit = CadLocalRepository.CreateCommit(document, project, "벽체 확인");

        // The commit's parent is the revision that was pulled, and the counts are the room's four
        // segments plus its one door.
        Assert.Equal((project.RevisionId, 4, 1), (commit.ParentRevisionId, commit.WallSegmentCount, commit.HostedOpeningCount));
        // Both digests are lowercase hex SHA-256 values of the files the commit wrote, compared
        // through Sha256 below.
        Assert.Equal(commit.ContentDigest, Sha256(CadLocalRepository.DrawingPath(commit)));
        Assert.Equal(commit.OpsSnapshotDigest, Sha256(CadLocalRepository.OpsSnapshotPath(commit)));
        // The new commit is what LatestUnpushed reports until it is pushed.
        Assert.Equal(commit, CadLocalRepository.LatestUnpushed(project.ProjectId));
    }

    [Fact]
    public async Task PushedCommitIsMarkedReportedAndPulledBackIntoANewDrawing()
    {
        var project = Project();
        var document = await Pulled(project);
        // The added wall from (2000,0) to (2000,3000) makes the signatures differ from Room.
        WallTests.Draw(document, "2000,0", "2000,3000");
        var drawn = Signatures(document);
        CadLocalRepository.CreateCommit(document, project, "칸막이 벽");

        var pushed = await DorvarixProjectCommands.PushAsync(document, service.Session, project, default);

        Assert.True(pushed.Succeeded, pushed.Message);
        Assert.Null(CadLocalRepository.LatestUnpushed(project.ProjectId));
        // A second push with nothing left unpushed does not succeed.
        Assert.False((await DorvarixProjectCommands.PushAsync(document, service.Session, project, default)).Succeeded);
        // The push is recorded as a telemetry event in the service's state folder.
        Assert.Contains("\"cad.commit.pushed\"", File.ReadAllText(Path.Combine(service.State, "telemetry.jsonl")));
        var head = Project();
        // Pushing moved the project head to ops document version 2.
        Assert.Equal(2, head.OpsDocVersion);
        Assert.NotEqual([Room], drawn);
        // Pulling the new head into a fresh drawing reproduces exactly the walls that were drawn.
        Assert.Equal(drawn, Signatures(await Pulled(head)));
    }

    private static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
}
