/*
 * Runs the sign-in, sign-out and catalogue commands. Every command goes through
 * DorvarixCadCommands.Run and then WithSession, which clears the synchronization context while
 * service calls are awaited synchronously, and turns HTTP, invalid-operation, invalid-data and IO
 * exceptions into a failed OperationResult. Behind adds the capability check: when the session's
 * Refusal returns a result, that result is returned and the job never runs. WithAsset narrows the
 * loaded catalogue with a filter, prompts for an asset id, prepares the chosen asset and hands it
 * to a placement, edit or preview service.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Dorvarix.Cad.Core;
using Dorvarix.Cad.UI;

namespace Dorvarix.AutoCAD.Host;

/// <summary>
/// Sign-in and the catalogue commands. Everything past sign-in runs only when the entitlement's
/// "catalog" capability allows it; assets are downloaded and verified before they are used.
/// </summary>
public sealed class DorvarixCatalogCommands
{
    /// <summary>
    /// Gates every catalogue command here; project commands pass their own capability names through
    /// the same Behind.
    /// </summary>
    private const string Capability = "catalog";
    /// <summary>
    /// Static, so the palette set stays referenced after the command returns; each palette command
    /// replaces it with a new set.
    /// </summary>
    private static PaletteSet? palette;

    [CommandMethod("DORVARIXNET-SIGN-IN")]
    public void SignIn() => DorvarixCadCommands.Run(document => WithSession(session =>
    {
        // Sign-in must finish before the entitlement is read below; progress messages go to the
        // command line as they arrive.
        session.SignInAsync(message => document.Editor.WriteMessage($"\n[DORVARIX] {message}"), CancellationToken.None).GetAwaiter().GetResult();
        // Only capabilities whose Allowed flag is true are listed, by key; the null-forgiving read
        // relies on a completed sign-in having set the entitlement.
        var allowed = session.Entitlement!.Capabilities.Where(pair => pair.Value.Allowed).Select(pair => pair.Key).ToArray();
        // An empty capability list is shown as a single word instead of a blank.
        return new OperationResult(true, $"로그인했습니다 · 구독 {session.Entitlement.PlanId} ({session.Entitlement.State}) · 허용 기능: {(allowed.Length == 0 ? "없음" : string.Join(", ", allowed))}");
    }));

    [CommandMethod("DORVARIXNET-SIGN-OUT")]
    public void SignOut() => DorvarixCadCommands.Run(_ => WithSession(session =>
    {
        session.SignOutAsync(CancellationToken.None).GetAwaiter().GetResult();
        return new OperationResult(true, "로그아웃했습니다.");
    }));

    [CommandMethod("DORVARIXNET-CATALOG")]
    public void LoadCatalog() => Behind(Capability, (_, session) =>
    {
        // Always reloads from the service, unlike Loaded, which reuses a catalogue already held by
        // the session.
        var catalog = session.LoadCatalogAsync(CancellationToken.None).GetAwaiter().GetResult();
        return new OperationResult(true, $"카탈로그 자산 {catalog.Count}개 · {session.Api.GetCatalogDiagnosticState()}");
    });

    [CommandMethod("DORVARIXNET-INSERT")]
    public void Insert() => WithAsset(asset => !asset.IsMaterialPattern, BlockInsertionService.Insert);

    [CommandMethod("DORVARIXNET-INSERT-MANY")]
    public void InsertMany() => WithAsset(asset => !asset.IsMaterialPattern, (document, asset) =>
    {
        // Pressing Enter accepts the default of 10.
        var count = document.Editor.GetInteger(new PromptIntegerOptions("\n삽입할 개수") { DefaultValue = 10, UseDefaultValue = true });
        // A cancelled count prompt yields null rather than a failed result.
        return count.Status == PromptStatus.OK ? BlockInsertionService.InsertManyAt(document, asset, count.Value) : null;
    });

    [CommandMethod("DORVARIXNET-REBUILD-DEFINITION")]
    public void RebuildDefinition() => WithAsset(asset => !asset.IsMaterialPattern, (document, asset) =>
    {
        // With using declarations the transaction is disposed before the lock is released, the
        // reverse of their creation order.
        using var documentLock = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        BlockInsertionService.RebuildDefinitionGeometry(document.Database, transaction, asset);
        // Without Commit, disposing the transaction would abort the rebuilt geometry.
        transaction.Commit();
        return new OperationResult(true, $"{asset.DisplayName} 블록 정의를 다시 만들었습니다.");
    });

    [CommandMethod("DORVARIXNET-REPLACE")]
    public void Replace() => WithAsset(asset => !asset.IsMaterialPattern, BlockEditService.Replace);

    [CommandMethod("DORVARIXNET-UPDATE-BLOCKS")]
    public void UpdateBlocks() => Behind(Capability, (document, session) =>
    {
        // Every asset of a freshly loaded catalogue is prepared first, so the preview and the
        // apply step compare the drawing against the same prepared assets.
        var catalog = Prepared(session, session.LoadCatalogAsync(CancellationToken.None).GetAwaiter().GetResult());
        var impact = BlockUpdateService.Preview(document, catalog);
        document.Editor.WriteMessage($"\n[DORVARIX] {impact.Message}");
        // When nothing is affected, no question is asked and nothing further is reported.
        if (impact.AffectedInstances == 0) return null;
        // AllowNone lets Enter return status None, which falls into the cancel branch and so
        // matches the shown default of No.
        var question = new PromptKeywordOptions("\n업데이트를 적용할까요? [Yes/No] <No>: ") { AllowNone = true };
        question.Keywords.Add("Yes");
        question.Keywords.Add("No");
        var answer = document.Editor.GetKeywords(question);
        // Only an explicit Yes applies the update; No, Enter and Escape all cancel.
        return answer.Status == PromptStatus.OK && answer.StringResult == "Yes"
            ? BlockUpdateService.Apply(document, catalog)
            : new OperationResult(false, "블록 업데이트를 취소했습니다.");
    });

    [CommandMethod("DORVARIXNET-BLOCK-PREVIEW")]
    public void RenderPreview() => WithAsset(asset => !asset.IsMaterialPattern, (_, asset) =>
    {
        // A missing local source path is passed as an empty string.
        var preview = BlockPreviewService.FromVerifiedSource(asset, asset.LocalSourcePath ?? "");
        // The preview path is appended to the message only when one was produced.
        return new OperationResult(preview.Succeeded, preview.PreviewPath is null ? preview.Message : $"{preview.Message} · {preview.PreviewPath}");
    });

    [CommandMethod("DORVARIXNET-FILL")]
    public void Fill() => WithAsset(asset => asset.IsMaterialPattern, MaterialPatternFillService.Fill);

    /// <summary>
    /// Doors and windows are filtered by usage kind, so material patterns and other blocks are not
    /// offered.
    /// </summary>
    [CommandMethod("DORVARIXNET-CATALOG-DOOR")]
    public void DrawCatalogDoors() => WithAsset(asset => asset.EffectiveUsageKind == "door", SpatialDrawingService.DrawDoors);

    [CommandMethod("DORVARIXNET-CATALOG-WINDOW")]
    public void DrawCatalogWindows() => WithAsset(asset => asset.EffectiveUsageKind == "window", SpatialDrawingService.DrawWindows);

    [CommandMethod("DORVARIXNET-PALETTE")]
    public void ShowPalette() => Behind(Capability, (document, session) =>
    {
        // Reuses the session's catalogue when one is loaded, then prepares every asset before the
        // palette is filled.
        var catalog = Prepared(session, Loaded(session));
        var control = new CatalogPalette();
        control.LoadAssets(catalog);
        // The handler captures this command's document, so drop messages are written to its
        // editor.
        control.AssetDropped += (_, result) => document.Editor.WriteMessage($"\n[DORVARIX] {result.Message}\n");
        palette = new PaletteSet("DORVARIX") { Visible = true };
        palette.Add("카탈로그", control);
        return new OperationResult(true, $"카탈로그 팔레트를 열었습니다 · 자산 {catalog.Count}개");
    });

    /// <summary>
    /// Refusal returning null means the capability is allowed; only then does ?? run the job.
    /// </summary>
    internal static void Behind(string capability, Func<Document, DorvarixCadSession, OperationResult?> job) =>
        DorvarixCadCommands.Run(document => WithSession(session => session.Refusal(capability) ?? job(document, session)));

    private static OperationResult? WithSession(Func<DorvarixCadSession, OperationResult?> job)
    {
        // Without a current session there is no service address, so the command fails with a
        // message instead of throwing.
        if (DorvarixCadSession.Current is not { } session) return new OperationResult(false, "DORVARIX_CAD_API_BASE_URL 설정이 없어 서비스에 연결할 수 없습니다.");
        // The service calls are waited for on AutoCAD's Windows Forms thread; their continuations must not be posted to it.
        var context = SynchronizationContext.Current;
        // Clearing the context lets the awaited continuations run off this thread while it blocks
        // in GetResult.
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            return job(session);
        }
        catch (System.Exception exception) when (exception is HttpRequestException or InvalidOperationException or InvalidDataException or IOException)
        {
            // Only these four exception types become failed results; any other propagates to Run.
            return new OperationResult(false, exception.Message);
        }
        finally
        {
            // Restored in finally, so AutoCAD's context returns even when the job throws.
            SynchronizationContext.SetSynchronizationContext(context);
        }
    }

    /// <summary>The asset is chosen by id among the catalogue entries the command accepts, then prepared.</summary>
    private static void WithAsset(Func<AssetDefinition, bool> accepts, Func<Document, AssetDefinition, OperationResult?> job) => Behind(Capability, (document, session) =>
    {
        // The filter runs on the cached catalogue when one exists, otherwise on a fresh load.
        var catalog = Loaded(session).Where(accepts).ToArray();
        if (catalog.Length == 0) return new OperationResult(false, "이 명령에 쓸 카탈로그 자산이 없습니다.");
        // The prompt lists the accepted ids separated by slashes; with AllowSpaces off, a space
        // ends the input.
        var answer = document.Editor.GetString(new PromptStringOptions($"\n자산 ID [{string.Join("/", catalog.Select(asset => asset.AssetId))}]: ") { AllowSpaces = false });
        if (answer.Status != PromptStatus.OK) return null;
        // The trimmed answer must match an id exactly and case-sensitively; if ids repeat, the
        // first entry wins.
        var asset = catalog.FirstOrDefault(item => item.AssetId == answer.StringResult.Trim());
        return asset is null
            ? new OperationResult(false, $"카탈로그에 없는 자산입니다: {answer.StringResult}")
            : job(document, session.PrepareAssetAsync(asset, CancellationToken.None).GetAwaiter().GetResult());
    });

    /// <summary>The catalogue loaded earlier in the session, else loaded now.</summary>
    private static IReadOnlyList<AssetDefinition> Loaded(DorvarixCadSession session) =>
        session.Catalog.Count > 0 ? session.Catalog : session.LoadCatalogAsync(CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Assets are prepared one at a time in catalogue order, each awaited synchronously, and
    /// returned as a new array.
    /// </summary>
    private static IReadOnlyList<AssetDefinition> Prepared(DorvarixCadSession session, IReadOnlyList<AssetDefinition> catalog) =>
        catalog.Select(asset => session.PrepareAssetAsync(asset, CancellationToken.None).GetAwaiter().GetResult()).ToArray();
}
