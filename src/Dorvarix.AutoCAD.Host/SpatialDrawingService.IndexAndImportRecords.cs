/*
 * Writes and reads records in the drawing database that tie wall runs, imported walls, fixtures
 * and material-fill hatches to outside identifiers, and rebuilds a wall run's opening dimensions.
 * Wall-run and imported-wall-id records are Xrecords keyed by run id inside named dictionaries
 * under the named objects dictionary. Fixture and hatch records live in each entity's own
 * extension dictionary. Every record starts with a versioned tag string that the readers compare
 * before trusting the layout. Most readers catch exceptions and return null or an empty result, so
 * a malformed record reads as absent. All work happens inside the caller's transaction.
 */
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Dorvarix.AutoCAD.Host;

internal static partial class SpatialDrawingService
{
    /// <summary>
    /// Replaces this run's opening dimensions: first erases every model-space entity tagged as an
    /// opening dimension of this run, then adds two dimensions per opening. One runs from the
    /// segment start to the opening's near edge and the other from its far edge to the segment end,
    /// with the dimension line pushed 700 mm to one side. Openings whose segment index falls
    /// outside the run's segments are skipped silently.
    /// </summary>
    private static void CreateOpeningDimensions(
        Database database,
        Transaction transaction,
        WallRunInfo run,
        IReadOnlyList<OpeningInfo> openings)
    {
        EnsureInfrastructure(database, transaction);
        var modelSpace = ModelSpace(database, transaction, OpenMode.ForWrite);

        // The ids are copied to an array first, so erasing entities does not change model space
        // while it is being enumerated.
        foreach (var id in modelSpace.Cast<ObjectId>().ToArray())
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity)
            {
                continue;
            }

            // Only dimensions tagged with this run's id are erased, so calling this again replaces
            // the run's dimensions instead of stacking duplicates, and other runs' dimensions are
            // left alone.
            if (TryReadOpeningDimension(entity, out var runId, out _, out _) && runId == run.RunId)
            {
                entity.UpgradeOpen();
                entity.Erase();
            }
        }

        // Graph runs and open runs always use +1. Closed runs drop the last vertex, which repeats
        // the first, and use the winding: a positive signed area gives +1 and a negative one gives
        // -1. Example: the square (0,0),(1,0),(1,1),(0,1) has area +1, so the sign is +1.
        var sideSign = run.IsGraph || !run.IsClosed
            ? 1
            : SignedArea(run.Vertices.Take(run.Vertices.Count - 1)) > 0
                ? 1
                : -1;
        const double GapMillimetres = 700.0;
        var gap = ToDrawingUnits(database, GapMillimetres);

        foreach (var opening in openings.Where(item => item.SegmentIndex >= 0 && item.SegmentIndex < run.Segments.Count))
        {
            var segment = run.Segments[opening.SegmentIndex];
            // Distance is measured from the segment start to the opening's centre. Example: start
            // (0,0), tangent (1,0), distance 1500, width 900 gives centre x=1500, startPoint
            // x=1050 and endPoint x=1950.
            var center = segment.Start + segment.Tangent * opening.Distance;
            var startPoint = center - segment.Tangent * (opening.Width / 2.0);
            var endPoint = center + segment.Tangent * (opening.Width / 2.0);
            var dimensionLine = center + Perpendicular(segment.Tangent) * sideSign * gap;

            // The two calls differ only in their end points and the -1/1 argument, which tells the
            // leading dimension apart from the trailing one.
            AddOpeningDimension(database, transaction, modelSpace, run, opening, segment.Start, startPoint, -1, dimensionLine);
            AddOpeningDimension(database, transaction, modelSpace, run, opening, endPoint, segment.End, 1, dimensionLine);
        }
    }

    /// <summary>
    /// Returns the length of one segment measured along the wall's interior face, and throws on an
    /// out-of-range index. Graph runs return the centreline length unchanged. Otherwise the left or
    /// right mitered offset is used: the left one for open runs and for closed runs with positive
    /// signed area, the right one for the rest. The face is read at segmentIndex and segmentIndex +
    /// 1, so the offsets are assumed to hold one point per vertex.
    /// </summary>
    private static double InteriorFaceLength(WallRunInfo run, int segmentIndex)
    {
        if (segmentIndex < 0 || segmentIndex >= run.Segments.Count)
        {
            throw new InvalidOperationException("벽체 구간 인덱스가 올바르지 않습니다.");
        }

        if (run.IsGraph)
        {
            return run.Segments[segmentIndex].Length;
        }

        var offsets = BuildMiteredOffsets(run.Vertices, run.Thickness);
        var baseVertices = run.IsClosed
            ? run.Vertices.Take(run.Vertices.Count - 1).ToArray()
            : run.Vertices.ToArray();
        var face = !run.IsClosed || SignedArea(baseVertices) > 0 ? offsets.Left : offsets.Right;
        return face[segmentIndex].DistanceTo(face[segmentIndex + 1]);
    }

    /// <summary>
    /// Shoelace formula, with the modulo wrapping the last point back to the first. Positive means
    /// counter-clockwise in the XY plane, and Z is ignored. Example: (0,0),(2,0),(0,2) sums 0 + 4 +
    /// 0 = 4, giving 2. An empty sequence gives 0.
    /// </summary>
    private static double SignedArea(IEnumerable<Point3d> points)
    {
        var array = points.ToArray();
        var area = 0.0;
        for (var index = 0; index < array.Length; index++)
        {
            var next = array[(index + 1) % array.Length];
            area += array[index].X * next.Y - next.X * array[index].Y;
        }

        return area / 2.0;
    }

    /// <summary>
    /// Stores the run's geometry as an Xrecord keyed by run id, replacing any earlier record for
    /// that id. The layout is the tag, run id, thickness and segment count, then six reals per
    /// segment: start X, Y, Z followed by end X, Y, Z.
    /// </summary>
    private static void StoreWallRunIndex(Database database, Transaction transaction, WallRunInfo run)
    {
        var namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        DBDictionary dictionary;
        if (namedObjects.Contains(WallRunDictionaryName))
        {
            dictionary = (DBDictionary)transaction.GetObject(namedObjects.GetAt(WallRunDictionaryName), OpenMode.ForWrite);
        }
        else
        {
            // The named objects dictionary was opened for read and is only upgraded when the
            // wall-run dictionary must be created.
            namedObjects.UpgradeOpen();
            dictionary = new DBDictionary();
            namedObjects.SetAt(WallRunDictionaryName, dictionary);
            transaction.AddNewlyCreatedDBObject(dictionary, add: true);
        }

        var data = new List<TypedValue>
        {
            new((int)DxfCode.Text, "dorvarix.spatial.wall-run.v2"),
            new((int)DxfCode.Text, run.RunId),
            new((int)DxfCode.Real, run.Thickness),
            new((int)DxfCode.Int32, run.Segments.Count)
        };

        foreach (var segment in run.Segments)
        {
            foreach (var point in new[] { segment.Start, segment.End })
            {
                data.Add(new TypedValue((int)DxfCode.Real, point.X));
                data.Add(new TypedValue((int)DxfCode.Real, point.Y));
                data.Add(new TypedValue((int)DxfCode.Real, point.Z));
            }
        }

        if (dictionary.Contains(run.RunId))
        {
            var existing = (Xrecord)transaction.GetObject(dictionary.GetAt(run.RunId), OpenMode.ForWrite);
            existing.Data = new ResultBuffer(data.ToArray());
        }
        else
        {
            var record = new Xrecord { Data = new ResultBuffer(data.ToArray()) };
            dictionary.SetAt(run.RunId, record);
            transaction.AddNewlyCreatedDBObject(record, add: true);
        }
    }

    /// <summary>
    /// Stores the stable wall ids for a run as the tag, run id and an entry count, then eight
    /// values per entry: segment index, stable id, start X, Y, Z and end X, Y, Z. Keys outside the
    /// run's segment range are dropped both from the count and from the entries, so the record
    /// length is always 3 + count × 8. The readers reject any other length.
    /// </summary>
    private static void StoreImportedWallIds(
        Database database,
        Transaction transaction,
        WallRunInfo run,
        IReadOnlyDictionary<int, string> stableIds)
    {
        var namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        DBDictionary dictionary;
        if (namedObjects.Contains(ImportedWallIdDictionaryName))
        {
            dictionary = (DBDictionary)transaction.GetObject(
                namedObjects.GetAt(ImportedWallIdDictionaryName),
                OpenMode.ForWrite);
        }
        else
        {
            namedObjects.UpgradeOpen();
            dictionary = new DBDictionary();
            namedObjects.SetAt(ImportedWallIdDictionaryName, dictionary);
            transaction.AddNewlyCreatedDBObject(dictionary, add: true);
        }

        var data = new List<TypedValue>
        {
            new((int)DxfCode.Text, "dorvarix.spatial.imported-wall-ids.v1"),
            new((int)DxfCode.Text, run.RunId),
            new((int)DxfCode.Int32, stableIds.Keys.Count(key => key >= 0 && key < run.Segments.Count)),
        };
        // Entries are written in ascending segment-index order, whatever order the input
        // dictionary holds.
        foreach (var item in stableIds.OrderBy(item => item.Key))
        {
            if (item.Key < 0 || item.Key >= run.Segments.Count)
            {
                continue;
            }

            var segment = run.Segments[item.Key];
            data.Add(new TypedValue((int)DxfCode.Int32, item.Key));
            data.Add(new TypedValue((int)DxfCode.Text, item.Value));
            foreach (var point in new[] { segment.Start, segment.End })
            {
                data.Add(new TypedValue((int)DxfCode.Real, point.X));
                data.Add(new TypedValue((int)DxfCode.Real, point.Y));
                data.Add(new TypedValue((int)DxfCode.Real, point.Z));
            }
        }

        var buffer = new ResultBuffer(data.ToArray());
        if (dictionary.Contains(run.RunId))
        {
            var existing = (Xrecord)transaction.GetObject(dictionary.GetAt(run.RunId), OpenMode.ForWrite);
            existing.Data = buffer;
            return;
        }

        var record = new Xrecord { Data = buffer };
        dictionary.SetAt(run.RunId, record);
        transaction.AddNewlyCreatedDBObject(record, add: true);
    }

    /// <summary>
    /// Tries an exact segment-index lookup first. If that fails, it rescans the raw record and
    /// matches by geometry: the first entry whose stored end points lie within GraphTolerance of
    /// the segment's end points, in either direction, supplies the id. This lets a segment be found
    /// by position even when its stored index no longer matches. Returns null when nothing matches
    /// or the record cannot be read.
    /// </summary>
    private static string? ReadImportedWallId(
        Database database,
        Transaction transaction,
        WallRunInfo run,
        WallSegmentInfo segment)
    {
        if (ReadImportedWallIds(database, transaction, run.RunId).TryGetValue(
                segment.SegmentIndex,
                out var stableId))
        {
            return stableId;
        }

        try
        {
            var namedObjects = (DBDictionary)transaction.GetObject(
                database.NamedObjectsDictionaryId,
                OpenMode.ForRead);
            if (!namedObjects.Contains(ImportedWallIdDictionaryName))
            {
                return null;
            }

            var dictionary = (DBDictionary)transaction.GetObject(
                namedObjects.GetAt(ImportedWallIdDictionaryName),
                OpenMode.ForRead);
            if (!dictionary.Contains(run.RunId) ||
                transaction.GetObject(dictionary.GetAt(run.RunId), OpenMode.ForRead)
                    is not Xrecord record)
            {
                return null;
            }

            var data = record.Data?.AsArray();
            // Eleven values is the size of the header plus exactly one entry (3 + 8), so records
            // with no entries are rejected here.
            if (data is null || data.Length < 11 ||
                data[0].Value?.ToString() != "dorvarix.spatial.imported-wall-ids.v1" ||
                data[1].Value?.ToString() != run.RunId)
            {
                return null;
            }

            var count = Convert.ToInt32(data[2].Value);
            if (count < 1 || data.Length != 3 + count * 8)
            {
                return null;
            }

            var tolerance = GraphTolerance(run.Thickness);
            for (var index = 0; index < count; index++)
            {
                var offset = 3 + index * 8;
                // The stored segment index at offset + 0 is ignored on this path; only the end
                // points decide the match.
                var candidateId = data[offset + 1].Value?.ToString();
                var candidateStart = new Point3d(
                    Convert.ToDouble(data[offset + 2].Value),
                    Convert.ToDouble(data[offset + 3].Value),
                    Convert.ToDouble(data[offset + 4].Value));
                var candidateEnd = new Point3d(
                    Convert.ToDouble(data[offset + 5].Value),
                    Convert.ToDouble(data[offset + 6].Value),
                    Convert.ToDouble(data[offset + 7].Value));
                var sameOrder =
                    candidateStart.DistanceTo(segment.Start) <= tolerance &&
                    candidateEnd.DistanceTo(segment.End) <= tolerance;
                var reverseOrder =
                    candidateStart.DistanceTo(segment.End) <= tolerance &&
                    candidateEnd.DistanceTo(segment.Start) <= tolerance;
                if ((sameOrder || reverseOrder) && !string.IsNullOrWhiteSpace(candidateId))
                {
                    return candidateId;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Reports only whether a record exists for the run, without checking its contents. Unlike the
    /// readers, it does not catch exceptions.
    /// </summary>
    private static bool HasImportedWallIdIndex(Database database, Transaction transaction, string runId)
    {
        var namedObjects = (DBDictionary)transaction.GetObject(
            database.NamedObjectsDictionaryId,
            OpenMode.ForRead);
        return DictionaryContains(namedObjects, transaction, ImportedWallIdDictionaryName, runId);
    }

    /// <summary>
    /// Parses the run's imported-wall-id record into a map from segment index to stable id. A count
    /// of zero is accepted and gives an empty map. Entries with a negative index or a blank id are
    /// skipped, and a repeated index keeps the later entry. If an exception occurs partway through
    /// the loop, the entries parsed so far are still returned.
    /// </summary>
    private static IReadOnlyDictionary<int, string> ReadImportedWallIds(
        Database database,
        Transaction transaction,
        string runId)
    {
        var result = new Dictionary<int, string>();
        try
        {
            var namedObjects = (DBDictionary)transaction.GetObject(
                database.NamedObjectsDictionaryId,
                OpenMode.ForRead);
            if (!namedObjects.Contains(ImportedWallIdDictionaryName))
            {
                return result;
            }

            var dictionary = (DBDictionary)transaction.GetObject(
                namedObjects.GetAt(ImportedWallIdDictionaryName),
                OpenMode.ForRead);
            if (!dictionary.Contains(runId) ||
                transaction.GetObject(dictionary.GetAt(runId), OpenMode.ForRead)
                    is not Xrecord record)
            {
                return result;
            }

            var data = record.Data?.AsArray();
            if (data is null || data.Length < 3 ||
                data[0].Value?.ToString() != "dorvarix.spatial.imported-wall-ids.v1" ||
                data[1].Value?.ToString() != runId)
            {
                return result;
            }

            var count = Convert.ToInt32(data[2].Value);
            if (count < 0 || data.Length != 3 + count * 8)
            {
                return result;
            }

            for (var index = 0; index < count; index++)
            {
                var offset = 3 + index * 8;
                var segmentIndex = Convert.ToInt32(data[offset].Value);
                var stableId = data[offset + 1].Value?.ToString();
                if (segmentIndex >= 0 && !string.IsNullOrWhiteSpace(stableId))
                {
                    result[segmentIndex] = stableId;
                }
            }
        }
        catch
        {
            // A malformed optional index must not block geometry or opening transactions.
        }

        return result;
    }

    /// <summary>
    /// Tags a fixture block reference with its imported fixture id, creating the extension
    /// dictionary if needed. The record holds two text values, the tag and the id, and it
    /// overwrites any earlier record of the same name.
    /// </summary>
    private static void WriteImportedFixtureId(
        BlockReference reference,
        Transaction transaction,
        string fixtureId)
    {
        if (reference.ExtensionDictionary.IsNull)
        {
            reference.CreateExtensionDictionary();
        }

        var dictionary = (DBDictionary)transaction.GetObject(
            reference.ExtensionDictionary,
            OpenMode.ForWrite);
        var data = new ResultBuffer(
            new TypedValue((int)DxfCode.Text, "dorvarix.ops.fixture-id.v1"),
            new TypedValue((int)DxfCode.Text, fixtureId));
        if (dictionary.Contains(ImportedFixtureIdRecordName))
        {
            var existing = (Xrecord)transaction.GetObject(
                dictionary.GetAt(ImportedFixtureIdRecordName),
                OpenMode.ForWrite);
            existing.Data = data;
            return;
        }

        var record = new Xrecord { Data = data };
        dictionary.SetAt(ImportedFixtureIdRecordName, record);
        transaction.AddNewlyCreatedDBObject(record, add: true);
    }

    /// <summary>
    /// Returns the id only when the record has exactly two values, the first is the fixture-id tag
    /// and the second is not blank. Any other shape, or any exception, gives null.
    /// </summary>
    private static string? ReadImportedFixtureId(
        BlockReference reference,
        Transaction transaction)
    {
        if (reference.ExtensionDictionary.IsNull)
        {
            return null;
        }

        try
        {
            var dictionary = (DBDictionary)transaction.GetObject(
                reference.ExtensionDictionary,
                OpenMode.ForRead);
            if (!dictionary.Contains(ImportedFixtureIdRecordName) ||
                transaction.GetObject(
                    dictionary.GetAt(ImportedFixtureIdRecordName),
                    OpenMode.ForRead) is not Xrecord record)
            {
                return null;
            }

            var data = record.Data?.AsArray();
            return data is { Length: 2 } &&
                   data[0].Value?.ToString() == "dorvarix.ops.fixture-id.v1" &&
                   !string.IsNullOrWhiteSpace(data[1].Value?.ToString())
                ? data[1].Value!.ToString()
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Links a hatch to a zone id, using the same two-value tag-and-id layout and the same
    /// overwrite behaviour as the fixture-id record.
    /// </summary>
    private static void WriteImportedMaterialFillZone(
        Hatch hatch,
        Transaction transaction,
        string linkedZoneId)
    {
        if (hatch.ExtensionDictionary.IsNull)
        {
            hatch.CreateExtensionDictionary();
        }

        var dictionary = (DBDictionary)transaction.GetObject(
            hatch.ExtensionDictionary,
            OpenMode.ForWrite);
        var data = new ResultBuffer(
            new TypedValue(
                (int)DxfCode.Text,
                "dorvarix.ops.material-fill-zone.v1"),
            new TypedValue((int)DxfCode.Text, linkedZoneId));
        if (dictionary.Contains(ImportedMaterialFillZoneRecordName))
        {
            var existing = (Xrecord)transaction.GetObject(
                dictionary.GetAt(ImportedMaterialFillZoneRecordName),
                OpenMode.ForWrite);
            existing.Data = data;
            return;
        }

        var record = new Xrecord { Data = data };
        dictionary.SetAt(ImportedMaterialFillZoneRecordName, record);
        transaction.AddNewlyCreatedDBObject(record, add: true);
    }

    /// <summary>
    /// Accepts only a two-value record with the material-fill-zone tag and a non-blank zone id, and
    /// returns null otherwise.
    /// </summary>
    private static string? ReadImportedMaterialFillZone(
        Hatch hatch,
        Transaction transaction)
    {
        if (hatch.ExtensionDictionary.IsNull)
        {
            return null;
        }

        try
        {
            var dictionary = (DBDictionary)transaction.GetObject(
                hatch.ExtensionDictionary,
                OpenMode.ForRead);
            if (!dictionary.Contains(ImportedMaterialFillZoneRecordName) ||
                transaction.GetObject(
                    dictionary.GetAt(ImportedMaterialFillZoneRecordName),
                    OpenMode.ForRead) is not Xrecord record)
            {
                return null;
            }

            var data = record.Data?.AsArray();
            return data is { Length: 2 } &&
                   data[0].Value?.ToString() == "dorvarix.ops.material-fill-zone.v1" &&
                   !string.IsNullOrWhiteSpace(data[1].Value?.ToString())
                ? data[1].Value!.ToString()
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Stores a fixture's hosting as seven fixed values followed by optional text chunks. The fixed
    /// values are the tag, parent wall id, host mode, and then for the host parameter and the host
    /// offset an Int16 presence flag followed by a real value. Readers must check each flag,
    /// because an absent value is still written as 0.0.
    /// </summary>
    private static void WriteImportedFixtureHost(
        BlockReference reference,
        Transaction transaction,
        CadOpsFixture fixture,
        string? resolvedParentWallId,
        double? resolvedHostParam,
        double? resolvedHostOffsetMillimetres)
    {
        if (reference.ExtensionDictionary.IsNull)
        {
            reference.CreateExtensionDictionary();
        }

        var dictionary = (DBDictionary)transaction.GetObject(
            reference.ExtensionDictionary,
            OpenMode.ForWrite);
        // A fixture without a resolved parent wall is always recorded as "free", whatever its own
        // HostMode is. Otherwise the fixture's mode is passed through SafeCatalogToken with
        // "wall_attached" as the fallback.
        var hostMode = resolvedParentWallId is null
            ? "free"
            : CadOpsSnapshotContract.SafeCatalogToken(fixture.HostMode, "wall_attached");

        var dynamicJson = "";
        // The dynamic parameters are serialized to JSON and dropped entirely, not truncated, if
        // serialization throws or the UTF-8 size exceeds 32000 bytes. In those cases the record
        // keeps only its seven fixed values.
        if (fixture.DynamicParameters is not null && fixture.DynamicParameters.Count > 0)
        {
            try
            {
                var serializedParams = JsonSerializer.Serialize(
                    fixture.DynamicParameters);
                if (System.Text.Encoding.UTF8.GetByteCount(serializedParams) <= 32000)
                {
                    dynamicJson = serializedParams;
                }
            }
            catch
            {
            }
        }

        var data = new List<TypedValue>
        {
            new((int)DxfCode.Text, "dorvarix.ops.fixture-host.v1"),
            new((int)DxfCode.Text, resolvedParentWallId ?? ""),
            new((int)DxfCode.Text, hostMode),
            new((int)DxfCode.Int16, resolvedHostParam.HasValue ? (short)1 : (short)0),
            new((int)DxfCode.Real, resolvedHostParam ?? 0.0),
            new((int)DxfCode.Int16, resolvedHostOffsetMillimetres.HasValue ? (short)1 : (short)0),
            new((int)DxfCode.Real, resolvedHostOffsetMillimetres ?? 0.0)
        };

        // The JSON is split into text values of at most 512 characters, which a reader must join
        // in order from the eighth value onward. Example: 1300 characters become chunks of 512,
        // 512 and 276.
        for (int i = 0; i < dynamicJson.Length; i += 512)
        {
            var chunk = dynamicJson.Substring(i, Math.Min(512, dynamicJson.Length - i));
            data.Add(new((int)DxfCode.Text, chunk));
        }

        var buffer = new ResultBuffer(data.ToArray());
        // Replaces any existing host record in place, so the stored chunk count always matches the
        // current JSON.
        if (dictionary.Contains(ImportedFixtureHostRecordName))
        {
            var existing = (Xrecord)transaction.GetObject(
                dictionary.GetAt(ImportedFixtureHostRecordName),
                OpenMode.ForWrite);
            existing.Data = buffer;
            return;
        }

        var record = new Xrecord { Data = buffer };
        dictionary.SetAt(ImportedFixtureHostRecordName, record);
        transaction.AddNewlyCreatedDBObject(record, add: true);
    }
}
