namespace Dorvarix.Cad.Core;

/// <summary>
/// Represents a signed asset entry in the official asset catalog.
/// </summary>
/// <param name="AssetId">Identifier of the asset within the catalog.</param>
/// <param name="DefinitionId">CAD definition identifier produced by the converter.</param>
/// <param name="DisplayName">Human-readable name.</param>
/// <param name="Category">Catalog category used by the editor.</param>
/// <param name="WidthMillimetres">Native width in millimetres.</param>
/// <param name="DepthMillimetres">Native depth in millimetres.</param>
/// <param name="Version">Asset version string.</param>
/// <param name="PackagePath">Relative path to the package file.</param>
/// <param name="PackageDigest">Content digest for integrity verification.</param>
/// <param name="SourceEntry">Entry name within the source package.</param>
/// <param name="LocalSourcePath">Absolute path on the local filesystem to the asset source.</param>
/// <param name="UsageKind">Intended usage category for this asset.</param>
/// <param name="HostAxis">The principal axis along which this asset is hosted or oriented.</param>
/// <param name="InsertionAnchor">The named location within the asset used for insertion positioning.</param>
/// <param name="SourceUnits">Unit system used by the source provider geometry.</param>
/// <param name="NominalOpeningWidthMillimetres">Nominal width of the opening this asset fits into, if any.</param>
/// <param name="FlipPolicy">Policy governing whether this asset may be mirrored during placement.</param>
/// <param name="HostMode">Controls whether the asset is placed standalone or attached to a host wall/floor.</param>
/// <param name="HostAnchor">Explicit host anchor contract, if any.</param>
/// <param name="AnchorPolicy">Policy governing how the insertion anchor is interpreted during placement.</param>
/// <param name="PreviewUrl">URL to the preview image for this asset.</param>
/// <param name="PreviewDigest">Content digest for the preview image.</param>
/// <param name="LocalPreviewPath">Absolute path on the local filesystem to the preview image.</param>
/// <param name="SourceKind">How to resolve the asset source: a native dynamic block reference
/// (<c>dynamic_block_reference</c> / <c>dynamic-block-reference</c> / <c>dynamic_block</c> / <c>dynamic</c>),
/// modelspace geometry (<c>modelspace_geometry</c> / <c>model-space-geometry</c> / <c>static</c>), or
/// <c>auto</c> when resolution depends on <paramref name="DynamicBlock"/>.</param>
/// <param name="DynamicBlock">Strongly typed flag from the schema-v3 asset manifest.</param>
public sealed record AssetDefinition(
    string AssetId,
    string DefinitionId,
    string DisplayName,
    string Category,
    double WidthMillimetres,
    double DepthMillimetres,
    string Version,
    string? PackagePath = null,
    string? PackageDigest = null,
    string? SourceEntry = null,
    string? LocalSourcePath = null,
    string? UsageKind = null,
    string HostAxis = "x",
    string InsertionAnchor = "center",
    string SourceUnits = "millimetres",
    double? NominalOpeningWidthMillimetres = null,
    string? FlipPolicy = "xy",
    string HostMode = "auto",
    AssetHostAnchor? HostAnchor = null,
    string AnchorPolicy = "auto",
    string? PreviewUrl = null,
    string? PreviewDigest = null,
    string? LocalPreviewPath = null,
    string? SourceKind = "auto",
    bool? DynamicBlock = null)
{
    /// <summary>
    /// Gets the normalized usage kind, inferring it from the category string when not explicitly specified.
    /// </summary>
    public string EffectiveUsageKind => UsageKind?.Trim().ToLowerInvariant() switch
    {
        "door" => "door",
        "window" => "window",
        "material" => "material",
        "plant" => "plant",
        _ when Category.Contains("door", StringComparison.OrdinalIgnoreCase) => "door",
        _ when Category.Contains("window", StringComparison.OrdinalIgnoreCase) => "window",
        _ when Category.StartsWith("material.pattern", StringComparison.OrdinalIgnoreCase) => "material",
        _ when Category.StartsWith("landscape.plant", StringComparison.OrdinalIgnoreCase) => "plant",
        _ => "generic"
    };

    /// <summary>
    /// Repeatable texture/material patterns are hatch fill data, not model geometry.
    /// </summary>
    public bool IsMaterialPattern =>
        Category.Equals("material.pattern", StringComparison.OrdinalIgnoreCase)
        || Category.StartsWith("material.pattern.", StringComparison.OrdinalIgnoreCase)
        || string.Equals(UsageKind, "semantic_fill", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gets the opening width used when this asset is hosted inside a wall: the explicit nominal opening width,
    /// or the native width.
    /// </summary>
    public double EffectiveOpeningWidthMillimetres =>
        NominalOpeningWidthMillimetres is > 0 ? NominalOpeningWidthMillimetres.Value : WidthMillimetres;

    /// <summary>
    /// Gets the normalized host mode: "wall_opening", "wall_attached", or "free", inferred from the usage kind and category when set to "auto".
    /// </summary>
    public string EffectiveHostMode
    {
        get
        {
            // HostMode is trimmed and lower-cased, so " Wall_Opening " still matches. Any
            // unrecognised value, including the default "auto", is inferred instead. Doors and
            // windows are included whether they came from UsageKind or from the category text, as
            // is any category mentioning "opening".
            return HostMode.Trim().ToLowerInvariant() switch
            {
                "wall_opening" => "wall_opening",
                "wall_attached" => "wall_attached",
                "free" => "free",
                _ => EffectiveUsageKind is "door" or "window"
                        ? "wall_opening"
                        : Category.Contains("opening", StringComparison.OrdinalIgnoreCase)
                            ? "wall_opening"
                            : "free"
            };
        }
    }

    /// <summary>
    /// True when placing this asset should auto-associate it with a hosting wall — i.e. it's a native
    /// wall-opening family (an imported door, window, sliding window/sliding door, etc.), not a
    /// free-standing asset (furniture, plant, generic catalog item). Driven by <see cref="EffectiveHostMode"/>.
    /// </summary>
    public bool AutoHostsToWall => EffectiveHostMode == "wall_opening";

    /// <summary>
    /// The opening width a consumer (the placement preview and the wall opening it later cuts) should
    /// honour for a wall-opening host. Both consumers go through it, so the preview and the actually-placed
    /// opening cannot diverge. Precedence: the explicit top-level opening-span override, then the long
    /// section-style axis, then the native width. Never throws — this sits on the event/render path.
    /// </summary>
    public double EffectiveHostedOpeningWidthMillimetres
    {
        get
        {
            // The pattern is false for null, zero, negative values and NaN, so all of these fall
            // back to the derived width.
            if (NominalOpeningWidthMillimetres is > 0)
            {
                return NominalOpeningWidthMillimetres.Value;
            }

            // The depth is considered only for "section" categories, and there the longer side is
            // used. For example, width 600 and depth 2400 give 2400.
            // EffectiveOpeningWidthMillimetres never looks at depth, so the two widths can differ
            // for the same asset.
            return Category.Contains("section", StringComparison.OrdinalIgnoreCase)
                ? Math.Max(WidthMillimetres, DepthMillimetres)
                : WidthMillimetres;
        }
    }

    /// <summary>
    /// Gets the effective host axis: "y" for long section-style panels (where depth &gt; width), otherwise the declared <see cref="HostAxis"/>.
    /// </summary>
    public string EffectiveHostAxis
    {
        get
        {
            // For a section whose depth exceeds its width, the result is "y" whatever HostAxis
            // says. With equal sides the declared axis is kept. HostAxis is compared untrimmed and
            // case-insensitively, so any value other than "y" (" y", "z", empty) yields "x".
            return Category.Contains("section", StringComparison.OrdinalIgnoreCase) && DepthMillimetres > WidthMillimetres
                ? "y"
                : HostAxis.Equals("y", StringComparison.OrdinalIgnoreCase) ? "y" : "x";
        }
    }

    /// <summary>
    /// The rotation (radians, counter-clockwise) by which this asset's catalog-native footprint must be
    /// rotated so it sits flush in a wall running along X (EffectiveHostTangentAngleRadians = 0) or along Y.
    /// It is the single composition point for both placement consumers — the ground preview and the
    /// committed entity — so they apply the *same* shared formula and cannot disagree about which way the
    /// panel runs.
    ///
    /// For an asset carrying a verified host anchor with a valid tangent, the angle of that tangent is used.
    /// An anchor-less asset (a catalog item) keeps the axis-based 0·90° behaviour.
    /// </summary>
    public double EffectiveHostTangentAngleRadians
    {
        get
        {
            // Atan2 takes Y first and returns a value in (-π, π]. A tangent of (0, 1) gives π/2,
            // and (-1, 0) gives π. The anchor is used only when it is both verified and has a
            // valid tangent; otherwise the result is exactly 0 or π/2.
            return HostAnchor is { Verified: true, HasValidTangent: true }
                ? Math.Atan2(HostAnchor.TangentY, HostAnchor.TangentX)
                : EffectiveHostAxis == "y" ? Math.PI / 2d : 0d;
        }
    }

    /// <summary>
    /// Normalized source kind: 'dynamic_block_reference', 'modelspace_geometry', or 'auto'.
    /// </summary>
    public string EffectiveSourceKind
    {
        get
        {
            // An explicit source keyword always wins over the DynamicBlock flag. Any other text,
            // including "auto" or none, defers to the flag, and a null flag leaves the kind as
            // "auto", so neither RequiresNativeDynamicSource nor ForbidsNativeDynamicSource is true.
            return (SourceKind ?? "").Trim().ToLowerInvariant() switch
            {
                "dynamic_block_reference" or "dynamic-block-reference" or "dynamic_block" or "dynamic" => "dynamic_block_reference",
                "modelspace_geometry" or "model-space-geometry" or "static" => "modelspace_geometry",
                _ when DynamicBlock == true => "dynamic_block_reference",
                _ when DynamicBlock == false => "modelspace_geometry",
                _ => "auto"
            };
        }
    }

    /// <summary>
    /// True when the manifest declares a native dynamic block reference source.
    /// </summary>
    public bool RequiresNativeDynamicSource => EffectiveSourceKind == "dynamic_block_reference";

    /// <summary>
    /// True when the asset is explicitly modelspace geometry for a manifest-only DWG.
    /// </summary>
    public bool ForbidsNativeDynamicSource => EffectiveSourceKind == "modelspace_geometry";

    /// <summary>
    /// Gets a value indicating whether this asset has both a preview URL and digest, making a catalog preview image available.
    /// </summary>
    public bool HasCatalogPreview =>
        !string.IsNullOrWhiteSpace(PreviewUrl) && !string.IsNullOrWhiteSpace(PreviewDigest);

    /// <summary>
    /// Single-glyph placeholder drawn on a library tile when the asset's
    /// preview PNG is missing or undecodable. The silhouette lets the user
    /// tell furniture from a wall opening from a shelf at a glance.
    /// </summary>
    public string PreviewGlyph =>
        AssetId switch
        {
            "table-4p-1200" or "clearance-1500" => "○",
            "retail-shelf-900" => "▤",
            "service-counter-1200" => "▰",
            "bench-1200" => "▬",
            _ => "▭"
        };
}
