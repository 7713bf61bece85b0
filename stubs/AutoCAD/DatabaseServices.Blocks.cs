// Stand-in for AutoCAD's block definitions and references (Autodesk.AutoCAD.DatabaseServices):
// block table records, block references with their transform, attributes and dynamic block
// properties. A dynamic definition lists its properties in the drawing file; a distance-type value
// is kept in block units and reads back multiplied by the reference's X scale.
using System.Collections;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum DynamicBlockReferencePropertyUnitsType { NoUnits = 0, Angular = 1, Distance = 2, Area = 3 }

public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
{
    public const string ModelSpace = "*Model_Space";
    /// <summary>
    /// This is internal here, while AutoCAD exposes BlockTableRecord.PaperSpace publicly.
    /// </summary>
    internal const string PaperSpace = "*Paper_Space";

    private List<ObjectId> entities = new();

    public Point3d Origin { get; set; }

    public bool IsLayout { get; internal set; }

    public bool IsFromExternalReference { get; internal set; }

    public bool IsFromOverlayReference { get; internal set; }

    public bool IsDynamicBlock => DynamicProperties.Count > 0;

    /// <summary>The dynamic properties this definition declares (from the drawing file).</summary>
    internal List<(string Name, DynamicBlockReferencePropertyUnitsType Units, bool ReadOnly, bool Show, object? Value)> DynamicProperties { get; private set; } = new();

    /// <summary>
    /// This stub draws both HasPreviewIcon and PreviewIcon from the definition's geometry. In
    /// AutoCAD they report and return the icon saved with the block.
    /// </summary>
    public bool HasPreviewIcon => Entities().Any();

    /// <summary>A picture of the definition's geometry, or null when it has none.</summary>
    public System.Drawing.Bitmap? PreviewIcon => Thumbnails.Draw(Entities(), 128);

    public ObjectId AppendEntity(Entity entity)
    {
        var id = AddOwned(entity);
        entities.Add(id);
        return id;
    }

    internal void Own(ObjectId id)
    {
        Touch();
        entities.Add(id);
    }

    internal IEnumerable<Entity> Entities() => entities.Select(id => id.Target).OfType<Entity>().Where(e => !e.IsErased);

    public IEnumerator<ObjectId> GetEnumerator() => entities.Where(id => id.IsLive).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal override void Write(JsonObject o)
    {
        base.Write(o);
        o["origin"] = Store.P(Origin);
        if (IsLayout) o["layout"] = true;
        if (IsFromExternalReference) o["xref"] = true;
        if (IsFromOverlayReference) o["overlay"] = true;
        o["entities"] = Store.Ids(entities);
        if (DynamicProperties.Count > 0)
        {
            o["dynamic"] = new JsonArray(DynamicProperties.Select(p => (JsonNode?)new JsonObject
            {
                ["name"] = p.Name,
                ["units"] = p.Units.ToString(),
                ["readOnly"] = p.ReadOnly,
                ["show"] = p.Show,
                ["value"] = Store.Tagged(p.Value),
            }).ToArray());
        }
    }

    internal override void Read(JsonObject o, Store.Reader r)
    {
        base.Read(o, r);
        Origin = Store.P(o["origin"]);
        IsLayout = (bool?)o["layout"] ?? false;
        IsFromExternalReference = (bool?)o["xref"] ?? false;
        IsFromOverlayReference = (bool?)o["overlay"] ?? false;
        entities = Store.Ids(o["entities"], r);
        DynamicProperties = o["dynamic"] is JsonArray dynamic
            ? dynamic.Select(n => n!.AsObject()).Select(p => (
                (string?)p["name"] ?? "",
                Enum.Parse<DynamicBlockReferencePropertyUnitsType>((string?)p["units"] ?? "NoUnits"),
                (bool?)p["readOnly"] ?? false,
                (bool?)p["show"] ?? true,
                Store.Tagged(p["value"]))).ToList()
            : new();
    }

    private protected override string RxDxfName => "BLOCK_RECORD";
}

public sealed class BlockReference : Entity
{
    private ObjectId dynamicBlock;
    private List<ObjectId> attributes = new();
    private Dictionary<string, object?> dynamicValues = new(StringComparer.OrdinalIgnoreCase);

    internal BlockReference() { }

    public BlockReference(Point3d position, ObjectId blockTableRecord)
    {
        Position = position;
        BlockTableRecord = blockTableRecord;
    }

    public Point3d Position { get; set; }

    public double Rotation { get; set; }

    public Scale3d ScaleFactors { get; set; } = new(1);

    public Vector3d Normal { get; set; } = Vector3d.ZAxis;

    public ObjectId BlockTableRecord { get; set; }

    /// <summary>The dynamic definition an anonymous representation stands for; else the block itself.</summary>
    public ObjectId DynamicBlockTableRecord => dynamicBlock.IsNull ? BlockTableRecord : dynamicBlock;

    public bool IsDynamicBlock => (DynamicBlockTableRecord.Target as BlockTableRecord)?.IsDynamicBlock == true;

    public AttributeCollection AttributeCollection => new(this);

    public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection => new(this);

    /// <summary>Block to world: to Position, onto the Normal's plane, Rotation, ScaleFactors, from the definition's Origin.</summary>
    public Matrix3d BlockTransform
    {
        get
        {
            var origin = (BlockTableRecord.Target as BlockTableRecord)?.Origin ?? Point3d.Origin;
            var (x, y, z) = PlaneAxes(Normal);
            return Matrix3d.Displacement(Point3d.Origin.GetVectorTo(Position))
                   * Matrix3d.FromAxes(Point3d.Origin, x, y, z)
                   * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                   * Matrix3d.Scaling(ScaleFactors, Point3d.Origin)
                   * Matrix3d.Displacement(origin.GetVectorTo(Point3d.Origin));
        }
    }

    internal List<ObjectId> AttributeIds => attributes;

    internal ObjectId AppendAttribute(AttributeReference attribute)
    {
        var id = AddOwned(attribute);
        attributes.Add(id);
        return id;
    }

    internal object? DynamicValue(string name, object? fallback) => dynamicValues.TryGetValue(name, out var value) ? value : fallback;

    internal void SetDynamicValue(string name, object? value)
    {
        Touch();
        dynamicValues[name] = value;
    }

    private protected override void Transform(Matrix3d transform)
    {
        var origin = (BlockTableRecord.Target as BlockTableRecord)?.Origin ?? Point3d.Origin;
        var whole = transform * BlockTransform * Matrix3d.Displacement(Point3d.Origin.GetVectorTo(origin));
        var vx = whole.Apply(Vector3d.XAxis);
        var vy = whole.Apply(Vector3d.YAxis);
        var vz = whole.Apply(Vector3d.ZAxis);
        var mirrored = vx.CrossProduct(vy).DotProduct(vz) < 0;
        Position = whole.Apply(Point3d.Origin);
        Rotation = Math.Atan2(vx.Y, vx.X);
        ScaleFactors = new Scale3d(vx.Length, mirrored ? -vy.Length : vy.Length, vz.Length);
        foreach (var attribute in attributes.Select(id => id.Target).OfType<AttributeReference>())
        {
            attribute.TransformBy(transform);
        }
    }

    internal override IEnumerable<Point3d[]> Strokes() => Strokes(0);

    private IEnumerable<Point3d[]> Strokes(int depth)
    {
        if (depth > 16 || BlockTableRecord.Target is not BlockTableRecord definition) yield break;
        var transform = BlockTransform;
        foreach (var entity in definition.Entities())
        {
            var strokes = entity is BlockReference nested ? nested.Strokes(depth + 1) : entity.Strokes();
            foreach (var stroke in strokes) yield return stroke.Select(p => p.TransformBy(transform)).ToArray();
        }
        foreach (var attribute in attributes.Select(id => id.Target).OfType<AttributeReference>().Where(a => !a.IsErased))
        {
            foreach (var stroke in attribute.Strokes()) yield return stroke;
        }
    }

    /// <summary>Copies of the definition's entities placed by BlockTransform (nested inserts stay inserts).</summary>
    public override void Explode(DBObjectCollection entitySet)
    {
        var definition = BlockTableRecord.Target as BlockTableRecord ?? throw new Runtime.Exception(ErrorStatus.NullObjectId);
        var transform = BlockTransform;
        foreach (var entity in definition.Entities())
        {
            var piece = (Entity)entity.Clone();
            piece.TransformBy(transform);
            entitySet.Add(piece);
        }
    }

    private static (Vector3d X, Vector3d Y, Vector3d Z) PlaneAxes(Vector3d normal)
    {
        var z = normal.GetNormal();
        if (Math.Abs(z.X) < 1e-12 && Math.Abs(z.Y) < 1e-12 && z.Z > 0) return (Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);
        var x = Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64
            ? Vector3d.YAxis.CrossProduct(z).GetNormal()
            : Vector3d.ZAxis.CrossProduct(z).GetNormal();
        return (x, z.CrossProduct(x).GetNormal(), z);
    }

    internal override void Write(JsonObject o)
    {
        base.Write(o);
        o["block"] = BlockTableRecord.HandleValue;
        if (!dynamicBlock.IsNull) o["dynamicBlock"] = dynamicBlock.HandleValue;
        o["position"] = Store.P(Position);
        o["rotation"] = Rotation;
        o["scale"] = new JsonArray(ScaleFactors.X, ScaleFactors.Y, ScaleFactors.Z);
        o["normal"] = Store.V(Normal);
        if (attributes.Count > 0) o["attributes"] = Store.Ids(attributes);
        if (dynamicValues.Count > 0) o["dynamicValues"] = new JsonObject(dynamicValues.Select(v => KeyValuePair.Create(v.Key, (JsonNode?)Store.Tagged(v.Value))));
    }

    internal override void Read(JsonObject o, Store.Reader r)
    {
        base.Read(o, r);
        BlockTableRecord = r.Hard(o["block"]);
        dynamicBlock = r.Hard(o["dynamicBlock"]);
        Position = Store.P(o["position"]);
        Rotation = (double?)o["rotation"] ?? 0;
        var scale = Store.V(o["scale"], new Vector3d(1, 1, 1));
        ScaleFactors = new Scale3d(scale.X, scale.Y, scale.Z);
        Normal = Store.V(o["normal"], Vector3d.ZAxis);
        attributes = Store.Ids(o["attributes"], r);
        dynamicValues = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (o["dynamicValues"] is JsonObject values)
        {
            foreach (var (key, value) in values) dynamicValues[key] = Store.Tagged(value);
        }
    }

    private protected override string RxDxfName => "INSERT";
}

/// <summary>
/// This stub offers only AppendAttribute and enumeration. AutoCAD's AttributeCollection also has
/// Count and an indexer.
/// </summary>
public sealed class AttributeCollection : IEnumerable<ObjectId>
{
    private readonly BlockReference owner;

    internal AttributeCollection(BlockReference owner) => this.owner = owner;

    public ObjectId AppendAttribute(AttributeReference attributeToAdd) => owner.AppendAttribute(attributeToAdd);

    public IEnumerator<ObjectId> GetEnumerator() => owner.AttributeIds.Where(id => id.IsLive).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// AutoCAD's class also has Description, PropertyTypeCode and GetAllowedValues, which this stub
/// lacks.
/// </summary>
public sealed class DynamicBlockReferenceProperty
{
    private readonly BlockReference reference;
    private readonly object? defaultValue;

    internal DynamicBlockReferenceProperty(BlockReference reference, string name, DynamicBlockReferencePropertyUnitsType units, bool readOnly, bool show, object? defaultValue)
    {
        this.reference = reference;
        this.defaultValue = defaultValue;
        PropertyName = name;
        UnitsType = units;
        ReadOnly = readOnly;
        Show = show;
    }

    public string PropertyName { get; }

    public DynamicBlockReferencePropertyUnitsType UnitsType { get; }

    public bool ReadOnly { get; }

    public bool Show { get; }

    /// <summary>A distance reads in world units: the stored block-unit value times the reference's X scale.</summary>
    public object? Value
    {
        get
        {
            var stored = reference.DynamicValue(PropertyName, defaultValue);
            return UnitsType == DynamicBlockReferencePropertyUnitsType.Distance && stored is double d ? d * Scale : stored;
        }
        set
        {
            if (ReadOnly) throw new Runtime.Exception(ErrorStatus.NotApplicable, PropertyName + " is read-only");
            object? stored = defaultValue switch
            {
                double => Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture),
                short => Convert.ToInt16(value, System.Globalization.CultureInfo.InvariantCulture),
                int => Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture),
                string => value as string ?? throw new ArgumentException("a text value is expected", nameof(value)),
                _ => value,
            };
            if (UnitsType == DynamicBlockReferencePropertyUnitsType.Distance && stored is double d) stored = d / Scale;
            reference.SetDynamicValue(PropertyName, stored);
        }
    }

    private double Scale => Math.Abs(reference.ScaleFactors.X) is var s && s > 0 ? s : 1;
}

public sealed class DynamicBlockReferencePropertyCollection : IEnumerable<DynamicBlockReferenceProperty>
{
    private readonly List<DynamicBlockReferenceProperty> properties;

    internal DynamicBlockReferencePropertyCollection(BlockReference reference) =>
        properties = (reference.DynamicBlockTableRecord.Target as BlockTableRecord)?.DynamicProperties
            .Select(p => new DynamicBlockReferenceProperty(reference, p.Name, p.Units, p.ReadOnly, p.Show, p.Value)).ToList()
            ?? new List<DynamicBlockReferenceProperty>();

    public IEnumerator<DynamicBlockReferenceProperty> GetEnumerator() => properties.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
