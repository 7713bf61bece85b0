/*
 * Converts asset instance metadata to and from AutoCAD extended-data buffers registered under
 * DORVARIX. Encode writes a fixed layout: app name at 0, schema tag at 1, id, version and category
 * at 2–4, width and depth reals at 5–6, and a detached flag string at 7. TryDecode reads that
 * layout, or an older key=value layout. It reports failures as short error codes rather than
 * exceptions. MarkDetached decodes a buffer and re-encodes it with the detached flag set.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Dorvarix.Cad.Core;

namespace Dorvarix.AutoCAD.Host;

internal static class AssetMetadataCodec
{
    public const string RegAppName = "DORVARIX";
    public const string CurrentSchema = "dorvarix.cad.asset-instance.v1";

    public static ResultBuffer Encode(AssetDefinition asset, bool detached)
    {
        return Encode(new AssetInstanceMetadata(
            CurrentSchema,
            asset.AssetId,
            asset.Version,
            asset.Category,
            asset.WidthMillimetres,
            asset.DepthMillimetres,
            detached));
    }

    /// <summary>
    /// The schema entry is always CurrentSchema, not metadata.Schema, so metadata read from the
    /// legacy layout is written back in the current format. TryDecode depends on this entry order.
    /// </summary>
    public static ResultBuffer Encode(AssetInstanceMetadata metadata) =>
        new([
            new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegAppName),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, CurrentSchema),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, metadata.AssetId),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, metadata.Version),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, metadata.Category),
            new TypedValue((int)DxfCode.ExtendedDataReal, metadata.WidthMillimetres),
            new TypedValue((int)DxfCode.ExtendedDataReal, metadata.DepthMillimetres),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, metadata.Detached ? "detached=true" : "detached=false")
        ]);

    public static bool TryDecode(ResultBuffer? buffer, out AssetInstanceMetadata? metadata, out string? error)
    {
        metadata = null;
        error = null;
        // A null buffer, or one with no entry at position 1, leaves first null, so the legacy
        // check fails and the length check reports truncation.
        var values = buffer?.AsArray();
        var first = values?.ElementAtOrDefault(1).Value?.ToString();
        // Legacy buffers carry key=value strings from position 1 onward instead of a schema tag,
        // so a leading asset_id= entry selects the legacy reader, which needs no fixed length.
        if (first?.StartsWith("asset_id=", StringComparison.Ordinal) == true)
        {
            return TryDecodeLegacy(values!, out metadata, out error);
        }

        // Only positions 0–6 are required; the detached entry at 7 may be absent, which decodes as
        // not detached.
        if (values is null || values.Length < 7)
        {
            error = "metadata_missing_or_truncated";
            return false;
        }

        if (first != CurrentSchema)
        {
            error = "metadata_schema_unsupported";
            return false;
        }

        var id = values.ElementAtOrDefault(2).Value?.ToString();
        var version = values.ElementAtOrDefault(3).Value?.ToString();
        var category = values.ElementAtOrDefault(4).Value?.ToString();
        // Whitespace-only strings count as missing, as well as null values.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(category))
        {
            error = "metadata_required_field_missing";
            return false;
        }
        try
        {
            // Numeric entries are converted with invariant culture. A value that cannot be
            // converted throws, and the catch below turns it into metadata_numeric_field_invalid.
            metadata = new AssetInstanceMetadata(
                CurrentSchema,
                id,
                version,
                category,
                Convert.ToDouble(values.ElementAtOrDefault(5).Value, System.Globalization.CultureInfo.InvariantCulture),
                Convert.ToDouble(values.ElementAtOrDefault(6).Value, System.Globalization.CultureInfo.InvariantCulture),
                values.Any(value => value.Value?.ToString() == "detached=true"));
            return true;
        }
        catch
        {
            error = "metadata_numeric_field_invalid";
            return false;
        }
    }

    private static bool TryDecodeLegacy(
        TypedValue[] values,
        out AssetInstanceMetadata? metadata,
        out string? error)
    {
        metadata = null;
        error = null;
        // Position 0 is skipped, and entries without '=' are ignored. Each remaining entry is
        // split at its first '=' only, so category=a=b gives a=b. When a key repeats, the last
        // value wins.
        var fields = values
            .Skip(1)
            .Select(value => value.Value?.ToString() ?? "")
            .Where(value => value.Contains('='))
            .Select(value => value.Split('=', 2))
            .GroupBy(parts => parts[0], StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last()[1], StringComparer.Ordinal);
        // A missing width_mm or depth_mm yields null, which TryParse rejects, so every one of the
        // five keys is required.
        if (!fields.TryGetValue("asset_id", out var id)
            || !fields.TryGetValue("asset_version", out var version)
            || !fields.TryGetValue("category", out var category)
            || !double.TryParse(fields.GetValueOrDefault("width_mm"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var width)
            || !double.TryParse(fields.GetValueOrDefault("depth_mm"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var depth))
        {
            error = "legacy_metadata_required_field_missing";
            return false;
        }

        // Legacy records carry no detached flag, so they always decode as attached under a
        // separate schema tag.
        metadata = new AssetInstanceMetadata(
            "dorvarix.cad.asset-instance.legacy-lisp",
            id,
            version,
            category,
            width,
            depth,
            false);
        return true;
    }

    public static ResultBuffer MarkDetached(ResultBuffer? buffer)
    {
        if (TryDecode(buffer, out var metadata, out _) && metadata is not null)
        {
            return Encode(metadata with { Detached = true });
        }

        // When decoding fails, a placeholder record is written with id unknown, version 0.0.0 and
        // zero sizes. It passes TryDecode: eight entries, the current schema and non-blank
        // strings, with Detached true.
        return new([
            new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegAppName),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, CurrentSchema),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, "unknown"),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, "0.0.0"),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, "unknown"),
            new TypedValue((int)DxfCode.ExtendedDataReal, 0.0),
            new TypedValue((int)DxfCode.ExtendedDataReal, 0.0),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, "detached=true")
        ]);
    }
}
