/*
 * Places an asset into the active AutoCAD drawing when it is dropped there by drag and drop, and
 * records the outcome in Result for the caller to read afterwards. OnDrop turns the drop position
 * into a world point and chooses between wall-hosted placement and plain block insertion.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Dorvarix.Cad.Core;

namespace Dorvarix.AutoCAD.Host;

internal sealed class AssetDropTarget : Autodesk.AutoCAD.Windows.DropTarget
{
    private readonly AssetDefinition asset;

    public AssetDropTarget(AssetDefinition asset)
    {
        this.asset = asset;
        // Result starts as a failure, so a drag that ends without OnDrop running still reports
        // that nothing was placed.
        Result = new OperationResult(false, "블록 드래그를 취소했습니다.");
    }

    public OperationResult Result { get; private set; }

    public override void OnDragEnter(System.Windows.Forms.DragEventArgs args)
    {
        // The data being dragged is not checked, so the cursor offers Copy for any drag that
        // enters.
        args.Effect = System.Windows.Forms.DragDropEffects.Copy;
    }

    public override void OnDragOver(System.Windows.Forms.DragEventArgs args)
    {
        args.Effect = System.Windows.Forms.DragDropEffects.Copy;
    }

    public override void OnDrop(System.Windows.Forms.DragEventArgs args)
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        // With no active drawing there is nothing to convert the point against, so the drop is
        // refused.
        if (document is null)
        {
            Result = new OperationResult(false, "열린 도면이 없습니다.");
            args.Effect = System.Windows.Forms.DragDropEffects.None;
            return;
        }

        try
        {
            var point = document.Editor.PointToWorld(new System.Windows.Point(args.X, args.Y));
            // Material patterns are rejected first, even when AutoHostsToWall is also set.
            Result = asset.IsMaterialPattern
                ? new OperationResult(false, "재료 패턴은 ‘영역 채우기’에서 막힌 영역 안쪽을 클릭해 주세요.")
                : asset.AutoHostsToWall
                    ? SpatialDrawingService.PlaceHostedAssetAt(document, asset, point)
                    : BlockInsertionService.InsertAt(document, asset, point, 0);
            // The effect shown to the drag source follows whether placement actually succeeded.
            args.Effect = Result.Succeeded
                ? System.Windows.Forms.DragDropEffects.Copy
                : System.Windows.Forms.DragDropEffects.None;
        }
        catch (System.Exception exception)
        {
            // Any exception becomes a failed Result carrying its message, so the drag operation
            // never sees the exception.
            Result = new OperationResult(false, "드롭 위치에 블록을 삽입하지 못했습니다 · " + exception.Message);
            args.Effect = System.Windows.Forms.DragDropEffects.None;
        }
    }
}
