/*
 * Runs the project commands: list, pull, local commit and push. Each goes through
 * DorvarixCatalogCommands.Behind with its own capability, and WithProject loads the project list,
 * asks for an id and passes on the matching summary. Pull downloads the canonical DXF and, when a
 * manifest path exists, an ops snapshot. In one transaction it imports model space into the
 * current document, adopts the snapshot's managed objects and writes a binding Xrecord. Commit and
 * push both first validate the document's binding against the chosen project. Push sends the
 * newest unpushed local commit, marks it pushed, then sends telemetry whose failure only adds a
 * note.
 */
using System.Globalization;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Dorvarix.Cad.Catalog;
using Dorvarix.Cad.Core;

namespace Dorvarix.AutoCAD.Host;

/// <summary>
/// Project commands behind the entitlement: list, pull (drawing, ops snapshot and binding),
/// commit locally and push the newest unpushed commit.
/// </summary>
public sealed class DorvarixProjectCommands
{
    /// <summary>
    /// Written as the first value of the binding Xrecord, ahead of the project and revision fields.
    /// </summary>
    private const string ImportSchema = "dorvarix.cad.project-import.v1";

    [CommandMethod("DORVARIXNET-PROJECTS")]
    public void ListProjects() => DorvarixCatalogCommands.Behind("project.read", (document, session) =>
    {
        var projects = LoadProjects(session);
        foreach (var project in projects)
            document.Editor.WriteMessage($"\n{project.ProjectId} · {project.Name} · {project.RevisionLabel ?? "-"} · {(project.Available ? "가져오기 가능" : project.UnavailableReason)}");
        return new OperationResult(true, $"프로젝트 {projects.Count}개");
    });

    [CommandMethod("DORVARIXNET-PULL")]
    public void Pull() => WithProject("project.import", (document, session, project) =>
        PullAsync(document, session, project, CancellationToken.None).GetAwaiter().GetResult());

    [CommandMethod("DORVARIXNET-COMMIT")]
    public void Commit() => WithProject("project.push", (document, _, project) =>
    {
        // The binding is checked before the message prompt, so a drawing bound elsewhere is
        // refused without asking.
        var binding = CadDrawingProjectBindingValidator.Validate(document, project);
        if (!binding.Succeeded) return binding;
        var message = document.Editor.GetString(new PromptStringOptions("\n커밋 메시지: ") { AllowSpaces = true });
        if (message.Status != PromptStatus.OK) return null;
        var commit = CadLocalRepository.CreateCommit(document, project, message.StringResult);
        return new OperationResult(true, $"로컬 커밋 {commit.LocalCommitId} · 벽 {commit.WallSegmentCount} · 개구부 {commit.HostedOpeningCount} · 집기 {commit.ManagedFreeBlockCount}");
    });

    [CommandMethod("DORVARIXNET-PUSH")]
    public void Push() => WithProject("project.push", (document, session, project) =>
        PushAsync(document, session, project, CancellationToken.None).GetAwaiter().GetResult());

    /// <summary>
    /// The access token is ensured first and then used for the project list request.
    /// </summary>
    internal static IReadOnlyList<ProjectSummary> LoadProjects(DorvarixCadSession session) =>
        session.Api.LoadProjectsAsync(session.EnsureAccessTokenAsync(CancellationToken.None).GetAwaiter().GetResult(), CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// The pulled drawing is brought into the document; with a valid snapshot of the same ops
    /// revision its managed objects are adopted from the snapshot instead of the drawing.
    /// </summary>
    internal static async Task<OperationResult> PullAsync(Document document, DorvarixCadSession session, ProjectSummary project, CancellationToken cancellationToken)
    {
        var token = await session.EnsureAccessTokenAsync(cancellationToken);
        var pulled = await session.Api.PullCanonicalCadAsync(project.ProjectId, token, cancellationToken);
        // Default outcome: with no manifest path there is no snapshot, and the pull is a plain DXF
        // import.
        CadOpsSnapshotValidation validation = new(null, "4.Ops 의미 스냅샷 경로가 없어 일반 DXF 도면으로만 가져옵니다.");
        if (!string.IsNullOrWhiteSpace(project.ManifestPath))
        {
            // The manifest is fetched with the same token; a non-success status makes
            // EnsureSuccessStatusCode throw HttpRequestException, which WithSession reports as a
            // failure.
            using var request = session.Api.CreateAuthorizedRequest(HttpMethod.Get, project.ManifestPath, token);
            using var response = await session.Http.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();
            // Web defaults read camel-case property names case-insensitively.
            validation = CadOpsSnapshotContract.ValidateForImport(
                JsonSerializer.Deserialize<CadOpsSnapshot>(await response.Content.ReadAsStringAsync(cancellationToken), new JsonSerializerOptions(JsonSerializerDefaults.Web)),
                project.ProjectId);
        }

        // The validated snapshot is checked against the pulled drawing's ops revision and document
        // version before anything is written; a missing snapshot revision is compared as an empty
        // string.
        if (validation.Snapshot is { } checkedSnapshot)
            CadCanonicalAuthority.EnsureSnapshotMatches(pulled.OpsRevisionId, pulled.OpsDocVersion, checkedSnapshot.OpsRevisionId ?? "", checkedSnapshot.OpsDocVersion);
        // The catalogue is loaded only when the catalog capability is granted and a snapshot
        // exists; all assets are then prepared concurrently, otherwise adoption gets an empty
        // list.
        var catalog = session.Refusal("catalog") is null && validation.Snapshot is not null
            ? await Task.WhenAll((await session.LoadCatalogAsync(cancellationToken)).Select(asset => session.PrepareAssetAsync(asset, cancellationToken)))
            : [];
        // A GUID in N format gives a unique temp name, so concurrent pulls do not share a file.
        var drawingPath = Path.Combine(Path.GetTempPath(), $"dorvarix-pull-{Guid.NewGuid():N}.dxf");
        try
        {
            // DxfIn reads from a file, so the downloaded bytes are written out first.
            await File.WriteAllBytesAsync(drawingPath, pulled.Content, cancellationToken);
            using var documentLock = document.LockDocument();
            // An empty database with no default drawing and no document, ready for DxfIn.
            using var pulledDatabase = new Database(false, true);
            pulledDatabase.DxfIn(drawingPath, drawingPath + ".log");
            using var transaction = document.Database.TransactionManager.StartTransaction();
            // Managed entities are skipped only when a snapshot will recreate them, so nothing is
            // imported twice.
            var imported = ImportDrawing(pulledDatabase, document.Database, transaction, skipManaged: validation.Snapshot is not null);
            var adoption = validation.Snapshot is { } snapshot
                ? SpatialDrawingService.AdoptOpsSnapshot(document.Database, transaction, snapshot, catalog)
                : null;
            // The binding is written in the same transaction, so it is stored only if the import
            // commits.
            WriteBinding(document.Database, transaction, project.ProjectId, pulled);
            transaction.Commit();
            return new OperationResult(true, adoption is null
                ? $"{project.Name} revision {pulled.RevisionId}: 도면 객체 {imported}개를 가져왔습니다 · {validation.Message}"
                : $"{project.Name} revision {pulled.RevisionId}: 도면 객체 {imported}개 · 벽 {adoption.WallSegments} · 개구부 {adoption.Openings} · 집기 {adoption.Fixtures} · 재료 {adoption.MaterialFills}" +
                  (adoption.Notes is null ? "" : $" · {adoption.Notes}"));
        }
        finally
        {
            // Both the temp drawing and its DxfIn log are removed even when the import throws.
            File.Delete(drawingPath);
            File.Delete(drawingPath + ".log");
        }
    }

    internal static async Task<OperationResult> PushAsync(Document document, DorvarixCadSession session, ProjectSummary project, CancellationToken cancellationToken)
    {
        var binding = CadDrawingProjectBindingValidator.Validate(document, project);
        if (!binding.Succeeded) return binding;
        // Each push sends a single commit: the newest one not yet pushed for this project.
        if (CadLocalRepository.LatestUnpushed(project.ProjectId) is not { } commit) return new OperationResult(false, "푸시할 로컬 커밋이 없습니다.");
        var token = await session.EnsureAccessTokenAsync(cancellationToken);
        var pushed = await session.Api.PushCadCommitAsync(project, commit, CadLocalRepository.DrawingPath(commit), CadLocalRepository.OpsSnapshotPath(commit), token, cancellationToken);
        // The commit is marked pushed before telemetry runs, so a telemetry failure cannot leave
        // it looking unpushed; a null status is stored as empty.
        CadLocalRepository.MarkPushed(commit, pushed.RemoteCommitId, pushed.Status ?? "");
        var telemetryNote = "";
        try
        {
            // Only counts and the status are sent, formatted with the invariant culture.
            await session.Telemetry.SendAsync(token, new PrivacySafeTelemetryEvent("cad.commit.pushed", DateTimeOffset.UtcNow, new Dictionary<string, string>
            {
                ["wall_segments"] = commit.WallSegmentCount.ToString(CultureInfo.InvariantCulture),
                ["hosted_openings"] = commit.HostedOpeningCount.ToString(CultureInfo.InvariantCulture),
                ["managed_blocks"] = commit.ManagedBlockCount.ToString(CultureInfo.InvariantCulture),
                ["status"] = pushed.Status ?? ""
            }), pushed.RemoteCommitId, cancellationToken);
        }
        catch (HttpRequestException)
        {
            // Only HttpRequestException is absorbed here; the push itself has already succeeded
            // and been recorded.
            telemetryNote = " · 사용 기록을 보내지 못했습니다";
        }

        return new OperationResult(true, $"푸시했습니다 · 원격 커밋 {pushed.RemoteCommitId} ({pushed.Status}) · 정본 {pushed.CanonicalRevisionId}{telemetryNote}");
    }

    private static void WithProject(string capability, Func<Document, DorvarixCadSession, ProjectSummary, OperationResult?> job) =>
        DorvarixCatalogCommands.Behind(capability, (document, session) =>
        {
            var projects = LoadProjects(session);
            // Lists every project id in the prompt; a space ends the input.
            var answer = document.Editor.GetString(new PromptStringOptions($"\n프로젝트 ID [{string.Join("/", projects.Select(project => project.ProjectId))}]: ") { AllowSpaces = false });
            if (answer.Status != PromptStatus.OK) return null;
            // The trimmed answer must equal an id exactly and case-sensitively.
            var project = projects.FirstOrDefault(item => item.ProjectId == answer.StringResult.Trim());
            return project is null ? new OperationResult(false, $"프로젝트를 찾지 못했습니다: {answer.StringResult}") : job(document, session, project);
        });

    /// <summary>Copies the pulled model space into the document; managed entities are left to the snapshot.</summary>
    private static int ImportDrawing(Database source, Database target, Transaction transaction, bool skipManaged)
    {
        // The source database is read in its own open-close transaction, separate from the
        // target's transaction.
        using var sourceTransaction = source.TransactionManager.StartOpenCloseTransaction();
        var sourceModelSpace = (BlockTableRecord)sourceTransaction.GetObject(((BlockTable)sourceTransaction.GetObject(source.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        // An object is kept unless skipManaged is on and it is an entity with xdata under a
        // registered application whose name starts with DORVARIX; for example, an entity tagged
        // DORVARIX_WALL is dropped, while one without xdata is kept.
        var ids = new ObjectIdCollection(sourceModelSpace.Cast<ObjectId>()
            .Where(id => !skipManaged || sourceTransaction.GetObject(id, OpenMode.ForRead) is not Entity { XData: not null } entity
                || entity.XData.AsArray().All(value => value.TypeCode != (short)DxfCode.ExtendedDataRegAppName || !$"{value.Value}".StartsWith("DORVARIX", StringComparison.Ordinal)))
            .ToArray());
        // With nothing to copy, cloning is skipped and zero is reported.
        if (ids.Count == 0) return 0;
        var modelSpaceId = ((BlockTable)transaction.GetObject(target.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        // Ignore keeps the target's existing records of the same name, such as layers, instead of
        // overwriting them; the returned count is the ids requested, not the dependencies cloned
        // with them.
        source.WblockCloneObjects(ids, modelSpaceId, new IdMapping(), DuplicateRecordCloning.Ignore, false);
        return ids.Count;
    }

    private static void WriteBinding(Database database, Transaction transaction, string projectId, CadPullResult pulled)
    {
        // Opened for write because SetAt adds the binding entry.
        var namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForWrite);
        // Values are positional: schema, project id, revision, ops revision, ops document version,
        // content digest, then the UTC pull time.
        var record = new Xrecord
        {
            Data = new ResultBuffer(
                new TypedValue((int)DxfCode.Text, ImportSchema),
                new TypedValue((int)DxfCode.Text, projectId),
                new TypedValue((int)DxfCode.Text, pulled.RevisionId),
                new TypedValue((int)DxfCode.Text, pulled.OpsRevisionId),
                new TypedValue((int)DxfCode.Int32, pulled.OpsDocVersion),
                new TypedValue((int)DxfCode.Text, pulled.ContentDigest),
                new TypedValue((int)DxfCode.Text, DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)))
        };
        // One entry per project; pulling the same project again replaces its binding under the
        // same key.
        namedObjects.SetAt("DORVARIX_IMPORT_" + projectId, record);
        // The new Xrecord must be registered with the transaction so it is committed with the
        // dictionary change.
        transaction.AddNewlyCreatedDBObject(record, true);
    }
}
