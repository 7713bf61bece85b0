/*
 * Finds, extends and rebuilds wall runs stored in an AutoCAD drawing database, and scales outline
 * templates to a footprint. The two finder methods each open their own open-close transaction and
 * read the indexed runs. They pick either the nearest free endpoint or the nearest point on a wall
 * segment, then return a WallContinuation that carries that run's openings. BuildPlanarWallRun
 * splits input segments wherever they cross, snaps the split points into shared graph nodes within
 * GraphTolerance, rejects disconnected graphs, and orders the edges into a single chain or into a
 * connected order. WallEndpoints and WallJunctionCount use the same tolerance-based node merging
 * on an existing run to find free ends and nodes where three or more ends meet.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Dorvarix.AutoCAD.Host;

internal static partial class SpatialDrawingService
{
    /// <summary>
    /// Picks a closed outline in the unit square, where each list repeats its first point last,
    /// then scales X by width and Y by depth from origin and keeps origin.Z. Any id not matched
    /// falls to the plain rectangle, and that includes "square". Example: "cut-top-left" with
    /// origin (10,20), width 4 and depth 2 turns unit point (0.25,1) into (11,22).
    /// </summary>
    private static IReadOnlyList<Point3d> TemplateVertices(
        string templateId,
        Point3d origin,
        double width,
        double depth)
    {
        IReadOnlyList<(double X, double Y)> unit = templateId switch
        {
            "cut-top-left" =>
            [
                (0, 0), (1, 0), (1, 1), (0.25, 1), (0, 0.75), (0, 0)
            ],
            "cut-top-right" =>
            [
                (0, 0), (1, 0), (1, 0.75), (0.75, 1), (0, 1), (0, 0)
            ],
            "cut-bottom-left" =>
            [
                (0, 0.25), (0.25, 0), (1, 0), (1, 1), (0, 1), (0, 0.25)
            ],
            "cut-bottom-right" =>
            [
                (0, 0), (0.75, 0), (1, 0.25), (1, 1), (0, 1), (0, 0)
            ],
            "l-top-left" =>
            [
                (0, 0), (1, 0), (1, 0.52), (0.48, 0.52), (0.48, 1), (0, 1), (0, 0)
            ],
            "l-top-right" =>
            [
                (0, 0), (1, 0), (1, 1), (0.52, 1), (0.52, 0.52), (0, 0.52), (0, 0)
            ],
            "l-bottom-left" =>
            [
                (0, 0), (0.48, 0), (0.48, 0.48), (1, 0.48), (1, 1), (0, 1), (0, 0)
            ],
            "l-bottom-right" =>
            [
                (0.52, 0), (1, 0), (1, 1), (0, 1), (0, 0.48), (0.52, 0.48), (0.52, 0)
            ],
            "u-top" =>
            [
                (0, 0), (1, 0), (1, 1), (0.72, 1), (0.72, 0.45), (0.28, 0.45), (0.28, 1),
                (0, 1), (0, 0)
            ],
            "u-bottom" =>
            [
                (0, 0), (0.28, 0), (0.28, 0.55), (0.72, 0.55), (0.72, 0), (1, 0), (1, 1),
                (0, 1), (0, 0)
            ],
            _ =>
            [
                (0, 0), (1, 0), (1, 1), (0, 1), (0, 0)
            ],
        };
        // "square" shares the rectangle outline but is forced equal-sided by overwriting depth
        // before scaling, so width 3 with depth 5 gives a 3 by 3 outline.
        if (templateId == "square")
        {
            depth = width;
        }

        return unit.Select(point => new Point3d(
            origin.X + point.X * width,
            origin.Y + point.Y * depth,
            origin.Z)).ToArray();
    }

    /// <summary>
    /// First tries free endpoints of every run and keeps the nearest. A match within half that
    /// run's thickness plus tolerance continues the run from that end, prepending when the endpoint
    /// is a segment start. Otherwise it takes the nearest foot point on any segment under the same
    /// limit and returns a mid-wall anchor. excludedRunId skips one run in both passes. The method
    /// returns null when nothing is close enough.
    /// </summary>
    private static WallContinuation? TryFindWallContinuation(
        Database database,
        Point3d pickedPoint,
        double tolerance,
        string? excludedRunId = null)
    {
        // Both maps compare run ids ordinally. looseSegmentGroups holds segment entities keyed by
        // run id, then by segment index.
        var runs = new Dictionary<string, WallRunInfo>(StringComparer.Ordinal);
        var looseSegmentGroups = new Dictionary<string, Dictionary<int, WallSegmentInfo>>(StringComparer.Ordinal);
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        // Indexed runs are loaded first; a later indexed entry with the same id overwrites an
        // earlier one.
        IReadOnlyList<WallRunInfo> indexedRuns = ReadIndexedWallRuns(database, transaction);
        foreach (WallRunInfo run in indexedRuns)
        {
            runs[run.RunId] = run;
        }

        // Model space is scanned only when the index yields no runs at all. If any indexed run
        // exists, loose entities in the drawing are never considered.
        if (runs.Count == 0)
        {
            var modelSpace = ModelSpace(
                database,
                transaction,
                OpenMode.ForRead);
            foreach (ObjectId objectId in modelSpace)
            {
                if (transaction.GetObject(objectId, OpenMode.ForRead) is not Entity
                    entity)
                {
                    continue;
                }

                if (TryReadWallRunEntity(entity, out WallRunInfo run))
                {
                    // TryAdd keeps the first run entity read for a given id and ignores later
                    // duplicates.
                    runs.TryAdd(run.RunId, run);
                }
                else if (TryReadWallSegment(entity, out WallSegmentInfo segment))
                {
                    // Segment entities are grouped per run id; a later segment with the same index
                    // replaces the earlier one in its group.
                    if (!looseSegmentGroups.TryGetValue(segment.RunId, out var group))
                    {
                        group = new Dictionary<int, WallSegmentInfo>();
                        looseSegmentGroups[segment.RunId] = group;
                    }

                    group[segment.SegmentIndex] = segment;
                }
            }
        }

        // A group whose id already has a run entity is dropped. The remaining groups become runs
        // whose segments are sorted by segment index.
        foreach (KeyValuePair<string, Dictionary<int, WallSegmentInfo>> group in
            looseSegmentGroups.Where(item => !runs.ContainsKey(item.Key)))
        {
            runs[group.Key] = new WallRunInfo(
                group.Key,
                group.Value.OrderBy(item => item.Key).Select(item => item.Value).ToArray(),
                false);
        }

        WallRunInfo? nearestRun = null;
        bool prepend = false;
        WallEndpoint nearestEndpoint = default;
        var nearestDistance = double.MaxValue;

        // Keeps a strict minimum, so on equal distances the first candidate seen wins. Tie results
        // therefore depend on the enumeration order of runs and endpoints.
        void ConsiderCandidate(WallRunInfo candidateRun, WallEndpoint endpoint, double distance)
        {
            if (distance >= nearestDistance)
            {
                return;
            }

            nearestRun = candidateRun;
            prepend = endpoint.AtStart;
            nearestEndpoint = endpoint;
            nearestDistance = distance;
        }

        foreach (WallRunInfo run in runs.Values)
        {
            if (run.RunId == excludedRunId)
            {
                continue;
            }

            // Only ends that WallEndpoints reports as free are candidates. A closed loop offers
            // none, so it can be reached only through the segment fallback below.
            foreach (WallEndpoint endpoint in WallEndpoints(run))
            {
                ConsiderCandidate(
                    run,
                    endpoint,
                    pickedPoint.DistanceTo(endpoint.Point));
            }
        }

        // The limit uses the thickness of the nearest run only. Example: thickness 200 and
        // tolerance 10 accept a pick up to 110 away.
        if (nearestRun is not null &&
            nearestDistance <= nearestRun.Thickness / 2d + tolerance)
        {
            // Endpoint result: the anchor flag is false, and the anchor is the endpoint itself
            // with its segment index and its distance along that segment, which is 0 at a start
            // and the segment length at an end.
            return new WallContinuation(
                nearestRun,
                prepend,
                ReadOpenings(database, transaction, nearestRun.RunId),
                false,
                nearestEndpoint.Point,
                nearestEndpoint.SegmentIndex,
                nearestEndpoint.Distance);
        }

        // The fallback runs only when no free endpoint passed the limit above.
        WallRunInfo? fallbackRun = null;
        WallSegmentInfo fallbackSegment = default;
        Point3d fallbackPoint = default;
        var fallbackDistance = double.MaxValue;
        foreach (WallRunInfo run in runs.Values)
        {
            if (run.RunId == excludedRunId)
            {
                continue;
            }

            foreach (WallSegmentInfo segment in run.Segments)
            {
                // The value from ProjectDistance is used as a distance along segment.Tangent from
                // segment.Start to get the foot point on that segment.
                var projection = ProjectDistance(segment, pickedPoint);
                Point3d point = segment.Start + segment.Tangent * projection;
                var distance = pickedPoint.DistanceTo(point);
                if (distance >= fallbackDistance)
                {
                    continue;
                }

                fallbackRun = run;
                fallbackSegment = segment;
                fallbackPoint = point;
                fallbackDistance = distance;
            }
        }

        // Uses the same half-thickness-plus-tolerance limit, measured against the run that owns
        // the closest foot point.
        if (fallbackRun is null ||
            fallbackDistance > fallbackRun.Thickness / 2d + tolerance)
        {
            return null;
        }

        // Mid-wall result: prepend is false, the anchor flag is true, and the distance along the
        // segment is recomputed from the foot point.
        return new WallContinuation(
            fallbackRun,
            false,
            ReadOpenings(database, transaction, fallbackRun.RunId),
            true,
            fallbackPoint,
            fallbackSegment.SegmentIndex,
            ProjectDistance(fallbackSegment, fallbackPoint));
    }

    /// <summary>
    /// An anchor segment index of 0 or more means the continuation carries its own anchor point.
    /// ReadWallContinuation sets -1, so those continuations fall back to the run's first vertex
    /// when prepending and its last vertex otherwise.
    /// </summary>
    private static Point3d ContinuationPoint(WallContinuation continuation)
    {
        if (continuation.AnchorSegmentIndex >= 0)
        {
            return continuation.AnchorPoint;
        }

        return continuation.Prepend
            ? continuation.Run.Vertices[0]
            : continuation.Run.Vertices[^1];
    }

    /// <summary>
    /// Finds the first indexed wall segment crossed by the line from start to end, judged by the
    /// parameter along that line. Hits within tolerance of start are ignored so that a wall the
    /// line starts on is not picked. Only indexed runs are searched, with no model-space scan.
    /// Example: for a length of 1000 and a tolerance of 5, a hit at parameter 0.004 (4 units) is
    /// skipped, and a hit at 0.3 beats one at 0.6.
    /// </summary>
    private static WallContinuation? TryFindWallContinuationAlongSegment(
        Database database,
        Point3d start,
        Point3d end,
        double tolerance)
    {
        Vector3d direction = start.GetVectorTo(end);
        var length = direction.Length;
        // A degenerate line has no direction to test, so it returns null before any transaction is
        // opened.
        if (length <= Epsilon)
        {
            return null;
        }

        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        IReadOnlyList<WallRunInfo> runs = ReadIndexedWallRuns(database, transaction);
        if (runs.Count == 0)
        {
            return null;
        }

        WallRunInfo? resultRun = null;
        WallSegmentInfo resultSegment = default;
        Point3d resultPoint = default;
        var resultParameter = double.MaxValue;
        foreach (WallRunInfo run in runs)
        {
            foreach (WallSegmentInfo segment in run.Segments)
            {
                if (TrySegmentIntersection(
                        start,
                        end,
                        segment.Start,
                        segment.End,
                        out Point3d point,
                        out var parameter) == false ||
                    parameter * length <= tolerance ||
                    parameter >= resultParameter)
                {
                    continue;
                }

                resultRun = run;
                resultSegment = segment;
                resultPoint = point;
                resultParameter = parameter;
            }
        }

        if (resultRun is null)
        {
            return null;
        }

        return new WallContinuation(
            resultRun,
            false,
            ReadOpenings(database, transaction, resultRun.RunId),
            true,
            resultPoint,
            resultSegment.SegmentIndex,
            ProjectDistance(resultSegment, resultPoint));
    }

    /// <summary>
    /// Solves both lines with scalar Cross values. p is the fraction along a to b and q is the
    /// fraction along c to d. Both must lie in [0,1] within Epsilon. Example: a=(0,0), b=(10,0)
    /// crossed by a vertical segment at x=4 gives p=0.4 and an intersection at (4,0).
    /// </summary>
    private static bool TrySegmentIntersection(
        Point3d a,
        Point3d b,
        Point3d c,
        Point3d d,
        out Point3d intersection,
        out double parameter)
    {
        Vector3d ab = a.GetVectorTo(b);
        Vector3d cd = c.GetVectorTo(d);
        var denominator = Cross(ab, cd);
        // Parallel or degenerate input reports false with a NaN parameter.
        if (Math.Abs(denominator) <= Epsilon)
        {
            intersection = default;
            parameter = double.NaN;
            return false;
        }

        Vector3d ac = c - a;
        var p = Cross(ac, cd) / denominator;
        var q = Cross(ac, ab) / denominator;
        // On a miss, parameter still holds p, even though callers only check the return value.
        if (p < -Epsilon || p > 1 + Epsilon || q < -Epsilon || q > 1 + Epsilon)
        {
            intersection = default;
            parameter = p;
            return false;
        }

        // Clamping keeps a hit accepted within Epsilon outside the ends exactly on segment a to b.
        parameter = Math.Clamp(p, 0, 1);
        intersection = a + ab * parameter;
        return true;
    }

    /// <summary>
    /// Merges the input into one connected wall graph and returns it as a run. Zero-length segments
    /// are dropped. Every pair of segments adds split parameters, the pieces between splits become
    /// deduplicated graph edges, and the edges are then ordered. The method throws when no segments
    /// remain, when no edge survives, when the graph is disconnected, or when no edge order can be
    /// built.
    /// </summary>
    private static WallRunInfo BuildPlanarWallRun(
        string runId,
        IEnumerable<WallSegmentInfo> sourceSegments,
        double thickness)
    {
        WallSegmentInfo[] input = sourceSegments
            .Where(segment => segment.Length > Epsilon)
            .ToArray();
        if (input.Length == 0)
        {
            throw new InvalidOperationException("평면화할 벽체 구간이 없습니다.");
        }

        // Each segment starts with its own ends, 0 and 1, so unsplit segments still yield one
        // piece.
        List<double>[] parametersBySegment = input
            .Select(_ => new List<double> { 0, 1 })
            .ToArray();
        // Every unordered pair is compared once, so the work grows with the square of the segment
        // count.
        for (var left = 0; left < input.Length; left++)
        {
            for (var right = left + 1; right < input.Length; right++)
            {
                AddIntersectionSplitParameters(
                    input[left],
                    input[right],
                    parametersBySegment[left],
                    parametersBySegment[right]);
            }
        }

        var tolerance = GraphTolerance(thickness);
        var nodes = new List<Point3d>();
        var edgeNodes = new List<(int From, int To)>();
        var edgeKeys = new HashSet<(int A, int B)>();

        // Scans existing nodes linearly and returns the first one within tolerance; otherwise it
        // adds the point. A node keeps the position of the first point that created it.
        int resolveGraphNode(Point3d point)
        {
            for (var i = 0; i < nodes.Count; i++)
            {
                if (nodes[i].DistanceTo(point) <= tolerance)
                {
                    return i;
                }
            }

            nodes.Add(point);
            return nodes.Count - 1;
        }

        for (var segmentIndex = 0; segmentIndex < input.Length; segmentIndex++)
        {
            WallSegmentInfo segment = input[segmentIndex];
            Vector3d direction = segment.Start.GetVectorTo(segment.End);
            // Parameters are clamped to [0,1], deduplicated after rounding to 10 decimals, and
            // sorted. Example: {0, 1, 0.5, 0.50000000000001} becomes 0, 0.5, 1, which gives two
            // pieces.
            double[] parameters = parametersBySegment[segmentIndex]
                .Select(value => Math.Clamp(value, 0, 1))
                .DistinctBy(value => Math.Round(value, 10))
                .Order()
                .ToArray();
            for (var pair = 0; pair < parameters.Length - 1; pair++)
            {
                Point3d start = segment.Start + direction * parameters[pair];
                Point3d end = segment.Start + direction * parameters[pair + 1];
                // Pieces no longer than the tolerance are skipped, so tiny slivers between nearby
                // splits never become edges.
                if (start.DistanceTo(end) <= tolerance)
                {
                    continue;
                }

                var from = resolveGraphNode(start);
                var to = resolveGraphNode(end);
                // Both ends snapped to one node, so the piece would be a self-loop.
                if (from == to)
                {
                    continue;
                }

                (int From, int To) key = from < to
                    ? (from, to)
                    : (to, from);
                // The undirected key removes duplicates. Collinear overlapping inputs split at the
                // same points produce the shared stretch only once.
                if (!edgeKeys.Add(key))
                {
                    continue;
                }

                edgeNodes.Add((from, to));
            }
        }

        if (edgeNodes.Count == 0)
        {
            throw new InvalidOperationException("유효한 벽체 edge를 생성하지 못했습니다.");
        }

        // Each node lists the indices of its incident edges; its degree is the list length.
        List<int>[] adjacency = Enumerable
            .Range(0, nodes.Count)
            .Select(_ => new List<int>())
            .ToArray();
        for (var edgeIndex = 0; edgeIndex < edgeNodes.Count; edgeIndex++)
        {
            adjacency[edgeNodes[edgeIndex].From].Add(edgeIndex);
            adjacency[edgeNodes[edgeIndex].To].Add(edgeIndex);
        }

        // degreeNodes cannot be empty here, because at least one edge exists. The breadth-first
        // search starts from its first entry.
        int[] degreeNodes = Enumerable
            .Range(0, nodes.Count)
            .Where(nodeIndex => adjacency[nodeIndex].Count > 0)
            .ToArray();
        var connected = new HashSet<int> { degreeNodes[0] };
        var queue = new Queue<int>();
        queue.Enqueue(degreeNodes[0]);
        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            foreach (var edgeIndex in adjacency[node])
            {
                (int From, int To) edge = edgeNodes[edgeIndex];
                var next = edge.From == node ? edge.To : edge.From;
                if (connected.Add(next))
                {
                    queue.Enqueue(next);
                }
            }
        }

        // Every node that has an edge must be reachable from the first one. Otherwise the input is
        // rejected rather than split into several runs.
        if (connected.Count != degreeNodes.Length)
        {
            throw new InvalidOperationException(
                "서로 연결되지 않은 벽체 그래프는 한 번에 커밋할 수 없습니다.");
        }

        // If no node has more than two edges, the graph is a path or a loop and is walked as one
        // chain.
        var validLinearDegrees = degreeNodes.All(nodeIndex => adjacency[nodeIndex].Count <= 2);
        var ordered = new List<WallSegmentInfo>(edgeNodes.Count);
        if (validLinearDegrees)
        {
            // The chain starts at a degree-1 end. For a closed loop with no such end, it starts at
            // the From node of edge 0.
            var startNode = degreeNodes.FirstOrDefault(
                nodeIndex => adjacency[nodeIndex].Count == 1,
                edgeNodes[0].From);
            var used = new bool[edgeNodes.Count];
            var currentNode = startNode;
            while (ordered.Count < edgeNodes.Count)
            {
                // Takes the first unused edge at the current node, and each new segment runs from
                // the current node to the next, so consecutive segments share endpoints.
                var edgeIndex = adjacency[currentNode]
                    .FirstOrDefault(index => !used[index], -1);
                if (edgeIndex < 0)
                {
                    break;
                }

                used[edgeIndex] = true;
                (int From, int To) edge = edgeNodes[edgeIndex];
                var nextNode = edge.From == currentNode ? edge.To : edge.From;
                ordered.Add(new WallSegmentInfo(
                    runId,
                    ordered.Count,
                    nodes[currentNode],
                    nodes[nextNode],
                    thickness));
                currentNode = nextNode;
            }

            // If the walk stopped before using every edge, the general ordering below is used
            // instead.
            validLinearDegrees = ordered.Count == edgeNodes.Count;
        }

        // Starts with edge 0 in its stored direction. It then repeatedly takes the lowest-index
        // unused edge that touches any node already reached, oriented away from that node. Each
        // segment starts at a reached node, but consecutive segments need not share a point.
        if (!validLinearDegrees)
        {
            ordered.Clear();
            var used = new bool[edgeNodes.Count];
            var connectedNodes = new HashSet<int>();

            void appendEdge(int from, int to, int edgeIndex)
            {
                used[edgeIndex] = true;
                connectedNodes.Add(from);
                connectedNodes.Add(to);
                ordered.Add(new WallSegmentInfo(
                    runId,
                    ordered.Count,
                    nodes[from],
                    nodes[to],
                    thickness));
            }

            (int First, int Second) firstEdge = edgeNodes[0];
            appendEdge(firstEdge.First, firstEdge.Second, 0);
            while (ordered.Count < edgeNodes.Count)
            {
                var edgeIndex = Enumerable
                    .Range(0, edgeNodes.Count)
                    .FirstOrDefault(index => !used[index] &&
                        (connectedNodes.Contains(edgeNodes[index].From) ||
                            connectedNodes.Contains(edgeNodes[index].To)), -1);
                if (edgeIndex < 0)
                {
                    throw new InvalidOperationException(
                        "벽체 그래프 edge 연결 순서를 구성하지 못했습니다.");
                }

                (int EdgeFrom, int EdgeTo) edge = edgeNodes[edgeIndex];
                var from = connectedNodes.Contains(edge.EdgeFrom)
                    ? edge.EdgeFrom
                    : edge.EdgeTo;
                var to = from == edge.EdgeFrom ? edge.EdgeTo : edge.EdgeFrom;
                appendEdge(from, to, edgeIndex);
            }
        }

        // The last argument is true exactly when the general, non-chain ordering was used.
        return WallRunInfo.FromSegments(
            runId,
            ordered,
            thickness,
            validLinearDegrees == false);
    }

    /// <summary>
    /// Adds the parameters where two segments meet. Crossing segments add their intersection
    /// fractions t and u. Parallel, non-collinear segments add nothing. Collinear segments add each
    /// one's end positions projected onto the other, passed through AddParameter. Example: left
    /// (0,0)-(10,0) and right (4,0)-(14,0) give left 0.4 and 1.4 and right -0.4 and 0.6.
    /// BuildPlanarWallRun clamps these later.
    /// </summary>
    private static void AddIntersectionSplitParameters(
        WallSegmentInfo left,
        WallSegmentInfo right,
        ICollection<double> leftParameters,
        ICollection<double> rightParameters)
    {
        Vector3d iL = left.Start.GetVectorTo(left.End);
        Vector3d iR = right.Start.GetVectorTo(right.End);
        Vector3d delta = right.Start - left.Start;
        var denominator = Cross(iL, iR);
        if (Math.Abs(denominator) > Epsilon)
        {
            var t = Cross(delta, iR) / denominator;
            var u = Cross(delta, iL) / denominator;
            // A fixed 1e-9 slack lets intersections exactly at segment ends count despite
            // rounding.
            if (t >= -1e-9 && t <= 1 + 1e-9 && u >= -1e-9 && u <= 1 + 1e-9)
            {
                leftParameters.Add(Math.Clamp(t, 0, 1));
                rightParameters.Add(Math.Clamp(u, 0, 1));
            }

            return;
        }

        // Parallel lines that are offset from each other never touch.
        if (Math.Abs(Cross(delta, iL)) > Epsilon)
        {
            return;
        }

        var leftLengthSquared = iL.DotProduct(iL);
        var rightLengthSquared = iR.DotProduct(iR);
        // A zero-length direction would divide by zero in the projections below.
        if (leftLengthSquared <= Epsilon || rightLengthSquared <= Epsilon)
        {
            return;
        }

        AddParameter(
            leftParameters,
            left.Start.GetVectorTo(right.Start).DotProduct(iL) / leftLengthSquared);
        AddParameter(
            leftParameters,
            left.Start.GetVectorTo(right.End).DotProduct(iL) / leftLengthSquared);
        AddParameter(
            rightParameters,
            right.Start.GetVectorTo(left.Start).DotProduct(iR) / rightLengthSquared);
        AddParameter(
            rightParameters,
            right.Start.GetVectorTo(left.End).DotProduct(iR) / rightLengthSquared);
    }

    /// <summary>
    /// Merges every segment end into nodes within GraphTolerance. Nodes referenced exactly once are
    /// free ends, each reported with its point, whether it is a segment start, its position in
    /// run.Segments, and its distance along that segment. Ends shared by two or more segments, as
    /// in a loop or a junction, are never reported.
    /// </summary>
    private static IReadOnlyList<WallEndpoint> WallEndpoints(WallRunInfo run)
    {
        var tolerance = GraphTolerance(run.Thickness);
        var nodes = new List<(Point3d Point, List<(int Segment, bool AtStart)> References)>();

        void addEndpoint(Point3d point, int segmentIndex, bool atStart)
        {
            for (var i = 0; i < nodes.Count; i++)
            {
                if (nodes[i].Point.DistanceTo(point) > tolerance)
                {
                    continue;
                }

                nodes[i].References.Add((segmentIndex, atStart));
                return;
            }

            nodes.Add((point, [(segmentIndex, atStart)]));
        }

        for (var index = 0; index < run.Segments.Count; index++)
        {
            addEndpoint(run.Segments[index].Start, index, true);
            addEndpoint(run.Segments[index].End, index, false);
        }

        return nodes
            .Where(node => node.References.Count == 1)
            .Select(node =>
            {
                (var segmentIndex, var atStart) = node.References[0];
                return new WallEndpoint(
                    node.Point,
                    atStart,
                    segmentIndex,
                    atStart
                        ? 0
                        : run.Segments[segmentIndex].Length);
            })
            .ToArray();
    }

    /// <summary>
    /// Counts merged nodes where three or more segment ends meet. Only ends are counted, so a
    /// segment end touching the middle of another segment adds nothing.
    /// </summary>
    private static int WallJunctionCount(WallRunInfo run)
    {
        var tolerance = GraphTolerance(run.Thickness);
        var nodes = new List<(Point3d Point, int Count)>();

        void add(Point3d point)
        {
            for (var i = 0; i < nodes.Count; i++)
            {
                if (nodes[i].Point.DistanceTo(point) > tolerance)
                {
                    continue;
                }

                nodes[i] = (nodes[i].Point, nodes[i].Count + 1);
                return;
            }

            nodes.Add((point, 1));
        }

        foreach (WallSegmentInfo segment in run.Segments)
        {
            add(segment.Start);
            add(segment.End);
        }

        return nodes.Count(node => node.Count >= 3);
    }

    /// <summary>
    /// Grows with the absolute thickness times Epsilon and never falls below 0.000001, so zero or
    /// negative thickness still merges near-coincident points.
    /// </summary>
    private static double GraphTolerance(double thickness)
    {
        return Math.Max(0.000001, Math.Abs(thickness) * Epsilon);
    }

    /// <summary>
    /// Reads a run by id together with its openings and sets no anchor: default point, index -1 and
    /// distance 0. ContinuationPoint therefore uses the run's first or last vertex.
    /// </summary>
    private static WallContinuation ReadWallContinuation(
        Database database,
        string runId,
        bool prepend)
    {
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        return new WallContinuation(
            ReadWallRun(database, transaction, runId),
            prepend,
            ReadOpenings(database, transaction, runId),
            false,
            default,
            -1,
            0);
    }

    /// <summary>
    /// A path of fewer than two points is a no-op. Otherwise the extension is committed to the
    /// continued run at the run's own thickness, with null as the third argument.
    /// </summary>
    private static void ExtendWallRun(
        Autodesk.AutoCAD.ApplicationServices.Document document,
        WallContinuation continuation,
        IReadOnlyList<Point3d> extension)
    {
        if (extension.Count < 2)
        {
            return;
        }

        CommitWallPath(
            document,
            continuation,
            null,
            extension,
            continuation.Run.Thickness);
    }
}
