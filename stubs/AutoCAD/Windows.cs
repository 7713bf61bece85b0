// Stand-in for AutoCAD's window types (Autodesk.AutoCAD.Windows): the drop target that
// Application.DoDragDrop feeds, and the palette set that holds the plug-in's Windows Forms controls
// (kept, not shown: the stand-in has no main window).
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows;

public abstract class DropTarget
{
    public virtual void OnDragEnter(DragEventArgs e) { }

    public virtual void OnDragOver(DragEventArgs e) { }

    public virtual void OnDragLeave() { }

    public virtual void OnDrop(DragEventArgs e) { }
}

public sealed class PaletteSet
{
    private readonly List<(string Name, Control Control)> palettes = new();

    public PaletteSet(string name) => Name = name;

    public string Name { get; }

    public bool Visible { get; set; }

    public void Add(string name, Control control) => palettes.Add((name, control));
}
