/*
 * Registers the plug-in's command classes and, on load, creates the session from the environment
 * and hooks every open drawing. Each drawing gets its own state captured by closures. The start of
 * a command records its name, selections record pick points, and database events collect erased
 * walls and modified blocks. The end of the command hands the collected items to
 * SpatialDrawingService and prints each result.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

[assembly: ExtensionApplication(typeof(Dorvarix.AutoCAD.Host.DorvarixCadApplication))]
[assembly: CommandClass(typeof(Dorvarix.AutoCAD.Host.DorvarixCadCommands))]
[assembly: CommandClass(typeof(Dorvarix.AutoCAD.Host.DorvarixCatalogCommands))]
[assembly: CommandClass(typeof(Dorvarix.AutoCAD.Host.DorvarixProjectCommands))]
[assembly: CommandClass(typeof(Dorvarix.AutoCAD.Host.DirectoryDwgAuditCommands))]
[assembly: CommandClass(typeof(Dorvarix.AutoCAD.Host.DirectoryDwgReleaseCommands))]

namespace Dorvarix.AutoCAD.Host;

/// <summary>
/// Connects to the DORVARIX service and hooks every open drawing: walls erased and door or window blocks moved by AutoCAD's own
/// commands are followed up when that command ends.
/// </summary>
public sealed class DorvarixCadApplication : IExtensionApplication
{
    public void Initialize()
    {
        // Current stays null when the base URL variable is missing or not an absolute URI.
        DorvarixCadSession.Current = DorvarixCadSession.FromEnvironment();
        if (Application.DocumentManager.MdiActiveDocument is { } document) Hook(document);
        // Drawings opened later are hooked when they are created. Drawings already open but not
        // active at load are not hooked here.
        Application.DocumentManager.DocumentCreated += (_, args) => Hook(args.Document);
    }

    public void Terminate()
    {
    }

    private static void Hook(Document document)
    {
        // This state belongs to one document and lives only from the start of a command to its
        // end, when it is cleared.
        string? command = null;
        var erased = new List<SpatialDrawingService.WallEraseSelection>();
        var moved = new List<ObjectId>();
        var picked = new Dictionary<ObjectId, Point3d>();
        document.CommandWillStart += (_, args) => command = args.GlobalCommandName;
        // A wall picked at a point loses only the segment nearest that point.
        document.Editor.SelectionAdded += (_, args) =>
        {
            // Only the first pick point of each selected object is kept; a window or crossing
            // selection records none, so the whole run is treated as erased.
            foreach (var selected in args.AddedObjects)
                if (selected.GetPickPoints() is [var pick, ..]) picked[selected.ObjectId] = pick.PointOnLine;
        };
        // The plug-in's own commands rebuild walls themselves; only other commands are followed.
        document.Database.ObjectErased += (_, args) =>
        {
            // A null command means no command is running, so erasures outside a command are
            // ignored; args.Erased excludes un-erase events.
            if (args.Erased && command is not null && !command.StartsWith("DORVARIXNET-", StringComparison.OrdinalIgnoreCase)
                && SpatialDrawingService.TryGetManagedWallEraseSelection(args.DBObject, picked.TryGetValue(args.DBObject.ObjectId, out var point) ? point : null, out var selection))
                erased.Add(selection);
        };
        document.Database.ObjectModified += (_, args) =>
        {
            // Only a MOVE command counts; block references modified by other commands, or by the
            // plug-in, are not rehosted.
            if (string.Equals(command, "MOVE", StringComparison.OrdinalIgnoreCase) && args.DBObject is BlockReference)
                moved.Add(args.DBObject.ObjectId);
        };
        document.CommandEnded += (_, _) =>
        {
            command = null;
            var results = new List<OperationResult>();
            // Selections that know their segment delete just that segment; the rest delete their
            // whole wall run by RunId.
            if (erased.Any(selection => selection.SegmentIndex is not null))
                results.Add(SpatialDrawingService.DeleteErasedWallSegments(document, erased.Where(selection => selection.SegmentIndex is not null).ToArray()));
            if (erased.Any(selection => selection.SegmentIndex is null))
                results.Add(SpatialDrawingService.DeleteErasedWallRuns(document, erased.Where(selection => selection.SegmentIndex is null).Select(selection => selection.RunId).ToArray()));
            if (moved.Count > 0) results.Add(SpatialDrawingService.RehostMovedOpeningBlocks(document, moved.ToArray()));
            // The lists are cleared after the follow-ups are built, so the next command starts
            // empty even if a follow-up reported failure.
            erased.Clear();
            moved.Clear();
            picked.Clear();
            foreach (var result in results) document.Editor.WriteMessage($"\n[DORVARIX] {result.Message}\n");
        };
    }
}
