/*
 * Declares the private record types the spatial drawing service uses to describe wall runs as
 * chains of segments, the openings hosted on those segments, and the bindings between snapshot
 * walls or openings and run segments.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Dorvarix.AutoCAD.Host;

internal static partial class SpatialDrawingService
{
    private sealed record WallRunInfo(string RunId, IReadOnlyList<WallSegmentInfo> Segments, bool IsGraph)
    {
        /// <summary>
        /// Reads the first segment, so a run with no segments throws here.
        /// </summary>
        public double Thickness => Segments[0].Thickness;

        /// <summary>
        /// Builds a new dictionary on each access, and duplicate segment indices make ToDictionary
        /// throw.
        /// </summary>
        public IReadOnlyDictionary<int, WallSegmentInfo> SegmentsByIndex =>
            Segments.ToDictionary(segment => segment.SegmentIndex);

        /// <summary>
        /// Assumes the segments form a chain: it takes the first start and then each end, so three
        /// segments give four points.
        /// </summary>
        public IReadOnlyList<Point3d> Vertices
        {
            get
            {
                var points = new List<Point3d> { Segments[0].Start };
                points.AddRange(Segments.Select(segment => segment.End));
                return points;
            }
        }

        /// <summary>
        /// A graph run is never closed; otherwise at least three segments whose last end lies
        /// within Epsilon of the first start.
        /// </summary>
        public bool IsClosed => !IsGraph && Vertices.Count >= 4 && Vertices[0].DistanceTo(Vertices[^1]) <= Epsilon;

        /// <summary>
        /// n vertices become n−1 segments numbered 0 to n−2, all with the given thickness.
        /// </summary>
        public static WallRunInfo FromVertices(string runId, IReadOnlyList<Point3d> vertices, double thickness) =>
            new(
                runId,
                Enumerable.Range(0, vertices.Count - 1)
                    .Select(index => new WallSegmentInfo(runId, index, vertices[index], vertices[index + 1], thickness))
                    .ToArray(),
                false);

        /// <summary>
        /// Renumbers the segments by position and gives each the given thickness, ignoring their
        /// own index and thickness.
        /// </summary>
        public static WallRunInfo FromSegments(string runId, IEnumerable<WallSegmentInfo> segments, double thickness, bool isGraph) =>
            new(
                runId,
                segments.Select((segment, index) => new WallSegmentInfo(runId, index, segment.Start, segment.End, thickness)).ToArray(),
                isGraph);
    }

    /// <summary>
    /// SourceAxisRotation defaults to 0 when not supplied.
    /// </summary>
    private readonly record struct OpeningInfo(
        string OpeningId,
        string RunId,
        int SegmentIndex,
        OpeningKind Kind,
        double Distance,
        double Width,
        int SwingSide,
        bool HingeAtStart,
        string AssetId,
        double SourceAxisRotation = 0);

    private readonly record struct HostedOpeningBinding(
        string OpeningId,
        string RunId,
        int SegmentIndex,
        double Distance,
        string Kind,
        double SourceAxisRotation);

    private readonly record struct HostedSegmentCandidate(
        WallSegmentInfo Segment,
        double Distance,
        double ProjectedDistance);

    private readonly record struct SnapshotWallBinding(
        CadOpsWallSegment Source,
        WallSegmentInfo Segment);

    private readonly record struct SnapshotWallHost(
        WallRunInfo Run,
        int SegmentIndex);
}
