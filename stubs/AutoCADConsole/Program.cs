// A stand-in for the AutoCAD program itself: "AutoCADConsole <plug-in.dll> [drawing.dwg]" opens the
// drawing (or a new one), loads the plug-in and calls its extension application, then reads
// standard input: a line naming a command runs it, and the lines after it answer the command's
// prompts. Besides the plug-in's [CommandMethod] commands it offers the AutoCAD commands the
// plug-in's handlers react to: ERASE, MOVE, SAVEAS, and QUIT (also at the end of the input).
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: AutoCADConsole <plug-in.dll> [drawing.dwg]");
    return 2;
}

TextReader input = Console.IsInputRedirected ? new EchoingReader(Console.In, Console.Out) : Console.In;
var document = Application.DocumentManager.Open(args.Length > 1 ? Path.GetFullPath(args[1]) : null);
document.Editor.Input = input;
document.Editor.Output = Console.Out;
var editor = document.Editor;

var plugin = Assembly.LoadFrom(Path.GetFullPath(args[0]));
var types = plugin.GetTypes();
var applicationType = plugin.GetCustomAttribute<ExtensionApplicationAttribute>()?.Type
    ?? types.SingleOrDefault(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract);
var application = applicationType is null ? null : (IExtensionApplication)Activator.CreateInstance(applicationType, nonPublic: true)!;
var commandClasses = plugin.GetCustomAttributes<CommandClassAttribute>().Select(a => a.Type).ToArray();
var commands = (commandClasses.Length > 0 ? commandClasses : types)
    .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
    .SelectMany(m => m.GetCustomAttributes<CommandMethodAttribute>().Select(a => (a.GlobalName, Method: m)))
    .ToDictionary(c => c.GlobalName, c => c.Method, StringComparer.OrdinalIgnoreCase);
var instances = new Dictionary<Type, object>();

application?.Initialize();
try
{
    while (true)
    {
        editor.WriteMessage("\nCommand: ");
        var line = input.ReadLine();
        if (line is null) break;
        var name = line.Trim();
        if (name.Length == 0) continue;
        if (name.Equals("QUIT", StringComparison.OrdinalIgnoreCase) || name.Equals("EXIT", StringComparison.OrdinalIgnoreCase)) break;

        Action? command = name.ToUpperInvariant() switch
        {
            _ when commands.TryGetValue(name, out var method) => () => Invoke(method),
            "ERASE" => Erase,
            "MOVE" => Move,
            "SAVEAS" => SaveAs,
            _ => null,
        };
        if (command is null)
        {
            editor.WriteMessage($"\nUnknown command \"{name.ToUpperInvariant()}\".");
            continue;
        }

        try
        {
            document.ExecuteCommand(commands.ContainsKey(name) ? commands.Keys.First(k => k.Equals(name, StringComparison.OrdinalIgnoreCase)) : name.ToUpperInvariant(), command);
        }
        catch (System.Exception exception)
        {
            var error = exception is TargetInvocationException { InnerException: { } inner } ? inner : exception;
            editor.WriteMessage($"\n; error: {error.GetType().Name}: {error.Message}");
        }
    }
}
finally
{
    application?.Terminate();
    editor.WriteMessage(Environment.NewLine);
}
return 0;

void Invoke(MethodInfo method)
{
    object? target = null;
    if (!method.IsStatic && !instances.TryGetValue(method.DeclaringType!, out target))
    {
        target = Activator.CreateInstance(method.DeclaringType!, nonPublic: true)!;
        instances[method.DeclaringType!] = target;
    }
    method.Invoke(target, null);
}

// ERASE: one entity a line until an empty line (a selection prompt), then erased in one transaction (each raises Database.ObjectErased).
void Erase()
{
    var selection = editor.GetSelection(new PromptSelectionOptions());
    if (selection.Status != PromptStatus.OK) return;
    using var documentLock = document.LockDocument();
    using var transaction = document.Database.TransactionManager.StartTransaction();
    foreach (var id in selection.Value!.GetObjectIds()) transaction.GetObject(id, OpenMode.ForWrite).Erase();
    transaction.Commit();
    editor.WriteMessage($"\n{selection.Value.Count} erased.");
}

// MOVE: one entity, a base point and a second point; the displacement raises Database.ObjectModified at commit.
void Move()
{
    var selection = editor.GetEntity(new PromptEntityOptions("\nSelect object"));
    if (selection.Status != PromptStatus.OK) return;
    var basePoint = editor.GetPoint(new PromptPointOptions("\nSpecify base point"));
    if (basePoint.Status != PromptStatus.OK) return;
    var secondPoint = editor.GetPoint(new PromptPointOptions("\nSpecify second point") { BasePoint = basePoint.Value, UseBasePoint = true });
    if (secondPoint.Status != PromptStatus.OK) return;

    using var documentLock = document.LockDocument();
    using var transaction = document.Database.TransactionManager.StartTransaction();
    var entity = (Entity)transaction.GetObject(selection.ObjectId, OpenMode.ForWrite);
    entity.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(basePoint.Value.GetVectorTo(secondPoint.Value)));
    transaction.Commit();
}

// SAVEAS: the path to save the drawing to.
void SaveAs()
{
    var path = editor.GetString(new PromptStringOptions("\nSave drawing as") { AllowSpaces = true });
    if (path.Status != PromptStatus.OK || path.StringResult.Length == 0) return;
    document.Database.SaveAs(Path.GetFullPath(path.StringResult), DwgVersion.Current);
    editor.WriteMessage($"\nSaved {Path.GetFullPath(path.StringResult)}.");
}

/// <summary>Shows each line read from redirected input after its prompt, as if typed.</summary>
internal sealed class EchoingReader(TextReader input, TextWriter output) : TextReader
{
    public override string? ReadLine()
    {
        var line = input.ReadLine();
        if (line is not null) output.Write(line);
        return line;
    }
}
