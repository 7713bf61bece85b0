/*
 * Keeps local CAD commits for each project under the user's local application data folder, one
 * directory per commit holding a DXF export, an ops snapshot JSON and a manifest.json.
 * CreateCommit captures and size-checks the snapshot, exports a filtered DXF, hashes both, and
 * writes the manifest last. LatestUnpushed and ReadAll find commits only through their manifests,
 * and MarkPushed rewrites a manifest in place with the remote identifiers. ProjectDirectory and
 * CommitDirectory check every identifier against a pattern before any path is built from it.
 */
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Dorvarix.Cad.Core;
using System.Security.Cryptography;

namespace Dorvarix.AutoCAD.Host;

internal static class CadLocalRepository
{
    /// <summary>
    /// This is the snapshot's file name inside a commit directory, and CreateCommit and
    /// OpsSnapshotPath both resolve it there.
    /// </summary>
    private const string OpsSnapshotFileName = "ops-snapshot.json";
    /// <summary>
    /// The limit is 10 MiB, measured on the serialized UTF-8 bytes.
    /// </summary>
    private const int MaxOpsSnapshotBytes = 10485760;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DORVARIX", "CAD", "repositories");
    /// <summary>
    /// Entities on this layer are compared case-insensitively and left out of the exported DXF,
    /// together with hatches.
    /// </summary>
    private const string MaterialBoundaryLayer = "DORVARIX-A-MATERIAL-BOUNDARY";

    public static CadLocalCommitSummary CreateCommit(Document document, ProjectSummary project, string message)
    {
        if (string.IsNullOrWhiteSpace(message)) throw new InvalidOperationException("커밋 메시지를 입력해 주세요.");
        // The "N" format gives 32 lowercase hex digits, which is exactly what CommitDirectory's
        // pattern accepts.
        var localCommitId = $"cadlocal_{Guid.NewGuid():N}";
        var directory = CommitDirectory(project.ProjectId, localCommitId);
        Directory.CreateDirectory(directory);
        var drawingPath = Path.Combine(directory, "drawing.dxf");
        try {
            // The same timestamp goes into the snapshot and into the commit's CreatedAt.
            var createdAt = DateTimeOffset.UtcNow;
            var opsSnapshot = SpatialDrawingService.CaptureOpsSnapshot(document, project, createdAt);
            var opsSnapshotBytes = JsonSerializer.SerializeToUtf8Bytes(opsSnapshot, JsonOptions);
            // The check runs on the exact bytes that will be written, so the file on disk never
            // exceeds the limit.
            if (opsSnapshotBytes.Length > MaxOpsSnapshotBytes) throw new InvalidOperationException("4.Ops 의미 스냅샷이 안전한 크기 제한을 초과했습니다.");
            WriteBytesAtomically(Path.Combine(directory, OpsSnapshotFileName), opsSnapshotBytes);
            // The hash is taken from the in-memory bytes, which are identical to the file just
            // written, and gives 64 lowercase hex characters.
            var opsSnapshotChecksum = Convert.ToHexString(SHA256.HashData(opsSnapshotBytes)).ToLowerInvariant();
            ExportCadCommitDxfWithoutHatches(document, drawingPath);
            // Unlike the snapshot hash, the drawing hash is read back from the exported file. A
            // null or negative OpsDocVersion becomes 0, so -3 is stored as 0.
            var commit = new CadLocalCommitSummary(localCommitId, project.ProjectId, project.RevisionId,
                message.Trim(), Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(drawingPath))).ToLowerInvariant(),
                BlockInsertionService.CountManagedInstances(document), createdAt, null, null,
                opsSnapshotChecksum, project.OpsRevisionId, Math.Max(0, project.OpsDocVersion ?? 0),
                opsSnapshot.Walls.Count, opsSnapshot.Openings.Count, opsSnapshot.Fixtures.Count);
            // The manifest is written only after both files exist, and ReadAll only sees commits
            // that have a manifest.
            WriteManifest(directory, commit);
            return commit;
        }
        catch {
            // Any failure removes the whole commit directory, so no partial commit is left behind.
            try { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
            catch { /* 원래 저장 오류를 유지한다. */ }
            throw;
        }
    }

    /// <summary>
    /// A commit is unpushed when its RemoteCommitId is null, empty or whitespace, and the newest of
    /// these by CreatedAt is returned. The result is null when there are none.
    /// </summary>
    public static CadLocalCommitSummary? LatestUnpushed(string projectId) =>
        ReadAll(projectId).Where(commit => string.IsNullOrWhiteSpace(commit.RemoteCommitId))
            .OrderByDescending(commit => commit.CreatedAt).FirstOrDefault();

    public static string DrawingPath(CadLocalCommitSummary commit) =>
        Path.Combine(CommitDirectory(commit.ProjectId, commit.LocalCommitId), "drawing.dxf");

    public static string OpsSnapshotPath(CadLocalCommitSummary commit) =>
        Path.Combine(CommitDirectory(commit.ProjectId, commit.LocalCommitId), OpsSnapshotFileName);

    public static void MarkPushed(CadLocalCommitSummary commit, string remoteCommitId, string remoteStatus)
    {
        // The with-expression builds a new record, and only the manifest is rewritten. The drawing
        // and snapshot files stay as they are.
        var updated = commit with { RemoteCommitId = remoteCommitId, RemoteStatus = remoteStatus };
        WriteManifest(CommitDirectory(commit.ProjectId, commit.LocalCommitId), updated);
    }

    /// <summary>
    /// Manifests are read lazily, so the project id check in ProjectDirectory only throws once
    /// enumeration starts.
    /// </summary>
    private static IEnumerable<CadLocalCommitSummary> ReadAll(string projectId)
    {
        var directory = ProjectDirectory(projectId);
        if (!Directory.Exists(directory)) yield break;
        foreach (var manifestPath in Directory.EnumerateFiles(directory, "manifest.json", SearchOption.AllDirectories))
        {
            CadLocalCommitSummary? commit = null;
            // A manifest that fails to parse, or that parses to null, is skipped.
            try { commit = JsonSerializer.Deserialize<CadLocalCommitSummary>(File.ReadAllText(manifestPath), JsonOptions); }
            catch { /* 손상된 매니페스트 파일은 건너뛴다. */ }
            if (commit is not null) yield return commit;
        }
    }

    private static void WriteManifest(string directory, CadLocalCommitSummary commit)
    {
        var path = Path.Combine(directory, "manifest.json");
        var temp = path + ".tmp";
        // Writing to a temporary file and then moving it over the target means manifest.json is
        // only ever replaced by a fully written file.
        File.WriteAllText(temp, JsonSerializer.Serialize(commit, JsonOptions));
        File.Move(temp, path, true);
    }

    private static void WriteBytesAtomically(string path, byte[] content)
    {
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, content);
        File.Move(temp, path, true);
    }

    /// <summary>
    /// Copies the filtered model-space entities into a new database, erases hatches and
    /// boundary-layer entities again from every block record there, and exports the result as DXF.
    /// The second pass also reaches entities nested inside block definitions that Wblock brought
    /// along with the copied entities.
    /// </summary>
    private static void ExportCadCommitDxfWithoutHatches(Document document, string path)
    {
        using var documentLock = document.LockDocument();
        using var materializedDatabase = new Database(true, true);
        // The drawing units are copied so the exported DXF keeps the source document's units.
        materializedDatabase.Insunits = document.Database.Insunits;
        using (var sourceTransaction = document.Database.TransactionManager.StartOpenCloseTransaction()) {
            var sourceBlockTable = (BlockTable)sourceTransaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)sourceTransaction.GetObject(sourceBlockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            // Hatches and material boundary entities are excluded from the exported drawing.
            var ids = new ObjectIdCollection(modelSpace.Cast<ObjectId>()
                .Where(id => !id.IsNull && !id.IsErased)
                .Where(id => sourceTransaction.GetObject(id, OpenMode.ForRead, false) is Entity representedEntity
                    && representedEntity is not Hatch
                    && !string.Equals(representedEntity.Layer, MaterialBoundaryLayer, StringComparison.OrdinalIgnoreCase))
                .ToArray());
            // When every entity is filtered out, Wblock is skipped and the DXF is still written
            // from the empty database.
            if (ids.Count > 0) document.Database.Wblock(materializedDatabase, ids, Autodesk.AutoCAD.Geometry.Point3d.Origin, DuplicateRecordCloning.Ignore);
            sourceTransaction.Commit();
        }
        using (var removalTransaction = materializedDatabase.TransactionManager.StartTransaction()) {
            var materializedBlockTable = (BlockTable)removalTransaction.GetObject(materializedDatabase.BlockTableId, OpenMode.ForRead);
            foreach (var recordId in materializedBlockTable.Cast<ObjectId>())
            {
                if (removalTransaction.GetObject(recordId, OpenMode.ForRead) is not BlockTableRecord blockRecord) continue;
                // The ids are collected with ToArray before any entity is erased, so the record is
                // not changed while it is being enumerated.
                foreach (var entityId in blockRecord.Cast<ObjectId>().Where(id => !id.IsNull && !id.IsErased).ToArray())
                {
                    if (removalTransaction.GetObject(entityId, OpenMode.ForRead, false) is not Entity entity) continue;
                    // Entities are opened read-only, so UpgradeOpen is needed before Erase.
                    if (entity is Hatch || string.Equals(entity.Layer, MaterialBoundaryLayer, StringComparison.OrdinalIgnoreCase)) { entity.UpgradeOpen(); entity.Erase(); }
                }
            }
            removalTransaction.Commit();
        }
        materializedDatabase.DxfOut(path, 16, DwgVersion.AC1032);
    }

    private static string ProjectDirectory(string projectId)
    {
        // Only "proj_" followed by 1 to 64 letters, digits, underscores or hyphens is accepted.
        // This keeps the id a single directory name under Root, so "proj_../x" is rejected.
        if (!System.Text.RegularExpressions.Regex.IsMatch(projectId, "^proj_[a-zA-Z0-9_-]{1,64}$"))
            throw new InvalidOperationException("프로젝트 식별자가 안전하지 않습니다.");
        return Path.Combine(Root, projectId);
    }

    private static string CommitDirectory(string projectId, string localCommitId)
    {
        // The commit id must match the form produced by CreateCommit, so it also stays a single
        // directory name.
        if (!System.Text.RegularExpressions.Regex.IsMatch(localCommitId, "^cadlocal_[0-9a-f]{32}$"))
            throw new InvalidOperationException("로컬 커밋 식별자가 안전하지 않습니다.");
        return Path.Combine(ProjectDirectory(projectId), localCommitId);
    }
}
