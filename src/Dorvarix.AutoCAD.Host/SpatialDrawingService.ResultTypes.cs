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
		public bool WallOk { get; init; } = WallOk;
		public bool DoorOk { get; init; } = DoorOk;
		public bool WindowOk { get; init; } = WindowOk;
		public bool MiterOk { get; init; } = MiterOk;
		public bool InternalCapsOk { get; init; } = InternalCapsOk;
		public bool JoinedWallOk { get; init; } = JoinedWallOk;
		public bool ContinuationOk { get; init; } = ContinuationOk;
		public bool ClosedWallOk { get; init; } = ClosedWallOk;
		public bool BranchJoinOk { get; init; } = BranchJoinOk;
		public bool CrossRunMergeOk { get; init; } = CrossRunMergeOk;
		public bool TemplateOk { get; init; } = TemplateOk;
		public bool InteriorDimensionsOk { get; init; } = InteriorDimensionsOk;
		public bool DimensionMoveOk { get; init; } = DimensionMoveOk;
		public int WallEntities { get; init; } = WallEntities;
		public int SymbolEntities { get; init; } = SymbolEntities;
		/// <summary>
		/// Every one of the thirteen check flags must be true for success; WallEntities and
		/// SymbolEntities are reported but never affect this result.
		/// </summary>
		public bool Succeeded => WallOk && DoorOk && WindowOk && MiterOk && InternalCapsOk && JoinedWallOk && ContinuationOk && ClosedWallOk && BranchJoinOk && CrossRunMergeOk && TemplateOk && InteriorDimensionsOk && DimensionMoveOk;
	}

	internal readonly record struct WallEraseSelection
	{
		public WallEraseSelection(string RunId, int? SegmentIndex)
		{
			this.RunId = RunId;
			this.SegmentIndex = SegmentIndex;
		}

		public string RunId { get; init; }
		public int? SegmentIndex { get; init; }

		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("WallEraseSelection");
			builder.Append(" { ");
			// PrintMembers always returns true, so a space always precedes the closing brace, e.g.
			// "WallEraseSelection { RunId = r1, SegmentIndex = 2 }".
			if (PrintMembers(builder))
			{
				builder.Append(' ');
			}
			builder.Append('}');
			return builder.ToString();
		}

		private bool PrintMembers(StringBuilder builder)
		{
			builder.Append("RunId = ");
			builder.Append(RunId);
			builder.Append(", SegmentIndex = ");
			// A null SegmentIndex prints as an empty string, giving "SegmentIndex = " with nothing
			// after it; a null RunId likewise appends nothing.
			builder.Append(SegmentIndex.ToString());
			return true;
		}
	}

	internal readonly record struct SpatialObjectCounts(int WallEntities, int SymbolEntities, int DoorOpenings, int WindowOpenings)
	{
		public int WallEntities { get; init; } = WallEntities;
		public int SymbolEntities { get; init; } = SymbolEntities;
		public int DoorOpenings { get; init; } = DoorOpenings;
		public int WindowOpenings { get; init; } = WindowOpenings;
	}

	/// <summary>
	/// Record equality compares the Left and Right array references, not their points, so two paths
	/// with identical points built in separate arrays are unequal.
	/// </summary>
	private readonly record struct OffsetPath(Point3d[] Left, Point3d[] Right)
	{
		/// <summary>
		/// The array is stored as given, so later writes to it by the caller show through this
		/// value.
		/// </summary>
		public Point3d[] Left { get; init; } = Left;
		public Point3d[] Right { get; init; } = Right;
	}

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
		Point3d CandidateRight)
	{
		public Point3d PreviousLeft { get; init; } = PreviousLeft;

		public Point3d PreviousRight { get; init; } = PreviousRight;

		public Point3d JointLeft { get; init; } = JointLeft;

		public Point3d JointRight { get; init; } = JointRight;

		public Point3d CandidateLeft { get; init; } = CandidateLeft;

		public Point3d CandidateRight { get; init; } = CandidateRight;
	}
}
