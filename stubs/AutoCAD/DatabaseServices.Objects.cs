// Stand-in for AutoCAD's database objects (Autodesk.AutoCAD.DatabaseServices): the object base with
// extended data and extension dictionaries, result buffers, dictionaries, Xrecords, symbol tables
// and the id/object collections.
using System.Collections;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Only a few group codes are defined here; AutoCAD's DxfCode has many more.
/// </summary>
public enum DxfCode
{
    Text = 1,
    Real = 40,
    Int16 = 70,
    Int32 = 90,
    ExtendedDataAsciiString = 1000,
    ExtendedDataRegAppName = 1001,
    ExtendedDataReal = 1040,
}

public readonly struct TypedValue : IEquatable<TypedValue>
{
    public TypedValue(int typeCode, object? value)
    {
        TypeCode = (short)typeCode;
        Value = value;
    }

    public short TypeCode { get; }

    public object? Value { get; }

    public bool Equals(TypedValue other) => TypeCode == other.TypeCode && Equals(Value, other.Value);
    public override bool Equals(object? obj) => obj is TypedValue other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(TypeCode, Value);
    public override string ToString() => $"({TypeCode},{Value})";
}

/// <summary>
/// Only construction and AsArray exist here. AutoCAD's ResultBuffer can also add values and be
/// enumerated.
/// </summary>
public sealed class ResultBuffer : DisposableWrapper
{
    private readonly List<TypedValue> values;

    public ResultBuffer(params TypedValue[] values) => this.values = new List<TypedValue>(values);

    public TypedValue[] AsArray() => values.ToArray();
}

/// <summary>A database-resident (or not yet resident) object. Its state is kept as JSON for rollback, cloning and files.</summary>
public abstract class DBObject : RXObject
{
    private List<TypedValue> xdata = new();

    /// <summary>Null until the object is added to a database.</summary>
    public Database? Database { get; private set; }

    public ObjectId ObjectId { get; private set; }

    public ObjectId OwnerId { get; internal set; }

    public Handle Handle => ObjectId.Handle;

    public bool IsErased { get; private set; }

    public ObjectId ExtensionDictionary { get; private set; }

    internal Transaction? OpenedIn { get; set; }

    internal void Attach(Database database, long handle, ObjectId owner)
    {
        Database = database;
        ObjectId = new ObjectId(database, handle);
        OwnerId = owner;
    }

    internal void MarkRolledBack() => IsErased = true;

    /// <summary>Records the state for rollback in the transaction this object was opened in (or the open one).</summary>
    internal void Touch()
    {
        if (Database is null) return;
        var transaction = OpenedIn is { Ended: false } opened ? opened : Database.TransactionManager.TopTransaction;
        transaction?.Save(this);
    }

    /// <summary>
    /// This stub has no read or write open modes. This call only records state for rollback, and
    /// objects can be changed without upgrading first, whereas AutoCAD throws NotOpenForWrite.
    /// </summary>
    public void UpgradeOpen() => Touch();

    public void Erase() => Erase(true);

    public void Erase(bool erasing)
    {
        if (IsErased == erasing) return;
        Touch();
        IsErased = erasing;
        Database?.RaiseErased(this, erasing);
    }

    /// <summary>All applications' extended data, each group starting with its 1001 name; null when there is none.</summary>
    public ResultBuffer? XData
    {
        get => xdata.Count == 0 ? null : new ResultBuffer(xdata.ToArray());
        set
        {
            // The application names are not checked against the RegAppTable here. AutoCAD rejects
            // xdata for an application that is not registered.
            Touch();
            if (value is null) return;
            foreach (var group in Groups(value.AsArray()))
            {
                var name = group[0].Value?.ToString() ?? "";
                var existing = Groups(xdata.ToArray()).Where(g => !SameApp(g, name));
                xdata = existing.Concat(group.Count > 1 ? new[] { group } : Array.Empty<List<TypedValue>>()).SelectMany(g => g).ToList();
            }
        }
    }

    public ResultBuffer? GetXDataForApplication(string applicationName) =>
        Groups(xdata.ToArray()).FirstOrDefault(group => SameApp(group, applicationName)) is { } found
            ? new ResultBuffer(found.ToArray())
            : null;

    internal IEnumerable<string> XDataApplications => Groups(xdata.ToArray()).Select(g => g[0].Value?.ToString() ?? "");

    public void CreateExtensionDictionary()
    {
        if (!ExtensionDictionary.IsNull) return;
        ExtensionDictionary = AddOwned(new DBDictionary());
    }

    /// <summary>Makes obj resident in this object's database, owned by this object (which is touched first).</summary>
    internal ObjectId AddOwned(DBObject obj)
    {
        if (Database is null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
        Touch();
        return Database.Add(obj, ObjectId, OpenedIn);
    }

    private static bool SameApp(List<TypedValue> group, string name) =>
        string.Equals(group[0].Value?.ToString(), name, StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<List<TypedValue>> Groups(TypedValue[] values)
    {
        List<TypedValue>? group = null;
        foreach (var value in values)
        {
            if (value.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
            {
                if (group is not null) yield return group;
                group = new List<TypedValue>();
            }
            group?.Add(value);
        }
        if (group is not null) yield return group;
    }

    /// <summary>A non-resident copy (no id, no extension dictionary) carrying the same data.</summary>
    public override object Clone()
    {
        var copy = Store.Create(Store.TypeName(this));
        copy.Read(SaveState(), new Store.Reader(Database));
        copy.ExtensionDictionary = ObjectId.Null;
        copy.OwnerId = ObjectId.Null;
        return copy;
    }

    internal JsonObject SaveState()
    {
        var node = new JsonObject { ["type"] = Store.TypeName(this), ["handle"] = ObjectId.HandleValue };
        Write(node);
        return node;
    }

    internal void RestoreState(JsonObject state) => Read(state, new Store.Reader(Database));

    internal virtual void Write(JsonObject o)
    {
        o["owner"] = OwnerId.HandleValue;
        if (IsErased) o["erased"] = true;
        if (!ExtensionDictionary.IsNull) o["xdict"] = ExtensionDictionary.HandleValue;
        if (xdata.Count > 0) o["xdata"] = Store.Values(xdata);
    }

    internal virtual void Read(JsonObject o, Store.Reader r)
    {
        OwnerId = r.Soft(o["owner"]);
        IsErased = (bool?)o["erased"] ?? false;
        ExtensionDictionary = r.Hard(o["xdict"]);
        xdata = Store.Values(o["xdata"]);
    }
}

public readonly struct DBDictionaryEntry
{
    public DBDictionaryEntry(string key, ObjectId value)
    {
        Key = key;
        Value = value;
    }

    public string Key { get; }

    public ObjectId Value { get; }
}

/// <summary>A dictionary of named objects, sorted by key, keys compared without case.</summary>
public sealed class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
{
    private SortedDictionary<string, ObjectId> entries = new(StringComparer.OrdinalIgnoreCase);

    public bool Contains(string key) => entries.TryGetValue(key, out var id) && id.IsLive;

    public ObjectId GetAt(string key) =>
        entries.TryGetValue(key, out var id) ? id : throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);

    public ObjectId SetAt(string key, DBObject value)
    {
        Touch();
        if (Database is null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
        var id = value.Database is null ? Database.Add(value, ObjectId, OpenedIn) : value.ObjectId;
        value.OwnerId = ObjectId;
        entries[key] = id;
        return id;
    }

    public void Remove(string key)
    {
        Touch();
        if (!entries.Remove(key)) throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);
    }

    public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
        entries.Where(e => e.Value.IsLive).Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal override void Write(JsonObject o)
    {
        base.Write(o);
        o["entries"] = new JsonObject(entries.Where(e => e.Value.IsLive).Select(e => KeyValuePair.Create(e.Key, (JsonNode?)e.Value.HandleValue)));
    }

    internal override void Read(JsonObject o, Store.Reader r)
    {
        base.Read(o, r);
        entries = new SortedDictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in o["entries"]!.AsObject())
        {
            var id = r.Hard(value);
            if (!id.IsNull) entries[key] = id;
        }
    }
}

public sealed class Xrecord : DBObject
{
    private TypedValue[]? data;

    /// <summary>The stored values, or null when none were stored.</summary>
    public ResultBuffer? Data
    {
        get => data is null ? null : new ResultBuffer(data);
        set
        {
            Touch();
            data = value?.AsArray();
        }
    }

    internal override void Write(JsonObject o)
    {
        base.Write(o);
        if (data is not null) o["data"] = Store.Values(data);
    }

    internal override void Read(JsonObject o, Store.Reader r)
    {
        base.Read(o, r);
        data = o["data"] is null ? null : Store.Values(o["data"]).ToArray();
    }
}

public abstract class SymbolTableRecord : DBObject
{
    private string name = "";

    public string Name
    {
        get => name;
        set
        {
            Touch();
            name = value;
        }
    }

    internal override void Write(JsonObject o)
    {
        base.Write(o);
        o["name"] = name;
    }

    internal override void Read(JsonObject o, Store.Reader r)
    {
        base.Read(o, r);
        name = (string?)o["name"] ?? "";
    }
}

/// <summary>A table of named records; records are found by name without case.</summary>
public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
{
    private List<ObjectId> records = new();

    public bool Has(string key) => Find(key) is not null;

    public ObjectId this[string key] => Find(key)?.ObjectId ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);

    public ObjectId Add(SymbolTableRecord record)
    {
        if (Database is null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
        if (Has(record.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, record.Name);
        var id = AddOwned(record);
        records.Add(id);
        return id;
    }

    internal SymbolTableRecord? Find(string key) => records
        .Select(id => id.Target as SymbolTableRecord)
        .FirstOrDefault(r => r is { IsErased: false } && string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase));

    public IEnumerator<ObjectId> GetEnumerator() => records.Where(id => id.IsLive).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal override void Write(JsonObject o)
    {
        base.Write(o);
        o["records"] = Store.Ids(records);
    }

    internal override void Read(JsonObject o, Store.Reader r)
    {
        base.Read(o, r);
        records = Store.Ids(o["records"], r);
    }
}

public sealed class BlockTable : SymbolTable { }

public sealed class LayerTable : SymbolTable { }

public sealed class RegAppTable : SymbolTable { }

public sealed class RegAppTableRecord : SymbolTableRecord { }

public sealed class LayerTableRecord : SymbolTableRecord
{
    /// <summary>
    /// These layer properties never call Touch, so their changes are not recorded and they survive
    /// a transaction abort. AutoCAD undoes every change made in an aborted transaction.
    /// </summary>
    public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);

    public bool IsOff { get; set; }

    public bool IsHidden { get; set; }

    public bool IsPlottable { get; set; } = true;

    internal override void Write(JsonObject o)
    {
        base.Write(o);
        o["color"] = Color.ColorIndex;
        o["off"] = IsOff;
        o["hidden"] = IsHidden;
        o["plot"] = IsPlottable;
    }

    internal override void Read(JsonObject o, Store.Reader r)
    {
        base.Read(o, r);
        Color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, (short?)o["color"] ?? 7);
        IsOff = (bool?)o["off"] ?? false;
        IsHidden = (bool?)o["hidden"] ?? false;
        IsPlottable = (bool?)o["plot"] ?? true;
    }
}

public sealed class DBObjectCollection : Collection<DBObject>
{
}

public sealed class ObjectIdCollection : Collection<ObjectId>
{
    public ObjectIdCollection() { }

    public ObjectIdCollection(ObjectId[] ids) : base(new List<ObjectId>(ids)) { }
}

public readonly struct IdPair
{
    internal IdPair(ObjectId key, ObjectId value)
    {
        Key = key;
        Value = value;
    }

    public ObjectId Key { get; }

    public ObjectId Value { get; }
}

/// <summary>Source id to clone id, filled by WblockCloneObjects.</summary>
public sealed class IdMapping : DisposableWrapper, IEnumerable<IdPair>
{
    private readonly Dictionary<ObjectId, IdPair> pairs = new();

    public IdPair this[ObjectId key] => pairs.TryGetValue(key, out var pair) ? pair : throw new Runtime.Exception(ErrorStatus.KeyNotFound);

    internal bool TryGet(ObjectId key, out ObjectId value)
    {
        var found = pairs.TryGetValue(key, out var pair);
        value = pair.Value;
        return found;
    }

    internal void Set(IdPair pair) => pairs[pair.Key] = pair;

    public IEnumerator<IdPair> GetEnumerator() => pairs.Values.ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public struct Extents3d
{
    public Extents3d(Point3d min, Point3d max)
    {
        MinPoint = min;
        MaxPoint = max;
    }

    public Point3d MinPoint { get; private set; }

    public Point3d MaxPoint { get; private set; }

    public void AddExtents(Extents3d other)
    {
        AddPoint(other.MinPoint);
        AddPoint(other.MaxPoint);
    }

    internal void AddPoint(Point3d point)
    {
        MinPoint = new Point3d(Math.Min(MinPoint.X, point.X), Math.Min(MinPoint.Y, point.Y), Math.Min(MinPoint.Z, point.Z));
        MaxPoint = new Point3d(Math.Max(MaxPoint.X, point.X), Math.Max(MaxPoint.Y, point.Y), Math.Max(MaxPoint.Z, point.Z));
    }

    internal static Extents3d Of(IEnumerable<Point3d> points)
    {
        Extents3d? result = null;
        foreach (var p in points)
        {
            if (result is { } r)
            {
                r.AddPoint(p);
                result = r;
            }
            else
            {
                result = new Extents3d(p, p);
            }
        }
        return result ?? throw new Runtime.Exception(ErrorStatus.NullExtents);
    }

    public override string ToString() => $"({MinPoint},{MaxPoint})";
}
