// Stand-in for AutoCAD's drawing database (Autodesk.AutoCAD.DatabaseServices): the database with
// its object ids and handles, transactions that commit or roll back, and the database events.
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Keeps every object of a drawing in one dictionary keyed by handle, and ids look their objects up
/// there. Transactions snapshot an object's JSON state the first time it is opened for write, and
/// they list the objects they create. A nested transaction's commit hands its snapshots and created
/// objects to the outer transaction. Abort restores the snapshots newest first and forgets the
/// created objects. ObjectModified is raised only by a commit with no outer transaction, or by an
/// open-close transaction's commit, and only for resident, unerased objects whose state changed.
/// </summary>
public enum OpenMode { ForRead = 0, ForWrite = 1 }

public enum FileOpenMode { OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3 }

public enum DwgVersion { AC1024 = 29, AC1032 = 33, Current = 33, Newest = 33 }

public enum DuplicateRecordCloning { Ignore = 1 }

public enum UnitsValue
{
    Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7,
    MicroInches = 8, Mils = 9, Yards = 10, Angstroms = 11, Nanometers = 12, Microns = 13, Decimeters = 14,
    Dekameters = 15, Hectometers = 16, Gigameters = 17, Astronomical = 18, LightYears = 19, Parsecs = 20,
    USSurveyFeet = 21, USSurveyInch = 22, USSurveyYard = 23, USSurveyMile = 24,
}

public readonly struct Handle : IEquatable<Handle>
{
    public Handle(long value) => Value = value;

    public long Value { get; }

    public bool Equals(Handle other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is Handle other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString("X");
}

/// <summary>An object's id: its database and handle. Ids compare equal within one database.</summary>
public readonly struct ObjectId : IEquatable<ObjectId>
{
    internal ObjectId(Database database, long handle)
    {
        Database = database;
        HandleValue = handle;
    }

    public static ObjectId Null => default;

    public Database? Database { get; }

    internal long HandleValue { get; }

    public Handle Handle => new(HandleValue);

    public bool IsNull => Database is null || HandleValue == 0;

    public bool IsErased => !IsNull && (Database!.Find(HandleValue) is not { } obj || obj.IsErased);

    /// <summary>Names an object that is in its database and not erased.</summary>
    internal bool IsLive => !IsNull && !IsErased;

    internal DBObject? Target => IsNull ? null : Database!.Find(HandleValue);

    public bool Equals(ObjectId other) => ReferenceEquals(Database, other.Database) && HandleValue == other.HandleValue;
    public override bool Equals(object? obj) => obj is ObjectId other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Database is null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Database), HandleValue);
    public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
    public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    public override string ToString() => $"({HandleValue:X})";
}

public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

public sealed class ObjectErasedEventArgs : EventArgs
{
    public ObjectErasedEventArgs(DBObject dbObject, bool erased)
    {
        DBObject = dbObject;
        Erased = erased;
    }

    public DBObject DBObject { get; }

    public bool Erased { get; }
}

public sealed class ObjectEventArgs : EventArgs
{
    public ObjectEventArgs(DBObject dbObject) => DBObject = dbObject;

    public DBObject DBObject { get; }
}

public sealed partial class Database : DisposableWrapper
{
    private readonly Dictionary<long, DBObject> objects = new();
    private long nextHandle = 1;

    /// <summary>buildDefaultDrawing: tables, layer 0 and model space; otherwise empty until read from a file.</summary>
    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        // noDocument is ignored here; in AutoCAD it decides whether the new database is tied to
        // the current document.
        TransactionManager = new TransactionManager(this);
        if (buildDefaultDrawing) BuildDefaultDrawing();
    }

    public TransactionManager TransactionManager { get; }

    public ObjectId BlockTableId { get; private set; }

    public ObjectId LayerTableId { get; private set; }

    public ObjectId RegAppTableId { get; private set; }

    public ObjectId NamedObjectsDictionaryId { get; private set; }

    /// <summary>The drawing's dimension style; the stand-in has no dimension-style table, so this is null.</summary>
    public ObjectId Dimstyle => ObjectId.Null;

    public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;

    public event ObjectErasedEventHandler? ObjectErased;

    public event ObjectEventHandler? ObjectModified;

    internal DBObject? Find(long handle) => objects.TryGetValue(handle, out var obj) ? obj : null;

    internal T Get<T>(ObjectId id) where T : DBObject =>
        id.Target as T ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, $"{id} is no {typeof(T).Name}");

    internal BlockTable BlockTable => Get<BlockTable>(BlockTableId);

    internal LayerTable LayerTable => Get<LayerTable>(LayerTableId);

    internal RegAppTable RegAppTable => Get<RegAppTable>(RegAppTableId);

    internal BlockTableRecord ModelSpace => Get<BlockTableRecord>(BlockTable[BlockTableRecord.ModelSpace]);

    /// <summary>Makes obj resident here, owned by owner, under the open transaction that is adding it.</summary>
    internal ObjectId Add(DBObject obj, ObjectId owner, Transaction? transaction)
    {
        if (obj.Database is not null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "object is already in a database");
        var handle = nextHandle++;
        Adopt(obj, handle, owner);
        (transaction ?? TransactionManager.TopTransaction)?.Created(obj);
        return obj.ObjectId;
    }

    internal void Adopt(DBObject obj, long handle, ObjectId owner)
    {
        obj.Attach(this, handle, owner);
        objects[handle] = obj;
        nextHandle = Math.Max(nextHandle, handle + 1);
    }

    internal void Forget(DBObject obj) => objects.Remove(obj.ObjectId.HandleValue);

    internal void RaiseErased(DBObject obj, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, erased));

    internal void RaiseModified(DBObject obj) => ObjectModified?.Invoke(this, new ObjectEventArgs(obj));

    private void BuildDefaultDrawing()
    {
        // Only these four roots and their first records are built, whereas AutoCAD's default
        // drawing also holds linetype, text style, dimension style and other tables.
        BlockTableId = Add(new BlockTable(), ObjectId.Null, null);
        LayerTableId = Add(new LayerTable(), ObjectId.Null, null);
        RegAppTableId = Add(new RegAppTable(), ObjectId.Null, null);
        NamedObjectsDictionaryId = Add(new DBDictionary(), ObjectId.Null, null);
        BlockTable.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace, IsLayout = true });
        BlockTable.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace, IsLayout = true });
        LayerTable.Add(new LayerTableRecord { Name = "0" });
        RegAppTable.Add(new RegAppTableRecord { Name = "ACAD" });
    }

    private void SetRoots(ObjectId blockTable, ObjectId layerTable, ObjectId regAppTable, ObjectId namedObjects)
    {
        BlockTableId = blockTable;
        LayerTableId = layerTable;
        RegAppTableId = regAppTable;
        NamedObjectsDictionaryId = namedObjects;
    }

    protected override void DeleteUnmanagedObject()
    {
        foreach (var transaction in TransactionManager.Active.ToArray()) transaction.Dispose();
    }
}

public class TransactionManager
{
    private readonly Database database;

    internal TransactionManager(Database database) => this.database = database;

    internal List<Transaction> Active { get; } = new();

    internal Transaction? TopTransaction => Active.Count == 0 ? null : Active[^1];

    public Transaction StartTransaction()
    {
        var transaction = new Transaction(database);
        Active.Add(transaction);
        return transaction;
    }

    /// <summary>Runs beside the stacked transactions; it rolls back its own changes like the others.</summary>
    public OpenCloseTransaction StartOpenCloseTransaction() => new(database);
}

/// <summary>
/// Records each object's state the first time it is opened for write, and the objects it adds. Commit keeps
/// the changes (and raises ObjectModified for changed objects once the outermost transaction ends); Abort,
/// or Dispose without Commit, puts every recorded state back and removes the added objects.
/// </summary>
public class Transaction : DisposableWrapper
{
    private readonly List<(DBObject Obj, JsonObject State)> saved = new();
    private readonly HashSet<DBObject> savedSet = new(ReferenceEqualityComparer.Instance);
    private readonly List<DBObject> created = new();
    private readonly HashSet<DBObject> createdSet = new(ReferenceEqualityComparer.Instance);

    internal Transaction(Database database) => Database = database;

    internal Database Database { get; }

    public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
    {
        if (id.IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
        var obj = id.Target;
        if (obj is null || (obj.IsErased && !openErased)) throw new Runtime.Exception(ErrorStatus.WasErased);
        if (Ended) throw new Runtime.Exception(ErrorStatus.NotApplicable, "transaction has ended");
        if (mode == OpenMode.ForWrite || obj.OpenedIn is not { Ended: false }) obj.OpenedIn = this;
        if (mode == OpenMode.ForWrite) Save(obj);
        return obj;
    }

    public void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
        obj.OpenedIn = this;
        if (add && obj.Database is not null && !IsCreated(obj)) Created(obj);
    }

    public void Commit()
    {
        if (Ended) return;
        End();
        var outer = Database.TransactionManager.TopTransaction;
        if (outer is not null && this is not OpenCloseTransaction)
        {
            foreach (var (obj, state) in saved) outer.Save(obj, state);
            foreach (var obj in created) outer.Created(obj);
            return;
        }

        foreach (var (obj, state) in saved)
        {
            if (obj.IsErased || obj.Database is null) continue;
            if (!JsonNode.DeepEquals(state, obj.SaveState())) obj.Database.RaiseModified(obj);
        }
    }

    public void Abort()
    {
        if (Ended) return;
        End();
        for (var i = saved.Count - 1; i >= 0; i--) saved[i].Obj.RestoreState(saved[i].State);
        for (var i = created.Count - 1; i >= 0; i--)
        {
            created[i].Database?.Forget(created[i]);
            created[i].MarkRolledBack();
        }
    }

    protected override void DeleteUnmanagedObject() => Abort();

    internal void Save(DBObject obj) => Save(obj, null);

    private void Save(DBObject obj, JsonObject? state)
    {
        if (obj.Database is null || IsCreated(obj) || !savedSet.Add(obj)) return;
        saved.Add((obj, state ?? obj.SaveState()));
    }

    internal void Created(DBObject obj)
    {
        if (createdSet.Add(obj)) created.Add(obj);
        obj.OpenedIn = this;
    }

    private bool IsCreated(DBObject obj) => createdSet.Contains(obj);

    /// <summary>Committed or aborted: a later Dispose does nothing.</summary>
    internal bool Ended { get; private set; }

    private void End()
    {
        Ended = true;
        Database.TransactionManager.Active.Remove(this);
    }
}

public sealed class OpenCloseTransaction : Transaction
{
    internal OpenCloseTransaction(Database database) : base(database) { }
}
