// Stand-in for AutoCAD's application layer (Autodesk.AutoCAD.ApplicationServices and .Core): the
// document manager with the active document, documents with their database, editor, lock and
// command events, and drag-and-drop onto the drawing.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.ApplicationServices;

public delegate void CommandEventHandler(object sender, CommandEventArgs e);

public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

public sealed class CommandEventArgs : EventArgs
{
    internal CommandEventArgs(string globalCommandName) => GlobalCommandName = globalCommandName;

    public string GlobalCommandName { get; }
}

public sealed class DocumentCollectionEventArgs : EventArgs
{
    internal DocumentCollectionEventArgs(Document document) => Document = document;

    public Document Document { get; }
}

public static class Application
{
    public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

    /// <summary>
    /// Drops data on the drawing: the drop point is the next point the active editor is given. The target gets
    /// OnDragEnter, OnDragOver and OnDrop with the point's screen position; the effect it settles on is returned.
    /// </summary>
    public static DragDropEffects DoDragDrop(object source, object data, DragDropEffects allowedEffects, DropTarget target)
    {
        var editor = DocumentManager.MdiActiveDocument?.Editor;
        if (editor is null) return DragDropEffects.None;
        var drop = editor.GetPoint(new PromptPointOptions("\nDrop point") { AllowNone = true });
        if (drop.Status != PromptStatus.OK)
        {
            target.OnDragLeave();
            return DragDropEffects.None;
        }

        var (x, y) = editor.PanTo(drop.Value);
        var args = new DragEventArgs(data as IDataObject ?? new DropData(data), 0, x, y, allowedEffects, DragDropEffects.None);
        target.OnDragEnter(args);
        target.OnDragOver(args);
        target.OnDrop(args);
        return args.Effect & allowedEffects;
    }
}

/// <summary>The dragged object as drag data, under its type's full name (WinForms' DataObject needs an X display).</summary>
internal sealed class DropData(object data) : IDataObject
{
    private string Format => data.GetType().FullName!;

    public object? GetData(string format, bool autoConvert) => GetDataPresent(format) ? data : null;
    public object? GetData(string format) => GetData(format, true);
    public object? GetData(Type format) => GetDataPresent(format) ? data : null;
    public bool GetDataPresent(string format, bool autoConvert) => format == Format;
    public bool GetDataPresent(string format) => format == Format;
    public bool GetDataPresent(Type format) => format.IsInstanceOfType(data);
    public string[] GetFormats(bool autoConvert) => new[] { Format };
    public string[] GetFormats() => new[] { Format };
    public void SetData(string format, bool autoConvert, object data) => throw new NotSupportedException();
    public void SetData(string format, object data) => throw new NotSupportedException();
    public void SetData(Type format, object data) => throw new NotSupportedException();
    public void SetData(object data) => throw new NotSupportedException();
}

public sealed class DocumentCollection
{
    private readonly List<Document> documents = new();
    private Document? active;

    internal DocumentCollection() { }

    public int Count => documents.Count;

    public Document? MdiActiveDocument
    {
        get => active;
        set
        {
            active = value;
            if (value is not null) DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
        }
    }

    public event DocumentCollectionEventHandler? DocumentCreated;

    public event DocumentCollectionEventHandler? DocumentActivated;

    /// <summary>Stand-in only: opens the drawing at path (a new drawing when null) as the active document.</summary>
    public Document Open(string? path)
    {
        Database database;
        if (path is null)
        {
            database = new Database(true, false);
        }
        else
        {
            database = new Database(false, false);
            database.ReadDwgFile(path, FileOpenMode.OpenForReadAndWriteNoShare, true, null);
            database.CloseInput(true);
        }

        var document = new Document(database, path ?? $"Drawing{documents.Count + 1}.dwg");
        documents.Add(document);
        DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(document));
        MdiActiveDocument = document;
        return document;
    }
}

public sealed class Document
{
    private int locks;

    internal Document(Database database, string name)
    {
        Database = database;
        Name = name;
        Editor = new Editor(this);
    }

    public Database Database { get; }

    public Editor Editor { get; }

    public string Name { get; }

    public event CommandEventHandler? CommandWillStart;

    public event CommandEventHandler? CommandEnded;

    public DocumentLock LockDocument()
    {
        locks++;
        return new DocumentLock(() => locks--);
    }

    /// <summary>Stand-in only: runs a command between CommandWillStart and CommandEnded, as the command line does.</summary>
    public void ExecuteCommand(string globalName, Action command)
    {
        CommandWillStart?.Invoke(this, new CommandEventArgs(globalName));
        try
        {
            command();
        }
        finally
        {
            CommandEnded?.Invoke(this, new CommandEventArgs(globalName));
        }
    }
}

public sealed class DocumentLock : IDisposable
{
    private Action? release;

    internal DocumentLock(Action release) => this.release = release;

    public void Dispose()
    {
        release?.Invoke();
        release = null;
    }
}
