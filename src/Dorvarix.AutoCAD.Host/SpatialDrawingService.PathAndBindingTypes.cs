/*
 * Declares immutable records that the partial SpatialDrawingService class shares for fixture and
 * snapshot bindings, positions and spans on wall runs, continuations, endpoints and commit
 * results.
 */
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Dorvarix.Cad.Core;

namespace Dorvarix.AutoCAD.Host;

internal static partial class SpatialDrawingService
{
    /// <summary>
    /// HostParam and HostOffsetMillimetres are nullable, so either can be absent; dynamic
    /// parameters stay as raw JsonElement values.
    /// </summary>
    private sealed record ImportedFixtureHostBinding(
        string ParentWallId,
        double? HostParam,
        double? HostOffsetMillimetres,
        string HostMode,
        IReadOnlyDictionary<string, JsonElement> DynamicParameters);

    /// <summary>
    /// StableIds maps integer keys to string ids for the bound run.
    /// </summary>
    private sealed record SnapshotRunBinding(
        WallRunInfo Run,
        IReadOnlyDictionary<int, string> StableIds);

    private readonly record struct WallPosition(int SegmentIndex, double Distance);

    private readonly record struct WallMaterialSpan(
        WallPosition Start,
        WallPosition End,
        bool Wrapped);

    /// <summary>
    /// Callers that omit the anchor get Branch false, a default Point3d, segment index -1 and
    /// distance 0.
    /// </summary>
    private sealed record WallContinuation(
        WallRunInfo Run,
        bool Prepend,
        IReadOnlyList<OpeningInfo> Openings,
        bool Branch = false,
        Point3d AnchorPoint = default,
        int AnchorSegmentIndex = -1,
        double AnchorDistance = 0);

    private readonly record struct WallEndpoint(Point3d Point, bool AtStart, int SegmentIndex, double Distance);

    /// <summary>
    /// As a readonly record struct, two results with equal fields compare equal.
    /// </summary>
    private readonly record struct WallCommitResult(
        string RunId,
        int SegmentCount,
        int JunctionCount,
        bool ConnectedExisting);
}
