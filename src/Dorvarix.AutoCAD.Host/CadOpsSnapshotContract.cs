/*
 * Turns an incoming 4.Ops edit snapshot into a normalised copy that can be imported, or rejects it
 * with a message. ValidateForImport first checks the header (schema, project, units, coordinate
 * space), then walls, openings, fixtures and material fills, in that order. Walls are strict: any
 * bad wall rejects the whole snapshot. The other collections skip bad entries and count them, and
 * the counts become one joined warning. Identifiers are replaced through OpaqueIdentifier, and
 * numbers are rounded through Millimetres, Ratio and Scalar. Wall aliases built in the wall pass
 * are what openings and fixtures use to resolve their hosts, so the wall pass must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dorvarix.AutoCAD.Host;

internal static class CadOpsSnapshotContract
{
    /// <summary>
    /// Identifiers longer than this, or containing any character outside letters, digits and '-',
    /// '.', ':', '_', are replaced by a hash.
    /// </summary>
    private const int IdentifierMaxLength = 96;
    /// <summary>
    /// Caps how many fills are kept; the loop reads one extra entry so that an overflow is counted
    /// as skipped.
    /// </summary>
    private const int MaterialFillLimit = 5_000;
    /// <summary>
    /// Applies both to a single ring and to a fill's boundary plus all its holes combined.
    /// </summary>
    private const int MaterialRingPointLimit = 20_000;

    /// <summary>
    /// Keeps a trimmed value that already fits the identifier rules, otherwise returns prefix plus
    /// the first 24 lowercase hex characters of the SHA-256 of the trimmed text. For example,
    /// "W-01" is returned unchanged, while "wall 1" (it has a space) becomes "wall_" followed by 24
    /// hex characters. The same input always maps to the same output, so duplicates stay detectable
    /// after the mapping. Callers check for blank values first because Trim is called directly on
    /// raw.
    /// </summary>
    public static string OpaqueIdentifier(string raw, string prefix)
    {
        var value = raw.Trim();
        if (value.Length > 0
            && value.Length <= IdentifierMaxLength
            && value.All(IsSafeIdentifierCharacter))
        {
            return value;
        }

        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))
            .ToLowerInvariant();
        return $"{prefix}_{hash[..24]}";
    }

    /// <summary>
    /// Unlike OpaqueIdentifier, an unsafe or blank value is replaced by the caller's fixed fallback
    /// rather than a hash, with a length cap of 80.
    /// </summary>
    public static string SafeCatalogToken(string raw, string fallback)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return fallback;
        }

        var value = raw.Trim();
        return value.Length <= 80 && value.All(IsSafeIdentifierCharacter)
            ? value
            : fallback;
    }

    /// <summary>
    /// Each helper rounds with AwayFromZero to a fixed number of decimals and turns NaN or infinity
    /// into 0 through RoundFinite. Ratio clamps into [0, 1] before rounding, so Ratio(1.2) gives 1.
    /// </summary>
    public static double Millimetres(double value) => RoundFinite(value, 6);
    public static double Ratio(double value) => RoundFinite(Math.Clamp(value, 0d, 1d), 9);
    public static double Scalar(double value) => RoundFinite(value, 9);

    /// <summary>
    /// A null snapshot returns neither a snapshot nor a message. A rejection returns a null
    /// snapshot with a message. Success returns the sanitised snapshot with a warning text, or null
    /// when nothing was skipped.
    /// </summary>
    public static CadOpsSnapshotValidation ValidateForImport(
        CadOpsSnapshot? snapshot,
        string expectedProjectId)
    {
        if (snapshot is null)
        {
            return new CadOpsSnapshotValidation(null, null);
        }

        var warnings = new List<string>();
        // Every rejection message gets the same suffix, which says the drawing falls back to a
        // plain DXF import.
        CadOpsSnapshotValidation Invalid(string detail) => new(null, $"{detail} 일반 DXF 도면으로만 가져옵니다.");
        bool Finite(CadOpsPoint point) => double.IsFinite(point.X) && double.IsFinite(point.Y);
        CadOpsPoint Normalise(CadOpsPoint point) => new(Millimetres(point.X), Millimetres(point.Y));

        // The schema match is ordinal and case-sensitive, while units and coordinate space are
        // compared ignoring case.
        if (!string.Equals(
                snapshot.Schema,
                "dorvarix.cad.ops-snapshot.v1",
                StringComparison.Ordinal))
        {
            return Invalid("지원하지 않는 4.Ops 편집 객체 스키마입니다.");
        }

        // The project id is replaced by expectedProjectId in the result anyway, so this check only
        // guards against a mismatched snapshot.
        if (!string.Equals(snapshot.ProjectId, expectedProjectId, StringComparison.Ordinal))
        {
            return Invalid("4.Ops 편집 객체의 프로젝트 식별자가 도면 확정본과 일치하지 않습니다.");
        }

        if (!string.Equals(snapshot.Units, "mm", StringComparison.OrdinalIgnoreCase))
        {
            return Invalid("4.Ops 편집 객체 단위가 mm가 아닙니다.");
        }

        if (snapshot.CoordinateSpace is null
            || !new[] { "model", "wcs" }
                .Contains(snapshot.CoordinateSpace.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            return Invalid("4.Ops 편집 객체 좌표계가 지원 범위가 아닙니다.");
        }

        // A snapshot with no walls is rejected, because openings and fixture hosts depend on them.
        if (snapshot.Walls is not { Count: > 0 })
        {
            return Invalid("4.Ops 편집 객체에 관리 벽체가 없습니다.");
        }

        var wallIds = new HashSet<string>(StringComparer.Ordinal);
        // Keyed by hashed run id and segment index, so two walls cannot claim the same position in
        // one run.
        var wallSegments = new HashSet<(string Run, int Index)>();
        var wallThickness = new Dictionary<string, double>(StringComparer.Ordinal);
        // Maps both the raw wall id and its opaque id to the opaque id, so opening and fixture
        // references written either way resolve to the same wall.
        var wallAliases = new Dictionary<string, string>(StringComparer.Ordinal);
        var walls = new List<CadOpsWallSegment>(snapshot.Walls.Count);
        foreach (var wall in snapshot.Walls)
        {
            if (wall is null
                || string.IsNullOrWhiteSpace(wall.Id)
                || string.IsNullOrWhiteSpace(wall.RunId)
                || wall.SegmentIndex < 0
                || !Finite(wall.Start)
                || !Finite(wall.End)
                || wall.StartDistanceTo(wall.End) <= 1e-6
                || !double.IsFinite(wall.ThicknessMillimetres)
                || wall.ThicknessMillimetres <= 0d)
            {
                return Invalid("4.Ops 관리 벽체 데이터에 유효하지 않은 구간이 있습니다.");
            }

            var wallId = OpaqueIdentifier(wall.Id, "wall");
            var runId = OpaqueIdentifier(wall.RunId, "wallrun");
            if (!wallIds.Add(wallId) || !wallSegments.Add((runId, wall.SegmentIndex)))
            {
                return Invalid("4.Ops 관리 벽체 식별자 또는 구간 순서가 중복됩니다.");
            }

            // Compares the raw thickness of the current wall with the raw thickness recorded for
            // its run; one wall that differs by more than 1e-6 rejects the snapshot.
            if (wallThickness.TryGetValue(runId, out var existing)
                && Math.Abs(existing - wall.ThicknessMillimetres) > 1e-6)
            {
                return Invalid("한 4.Ops 벽체 런에 서로 다른 두께가 포함되어 있습니다.");
            }

            wallThickness[runId] = wall.ThicknessMillimetres;
            wallAliases[wall.Id] = wallId;
            wallAliases[wallId] = wallId;
            // Stores the wall with its hashed ids and rounded geometry, so later code sees only
            // the normalised values.
            walls.Add(
                wall with
                {
                    Id = wallId,
                    RunId = runId,
                    ThicknessMillimetres = Millimetres(wall.ThicknessMillimetres),
                    Start = Normalise(wall.Start),
                    End = Normalise(wall.End),
                });
        }

        var openingIds = new HashSet<string>(StringComparer.Ordinal);
        var openings = new List<CadOpsOpening>();
        var skippedOpenings = 0;
        foreach (var opening in snapshot.Openings ?? Array.Empty<CadOpsOpening>())
        {
            // An opening is dropped, not rejected, when its parent id, looked up as given with no
            // trimming, matches no known wall alias.
            if (opening is null
                || string.IsNullOrWhiteSpace(opening.Id)
                || string.IsNullOrWhiteSpace(opening.ParentWallId)
                || !Finite(opening.Position)
                || !double.IsFinite(opening.OffsetRatio)
                || !double.IsFinite(opening.WidthMillimetres)
                || opening.WidthMillimetres <= 0d
                || !wallAliases.TryGetValue(opening.ParentWallId, out var parentWallId))
            {
                skippedOpenings++;
                continue;
            }

            var id = OpaqueIdentifier(opening.Id, "opening");
            if (!openingIds.Add(id))
            {
                skippedOpenings++;
                continue;
            }

            // An explicit "window" type, or "door"/"entry", decides the kind. Any other or missing
            // type falls back to the asset id: if it contains "window" the kind is window,
            // otherwise door.
            var kind = opening.Type?.Trim().ToLowerInvariant() switch
            {
                "window" => "window",
                "door" or "entry" => "door",
                _ => opening.AssetId?.Contains("window", StringComparison.OrdinalIgnoreCase) == true
                    ? "window"
                    : "door",
            };
            openings.Add(opening with
            {
                Id = id,
                Type = kind,
                ParentWallId = parentWallId,
                OffsetRatio = Ratio(opening.OffsetRatio),
                Position = Normalise(opening.Position),
                WidthMillimetres = Millimetres(opening.WidthMillimetres),
                SwingSide = opening.SwingSide < 0 ? -1 : 1,
                AssetId = SafeCatalogToken(opening.AssetId, "unknown"),
            });
        }

        var fixtureIds = new HashSet<string>(StringComparer.Ordinal);
        var fixtures = new List<CadOpsFixture>();
        var skippedFixtures = 0;
        var skippedFixtureHosts = 0;
        foreach (var fixture in snapshot.Fixtures ?? Array.Empty<CadOpsFixture>())
        {
            if (fixture is null
                || string.IsNullOrWhiteSpace(fixture.Id)
                || string.IsNullOrWhiteSpace(fixture.AssetId)
                || !Finite(fixture.Position)
                || !double.IsFinite(fixture.RotationDegrees)
                || !double.IsFinite(fixture.ScaleX)
                || Math.Abs(fixture.ScaleX) <= 1e-9
                || !double.IsFinite(fixture.ScaleY)
                || Math.Abs(fixture.ScaleY) <= 1e-9
                || !double.IsFinite(fixture.WidthMillimetres)
                || fixture.WidthMillimetres <= 0d
                || !double.IsFinite(fixture.DepthMillimetres)
                || fixture.DepthMillimetres <= 0d)
            {
                skippedFixtures++;
                continue;
            }

            var id = OpaqueIdentifier(fixture.Id, "fixture");
            if (!fixtureIds.Add(id))
            {
                skippedFixtures++;
                continue;
            }

            // Takes the first non-blank of the four host fields in this order and trims it. A host
            // that matches no wall alias still imports the fixture, but as free placement, and
            // counts it in a separate warning.
            var host = new[]
                {
                    fixture.ParentWallId,
                    fixture.ParentWallStableId,
                    fixture.LinkedWallId,
                    fixture.HostRef,
                }
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                ?.Trim();
            var hostId = host is not null && wallAliases.TryGetValue(host, out var aliasedHost)
                ? aliasedHost
                : null;
            if (host is not null && hostId is null)
            {
                skippedFixtureHosts++;
            }

            // Host parameter and offset are kept only when a host resolved and the value is
            // finite; the parameter is clamped like any ratio.
            var finiteHostParam = hostId is not null && fixture.HostParam is { } hp && double.IsFinite(hp)
                ? (double?)Ratio(hp)
                : null;
            var finiteHostOffset = hostId is not null
                && fixture.HostOffsetMillimetres is { } ho && double.IsFinite(ho)
                ? (double?)Millimetres(ho)
                : null;
            var hostMode = hostId is null
                ? "free"
                : SafeCatalogToken(fixture.HostMode, "wall_attached");
            fixtures.Add(
                fixture with
                {
                    Id = id,
                    AssetId = SafeCatalogToken(fixture.AssetId, "fixture_generic"),
                    Category = SafeCatalogToken(fixture.Category, "fixture"),
                    Position = Normalise(fixture.Position),
                    RotationDegrees = Scalar(fixture.RotationDegrees),
                    ScaleX = Scalar(fixture.ScaleX),
                    ScaleY = Scalar(fixture.ScaleY),
                    WidthMillimetres = Millimetres(fixture.WidthMillimetres),
                    DepthMillimetres = Millimetres(fixture.DepthMillimetres),
                    ParentWallId = hostId,
                    ParentWallStableId = hostId,
                    HostRef = hostId,
                    LinkedWallId = hostId,
                    HostParam = finiteHostParam,
                    HostOffsetMillimetres = finiteHostOffset,
                    HostMode = hostMode,
                    DynamicParameters = NormaliseDynamicParameters(fixture.DynamicParameters),
                });
        }

        var fillIds = new HashSet<string>(StringComparer.Ordinal);
        var materialFills = new List<CadOpsMaterialFill>();
        var skippedFills = 0;
        // Reading one entry past the limit lets the Count check below count that entry as skipped,
        // so the warning shows that fills were cut. Entries after it are never read or counted.
        foreach (var fill in (snapshot.MaterialFills ?? Array.Empty<CadOpsMaterialFill>()).Take(MaterialFillLimit + 1))
        {
            if (materialFills.Count >= MaterialFillLimit
                || fill is null
                || string.IsNullOrWhiteSpace(fill.Id)
                || string.IsNullOrWhiteSpace(fill.AssetId)
                || string.IsNullOrWhiteSpace(fill.AssetVersion)
                || string.IsNullOrWhiteSpace(fill.Category)
                || !fill.Category.StartsWith("material.pattern", StringComparison.OrdinalIgnoreCase)
                || !double.IsFinite(fill.PatternScale)
                || fill.PatternScale <= 0d)
            {
                skippedFills++;
                continue;
            }

            var id = OpaqueIdentifier(fill.Id, "material_fill");
            var boundary = NormaliseRing(fill.Boundary);
            // A fill whose opaque id equals a kept fixture's id is skipped, as is a duplicate id
            // or a boundary NormaliseRing rejects.
            if (fixtureIds.Contains(id) || !fillIds.Add(id) || boundary is null)
            {
                skippedFills++;
                continue;
            }

            var holes = new List<IReadOnlyList<CadOpsPoint>>();
            var invalidRing = false;
            // One bad hole discards the whole fill rather than just that hole.
            foreach (var hole in fill.Holes ?? Array.Empty<IReadOnlyList<CadOpsPoint>>())
            {
                var normalised = NormaliseRing(hole);
                if (normalised is null)
                {
                    invalidRing = true;
                    break;
                }
                holes.Add(normalised);
            }

            // The combined point count of the boundary and all holes must stay within
            // MaterialRingPointLimit.
            if (invalidRing || boundary.Count + holes.Sum(hole => hole.Count) > MaterialRingPointLimit)
            {
                skippedFills++;
                continue;
            }

            materialFills.Add(
                fill with
                {
                    Id = id,
                    AssetId = SafeCatalogToken(fill.AssetId, "material_pattern"),
                    AssetVersion = SafeCatalogToken(fill.AssetVersion, "unknown"),
                    Category = SafeCatalogToken(fill.Category, "material.pattern"),
                    Boundary = boundary,
                    Holes = holes,
                    PatternScale = Scalar(fill.PatternScale),
                    LinkedZoneId = string.IsNullOrWhiteSpace(fill.LinkedZoneId)
                        ? null
                        : OpaqueIdentifier(fill.LinkedZoneId, "zone"),
                });
        }

        var sanitised = snapshot with
        {
            ProjectId = expectedProjectId,
            Units = "mm",
            CoordinateSpace = snapshot.CoordinateSpace.Trim().ToLowerInvariant(),
            Walls = walls,
            Openings = openings,
            Fixtures = fixtures,
            MaterialFills = materialFills,
        };
        if (skippedOpenings > 0)
        {
            warnings.Add($"손상되거나 호스트를 찾지 못한 개구부 {skippedOpenings}개 제외");
        }

        if (skippedFixtures > 0)
        {
            warnings.Add($"손상된 집기 {skippedFixtures}개 제외");
        }
        if (skippedFixtureHosts > 0)
        {
            warnings.Add($"호스트 벽을 찾지 못한 집기 {skippedFixtureHosts}개는 자유 배치로 반입");
        }
        if (skippedFills > 0)
        {
            warnings.Add($"손상된 재료 영역 채우기 {skippedFills}개 제외");
        }

        // Warnings are joined with " · " into one string.
        return new CadOpsSnapshotValidation(sanitised, warnings.Count == 0 ? null : string.Join(" · ", warnings));
    }

    /// <summary>
    /// Returns null when there are no entries, more than 128, more than 32,000 UTF-8 bytes once
    /// serialised, or when anything throws. Keys are cut to 128 characters, and if two keys become
    /// equal that way, ToDictionary throws and the catch returns null.
    /// </summary>
    private static IReadOnlyDictionary<string, JsonElement>? NormaliseDynamicParameters(
        IReadOnlyDictionary<string, JsonElement>? parameters)
    {
        if (parameters is null || parameters.Count == 0 || parameters.Count > 128)
        {
            return null;
        }
        try
        {
            var serialised = JsonSerializer.Serialize(parameters);
            if (Encoding.UTF8.GetByteCount(serialised) > 32_000)
            {
                return null;
            }
            return parameters.ToDictionary(
                pair => pair.Key.Length <= 128 ? pair.Key : pair.Key[..128],
                pair => pair.Value.Clone(),
                StringComparer.Ordinal);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rounds each point to millimetres, drops a point within 1e-6 of the previous kept one, and
    /// drops a closing point that repeats the first. It then rejects rings with fewer than three
    /// points or almost zero area.
    /// </summary>
    private static IReadOnlyList<CadOpsPoint>? NormaliseRing(IReadOnlyList<CadOpsPoint>? raw)
    {
        if (raw is null || raw.Count < 3 || raw.Count > MaterialRingPointLimit)
        {
            return null;
        }
        var points = new List<CadOpsPoint>(raw.Count);
        foreach (var point in raw)
        {
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
            {
                return null;
            }
            var next = new CadOpsPoint(Millimetres(point.X), Millimetres(point.Y));
            if (points.Count == 0 || Distance(points[^1], next) > 1e-6)
            {
                points.Add(next);
            }
        }
        // Lets rings arrive closed or open; (0,0),(10,0),(10,10),(0,0) becomes three points.
        if (points.Count > 1 && Distance(points[0], points[^1]) <= 1e-6)
        {
            points.RemoveAt(points.Count - 1);
        }
        if (points.Count < 3)
        {
            return null;
        }
        // Shoelace sum, equal to twice the signed area. For the triangle above, 0 + 100 + 0 = 100,
        // so the ring is kept. Collinear points sum to 0 and are rejected; winding direction is
        // not enforced because only the absolute value is tested.
        var cross = 0d;
        for (var index = 0; index < points.Count; index++)
        {
            var next = points[(index + 1) % points.Count];
            cross += points[index].X * next.Y - next.X * points[index].Y;
        }
        return Math.Abs(cross) <= 1e-6 ? null : points;
    }

    private static double Distance(CadOpsPoint left, CadOpsPoint right) =>
        Math.Sqrt(Math.Pow(left.X - right.X, 2d) + Math.Pow(left.Y - right.Y, 2d));

    /// <summary>
    /// Non-finite input becomes 0 instead of propagating NaN or infinity into rounded output.
    /// </summary>
    private static double RoundFinite(double value, int digits) =>
        double.IsFinite(value) ? Math.Round(value, digits, MidpointRounding.AwayFromZero) : 0d;

    private static bool IsSafeIdentifierCharacter(char value) =>
        char.IsAsciiLetterOrDigit(value) || value is '-' or '.' or ':' or '_';
}

/// <summary>
/// Extension helpers on wall segments; ValidateForImport calls StartDistanceTo with the segment's
/// End to get its length.
/// </summary>
internal static class CadOpsWallSegmentGeometry
{
    /// <summary>Returns the XY distance from the segment start to a point in millimetres.</summary>
    public static double StartDistanceTo(
        this CadOpsWallSegment segment,
        CadOpsPoint point)
    {
        var dx = segment.Start.X - point.X;
        var dy = segment.Start.Y - point.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
