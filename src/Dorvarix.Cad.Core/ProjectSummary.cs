namespace Dorvarix.Cad.Core;

/// <summary>
/// One project of the account with its latest CAD export; Available is false with a reason when
/// no drawing can be pulled yet.
/// </summary>
public sealed record ProjectSummary(
    string ProjectId,
    string Name,
    string? SpaceType,
    string? Status,
    DateTimeOffset UpdatedAt,
    string? ManifestPath,
    string? DxfPath,
    string? RevisionId,
    string? RevisionLabel,
    string? OpsRevisionId,
    int? OpsDocVersion,
    bool Available,
    string? UnavailableReason);

/// <summary>
/// Manifest of one local commit: the exported drawing and ops snapshot digests, the counts sent
/// with a push, and the remote id once pushed.
/// </summary>
public sealed record CadLocalCommitSummary(
    string LocalCommitId,
    string ProjectId,
    string? ParentRevisionId,
    string Message,
    string ContentDigest,
    int ManagedBlockCount,
    DateTimeOffset CreatedAt,
    string? RemoteCommitId,
    string? RemoteStatus,
    string? OpsSnapshotDigest,
    string? BaseOpsRevisionId,
    int? BaseOpsDocVersion,
    int WallSegmentCount,
    int HostedOpeningCount,
    int ManagedFreeBlockCount);
