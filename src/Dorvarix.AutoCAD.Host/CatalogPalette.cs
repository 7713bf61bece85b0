using System.Windows.Forms;
using Dorvarix.AutoCAD.Host;
using Dorvarix.Cad.Core;

namespace Dorvarix.Cad.UI;

/// <summary>
/// Catalogue palette: lists the catalogue's assets by display name. Dragging an entry into the
/// drawing hands it to AssetDropTarget, which places it where it is dropped.
/// </summary>
internal sealed class CatalogPalette : UserControl
{
    private readonly ListBox assets = new()
    {
        Dock = DockStyle.Fill,
        DisplayMember = nameof(AssetDefinition.DisplayName),
        IntegralHeight = false
    };
    private int dragIndex = -1;
    private int dragX;
    private int dragY;

    public CatalogPalette()
    {
        Controls.Add(assets);
        assets.MouseDown += OnAssetMouseDown;
        assets.MouseMove += OnAssetMouseMove;
        assets.MouseUp += (_, _) => dragIndex = -1;
    }

    /// <summary>Raised after each drag with the drop target's result (cancelled when nothing was dropped).</summary>
    public event EventHandler<OperationResult>? AssetDropped;

    public OperationResult? LastResult { get; private set; }

    public void LoadAssets(IEnumerable<AssetDefinition> catalog)
    {
        assets.BeginUpdate();
        assets.Items.Clear();
        foreach (var asset in catalog)
            assets.Items.Add(asset);
        assets.EndUpdate();
    }

    private void OnAssetMouseDown(object? sender, MouseEventArgs args)
    {
        dragIndex = args.Button == MouseButtons.Left ? assets.IndexFromPoint(args.X, args.Y) : -1;
        dragX = args.X;
        dragY = args.Y;
    }

    private void OnAssetMouseMove(object? sender, MouseEventArgs args)
    {
        // The drag starts only once the pointer has left the system drag rectangle around the
        // press, so a plain click still just selects.
        var dragSize = SystemInformation.DragSize;
        if (dragIndex < 0 || args.Button != MouseButtons.Left
            || (Math.Abs(args.X - dragX) <= dragSize.Width / 2 && Math.Abs(args.Y - dragY) <= dragSize.Height / 2))
            return;
        var index = dragIndex;
        dragIndex = -1;
        if (assets.Items[index] is not AssetDefinition asset)
            return;
        var target = new AssetDropTarget(asset);
        Autodesk.AutoCAD.ApplicationServices.Application.DoDragDrop(this, asset, DragDropEffects.Copy, target);
        LastResult = target.Result;
        AssetDropped?.Invoke(this, target.Result);
    }
}
