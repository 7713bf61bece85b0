using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Dorvarix.AutoCAD.Host;

internal static partial class SpatialDrawingService
{
    /// <summary>
    /// Commits a drawn path as one wall run: it extends the start run (at its end, or at its start
    /// when Prepend), joins a T branch or the end run, and takes in every run the path crosses, so
    /// all of them become one planar run under the first run's id. Openings move onto the rebuilt
    /// run; the other runs lose their index and drawing.
    /// </summary>
    private static WallCommitResult CommitWallPath(
        Document document,
        WallContinuation? start,
        WallContinuation? end,
        IReadOnlyList<Point3d> points,
        double thickness)
    {
        var database = document.Database;
        var candidates = new List<WallRunInfo>();
        if (start is not null) candidates.Add(start.Run);
        if (end is not null) candidates.Add(end.Run);
        // Crossings are searched segment by segment before the write transaction; each search
        // starts again from the crossing just found, which it skips.
        for (var index = 0; index + 1 < points.Count; index++)
        {
            var from = points[index];
            while (TryFindWallContinuationAlongSegment(database, from, points[index + 1], GraphTolerance(thickness)) is { } crossing)
            {
                candidates.Add(crossing.Run);
                from = crossing.AnchorPoint;
            }
        }

        // Runs that carried wall dimensions get them again on the rebuilt run.
        var dimensioned = candidates.Any(run => CountWallDimensions(database, run.RunId) > 0);
        using var documentLock = document.LockDocument();
        using var transaction = database.TransactionManager.StartTransaction();
        EnsureInfrastructure(database, transaction);
        var sources = new List<WallRunInfo>();
        foreach (var candidate in candidates.Where(candidate => sources.All(source => source.RunId != candidate.RunId)))
        {
            sources.Add(TryReadIndexedWallRun(database, transaction, candidate.RunId, out var indexed) ? indexed : candidate);
        }

        var runId = sources.FirstOrDefault()?.RunId ?? Guid.NewGuid().ToString("N");
        var path = Enumerable.Range(0, points.Count - 1)
            .Select(index => new WallSegmentInfo(runId, index, points[index], points[index + 1], thickness))
            .ToArray();
        IReadOnlyList<WallSegmentInfo> startSegments = start is null ? [] : sources[0].Segments;
        IReadOnlyList<WallSegmentInfo> endSegments = end is null || end.Run.RunId == start?.Run.RunId
            ? []
            : sources.First(source => source.RunId == end.Run.RunId).Segments;
        var crossedSegments = sources
            .Where(source => source.RunId != start?.Run.RunId && source.RunId != end?.Run.RunId)
            .SelectMany(source => source.Segments);
        // The planar run starts its chain at the first open end it meets, so the input order keeps
        // the start run's direction: a path leaving the run's start is reversed and put in front.
        IEnumerable<WallSegmentInfo> input = start is { Branch: false, Prepend: true }
            ? endSegments.Concat(path.Reverse().Select(segment => segment with { Start = segment.End, End = segment.Start })).Concat(startSegments)
            : startSegments.Concat(path).Concat(endSegments);
        var run = BuildPlanarWallRun(runId, input.Concat(crossedSegments), thickness);

        var openings = sources
            .SelectMany(source => ReadOpenings(database, transaction, source.RunId)
                .Select(opening => RemapOpening(opening, source, run)))
            .ToArray();
        // Stable ids follow the segments whose geometry the commit left whole; split segments lose
        // theirs.
        var stableIds = new Dictionary<int, string>();
        var hasStableIds = false;
        foreach (var source in sources.Where(source => HasImportedWallIdIndex(database, transaction, source.RunId)))
        {
            hasStableIds = true;
            foreach (var (index, stableId) in ReadImportedWallIds(database, transaction, source.RunId))
            {
                if (index < 0 || index >= source.Segments.Count) continue;
                foreach (var segment in run.Segments.Where(segment =>
                    CanonicalWallComponentKey([segment]) == CanonicalWallComponentKey([source.Segments[index]])))
                {
                    stableIds.TryAdd(segment.SegmentIndex, stableId);
                }
            }
        }

        EraseAffectedRunArtifacts(database, transaction, sources.Select(source => source.RunId).ToHashSet(StringComparer.Ordinal));
        foreach (var source in sources.Where(source => source.RunId != runId))
        {
            RemoveWallRunIndex(database, transaction, source.RunId);
        }

        RebuildWallRun(database, transaction, run, openings);
        if (hasStableIds)
        {
            StoreImportedWallIds(database, transaction, run, stableIds);
        }
        RebuildOpeningCarriers(database, transaction, run, openings);
        if (dimensioned)
        {
            CreateInteriorDimensions(database, transaction, run);
        }
        transaction.Commit();
        return new WallCommitResult(run.RunId, run.Segments.Count, WallJunctionCount(run), sources.Count > 0);
    }

    private static string CreateWallRun(Document document, IReadOnlyList<Point3d> vertices, double thickness) =>
        CommitWallPath(document, null, null, vertices, thickness).RunId;

    /// <summary>
    /// True when the indexed run has the expected number of segments, node degrees (in any order)
    /// and openings, each opening on one of its segments.
    /// </summary>
    private static bool ValidateWallGraphTopology(
        Database database,
        string runId,
        int segmentCount,
        int[] nodeDegrees,
        int openingCount)
    {
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        if (!TryReadIndexedWallRun(database, transaction, runId, out var run) || run.Segments.Count != segmentCount)
        {
            return false;
        }

        var degrees = run.Segments
            .SelectMany(segment => new[] { segment.Start, segment.End })
            .GroupBy(PointKey, StringComparer.Ordinal)
            .Select(node => node.Count())
            .Order();
        var openings = ReadOpenings(database, transaction, runId);
        return degrees.SequenceEqual(nodeDegrees.Order())
            && openings.Count == openingCount
            && openings.All(opening => opening.SegmentIndex >= 0 && opening.SegmentIndex < run.Segments.Count);
    }

    /// <summary>Thickness and the run's segments, whatever their order and direction.</summary>
    private static string CanonicalWallGraphSignature(WallRunInfo run) =>
        run.Thickness.ToString("R", CultureInfo.InvariantCulture) + "#" + CanonicalWallComponentKey(run.Segments);

    internal static IReadOnlyList<ObjectId> FindManagedWallEntityIds(Database database, string runId)
    {
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        return ModelSpace(database, transaction, OpenMode.ForRead)
            .Cast<ObjectId>()
            .Where(id => TryGetManagedWallRunId(transaction.GetObject(id, OpenMode.ForRead), out var ownerRunId) && ownerRunId == runId)
            .ToArray();
    }

    /// <summary>
    /// Drags the next wall vertex: the fixed path's outline plus the newest segment to the cursor,
    /// and its centreline. Undo and finish are answered as keywords; Enter also finishes.
    /// </summary>
    private sealed class WallPathJig : DrawJig, IDisposable
    {
        private readonly List<Point3d> points;
        private readonly double thickness;
        private readonly OffsetPath fixedOffsets;

        public WallPathJig(List<Point3d> points, double thickness)
        {
            this.points = points;
            this.thickness = thickness;
            Candidate = points[^1];
            // The fixed path is offset once per jig, so a cursor move only offsets the tail.
            fixedOffsets = points.Count >= 2 ? BuildMiteredOffsets(points, thickness) : default;
        }

        public bool UndoRequested { get; private set; }

        public bool FinishRequested { get; private set; }

        public Point3d Candidate { get; private set; }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var options = new JigPromptPointOptions("\n다음 벽체 점 지정 [명령취소(U)/완성(F)] <완성>: ")
            {
                UserInputControls = UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted,
                BasePoint = points[^1],
                UseBasePoint = true
            };
            options.Keywords.Add("Undo");
            options.Keywords.Add("Finish");
            var result = prompts.AcquirePoint(options);
            switch (result.Status)
            {
                case PromptStatus.Keyword:
                    UndoRequested = result.StringResult == "Undo";
                    FinishRequested = !UndoRequested;
                    return SamplerStatus.OK;
                case PromptStatus.None:
                    FinishRequested = true;
                    return SamplerStatus.OK;
                case PromptStatus.OK when result.Value.DistanceTo(Candidate) <= Epsilon:
                    return SamplerStatus.NoChange;
                case PromptStatus.OK:
                    Candidate = result.Value;
                    return SamplerStatus.OK;
                default:
                    return SamplerStatus.Cancel;
            }
        }

        protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
        {
            if (Candidate.DistanceTo(points[^1]) <= Epsilon)
            {
                return true;
            }

            var tail = CalculatePreviewTail(points, fixedOffsets, Candidate, thickness);
            var left = (points.Count >= 2 ? fixedOffsets.Left[..^1].Append(tail.JointLeft) : [tail.PreviousLeft]).Append(tail.CandidateLeft);
            var right = (points.Count >= 2 ? fixedOffsets.Right[..^1].Append(tail.JointRight) : [tail.PreviousRight]).Append(tail.CandidateRight);
            draw.Geometry.Polygon(new Point3dCollection(left.Concat(right.Reverse()).ToArray()));
            draw.Geometry.WorldLine(points[^1], Candidate);
            return true;
        }

        /// <summary>The preview is only drawn through WorldDraw, so nothing is held to release.</summary>
        public void Dispose()
        {
        }
    }
}
