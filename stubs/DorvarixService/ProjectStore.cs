/*
 * Serves a project list, pushes, pulls and ops snapshots from files, with head.json naming each
 * project's newest revision and replaced through a temporary file. A push needs both files and a
 * base version, must match the SHA-256 digests sent with it, and must carry a JSON object
 * snapshot. Then, under one lock, it is accepted only when its base equals the head's ops document
 * version (0 with no head), and it is stored as that version plus one. Pull answers with the head
 * drawing and revision headers, and Snapshot serves a stored revision's snapshot by id.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DorvarixService;

internal sealed record ProjectRecord(string ProjectId, string Name, string? SpaceType, string? Status, string UpdatedAt);

/// <summary>Newest canonical revision of a project, kept as head.json in its state folder.</summary>
internal sealed record ProjectHead(string RevisionId, string RevisionLabel, string OpsRevisionId, int OpsDocVersion, DateTimeOffset CreatedAt);

/// <summary>
/// Projects listed in data/projects.json; every accepted push becomes the project's newest
/// revision under &lt;state&gt;/projects/&lt;project-id&gt;/revisions/&lt;revision-id&gt;/. A project with a
/// drawing and ops snapshot under data/projects/&lt;project-id&gt;/ starts with them as revision 1.
/// </summary>
internal sealed class ProjectStore
{
    private readonly object _gate = new();
    private readonly IReadOnlyList<ProjectRecord> _projects;
    private readonly string _root;

    public ProjectStore(string projectsFile, string stateRoot)
    {
        _projects = JsonSerializer.Deserialize<ProjectRecord[]>(
            File.ReadAllText(projectsFile), new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;
        if (_projects.FirstOrDefault(project => !Regex.IsMatch(project.ProjectId, "^proj_[a-zA-Z0-9_-]{1,64}$")) is { } unsafeProject)
            throw new InvalidDataException("project id is unsafe: " + unsafeProject.ProjectId);
        _root = Path.Combine(stateRoot, "projects");
        foreach (var project in _projects)
        {
            var seed = Path.Combine(Path.GetDirectoryName(projectsFile)!, "projects", project.ProjectId);
            if (Head(project.ProjectId) is null && File.Exists(Path.Combine(seed, "drawing.dxf")))
                Store(project.ProjectId, File.ReadAllBytes(Path.Combine(seed, "drawing.dxf")),
                    JsonNode.Parse(File.ReadAllBytes(Path.Combine(seed, "ops-snapshot.json")))!.AsObject(), 1, new Dictionary<string, string> { ["message"] = "seed" });
        }
    }

    public IEnumerable<object> List() => _projects.Select(project =>
    {
        var head = Head(project.ProjectId);
        return new
        {
            project_id = project.ProjectId,
            name = project.Name,
            space_type = project.SpaceType,
            status = project.Status,
            updated_at = head?.CreatedAt.ToString("O") ?? project.UpdatedAt,
            cad_export = new
            {
                manifest_path = head is null ? null : $"api/v1/cad/projects/{project.ProjectId}/revisions/{head.RevisionId}/ops-snapshot",
                dxf_path = head is null ? null : $"api/v1/cad/projects/{project.ProjectId}/pull",
                revision_id = head?.RevisionId,
                revision_label = head?.RevisionLabel,
                ops_revision_id = head?.OpsRevisionId,
                ops_doc_version = head?.OpsDocVersion,
                available = head is not null,
                unavailable_reason = head is null ? "cad_revision_missing" : null,
            },
        };
    }).ToArray();

    public async Task<IResult> PushAsync(string projectId, IFormCollection form)
    {
        if (!_projects.Any(project => project.ProjectId == projectId)) return Results.NotFound();
        if (form.Files["drawing"] is not { } drawingFile || form.Files["ops_snapshot"] is not { } snapshotFile
            || !int.TryParse(form["base_ops_doc_version"], NumberStyles.None, CultureInfo.InvariantCulture, out var baseVersion))
            return Results.BadRequest(new { error = "push_form_incomplete" });
        var drawing = await ReadAsync(drawingFile);
        var snapshotBytes = await ReadAsync(snapshotFile);
        if (Hex(drawing) != form["content_digest"].ToString()) return Results.UnprocessableEntity(new { error = "content_digest_mismatch" });
        if (Hex(snapshotBytes) != form["ops_snapshot_digest"].ToString()) return Results.UnprocessableEntity(new { error = "ops_snapshot_digest_mismatch" });
        if (JsonNode.Parse(snapshotBytes) is not JsonObject snapshot) return Results.UnprocessableEntity(new { error = "ops_snapshot_invalid" });
        lock (_gate)
        {
            var head = Head(projectId);
            // A push must start from the newest ops document; an older base means someone else
            // pushed in between and the drawing has to be pulled first.
            if (baseVersion != (head?.OpsDocVersion ?? 0)) return Results.Conflict(new { error = "ops_doc_version_conflict" });
            var next = Store(projectId, drawing, snapshot, baseVersion + 1, form.Keys.Where(key => form.Files[key] is null).ToDictionary(key => key, key => form[key].ToString()));
            return Results.Json(new { commit = new { id = $"cadcommit_{Guid.NewGuid():N}", status = "accepted" }, canonical_revision_id = next.RevisionId });
        }
    }

    private ProjectHead Store(string projectId, byte[] drawing, JsonObject snapshot, int version, Dictionary<string, string> commit)
    {
        var next = new ProjectHead($"cadrev_{Guid.NewGuid():N}", $"r{version}", $"opsrev_{Guid.NewGuid():N}", version, DateTimeOffset.UtcNow);
        // The stored snapshot is stamped with the revision it now belongs to, so it matches the
        // headers a pull answers with.
        snapshot["opsRevisionId"] = next.OpsRevisionId;
        snapshot["opsDocVersion"] = next.OpsDocVersion;
        var directory = RevisionDirectory(projectId, next.RevisionId);
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(Path.Combine(directory, "drawing.dxf"), drawing);
        File.WriteAllText(Path.Combine(directory, "ops-snapshot.json"), snapshot.ToJsonString());
        File.WriteAllText(Path.Combine(directory, "commit.json"), JsonSerializer.Serialize(commit));
        File.WriteAllText(HeadPath(projectId) + ".tmp", JsonSerializer.Serialize(next));
        File.Move(HeadPath(projectId) + ".tmp", HeadPath(projectId), overwrite: true);
        return next;
    }

    public IResult Pull(string projectId, HttpResponse response)
    {
        if (!_projects.Any(project => project.ProjectId == projectId) || Head(projectId) is not { } head) return Results.NotFound();
        var drawing = File.ReadAllBytes(Path.Combine(RevisionDirectory(projectId, head.RevisionId), "drawing.dxf"));
        response.Headers["Digest"] = "sha-256=" + Hex(drawing);
        response.Headers["X-DORVARIX-CAD-Revision"] = head.RevisionId;
        response.Headers["X-DORVARIX-Ops-Revision"] = head.OpsRevisionId;
        response.Headers["X-DORVARIX-Ops-Doc-Version"] = head.OpsDocVersion.ToString(CultureInfo.InvariantCulture);
        return Results.Bytes(drawing, "application/dxf");
    }

    public IResult Snapshot(string projectId, string revisionId)
    {
        if (!_projects.Any(project => project.ProjectId == projectId) || !Regex.IsMatch(revisionId, "^cadrev_[0-9a-f]{32}$")) return Results.NotFound();
        var path = Path.Combine(RevisionDirectory(projectId, revisionId), "ops-snapshot.json");
        return File.Exists(path) ? Results.Bytes(File.ReadAllBytes(path), "application/json") : Results.NotFound();
    }

    private ProjectHead? Head(string projectId) =>
        File.Exists(HeadPath(projectId)) ? JsonSerializer.Deserialize<ProjectHead>(File.ReadAllText(HeadPath(projectId))) : null;

    private string HeadPath(string projectId) => Path.Combine(_root, projectId, "head.json");
    private string RevisionDirectory(string projectId, string revisionId) => Path.Combine(_root, projectId, "revisions", revisionId);

    private static async Task<byte[]> ReadAsync(IFormFile file)
    {
        using var memory = new MemoryStream();
        await file.CopyToAsync(memory);
        return memory.ToArray();
    }

    private static string Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
