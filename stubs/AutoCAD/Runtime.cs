// Stand-in for AutoCAD's runtime layer (Autodesk.AutoCAD.Runtime): its exception with an error
// status, the command and extension-application attributes, and the RX object base.
namespace Autodesk.AutoCAD.Runtime;

public enum ErrorStatus
{
    /// <summary>
    /// The numbering here starts at 1 in declaration order and differs from AutoCAD's values, so
    /// only the names match.
    /// </summary>
    InvalidInput = 1,
    AmbiguousInput,
    NotApplicable,
    KeyNotFound,
    DuplicateKey,
    NullObjectId,
    WasErased,
    NotInDatabase,
    FileNotFound,
    BadDwgFile,
    NullExtents,
}

public class Exception : System.Exception
{
    public Exception(ErrorStatus errorStatus) : this(errorStatus, "e" + errorStatus) { }

    public Exception(ErrorStatus errorStatus, string message) : base(message) => ErrorStatus = errorStatus;

    public ErrorStatus ErrorStatus { get; }
}

[Flags]
public enum CommandFlags
{
    Modal = 0,
    Transparent = 1,
    UsePickSet = 2,
    Redraw = 4,
    NoHistory = 8,
    Session = 0x200000,
}

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CommandMethodAttribute : Attribute
{
    public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }

    public CommandMethodAttribute(string globalName, CommandFlags flags)
    {
        GlobalName = globalName;
        Flags = flags;
    }

    public string GlobalName { get; }

    public CommandFlags Flags { get; }
}

/// <summary>The plug-in's start: the host calls Initialize when it loads the assembly and Terminate when it closes.</summary>
public interface IExtensionApplication
{
    void Initialize();

    void Terminate();
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class ExtensionApplicationAttribute : Attribute
{
    public ExtensionApplicationAttribute(Type? type) => Type = type;

    public Type? Type { get; }
}

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class CommandClassAttribute : Attribute
{
    public CommandClassAttribute(Type type) => Type = type;

    public Type Type { get; }
}

public abstract class DisposableWrapper : IDisposable
{
    internal bool IsDisposed { get; private set; }

    public void Dispose()
    {
        if (IsDisposed) return;
        IsDisposed = true;
        DeleteUnmanagedObject();
        GC.SuppressFinalize(this);
    }

    protected virtual void DeleteUnmanagedObject() { }
}

public abstract class RXObject : DisposableWrapper
{
    /// <summary>
    /// MemberwiseClone copies only the managed fields, while AutoCAD's Clone copies the underlying
    /// native object.
    /// </summary>
    public virtual object Clone() => MemberwiseClone();

    public RXClass GetRXClass() => new(GetType().Name, RxDxfName);

    private protected virtual string RxDxfName => GetType().Name.ToUpperInvariant();
}

public sealed class RXClass
{
    internal RXClass(string name, string dxfName)
    {
        Name = "AcDb" + name;
        DxfName = dxfName;
    }

    public string Name { get; }

    public string DxfName { get; }
}
