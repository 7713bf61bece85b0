// Part of the AutoCAD stand-in (Autodesk.AutoCAD.DatabaseServices): reading and saving drawings in
// the stand-in's own file format (indented JSON text, the same for the .dwg and .dxf calls),
// cloning objects between databases (WblockCloneObjects, Wblock), Purge, and thumbnails drawn
// from the geometry.
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public sealed partial class Database
{
    internal const string FileFormat = "autocad-standin-drawing";

    /// <summary>
    /// Stored but never read in this stub: the thumbnail is always drawn from model space. In
    /// AutoCAD, this property makes a save keep the drawing's existing preview.
    /// </summary>
    public bool RetainOriginalThumbnailBitmap { get; set; }

    /// <summary>A picture of model space; null for an empty drawing.</summary>
    public Bitmap? ThumbnailBitmap => BlockTableId.IsNull ? null : Thumbnails.Draw(ModelSpace.Entities(), 256);

    public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string? password) => Read(fileName);

    public void ReadDwgFile(string fileName, FileShare shareMode, bool allowCPConversion, string? password) => Read(fileName);

    /// <summary>
    /// Reads the same JSON format as ReadDwgFile, and the log file name is unused. AutoCAD parses
    /// real DXF text here.
    /// </summary>
    public void DxfIn(string fileName, string? logFilename) => Read(fileName);

    /// <summary>The file is read whole when it is opened; nothing is left to load.</summary>
    public void CloseInput(bool closeFile) { }

    public void SaveAs(string fileName, DwgVersion version)
    {
        // The version argument is ignored and the JSON format is written. AutoCAD writes a binary
        // DWG in the requested version.
        Write(fileName);
    }

    /// <summary>
    /// Precision and version are ignored, and the output is the same JSON as SaveAs. AutoCAD writes
    /// DXF here.
    /// </summary>
    public void DxfOut(string fileName, int precision, DwgVersion dwgVersion) => Write(fileName);

    /// <summary>The header, then one object a line (its type, handle and state), so a drawing reads and diffs as text.</summary>
    private void Write(string fileName)
    {
        var header = new JsonObject
        {
            ["format"] = FileFormat,
            ["version"] = 1,
            ["insunits"] = Insunits.ToString(),
            ["blockTable"] = BlockTableId.HandleValue,
            ["layerTable"] = LayerTableId.HandleValue,
            ["regAppTable"] = RegAppTableId.HandleValue,
            ["namedObjects"] = NamedObjectsDictionaryId.HandleValue,
        };
        var text = new System.Text.StringBuilder(header.ToJsonString().TrimEnd('}'));
        text.Append(",\n\"objects\": [\n");
        text.AppendJoin(",\n", objects.Values.Where(o => !o.IsErased).OrderBy(o => o.ObjectId.HandleValue).Select(o => o.SaveState().ToJsonString(Compact)));
        text.Append("\n]}\n");
        File.WriteAllText(fileName, text.ToString());
    }

    private static readonly JsonSerializerOptions Compact = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private void Read(string fileName)
    {
        if (!File.Exists(fileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);
        JsonObject root;
        try
        {
            root = JsonNode.Parse(File.ReadAllText(fileName))!.AsObject();
            if ((string?)root["format"] != FileFormat) throw new InvalidDataException("not a stand-in drawing");
        }
        catch (System.Exception exception) when (exception is JsonException or InvalidDataException or InvalidOperationException or NullReferenceException)
        {
            throw new Runtime.Exception(ErrorStatus.BadDwgFile, $"{fileName}: {exception.Message}");
        }

        objects.Clear();
        var states = root["objects"]!.AsArray().Select(n => n!.AsObject()).ToList();
        foreach (var state in states)
        {
            Adopt(Store.Create((string?)state["type"]), (long)state["handle"]!, ObjectId.Null);
        }

        ObjectId Resident(long handle) => objects.ContainsKey(handle) ? new ObjectId(this, handle) : ObjectId.Null;
        var reader = new Store.Reader(this, Resident, Resident);
        foreach (var state in states) objects[(long)state["handle"]!].Read(state, reader);
        Insunits = Enum.TryParse<UnitsValue>((string?)root["insunits"], out var units) ? units : UnitsValue.Undefined;
        SetRoots(Resident((long?)root["blockTable"] ?? 0), Resident((long?)root["layerTable"] ?? 0),
            Resident((long?)root["regAppTable"] ?? 0), Resident((long?)root["namedObjects"] ?? 0));
    }

    /// <summary>Clones the objects (and what they need: definitions, layers, regapps, extension dictionaries) into owner's database, appended to owner.</summary>
    public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
    {
        // The cloning and deferTranslation arguments are not used. A same-named symbol record
        // already in the target is always kept, as with Ignore, whereas AutoCAD also honours
        // Replace and the name-mangling modes.
        var target = id.Database ?? throw new Runtime.Exception(ErrorStatus.NullObjectId);
        var cloner = new Cloner(target, mapping);
        foreach (var source in identifiers) cloner.Clone(source, id);
    }

    /// <summary>Copies the objects into outputDb's model space with everything they depend on.</summary>
    public void Wblock(Database outputDb, ObjectIdCollection outObjIds, Point3d basePoint, DuplicateRecordCloning cloning)
    {
        // basePoint is not used, and cloning is passed on only to be ignored.
        using var mapping = new IdMapping();
        WblockCloneObjects(outObjIds, outputDb.ModelSpace.ObjectId, mapping, cloning, false);
    }

    /// <summary>Leaves in ids only the records nothing refers to (block definitions, layers, regapps).</summary>
    public void Purge(ObjectIdCollection ids)
    {
        var used = new HashSet<ObjectId>();
        var layers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "0" };
        var apps = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ACAD" };
        foreach (var obj in objects.Values.Where(o => !o.IsErased && o.OwnerId.Target is not BlockTableRecord { IsErased: true }))
        {
            apps.UnionWith(obj.XDataApplications);
            if (obj is Entity entity) layers.Add(entity.Layer);
            if (obj is BlockReference reference)
            {
                used.Add(reference.BlockTableRecord);
                used.Add(reference.DynamicBlockTableRecord);
            }
            if (obj is BlockTableRecord { IsLayout: true }) used.Add(obj.ObjectId);
        }

        foreach (var id in ids.ToArray())
        {
            var inUse = id.Target switch
            {
                LayerTableRecord layer => layers.Contains(layer.Name),
                RegAppTableRecord app => apps.Contains(app.Name),
                BlockTableRecord => used.Contains(id),
                _ => true,
            };
            if (inUse) ids.Remove(id);
        }
    }

    /// <summary>Copies objects into a target database through an IdMapping; symbol records are matched by name and kept when the target has one (Ignore).</summary>
    private sealed class Cloner(Database target, IdMapping mapping)
    {
        internal void Clone(ObjectId source, ObjectId owner)
        {
            var clone = CloneOf(source, owner, primary: true);
            if (!clone.IsNull && clone.Target is Entity && owner.Target is BlockTableRecord block) block.Own(clone);
        }

        private ObjectId CloneOf(ObjectId source, ObjectId owner, bool primary)
        {
            if (source.IsNull) return ObjectId.Null;
            if (mapping.TryGet(source, out var known)) return known;
            if (source.Target is not { IsErased: false } original) return ObjectId.Null;

            DBObject copy = Store.Create(Store.TypeName(original));
            if (original is SymbolTableRecord record && TableFor(record) is { } table)
            {
                if (table.Find(record.Name) is { } existing)
                {
                    mapping.Set(new IdPair(source, existing.ObjectId));
                    return existing.ObjectId;
                }
                ((SymbolTableRecord)copy).Name = record.Name;
                table.Add((SymbolTableRecord)copy);
                owner = table.ObjectId;
            }
            else
            {
                if (!primary && mapping.TryGet(original.OwnerId, out var mappedOwner)) owner = mappedOwner;
                target.Add(copy, owner, null);
            }

            mapping.Set(new IdPair(source, copy.ObjectId));
            var reader = new Store.Reader(target, h => CloneOf(new ObjectId(source.Database!, h), ObjectId.Null, false), h => Mapped(source.Database!, h));
            copy.Read(original.SaveState(), reader);
            copy.OwnerId = owner;
            if (copy is Entity entity) BringLayer(source.Database!, entity.Layer);
            foreach (var app in copy.XDataApplications) BringRegApp(source.Database!, app);
            return copy.ObjectId;
        }

        private ObjectId Mapped(Database source, long handle) =>
            mapping.TryGet(new ObjectId(source, handle), out var id) ? id : ObjectId.Null;

        private SymbolTable? TableFor(SymbolTableRecord record) => record switch
        {
            BlockTableRecord => target.BlockTable,
            LayerTableRecord => target.LayerTable,
            RegAppTableRecord => target.RegAppTable,
            _ => null,
        };

        private void BringLayer(Database source, string name)
        {
            if (!target.LayerTable.Has(name) && !source.LayerTableId.IsNull && source.LayerTable.Find(name) is { } layer) CloneOf(layer.ObjectId, ObjectId.Null, false);
        }

        private void BringRegApp(Database source, string name)
        {
            if (!target.RegAppTable.Has(name) && !source.RegAppTableId.IsNull && source.RegAppTable.Find(name) is { } app) CloneOf(app.ObjectId, ObjectId.Null, false);
        }
    }
}

/// <summary>Pictures of entities (thumbnails, block preview icons): their strokes fitted into a square bitmap.</summary>
internal static class Thumbnails
{
    internal static Bitmap? Draw(IEnumerable<Entity> entities, int size)
    {
        var strokes = entities.SelectMany(e => e.Strokes()).Where(s => s.Length > 0).ToList();
        if (strokes.Count == 0) return null;
        var extents = Extents3d.Of(strokes.SelectMany(s => s));
        var width = Math.Max(extents.MaxPoint.X - extents.MinPoint.X, 1e-9);
        var height = Math.Max(extents.MaxPoint.Y - extents.MinPoint.Y, 1e-9);
        var scale = (size - 8) / Math.Max(width, height);
        var bitmap = new Bitmap(size, size);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.White);
        using var pen = new Pen(Color.Black, 1);
        PointF Map(Point3d p) => new((float)(4 + (p.X - extents.MinPoint.X) * scale), (float)(size - 4 - (p.Y - extents.MinPoint.Y) * scale));
        foreach (var stroke in strokes)
        {
            if (stroke.Length == 1) graphics.FillRectangle(Brushes.Black, Map(stroke[0]).X, Map(stroke[0]).Y, 1, 1);
            else graphics.DrawLines(pen, stroke.Select(Map).ToArray());
        }
        return bitmap;
    }
}
