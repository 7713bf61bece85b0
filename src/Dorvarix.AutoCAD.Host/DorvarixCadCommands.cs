/*
 * Defines the DORVARIXNET- drawing, template, block, export and self-check commands, each run
 * against the active document through Run. The drawing options live in one static field shared by
 * every command and document for the session. The field is updated only when the user answers a
 * prompt, so each prompt offers the last values as defaults.
 */
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Dorvarix.Cad.Core;

namespace Dorvarix.AutoCAD.Host;

/// <summary>
/// The drawing commands: options are asked with the last values as defaults, the result is
/// written to the editor.
/// </summary>
public sealed class DorvarixCadCommands
{
    /// <summary>
    /// The positional values are wall thickness 150 mm, template width 10000 mm and template depth
    /// 8000 mm, in the order the template command rebuilds them.
    /// </summary>
    private static SpatialToolOptions options = new(150, 10000, 8000);

    [CommandMethod("DORVARIXNET-WALL")]
    public void DrawWalls() => Run(document =>
        AskMillimetres(document, "\n벽체 두께(mm)", options.WallThicknessMillimetres) is { } thickness
            ? SpatialDrawingService.DrawWalls(document, options = options with { WallThicknessMillimetres = thickness })
            : null);

    [CommandMethod("DORVARIXNET-DOOR")]
    public void DrawDoors() => Run(document => SpatialDrawingService.DrawDoors(document, null));

    [CommandMethod("DORVARIXNET-WINDOW")]
    public void DrawWindows() => Run(document => SpatialDrawingService.DrawWindows(document, null));

    [CommandMethod("DORVARIXNET-WALL-TEMPLATE")]
    public void InsertWallTemplate() => Run(document =>
    {
        var ids = string.Join("/", WallTemplateCatalog.Choices.Select(choice => choice.TemplateId));
        var answer = document.Editor.GetString(new PromptStringOptions($"\n벽체 템플릿 [{ids}] <rectangle>: ") { AllowSpaces = false });
        // Pressing Enter returns None, which selects the default "rectangle" below; any other
        // non-OK status cancels silently.
        if (answer.Status is not PromptStatus.OK and not PromptStatus.None) return null;
        var templateId = string.IsNullOrWhiteSpace(answer.StringResult) ? "rectangle" : answer.StringResult.Trim();
        // The template id must match a choice exactly, including case.
        if (WallTemplateCatalog.Choices.All(choice => choice.TemplateId != templateId))
            return new OperationResult(false, $"알 수 없는 벽체 템플릿입니다: {templateId}");
        // The options are replaced only after all three prompts are answered; cancelling any one
        // leaves the earlier values in place.
        if (AskMillimetres(document, "\n템플릿 폭(mm)", options.TemplateWidthMillimetres) is not { } width
            || AskMillimetres(document, "\n템플릿 깊이(mm)", options.TemplateDepthMillimetres) is not { } depth
            || AskMillimetres(document, "\n벽체 두께(mm)", options.WallThicknessMillimetres) is not { } thickness)
            return null;
        options = new SpatialToolOptions(thickness, width, depth);
        return SpatialDrawingService.InsertWallTemplate(document, options, templateId);
    });

    [CommandMethod("DORVARIXNET-INTERIOR-DIMENSIONS")]
    public void CreateInteriorDimensions() => Run(SpatialDrawingService.CreateInteriorDimensions);

    [CommandMethod("DORVARIXNET-ADJUST-WALL-DIMENSION")]
    public void AdjustWallFromDimension() => Run(SpatialDrawingService.AdjustWallFromDimension);

    [CommandMethod("DORVARIXNET-ADJUST-OPENING-DIMENSION")]
    public void AdjustOpeningFromDimension() => Run(SpatialDrawingService.AdjustOpeningFromDimension);

    [CommandMethod("DORVARIXNET-BLOCK-EDIT")]
    public void EditBlock() => Run(BlockEditService.Edit);

    [CommandMethod("DORVARIXNET-BLOCK-MAKE-UNIQUE")]
    public void MakeBlockUnique() => Run(BlockEditService.MakeUnique);

    [CommandMethod("DORVARIXNET-BLOCK-EXPLODE")]
    public void ExplodeBlock() => Run(BlockEditService.Explode);

    [CommandMethod("DORVARIXNET-EXPORT-DELIVERY")]
    public void ExportDelivery() => Run(document =>
    {
        var answer = document.Editor.GetString(new PromptStringOptions("\n외부 전달본 경로(.dwg/.dxf): ") { AllowSpaces = true });
        if (answer.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(answer.StringResult)) return null;
        // The machine-readable DORVARIX_DELIVERY_EXPORT line is written first, then Run prints the
        // human message.
        var result = DeliveryExportService.ExportFlattened(document, answer.StringResult.Trim());
        document.Editor.WriteMessage(
            $"\nDORVARIX_DELIVERY_EXPORT:{(result.Succeeded ? "ok" : "failed")}:exploded={result.ExplodedReferences}:remaining={result.RemainingBlockReferences}:entities={result.Entities}\n");
        return new OperationResult(result.Succeeded, $"{result.Message} · {result.OutputPath}");
    });

    [CommandMethod("DORVARIXNET-SELF-CHECK")]
    public void SelfCheck() => Run(document =>
    {
        var editor = document.Editor;
        // The self-check uses the first seeded test asset for every hosted-opening check.
        var asset = CadTestAssetCatalog.Seed[0];
        var contract = SpatialDrawingService.RunHeadlessContractCheck(document);
        var checks = new List<(string Name, bool Passed, string Detail)>
        {
            ("wall-contract", contract.Succeeded, contract.ToString()),
            ("hosted-opening", SpatialDrawingService.VerifyHostedOpeningContract(document, asset), ""),
            ("auto-hosted-click", SpatialDrawingService.VerifyAutoHostedClickContract(document, asset, out var clickReason), clickReason),
            ("hosted-move", SpatialDrawingService.VerifyHostedMoveContract(document, asset, out var moveReason), moveReason),
            ("hosted-insertion", BlockInsertionService.VerifyHostedOpeningInsertion(document, asset), ""),
        };
        // The host-anchor check runs separately because it reports its tangent and normal errors
        // and the upgraded flag through out parameters.
        var anchor = BlockInsertionService.VerifyNonZeroOriginHostAnchor(document, out var tangentError, out var normalError, out var upgraded);
        checks.Add(("host-anchor", anchor, string.Create(CultureInfo.InvariantCulture, $"tangent={tangentError:0.###} normal={normalError:0.###} upgraded={upgraded}")));
        foreach (var (name, passed, detail) in checks)
            editor.WriteMessage($"\nDORVARIX_SELF_CHECK:{name}:{(passed ? "pass" : "fail")} {detail}");
        var failed = checks.Count(check => !check.Passed);
        // The summary reads passed/total; with one failure out of six it prints "5/6:failed=1".
        editor.WriteMessage($"\nDORVARIX_SELF_CHECK:{checks.Count - failed}/{checks.Count}:failed={failed}\n");
        return null;
    });

    /// <summary>
    /// Run does nothing without an active document. A null result means the command already
    /// reported or was cancelled, so nothing more is printed.
    /// </summary>
    internal static void Run(Func<Document, OperationResult?> command)
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        var result = command(document);
        if (result is not null) document.Editor.WriteMessage($"\n[DORVARIX] {result.Message}\n");
    }

    /// <summary>Enter keeps the current value; null means the prompt was cancelled.</summary>
    private static double? AskMillimetres(Document document, string message, double current)
    {
        var result = document.Editor.GetDouble(new PromptDoubleOptions(message) { DefaultValue = current, UseDefaultValue = true, AllowNegative = false });
        // Enter (None) keeps the current value, and negative input is refused by the prompt
        // itself.
        return result.Status switch { PromptStatus.OK => result.Value, PromptStatus.None => current, _ => null };
    }
}
