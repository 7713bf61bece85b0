using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Dorvarix.Cad.Catalog;
using Dorvarix.Cad.Core;
using Dorvarix.Cad.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dorvarix.AutoCAD.Host;

internal static partial class SpatialDrawingService
{
	internal readonly record struct SpatialContractResult(bool WallOk, bool DoorOk, bool WindowOk, bool MiterOk, bool InternalCapsOk, bool JoinedWallOk, bool ContinuationOk, bool ClosedWallOk, bool BranchJoinOk, bool CrossRunMergeOk, bool TemplateOk, bool InteriorDimensionsOk, bool DimensionMoveOk, int WallEntities, int SymbolEntities)
	{
		/// <summary>
		/// Every one of the thirteen check flags must be true for success; WallEntities and
		/// SymbolEntities are reported but never affect this result.
		/// </summary>
		public bool Succeeded => WallOk && DoorOk && WindowOk && MiterOk && InternalCapsOk && JoinedWallOk && ContinuationOk && ClosedWallOk && BranchJoinOk && CrossRunMergeOk && TemplateOk && InteriorDimensionsOk && DimensionMoveOk;
	}

	internal readonly record struct WallEraseSelection(string RunId, int? SegmentIndex);

	internal readonly record struct SpatialObjectCounts(int WallEntities, int SymbolEntities, int DoorOpenings, int WindowOpenings);

	/// <summary>
	/// Record equality compares the Left and Right array references, not their points, so two paths
	/// with identical points built in separate arrays are unequal.
	/// </summary>
	/// <param name="Left">The array is stored as given, so later writes to it by the caller show
	/// through this value.</param>
	private readonly record struct OffsetPath(Point3d[] Left, Point3d[] Right);

	/// <summary>
	/// Holds the left and right edge points at the previous vertex, the current joint and the
	/// candidate cursor position; equality compares all six points by value.
	/// </summary>
	private readonly record struct PreviewTail(
		Point3d PreviousLeft,
		Point3d PreviousRight,
		Point3d JointLeft,
		Point3d JointRight,
		Point3d CandidateLeft,
		Point3d CandidateRight);
}
