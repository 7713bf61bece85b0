// Part of the AutoCAD stand-in (Autodesk.AutoCAD.DatabaseServices): object state as JSON, used for
// transaction rollback, cloning between databases and the stand-in's drawing file format.
using System.Globalization;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

internal static class Store
{
    private static readonly Dictionary<string, Func<DBObject>> Types = new()
    {
        ["BlockTable"] = () => new BlockTable(),
        ["LayerTable"] = () => new LayerTable(),
        ["RegAppTable"] = () => new RegAppTable(),
        ["BlockTableRecord"] = () => new BlockTableRecord(),
        ["LayerTableRecord"] = () => new LayerTableRecord(),
        ["RegAppTableRecord"] = () => new RegAppTableRecord(),
        ["DBDictionary"] = () => new DBDictionary(),
        ["Xrecord"] = () => new Xrecord(),
        ["Line"] = () => new Line(),
        ["Circle"] = () => new Circle(),
        ["Polyline"] = () => new Polyline(),
        ["Region"] = () => new Region(),
        ["Hatch"] = () => new Hatch(),
        ["AlignedDimension"] = () => new AlignedDimension(),
        ["BlockReference"] = () => new BlockReference(),
        ["DBText"] = () => new DBText(),
        ["AttributeReference"] = () => new AttributeReference(),
        ["AttributeDefinition"] = () => new AttributeDefinition(),
    };

    internal static string TypeName(DBObject obj) => obj.GetType().Name;

    internal static DBObject Create(string? type) =>
        type is not null && Types.TryGetValue(type, out var make) ? make() : throw new InvalidDataException($"unknown object type '{type}'");

    /// <summary>Turns stored handles back into ids: in the same database, or through a clone's mapping.</summary>
    internal sealed class Reader
    {
        private readonly Database? database;
        private readonly Func<long, ObjectId>? hard;
        private readonly Func<long, ObjectId>? soft;

        internal Reader(Database? database, Func<long, ObjectId>? hard = null, Func<long, ObjectId>? soft = null)
        {
            this.database = database;
            this.hard = hard;
            this.soft = soft;
        }

        /// <summary>A reference to an object this one owns or needs (cloned along).</summary>
        internal ObjectId Hard(JsonNode? node) => Resolve(node, hard);

        /// <summary>A reference to an object this one does not bring along (owner, associations).</summary>
        internal ObjectId Soft(JsonNode? node) => Resolve(node, soft);

        private ObjectId Resolve(JsonNode? node, Func<long, ObjectId>? map)
        {
            var handle = (long?)node ?? 0;
            if (handle == 0 || database is null) return ObjectId.Null;
            return map is null ? new ObjectId(database, handle) : map(handle);
        }
    }

    internal static JsonArray P(Point3d p) => new(p.X, p.Y, p.Z);

    internal static Point3d P(JsonNode? node) =>
        node is JsonArray a ? new Point3d((double)a[0]!, (double)a[1]!, (double)a[2]!) : Point3d.Origin;

    internal static JsonArray V(Vector3d v) => new(v.X, v.Y, v.Z);

    internal static Vector3d V(JsonNode? node, Vector3d fallback) =>
        node is JsonArray a ? new Vector3d((double)a[0]!, (double)a[1]!, (double)a[2]!) : fallback;

    /// <summary>The handles of the ids whose objects are still there (erased and removed ones are left out).</summary>
    internal static JsonArray Ids(IEnumerable<ObjectId> ids) => new(ids.Where(id => id.IsLive).Select(id => (JsonNode?)id.HandleValue).ToArray());

    internal static List<ObjectId> Ids(JsonNode? node, Reader r) =>
        node is JsonArray a ? a.Select(r.Hard).Where(id => !id.IsNull).ToList() : new List<ObjectId>();

    internal static JsonArray Values(IEnumerable<TypedValue> values) =>
        new(values.Select(v => (JsonNode?)new JsonObject { ["code"] = (int)v.TypeCode, [Tag(v.Value)] = Value(v.Value) }).ToArray());

    internal static List<TypedValue> Values(JsonNode? node) =>
        node is JsonArray a
            ? a.Select(n => n!.AsObject()).Select(o => new TypedValue((int)o["code"]!, Value(o.First(p => p.Key != "code")))).ToList()
            : new List<TypedValue>();

    /// <summary>A value with its .NET type kept in the key: s(tring), d(ouble), i(nt), h (short), l(ong), b(ool).</summary>
    internal static JsonObject Tagged(object? value) => new() { [Tag(value)] = Value(value) };

    internal static object? Tagged(JsonNode? node) => node is JsonObject o && o.Count > 0 ? Value(o.First()) : null;

    private static string Tag(object? value) => value switch
    {
        double or float => "d",
        int => "i",
        short => "h",
        long => "l",
        bool => "b",
        _ => "s",
    };

    private static JsonNode? Value(object? value) => value switch
    {
        null => null,
        double d => d,
        float f => (double)f,
        int i => i,
        short h => h,
        long l => l,
        bool b => b,
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    private static object? Value(KeyValuePair<string, JsonNode?> pair) => pair.Value is null ? null : pair.Key switch
    {
        "d" => (double)pair.Value,
        "i" => (int)pair.Value,
        "h" => (short)pair.Value,
        "l" => (long)pair.Value,
        "b" => (bool)pair.Value,
        _ => (string?)pair.Value,
    };
}
