// Stand-in for AutoCAD's command-line editor (Autodesk.AutoCAD.EditorInput): prompts for points,
// entities, numbers, angles, words and keywords, the jig, and boundary tracing. Answers come one
// line each from Editor.Input, messages go to Editor.Output. A point is "x,y" or "x,y,z"; an entity
// is picked by a point on it or inside it (closed curves, regions) or by "#<hex handle>"; an empty
// line is Enter (None where AllowNone, else Cancel); "*cancel*" or the end of the input is Esc.
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput;

/// <summary>
/// The Get methods build their prompt text with PromptOptions.Shown, which adds the keywords and
/// any default in brackets, and read one answer through Ask. Where keywords are checked, this
/// happens before parsing, so a keyword beats a number or point spelled the same way. An answer
/// that cannot be used prints a message, and the prompt is asked again. Pick ranks candidates by
/// distance, with the higher handle first on a tie, and GetEntity takes the first candidate the
/// options allow. GetSelection skips repeat picks and returns Error when nothing was picked.
/// </summary>
public enum PromptStatus { None = 5000, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

public enum SamplerStatus { OK = 0, NoChange = 1, Cancel = 2 }

[Flags]
public enum UserInputControls
{
    GovernedByUCSDetect = 1,
    NullResponseAccepted = 8,
    DoNotEchoCancelForCtrlC = 4,
    NoZeroResponseAccepted = 16,
    NoNegativeResponseAccepted = 32,
    Accept3dCoordinates = 128,
    AcceptOtherInputString = 2048,
    GovernedByOrthoMode = 0x10000,
}

public sealed class KeywordCollection
{
    private readonly List<string> keywords = new();

    internal int Count => keywords.Count;

    public string Default { get; set; } = "";

    public void Add(string globalName) => keywords.Add(globalName);

    /// <summary>The keyword the answer names (whole, or a unique start of it), without case.</summary>
    internal string? Match(string answer)
    {
        var exact = keywords.FirstOrDefault(k => k.Equals(answer, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact;
        var starts = keywords.Where(k => k.StartsWith(answer, StringComparison.OrdinalIgnoreCase)).ToArray();
        return starts.Length == 1 ? starts[0] : null;
    }

    public override string ToString() => string.Join("/", keywords);
}

public abstract class PromptOptions
{
    protected PromptOptions(string message) => Message = message;

    public string Message { get; set; }

    public KeywordCollection Keywords { get; } = new();

    public bool AppendKeywordsToMessage { get; set; } = true;

    internal virtual bool AllowsNone => false;

    internal virtual string Shown(string? defaultText = null)
    {
        var text = Message;
        if (Keywords.Count > 0 && AppendKeywordsToMessage && !text.Contains('[')) text += $" [{Keywords}]";
        if (defaultText is not null && !text.Contains('<')) text += $" <{defaultText}>";
        return text.TrimEnd().EndsWith(':') ? text : text + ": ";
    }
}

public abstract class PromptEditorOptions : PromptOptions
{
    protected PromptEditorOptions(string message) : base(message) { }

    public bool AllowNone { get; set; }

    internal override bool AllowsNone => AllowNone;
}

public sealed class PromptPointOptions : PromptEditorOptions
{
    public PromptPointOptions(string message) : base(message) { }

    public Point3d BasePoint { get; set; }

    public bool UseBasePoint { get; set; }
}

public sealed class PromptEntityOptions : PromptEditorOptions
{
    private readonly List<(Type Type, bool Exact)> allowed = new();
    private string? rejectMessage;

    public PromptEntityOptions(string message) : base(message) { }

    public void SetRejectMessage(string message) => rejectMessage = message;

    public void AddAllowedClass(Type type, bool exactMatch)
    {
        if (rejectMessage is null) throw new Runtime.Exception(ErrorStatus.NotApplicable, "SetRejectMessage must come before AddAllowedClass");
        allowed.Add((type, exactMatch));
    }

    internal string RejectMessage => rejectMessage ?? "\nObject of the wrong type.";

    internal bool Allows(DBObject obj) =>
        allowed.Count == 0 || allowed.Any(a => a.Exact ? obj.GetType() == a.Type : a.Type.IsInstanceOfType(obj));
}

public sealed class PromptDoubleOptions : PromptEditorOptions
{
    public PromptDoubleOptions(string message) : base(message) { }

    public bool AllowNegative { get; set; } = true;

    public bool AllowZero { get; set; } = true;

    public double DefaultValue { get; set; }

    public bool UseDefaultValue { get; set; }
}

public sealed class PromptIntegerOptions : PromptEditorOptions
{
    public PromptIntegerOptions(string message) : base(message) { }

    public bool AllowNegative { get; set; } = true;

    public bool AllowZero { get; set; } = true;

    public int DefaultValue { get; set; }

    public bool UseDefaultValue { get; set; }
}

public sealed class PromptAngleOptions : PromptEditorOptions
{
    public PromptAngleOptions(string message) : base(message) { }

    /// <summary>In radians; answers are typed in degrees.</summary>
    public double DefaultValue { get; set; }

    public bool UseDefaultValue { get; set; }

    public Point3d BasePoint { get; set; }

    public bool UseBasePoint { get; set; }
}

public sealed class PromptStringOptions : PromptEditorOptions
{
    public PromptStringOptions(string message) : base(message) { }

    public bool AllowSpaces { get; set; } = true;

    public string DefaultValue { get; set; } = "";

    public bool UseDefaultValue { get; set; }
}

public sealed class PromptKeywordOptions : PromptEditorOptions
{
    public PromptKeywordOptions(string message) : base(message) { }
}

public class PromptResult
{
    internal PromptResult(PromptStatus status, string stringResult = "")
    {
        Status = status;
        StringResult = stringResult;
    }

    public PromptStatus Status { get; }

    public string StringResult { get; }
}

public sealed class PromptPointResult : PromptResult
{
    internal PromptPointResult(PromptStatus status, Point3d value = default, string stringResult = "") : base(status, stringResult) => Value = value;

    public Point3d Value { get; }
}

public sealed class PromptEntityResult : PromptResult
{
    internal PromptEntityResult(PromptStatus status, ObjectId objectId = default, Point3d pickedPoint = default, string stringResult = "")
        : base(status, stringResult)
    {
        ObjectId = objectId;
        PickedPoint = pickedPoint;
    }

    public ObjectId ObjectId { get; }

    public Point3d PickedPoint { get; }
}

public sealed class PromptSelectionOptions : PromptOptions
{
    public PromptSelectionOptions() : base("\nSelect objects") { }

    internal override bool AllowsNone => true;
}

public sealed class PromptSelectionResult : PromptResult
{
    internal PromptSelectionResult(PromptStatus status, SelectionSet? value = null) : base(status, "") => Value = value;

    public SelectionSet? Value { get; }
}

/// <summary>The objects picked at a selection prompt, each with the point it was picked at.</summary>
public sealed class SelectionSet : IEnumerable<SelectedObject>
{
    private readonly IReadOnlyList<SelectedObject> items;

    internal SelectionSet(IReadOnlyList<SelectedObject> items) => this.items = items;

    public int Count => items.Count;

    public ObjectId[] GetObjectIds() => items.Select(item => item.ObjectId).ToArray();

    public IEnumerator<SelectedObject> GetEnumerator() => items.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class SelectedObject
{
    private readonly Point3d pickedPoint;

    internal SelectedObject(ObjectId objectId, Point3d pickedPoint)
    {
        ObjectId = objectId;
        this.pickedPoint = pickedPoint;
    }

    public ObjectId ObjectId { get; }

    public PickPointDescriptor[] GetPickPoints() => [new PickPointDescriptor(pickedPoint)];
}

public readonly struct PickPointDescriptor
{
    internal PickPointDescriptor(Point3d pointOnLine) => PointOnLine = pointOnLine;

    public Point3d PointOnLine { get; }
}

public sealed class SelectionAddedEventArgs : EventArgs
{
    internal SelectionAddedEventArgs(SelectionSet addedObjects) => AddedObjects = addedObjects;

    public SelectionSet AddedObjects { get; }
}

public delegate void SelectionAddedEventHandler(object sender, SelectionAddedEventArgs e);

public sealed class PromptDoubleResult : PromptResult
{
    internal PromptDoubleResult(PromptStatus status, double value = 0, string stringResult = "") : base(status, stringResult) => Value = value;

    public double Value { get; }
}

public sealed class PromptIntegerResult : PromptResult
{
    internal PromptIntegerResult(PromptStatus status, int value = 0, string stringResult = "") : base(status, stringResult) => Value = value;

    public int Value { get; }
}

public sealed class JigPromptPointOptions : PromptOptions
{
    public JigPromptPointOptions() : base("") { }

    public JigPromptPointOptions(string message) : base(message) { }

    public UserInputControls UserInputControls { get; set; }

    public Point3d BasePoint { get; set; }

    public bool UseBasePoint { get; set; }

    internal override bool AllowsNone => true;
}

/// <summary>What a jig's Sampler asks for: each acquisition reads one input line.</summary>
public sealed class JigPrompts
{
    private readonly Editor editor;

    internal JigPrompts(Editor editor) => this.editor = editor;

    internal PromptResult? Last { get; private set; }

    public PromptPointResult AcquirePoint(JigPromptPointOptions options)
    {
        var result = editor.AskPoint(options);
        Last = result;
        return result;
    }
}

/// <summary>A rubber-band drag: Editor.Drag calls Sampler once for each input line, then draws.</summary>
public abstract class Jig
{
    protected internal abstract SamplerStatus Sampler(JigPrompts prompts);

    internal abstract void Draw();
}

public abstract class DrawJig : Jig
{
    protected internal abstract bool WorldDraw(GraphicsInterface.WorldDraw draw);

    internal override void Draw() => WorldDraw(new GraphicsInterface.WorldDraw());
}

public abstract class EntityJig : Jig
{
    protected EntityJig(Entity entity) => Entity = entity;

    public Entity Entity { get; }

    protected internal abstract bool Update();

    internal override void Draw() => Update();
}

public sealed class Editor
{
    private Vector3d viewOffset;

    internal Editor(Document document) => Document = document;

    internal Document Document { get; }

    /// <summary>Stand-in only: where prompt answers are read from, one line each (none until set).</summary>
    public TextReader Input { get; set; } = TextReader.Null;

    /// <summary>Stand-in only: where prompts and messages are written.</summary>
    public TextWriter Output { get; set; } = Console.Out;

    public void WriteMessage(string message) => Output.Write(message);

    /// <summary>Redraws the view; the stand-in has none.</summary>
    public void Regen() { }

    /// <summary>Screen pixel to world: one unit per pixel, y downwards, from the current view offset.</summary>
    public Point3d PointToWorld(System.Windows.Point pt) => new Point3d(pt.X, -pt.Y, 0) + viewOffset;

    /// <summary>The screen pixel a world point is shown at; the view is panned so that it lands on a whole pixel.</summary>
    internal (int X, int Y) PanTo(Point3d point)
    {
        var x = (int)Math.Round(point.X);
        var y = -(int)Math.Round(point.Y);
        viewOffset = new Vector3d(point.X - x, point.Y + y, point.Z);
        return (x, y);
    }

    public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

    public PromptPointResult GetPoint(PromptPointOptions options) => AskPoint(options);

    public PromptEntityResult GetEntity(PromptEntityOptions options)
    {
        while (true)
        {
            var (status, answer) = Ask(options, options.Shown());
            if (status != PromptStatus.OK) return new PromptEntityResult(status, stringResult: answer);
            if (options.Keywords.Match(answer) is { } keyword) return new PromptEntityResult(PromptStatus.Keyword, stringResult: keyword);
            var picked = Pick(answer);
            if (picked.Count == 0)
            {
                WriteMessage("\n*Invalid selection*");
                continue;
            }
            if (!picked.Any(p => options.Allows(p.Entity)))
            {
                WriteMessage(options.RejectMessage);
                continue;
            }
            var (entity, point) = picked.First(p => options.Allows(p.Entity));
            return new PromptEntityResult(PromptStatus.OK, entity.ObjectId, point);
        }
    }

    /// <summary>One pick a line until an empty line; each pick is announced through SelectionAdded.</summary>
    public PromptSelectionResult GetSelection(PromptSelectionOptions options)
    {
        var selected = new List<SelectedObject>();
        while (true)
        {
            var (status, answer) = Ask(options, options.Shown());
            if (status == PromptStatus.Cancel) return new PromptSelectionResult(PromptStatus.Cancel);
            if (status != PromptStatus.OK) break;
            if (Pick(answer) is not [var (entity, point), ..])
            {
                WriteMessage("\n*Invalid selection*");
                continue;
            }
            if (selected.Any(item => item.ObjectId == entity.ObjectId)) continue;
            var added = new SelectedObject(entity.ObjectId, point);
            selected.Add(added);
            SelectionAdded?.Invoke(this, new SelectionAddedEventArgs(new SelectionSet([added])));
        }
        return selected.Count == 0 ? new PromptSelectionResult(PromptStatus.Error) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(selected));
    }

    public event SelectionAddedEventHandler? SelectionAdded;

    public PromptDoubleResult GetDouble(PromptDoubleOptions options)
    {
        var (status, value, text) = AskNumber(options, options.UseDefaultValue ? options.DefaultValue : null, options.AllowNegative, options.AllowZero,
            answer => double.TryParse(answer, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) ? value : null);
        return new PromptDoubleResult(status, value, text);
    }

    public PromptIntegerResult GetInteger(PromptIntegerOptions options)
    {
        var (status, value, text) = AskNumber(options, options.UseDefaultValue ? options.DefaultValue : null, options.AllowNegative, options.AllowZero,
            answer => int.TryParse(answer, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null);
        return new PromptIntegerResult(status, (int)value, text);
    }

    /// <summary>An angle in degrees, or a point giving the direction from BasePoint; the result is in radians.</summary>
    public PromptDoubleResult GetAngle(PromptAngleOptions options)
    {
        while (true)
        {
            var defaultText = options.UseDefaultValue ? (options.DefaultValue * 180 / Math.PI).ToString("0.####", CultureInfo.InvariantCulture) : null;
            var (status, answer) = Ask(options, options.Shown(defaultText), options.UseDefaultValue);
            if (status == PromptStatus.None && options.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, options.DefaultValue);
            if (status != PromptStatus.OK) return new PromptDoubleResult(status, stringResult: answer);
            if (options.Keywords.Match(answer) is { } keyword) return new PromptDoubleResult(PromptStatus.Keyword, stringResult: keyword);
            if (double.TryParse(answer, NumberStyles.Float, CultureInfo.InvariantCulture, out var degrees) && double.IsFinite(degrees))
            {
                return new PromptDoubleResult(PromptStatus.OK, degrees * Math.PI / 180);
            }
            if (options.UseBasePoint && TryParsePoint(answer, out var point))
            {
                var direction = options.BasePoint.GetVectorTo(point);
                return new PromptDoubleResult(PromptStatus.OK, Math.Atan2(direction.Y, direction.X));
            }
            WriteMessage("\nRequires valid numeric angle or second point.");
        }
    }

    public PromptResult GetString(PromptStringOptions options)
    {
        var (status, answer) = Ask(options, options.Shown(options.UseDefaultValue ? options.DefaultValue : null), true);
        if (status == PromptStatus.None && options.UseDefaultValue) return new PromptResult(PromptStatus.OK, options.DefaultValue);
        if (status == PromptStatus.None) return new PromptResult(options.AllowNone ? PromptStatus.None : PromptStatus.OK, "");
        if (status == PromptStatus.OK && !options.AllowSpaces) answer = answer.Split(' ')[0];
        return new PromptResult(status, answer);
    }

    public PromptResult GetKeywords(PromptKeywordOptions options)
    {
        while (true)
        {
            var hasDefault = options.Keywords.Default.Length > 0;
            var (status, answer) = Ask(options, options.Shown(hasDefault ? options.Keywords.Default : null), hasDefault);
            if (status == PromptStatus.None && hasDefault) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
            if (status != PromptStatus.OK) return new PromptResult(status);
            if (options.Keywords.Match(answer) is { } keyword) return new PromptResult(PromptStatus.OK, keyword);
            WriteMessage("\nInvalid option keyword.");
        }
    }

    /// <summary>Runs the jig's Sampler on the next input line, lets it draw, and returns what it acquired (its status, point or keyword).</summary>
    public PromptResult Drag(Jig jig)
    {
        var prompts = new JigPrompts(this);
        var status = jig.Sampler(prompts);
        if (prompts.Last is not { } result) return new PromptResult(PromptStatus.Cancel);
        if (result.Status == PromptStatus.OK && status != SamplerStatus.Cancel) jig.Draw();
        return result;
    }

    /// <summary>
    /// New curves along the smallest closed loop (closed polyline, circle, region outer loop or hole) in model
    /// space around the seed point, with the loops directly inside it when detecting islands.
    /// </summary>
    public DBObjectCollection TraceBoundary(Point3d seedPoint, bool asIs)
    {
        var database = Document.Database;
        var seed = new Point2d(seedPoint.X, seedPoint.Y);
        var loops = new List<(Point2d[] Ring, double Z, Entity Source)>();
        foreach (var entity in database.ModelSpace.Entities())
        {
            switch (entity)
            {
                case Curve curve when curve.Outline2d() is { Count: >= 3 } outline:
                    loops.Add((outline.ToArray(), curve is Polyline p ? p.Elevation : ((Circle)curve).Center.Z, curve));
                    break;
                case Region region:
                    loops.AddRange(region.Loops.Select(ring => (ring, region.Elevation, (Entity)region)));
                    break;
            }
        }

        var around = loops.Where(l => Geometry2d.Contains(l.Ring, seed))
            .OrderBy(l => Math.Abs(Geometry2d.SignedArea(l.Ring)))
            .FirstOrDefault();
        if (around.Ring is null) throw new Runtime.Exception(ErrorStatus.NotApplicable, "no closed boundary around the point");

        var result = new DBObjectCollection { Trace(around) };
        if (asIs)
        {
            var islands = loops.Where(l => l.Ring != around.Ring && !Geometry2d.Contains(l.Ring, seed)
                                           && l.Ring.All(p => Geometry2d.Contains(around.Ring, p))).ToList();
            foreach (var island in islands.Where(i => !islands.Any(o => o.Ring != i.Ring && i.Ring.All(p => Geometry2d.Contains(o.Ring, p)))))
            {
                result.Add(Trace(island));
            }
        }
        return result;

        static Entity Trace((Point2d[] Ring, double Z, Entity Source) loop)
        {
            if (loop.Source is Circle circle) return new Circle(circle.Center, circle.Normal, circle.Radius);
            var polyline = new Polyline(loop.Ring.Length) { Closed = true, Elevation = loop.Z };
            for (var i = 0; i < loop.Ring.Length; i++) polyline.AddVertexAt(i, loop.Ring[i], 0, 0, 0);
            return polyline;
        }
    }

    /// <summary>A number within the options' limits (Enter gives the default), or a keyword.</summary>
    private (PromptStatus Status, double Value, string Keyword) AskNumber(PromptOptions options, double? defaultValue, bool allowNegative, bool allowZero, Func<string, double?> parse)
    {
        while (true)
        {
            var (status, answer) = Ask(options, options.Shown(defaultValue?.ToString("0.####", CultureInfo.InvariantCulture)), defaultValue is not null);
            if (status == PromptStatus.None && defaultValue is { } fallback) return (PromptStatus.OK, fallback, "");
            if (status != PromptStatus.OK) return (status, 0, "");
            if (options.Keywords.Match(answer) is { } keyword) return (PromptStatus.Keyword, 0, keyword);
            var value = parse(answer);
            if (value is null) WriteMessage("\nRequires numeric value.");
            else if (value < 0 && !allowNegative) WriteMessage("\nValue must be positive.");
            else if (value == 0 && !allowZero) WriteMessage("\nValue must be nonzero.");
            else return (PromptStatus.OK, value.Value, "");
        }
    }

    internal PromptPointResult AskPoint(PromptOptions options)
    {
        while (true)
        {
            var (status, answer) = Ask(options, options.Shown());
            if (status != PromptStatus.OK) return new PromptPointResult(status, stringResult: answer);
            if (options.Keywords.Match(answer) is { } keyword) return new PromptPointResult(PromptStatus.Keyword, stringResult: keyword);
            if (TryParsePoint(answer, out var point)) return new PromptPointResult(PromptStatus.OK, point);
            WriteMessage("\nPoint or option keyword required.");
        }
    }

    /// <summary>Shows the prompt and reads one answer: OK with the text, None for an empty line, Cancel for "*cancel*" or no more input.</summary>
    private (PromptStatus Status, string Answer) Ask(PromptOptions options, string shown, bool emptyIsNone = false)
    {
        WriteMessage(shown);
        var line = Input.ReadLine();
        if (line is null || line.Trim().Equals("*cancel*", StringComparison.OrdinalIgnoreCase))
        {
            WriteMessage("\n*Cancel*");
            return (PromptStatus.Cancel, "");
        }
        var answer = line.Trim();
        if (answer.Length > 0) return (PromptStatus.OK, answer);
        return (options.AllowsNone || emptyIsNone ? PromptStatus.None : PromptStatus.Cancel, "");
    }

    internal static bool TryParsePoint(string text, out Point3d point)
    {
        point = default;
        var parts = text.Split(',');
        if (parts.Length is < 2 or > 3) return false;
        var values = new double[3];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]) || !double.IsFinite(values[i])) return false;
        }
        point = new Point3d(values[0], values[1], values[2]);
        return true;
    }

    /// <summary>
    /// The entity "#handle" names, or the model-space entities within the pick aperture (1/100 of the drawing's
    /// extents) of the point or around it (closed curves, regions), nearest edge first.
    /// </summary>
    internal List<(Entity Entity, Point3d Point)> Pick(string answer)
    {
        var database = Document.Database;
        var modelSpace = database.ModelSpace;
        if (answer.StartsWith('#'))
        {
            return long.TryParse(answer[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var handle)
                   && database.Find(handle) is Entity { IsErased: false } named && named.OwnerId == modelSpace.ObjectId
                ? new() { (named, named.Strokes().SelectMany(s => s).FirstOrDefault()) }
                : new();
        }

        if (!TryParsePoint(answer, out var point)) return new();
        var entities = modelSpace.Entities().ToList();
        var strokes = entities.SelectMany(e => e.Strokes()).SelectMany(s => s).ToList();
        if (strokes.Count == 0) return new();
        var extents = Extents3d.Of(strokes);
        var aperture = Math.Max(1e-6, extents.MinPoint.DistanceTo(extents.MaxPoint) / 100);
        var p = new Point2d(point.X, point.Y);
        return entities
            .Select(e => (Entity: e, Distance: Distance(e, point)))
            .Where(c => c.Distance <= aperture || Inside(c.Entity, p))
            .OrderBy(c => c.Distance)
            .ThenByDescending(c => c.Entity.Handle.Value)
            .Select(c => (c.Entity, point))
            .ToList();
    }

    /// <summary>Inside a closed curve, or in a region's area (inside its outer loop, outside its holes).</summary>
    private static bool Inside(Entity entity, Point2d p) => entity switch
    {
        Curve curve => curve.Outline2d() is { } outline && Geometry2d.Contains(outline, p),
        Region region => region.Loops.Count(l => Geometry2d.Contains(l, p)) % 2 == 1,
        _ => false,
    };

    private static double Distance(Entity entity, Point3d point)
    {
        var p = new Point2d(point.X, point.Y);
        var best = double.MaxValue;
        foreach (var stroke in entity.Strokes())
        {
            if (stroke.Length == 1) best = Math.Min(best, p.GetDistanceTo(new Point2d(stroke[0].X, stroke[0].Y)));
            for (var i = 0; i + 1 < stroke.Length; i++)
            {
                best = Math.Min(best, SegmentDistance(p, new Point2d(stroke[i].X, stroke[i].Y), new Point2d(stroke[i + 1].X, stroke[i + 1].Y)));
            }
        }
        return best;
    }

    private static double SegmentDistance(Point2d p, Point2d a, Point2d b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        var t = lengthSquared == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0, 1);
        return p.GetDistanceTo(new Point2d(a.X + t * dx, a.Y + t * dy));
    }
}
