// Stand-in for AutoCAD's drawing entities (Autodesk.AutoCAD.DatabaseServices): lines, circles,
// polylines, regions, hatches, aligned dimensions, text and attributes, with their geometry,
// extents and transforms. Every entity is drawn as world-space strokes, which give its extents,
// its picking distance and its picture in thumbnails.
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Clipper2Lib;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Each entity keeps its own geometry and turns it into world-space point strokes for extents and
/// drawing. It saves and loads that geometry through JSON Write and Read overrides that chain to
/// the base class. Regions and hatches keep flat point loops at one elevation, and Geometry2d
/// supplies signed area, a point-in-ring test, Clipper2 path conversions and the JSON form of
/// loops. Arcs are never traced: circles are drawn as 64-sided polygons, though their Area stays
/// exact, and polyline bulges are left out of both the drawing and Area.
/// </summary>
public enum BooleanOperationType { BoolUnite = 0, BoolSubtract = 2 }

[Flags]
public enum HatchLoopTypes { Default = 0, External = 1 }

public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }

public abstract class Entity : DBObject
{
    private string layer = "0";

    /// <summary>The layer's name; a new entity is on layer 0.</summary>
    public string Layer
    {
        get => layer;
        set
        {
            // Any name is stored, even one the layer table lacks, whereas AutoCAD throws
            // eKeyNotFound when a resident entity is given a layer that does not exist.
            Touch();
            layer = value;
        }
    }

    public ObjectId LayerId
    {
        get => Database?.LayerTable.Find(layer)?.ObjectId ?? ObjectId.Null;
        set => Layer = (value.Target as LayerTableRecord)?.Name ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, "not a layer");
    }

    /// <summary>The world-space box around the entity; throws NullExtents when it has no geometry.</summary>
    public Extents3d GeometricExtents => Extents3d.Of(Strokes().SelectMany(s => s));

    public void TransformBy(Matrix3d transform)
    {
        Touch();
        Transform(transform);
    }

    /// <summary>Fills the collection with new, non-resident pieces of this entity.</summary>
    public virtual void Explode(DBObjectCollection entitySet) => throw new Runtime.Exception(ErrorStatus.NotApplicable, $"{GetType().Name} cannot be exploded");

    private protected abstract void Transform(Matrix3d transform);

    /// <summary>The entity as world-space polylines.</summary>
    internal abstract IEnumerable<Point3d[]> Strokes();

    internal override void Write(JsonObject o)
    {
        base.Write(o);
        o["layer"] = layer;
    }

    internal override void Read(JsonObject o, Store.Reader r)
    {
        base.Read(o, r);
        layer = (string?)o["layer"] ?? "0";
    }

    internal static Point3d[] Ring(IEnumerable<Point3d> points) => points.Concat(points.Take(1)).ToArray();
}

public abstract class Curve : Entity
{
    public bool Closed => IsClosed;

    /// <summary>The enclosed area of a closed curve (always positive).</summary>
    public virtual double Area => 0;

    private protected virtual bool IsClosed => false;

    /// <summary>The closed outline as points in the XY plane (for regions, hatches and boundaries).</summary>
    internal virtual IReadOnlyList<Point2d>? Outline2d() => null;
}

public sealed class Line : Curve
{
    internal Line() { }

    public Line(Point3d pointer1, Point3d pointer2)
    {
        StartPoint = pointer1;
        EndPoint = pointer2;
    }

    internal Point3d StartPoint { get; set; }

    internal Point3d EndPoint { get; set; }

    private protected override void Transform(Matrix3d transform)
    {
        StartPoint = StartPoint.TransformBy(transform);
        EndPoint = EndPoint.TransformBy(transform);
    }

    internal override IEnumerable<Point3d[]> Strokes() => new[] { new[] { StartPoint, EndPoint } };

    internal override void Write(JsonObject o)
    {
        base.Write(o);
        o["start"] = Store.P(StartPoint);
        o["end"] = Store.P(EndPoint);
    }

    internal override void Read(JsonObject o, Store.Reader r)
    {
        base.Read(o, r);
        StartPoint = Store.P(o["start"]);
        EndPoint = Store.P(o["end"]);
    }

    private protected override string RxDxfName => "LINE";
}

public sealed class Circle : Curve
{
    private const int Sides = 64;

    internal Circle() { }

    public Circle(Point3d center, Vector3d normal, double radius)
    {
        Center = center;
        Normal = normal;
        Radius = radius;
    }

    internal Point3d Center { get; set; }

    internal Vector3d Normal { get; set; } = Vector3d.ZAxis;

    internal double Radius { get; set; }

    public override double Area => Math.PI * Radius * Radius;

    private protected override bool IsClosed => true;

    internal override IReadOnlyList<Point2d> Outline2d() =>
        Enumerable.Range(0, Sides).Select(i => 2 * Math.PI * i / Sides)
            .Select(a => new Point2d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a))).ToArray();

    /// <summary>
    /// Normal is left as it was and only the radius is scaled by PlanarScale, so a rotation out of
    /// the XY plane does not tilt the circle as it would in AutoCAD.
    /// </summary>
    private protected override void Transform(Matrix3d transform)
    {
        Radius *= transform.PlanarScale;
        Center = Center.TransformBy(transform);
    }

    /// <summary>
    /// The polygon always lies flat in XY at the centre's height, whatever Normal is, while an
    /// AutoCAD circle lies in the plane square to its normal.
    /// </summary>
    internal override IEnumerable<Point3d[]> Strokes() =>
        new[] { Ring(Outline2d().Select(p => new Point3d(p.X, p.Y, Center.Z))) };

    internal override void Write(JsonObject o)
    {
        base.Write(o);
        o["center"] = Store.P(Center);
        o["normal"] = Store.V(Normal);
        o["radius"] = Radius;
    }

    internal override void Read(JsonObject o, Store.Reader r)
    {
        base.Read(o, r);
        Center = Store.P(o["center"]);
        Normal = Store.V(o["normal"], Vector3d.ZAxis);
        Radius = (double?)o["radius"] ?? 0;
    }

    private protected override string RxDxfName => "CIRCLE";
}

/// <summary>A lightweight polyline in the XY plane at Elevation; bulges are kept but drawn as straight segments.</summary>
public sealed class Polyline : Curve
{
    private List<(Point2d Point, double Bulge, double StartWidth, double EndWidth)> vertices = new();
    private bool closed;

    internal Polyline() { }

    public Polyline(int vertices) => this.vertices.Capacity = vertices;

    public new bool Closed
    {
        get => closed;
        set
        {
            Touch();
            closed = value;
        }
    }

    public double Elevation { get; set; }

    internal Vector3d Normal { get; set; } = Vector3d.ZAxis;

    public int NumberOfVertices => vertices.Count;

    /// <summary>
    /// Area uses the vertices alone and ignores bulges, so arc segments add nothing here, unlike
    /// AutoCAD's Polyline.Area.
    /// </summary>
    public override double Area => Math.Abs(Geometry2d.SignedArea(vertices.Select(v => v.Point).ToArray()));

    private protected override bool IsClosed => closed;

    public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
    {
        Touch();
        vertices.Insert(index, (pt, bulge, startWidth, endWidth));
    }

    public Point2d GetPoint2dAt(int index) => vertices[index].Point;

    private Point3d GetPoint3dAt(int index) => new(vertices[index].Point.X, vertices[index].Point.Y, Elevation);

    internal override IReadOnlyList<Point2d>? Outline2d() => closed && vertices.Count >= 3 ? vertices.Select(v => v.Point).ToArray() : null;

    /// <summary>
    /// Normal is not transformed and each vertex is flattened to its XY after the move, with
    /// Elevation taken from the last vertex's Z. AutoCAD instead turns the normal, so a tilted
    /// polyline stays whole in its new plane.
    /// </summary>
    private protected override void Transform(Matrix3d transform)
    {
        var mirror = transform.IsMirroring;
        var elevation = Elevation;
        vertices = vertices.Select(v =>
        {
            var p = new Point3d(v.Point.X, v.Point.Y, elevation).TransformBy(transform);
            Elevation = p.Z;
            return (new Point2d(p.X, p.Y), mirror ? -v.Bulge : v.Bulge, v.StartWidth, v.EndWidth);
        }).ToList();
        if (vertices.Count == 0) Elevation = new Point3d(0, 0, elevation).TransformBy(transform).Z;
    }

    internal override IEnumerable<Point3d[]> Strokes()
    {
        var points = vertices.Select((_, i) => GetPoint3dAt(i)).ToArray();
        return new[] { closed && points.Length > 1 ? Ring(points) : points };
    }

    internal override void Write(JsonObject o)
    {
        base.Write(o);
        o["closed"] = closed;
        o["elevation"] = Elevation;
        o["normal"] = Store.V(Normal);
        o["vertices"] = new JsonArray(vertices.Select(v => (JsonNode?)new JsonArray(v.Point.X, v.Point.Y, v.Bulge, v.StartWidth, v.EndWidth)).ToArray());
    }

    internal override void Read(JsonObject o, Store.Reader r)
    {
        base.Read(o, r);
        closed = (bool?)o["closed"] ?? false;
        Elevation = (double?)o["elevation"] ?? 0;
        Normal = Store.V(o["normal"], Vector3d.ZAxis);
        vertices = o["vertices"]!.AsArray()
            .Select(n => n!.AsArray())
            .Select(a => (new Point2d((double)a[0]!, (double)a[1]!), (double)a[2]!, (double)a[3]!, (double)a[4]!))
            .ToList();
    }

    private protected override string RxDxfName => "LWPOLYLINE";
}

/// <summary>A planar area bounded by closed loops (outer loops counter-clockwise, holes clockwise) at an elevation.</summary>
public sealed class Region : Entity
{
    private List<Point2d[]> loops = new();
    private double elevation;

    /// <summary>One region for each closed curve (polyline, circle) in the collection.</summary>
    public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
    {
        var regions = new DBObjectCollection();
        foreach (var item in curveSegments)
        {
            // Each curve must be closed on its own, so open curves that join end to end into a
            // loop throw here, whereas AutoCAD builds regions from such loops.
            if (item is not Curve curve || curve.Outline2d() is not { Count: >= 3 } outline)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "a region needs closed curves");
            }

            var ring = outline.ToArray();
            if (Geometry2d.SignedArea(ring) < 0) Array.Reverse(ring);
            var z = curve is Polyline polyline ? polyline.Elevation : ((Circle)curve).Center.Z;
            regions.Add(new Region { loops = new List<Point2d[]> { ring }, elevation = z, Layer = curve.Layer });
        }
        return regions;
    }

    public double Area => loops.Sum(Geometry2d.SignedArea);

    internal IReadOnlyList<Point2d[]> Loops => loops;

    internal double Elevation => elevation;

    /// <summary>Unites with or subtracts the other region in place; the other region is left empty.</summary>
    public void BooleanOperation(BooleanOperationType operation, Region otherRegion)
    {
        Touch();
        otherRegion.Touch();
        var subject = Geometry2d.ToPaths(loops);
        var clip = Geometry2d.ToPaths(otherRegion.loops);
        // Any operation other than BoolUnite subtracts; AutoCAD's enum also has BoolIntersect,
        // which keeps only the overlap.
        var result = operation switch
        {
            BooleanOperationType.BoolUnite => Clipper.Union(subject, clip, FillRule.NonZero, Geometry2d.Precision),
            _ => Clipper.Difference(subject, clip, FillRule.NonZero, Geometry2d.Precision),
        };
        loops = Geometry2d.FromPaths(result);
        otherRegion.loops = new List<Point2d[]>();
    }

    private protected override void Transform(Matrix3d transform)
    {
        var mirror = transform.IsMirroring;
        var z = elevation;
        loops = loops.Select(loop =>
        {
            var moved = loop.Select(p => new Point3d(p.X, p.Y, z).TransformBy(transform)).ToArray();
            if (moved.Length > 0) elevation = moved[0].Z;
            var ring = moved.Select(p => new Point2d(p.X, p.Y)).ToArray();
            if (mirror) Array.Reverse(ring);
            return ring;
        }).ToList();
    }

    internal override IEnumerable<Point3d[]> Strokes() =>
        loops.Select(loop => Ring(loop.Select(p => new Point3d(p.X, p.Y, elevation))));

    internal override void Write(JsonObject o)
    {
        base.Write(o);
        o["elevation"] = elevation;
        o["loops"] = Geometry2d.Write(loops);
    }

    internal override void Read(JsonObject o, Store.Reader r)
    {
        base.Read(o, r);
        elevation = (double?)o["elevation"] ?? 0;
        loops = Geometry2d.Read(o["loops"]);
    }

    private protected override string RxDxfName => "REGION";
}

public sealed class Hatch : Entity
{
    private List<(HatchLoopTypes Type, List<ObjectId> Ids, Point2d[] Points)> loops = new();

    public bool Associative { get; set; }

    public double PatternScale { get; set; } = 1;

    public string PatternName { get; private set; } = "SOLID";

    public HatchPatternType PatternType { get; private set; } = HatchPatternType.PreDefined;

    internal double Elevation { get; set; }

    public int NumberOfLoops => loops.Count;

    public void RemoveLoopAt(int loopIndex)
    {
        Touch();
        loops.RemoveAt(loopIndex);
    }

    /// <summary>A loop along the given closed curves; an associative hatch remembers their ids.</summary>
    public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjectIds)
    {
        Touch();
        var points = new List<Point2d>();
        foreach (var id in dbObjectIds)
        {
            var curve = id.Target as Curve ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, "a hatch loop needs curves");
            points.AddRange(curve.Outline2d() ?? curve.Strokes().SelectMany(s => s).Select(p => new Point2d(p.X, p.Y)).ToArray());
            if (curve is Polyline polyline) Elevation = polyline.Elevation;
        }
        if (points.Count < 3) throw new Runtime.Exception(ErrorStatus.InvalidInput, "degenerate hatch loop");
        loops.Add((loopType, Associative ? dbObjectIds.ToList() : new List<ObjectId>(), points.ToArray()));
    }

    /// <summary>
    /// Does nothing here, so no pattern lines are computed and the hatch is drawn and measured by
    /// its boundary loops alone, whereas AutoCAD evaluates the pattern in this call.
    /// </summary>
    public void EvaluateHatch(bool underEstimateNumLines) { }

    public void SetHatchPattern(HatchPatternType patternType, string patternName)
    {
        Touch();
        PatternType = patternType;
        PatternName = patternName;
    }

    /// <summary>The boundary objects of an associative hatch.</summary>
    public ObjectIdCollection GetAssociatedObjectIds() =>
        new(Associative ? loops.SelectMany(l => l.Ids).Where(id => !id.IsNull).Distinct().ToArray() : Array.Empty<ObjectId>());

    private protected override void Transform(Matrix3d transform)
    {
        var z = Elevation;
        PatternScale *= transform.PlanarScale;
        loops = loops.Select(l =>
        {
            var moved = l.Points.Select(p => new Point3d(p.X, p.Y, z).TransformBy(transform)).ToArray();
            if (moved.Length > 0) Elevation = moved[0].Z;
            return (l.Type, l.Ids, moved.Select(p => new Point2d(p.X, p.Y)).ToArray());
        }).ToList();
    }

    internal override IEnumerable<Point3d[]> Strokes() =>
        loops.Select(l => Ring(l.Points.Select(p => new Point3d(p.X, p.Y, Elevation))));

    internal override void Write(JsonObject o)
    {
        base.Write(o);
        o["associative"] = Associative;
        o["patternScale"] = PatternScale;
        o["pattern"] = PatternName;
        o["patternType"] = (int)PatternType;
        o["elevation"] = Elevation;
        o["loops"] = new JsonArray(loops.Select(l => (JsonNode?)new JsonObject
        {
            ["type"] = (int)l.Type,
            ["ids"] = Store.Ids(l.Ids),
            ["points"] = Geometry2d.Write(new[] { l.Points })[0]!.DeepClone(),
        }).ToArray());
    }

    internal override void Read(JsonObject o, Store.Reader r)
    {
        base.Read(o, r);
        Associative = (bool?)o["associative"] ?? false;
        PatternScale = (double?)o["patternScale"] ?? 1;
        PatternName = (string?)o["pattern"] ?? "SOLID";
        PatternType = (HatchPatternType?)(int?)o["patternType"] ?? HatchPatternType.PreDefined;
        Elevation = (double?)o["elevation"] ?? 0;
        loops = o["loops"]!.AsArray().Select(n => n!.AsObject()).Select(l => (
            (HatchLoopTypes)(int)l["type"]!,
            l["ids"]!.AsArray().Select(r.Soft).Where(id => !id.IsNull).ToList(),
            Geometry2d.Read(new JsonArray(l["points"]!.DeepClone()))[0])).ToList();
    }

    private protected override string RxDxfName => "HATCH";
}

public abstract class Dimension : Entity
{
    internal string DimensionText { get; set; } = "";

    internal ObjectId DimensionStyle { get; set; }

    public double Dimtxt { get; set; } = 2.5;

    public double Dimasz { get; set; } = 2.5;

    public double Dimexo { get; set; } = 0.625;

    public double Dimexe { get; set; } = 1.25;

    public int Dimdec { get; set; } = 4;

    internal override void Write(JsonObject o)
    {
        base.Write(o);
        o["text"] = DimensionText;
        o["style"] = DimensionStyle.HandleValue;
        o["dimtxt"] = Dimtxt;
        o["dimasz"] = Dimasz;
        o["dimexo"] = Dimexo;
        o["dimexe"] = Dimexe;
        o["dimdec"] = Dimdec;
    }

    internal override void Read(JsonObject o, Store.Reader r)
    {
        base.Read(o, r);
        DimensionText = (string?)o["text"] ?? "";
        DimensionStyle = r.Soft(o["style"]);
        Dimtxt = (double?)o["dimtxt"] ?? 2.5;
        Dimasz = (double?)o["dimasz"] ?? 2.5;
        Dimexo = (double?)o["dimexo"] ?? 0.625;
        Dimexe = (double?)o["dimexe"] ?? 1.25;
        Dimdec = (int?)o["dimdec"] ?? 4;
    }

    private protected override string RxDxfName => "DIMENSION";
}

public sealed class AlignedDimension : Dimension
{
    internal AlignedDimension() { }

    public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
    {
        XLine1Point = xLine1Point;
        XLine2Point = xLine2Point;
        DimLinePoint = dimensionLinePoint;
        DimensionText = dimensionText;
        DimensionStyle = dimensionStyle;
    }

    internal Point3d XLine1Point { get; set; }

    internal Point3d XLine2Point { get; set; }

    internal Point3d DimLinePoint { get; set; }

    private protected override void Transform(Matrix3d transform)
    {
        XLine1Point = XLine1Point.TransformBy(transform);
        XLine2Point = XLine2Point.TransformBy(transform);
        DimLinePoint = DimLinePoint.TransformBy(transform);
    }

    /// <summary>The two extension lines and the dimension line through DimLinePoint.</summary>
    internal override IEnumerable<Point3d[]> Strokes()
    {
        // Only the extension and dimension lines are drawn, starting at the defining points
        // themselves. Dimexo, Dimexe, arrowheads and text are ignored, so these extents come out
        // smaller than AutoCAD's, which take in the text and arrows.
        var along = XLine1Point.GetVectorTo(XLine2Point);
        if (along.Length == 0) return new[] { new[] { XLine1Point, DimLinePoint } };
        var direction = along.GetNormal();
        var offset = XLine1Point.GetVectorTo(DimLinePoint);
        var normal = offset - direction * offset.DotProduct(direction);
        var d1 = XLine1Point + normal;
        var d2 = XLine2Point + normal;
        return new[] { new[] { XLine1Point, d1 }, new[] { XLine2Point, d2 }, new[] { d1, d2 } };
    }

    internal override void Write(JsonObject o)
    {
        base.Write(o);
        o["xline1"] = Store.P(XLine1Point);
        o["xline2"] = Store.P(XLine2Point);
        o["dimline"] = Store.P(DimLinePoint);
    }

    internal override void Read(JsonObject o, Store.Reader r)
    {
        base.Read(o, r);
        XLine1Point = Store.P(o["xline1"]);
        XLine2Point = Store.P(o["xline2"]);
        DimLinePoint = Store.P(o["dimline"]);
    }
}

public class DBText : Entity
{
    public Point3d Position { get; set; }

    public string TextString { get; set; } = "";

    public double Height { get; set; } = 2.5;

    public double Rotation { get; set; }

    private protected override void Transform(Matrix3d transform)
    {
        var x = transform.Apply(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0));
        Height *= transform.PlanarScale;
        Rotation = Math.Atan2(x.Y, x.X);
        Position = Position.TransformBy(transform);
    }

    /// <summary>The box the text takes, about 0.7 of the height per character.</summary>
    internal override IEnumerable<Point3d[]> Strokes()
    {
        var x = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0) * Math.Max(1, TextString.Length) * Height * 0.7;
        var y = new Vector3d(-Math.Sin(Rotation), Math.Cos(Rotation), 0) * Height;
        return new[] { Ring(new[] { Position, Position + x, Position + x + y, Position + y }) };
    }

    internal override void Write(JsonObject o)
    {
        base.Write(o);
        o["position"] = Store.P(Position);
        o["text"] = TextString;
        o["height"] = Height;
        o["rotation"] = Rotation;
    }

    internal override void Read(JsonObject o, Store.Reader r)
    {
        base.Read(o, r);
        Position = Store.P(o["position"]);
        TextString = (string?)o["text"] ?? "";
        Height = (double?)o["height"] ?? 2.5;
        Rotation = (double?)o["rotation"] ?? 0;
    }

    private protected override string RxDxfName => "TEXT";
}

public sealed class AttributeReference : DBText
{
    public string Tag { get; set; } = "";

    public bool Invisible { get; set; }

    internal override void Write(JsonObject o)
    {
        base.Write(o);
        o["tag"] = Tag;
        if (Invisible) o["invisible"] = true;
    }

    internal override void Read(JsonObject o, Store.Reader r)
    {
        base.Read(o, r);
        Tag = (string?)o["tag"] ?? "";
        Invisible = (bool?)o["invisible"] ?? false;
    }

    private protected override string RxDxfName => "ATTRIB";
}

/// <summary>An attribute's tag in a block definition; a reference's own values are its AttributeReferences.</summary>
public sealed class AttributeDefinition : DBText
{
    public string Tag { get; set; } = "";

    public bool Constant { get; set; }

    internal override void Write(JsonObject o)
    {
        base.Write(o);
        o["tag"] = Tag;
        if (Constant) o["constant"] = true;
    }

    internal override void Read(JsonObject o, Store.Reader r)
    {
        base.Read(o, r);
        Tag = (string?)o["tag"] ?? "";
        Constant = (bool?)o["constant"] ?? false;
    }

    private protected override string RxDxfName => "ATTDEF";
}

/// <summary>Plane geometry shared by regions, hatches and boundary tracing (Clipper2 for booleans).</summary>
internal static class Geometry2d
{
    internal const int Precision = 6;

    internal static double SignedArea(IReadOnlyList<Point2d> ring)
    {
        double sum = 0;
        for (var i = 0; i < ring.Count; i++)
        {
            var a = ring[i];
            var b = ring[(i + 1) % ring.Count];
            sum += a.X * b.Y - b.X * a.Y;
        }
        return sum / 2;
    }

    internal static bool Contains(IReadOnlyList<Point2d> ring, Point2d p)
    {
        var inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            if ((ring[i].Y > p.Y) != (ring[j].Y > p.Y) &&
                p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    internal static PathsD ToPaths(IEnumerable<Point2d[]> loops) =>
        new(loops.Select(loop => new PathD(loop.Select(p => new PointD(p.X, p.Y)))));

    internal static List<Point2d[]> FromPaths(PathsD paths) =>
        paths.Select(path => path.Select(p => new Point2d(p.x, p.y)).ToArray()).Where(loop => loop.Length >= 3).ToList();

    internal static JsonArray Write(IEnumerable<Point2d[]> loops) =>
        new(loops.Select(loop => (JsonNode?)new JsonArray(loop.Select(p => (JsonNode?)new JsonArray(p.X, p.Y)).ToArray())).ToArray());

    internal static List<Point2d[]> Read(JsonNode? node) =>
        node is JsonArray a
            ? a.Select(loop => loop!.AsArray().Select(p => new Point2d((double)p![0]!, (double)p[1]!)).ToArray()).ToList()
            : new List<Point2d[]>();
}
