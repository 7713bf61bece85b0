/*
 * Immutable records for an asset's host anchor point, a placed instance's metadata, and counts of
 * the instances and definitions an asset update affects.
 */
using System.Text.Json;

namespace Dorvarix.Cad.Core;

public sealed record AssetHostAnchor(double XMillimetres, double YMillimetres, double TangentX = 1, double TangentY = 0, bool Verified = false, string Method = "catalog")
{
    /// <summary>
    /// Needs finite components and a vector length above 1e-9: the default (1, 0) passes, while (0,
    /// 0) fails.
    /// </summary>
    public bool HasValidTangent => double.IsFinite(TangentX) && double.IsFinite(TangentY) && Math.Sqrt((TangentX * TangentX) + (TangentY * TangentY)) > 0.000000001;
}
public sealed record AssetInstanceMetadata(string Schema, string AssetId, string Version, string Category, double WidthMillimetres, double DepthMillimetres, bool Detached);
public sealed record AssetUpdateImpact(int AffectedInstances, int AffectedDefinitions, IReadOnlyList<string> AssetIds, string Message);
