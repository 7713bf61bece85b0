/*
 * Finds DORVARIX-tagged block references in a drawing's model space that are behind the catalog or
 * no longer match their asset. It then either reports counts (Preview) or replaces them (Apply).
 * Both lock the document and use the same FindCandidates rules, so Preview's numbers describe what
 * Apply would change at that moment. Apply builds each replacement through BlockInsertionService,
 * carries over the hosted-opening binding and erases the original, all inside one transaction that
 * is aborted on any exception.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Dorvarix.Cad.Core;

namespace Dorvarix.AutoCAD.Host;

internal static class BlockUpdateService {
    /// <summary>
    /// This path only reads, so it uses an open-close transaction and commits without writing
    /// anything.
    /// </summary>
    public static AssetUpdateImpact Preview(Document document, IReadOnlyList<AssetDefinition> catalog) {
        using var _ = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
        var candidates = FindCandidates(document.Database, transaction, catalog);
        transaction.Commit();
        // Instances are counted per reference and types per distinct asset id; for example, three
        // references of two assets give 3 instances and 2 types.
        var ids = candidates.Select(candidate => candidate.Asset.AssetId).Distinct().Order().ToArray();
        return new(candidates.Count, ids.Length, ids,
            candidates.Count == 0 ? "현재 도면의 DORVARIX 블록은 최신 상태입니다."
            : $"{ids.Length}개 블록 유형, {candidates.Count}개 인스턴스가 업데이트됩니다. 위치·회전·축척·레이어는 유지됩니다.");
    }

    public static OperationResult Apply(Document document, IReadOnlyList<AssetDefinition> catalog) {
        using var _ = document.LockDocument();
        // A full transaction is used because references are opened for write and erased, and one
        // Abort can then undo them all.
        using var transaction = document.Database.TransactionManager.StartTransaction();
        try {
            var candidates = FindCandidates(document.Database, transaction, catalog);
            if (candidates.Count == 0) return new(true, "현재 도면의 DORVARIX 블록은 최신 상태입니다.");
            foreach (var candidate in candidates) {
                var original = (BlockReference)transaction.GetObject(candidate.ObjectId, OpenMode.ForWrite);
                // The replacement is created before the original is erased, because the binding
                // copy on the next line reads from the original.
                var replacement = BlockInsertionService.ReplaceManagedReference(document.Database, transaction, original, candidate.Asset, true);
                SpatialDrawingService.CopyHostedOpeningBinding(original, replacement, transaction);
                original.Erase();
            }
            transaction.Commit();
            // The regen runs only after the commit, so the display shows the committed
            // replacements.
            document.Editor.Regen();
            return new(true, $"{candidates.Count}개 DORVARIX 블록을 업데이트했습니다. 위치·회전·축척·레이어는 유지되었습니다.");
        } catch (Exception exception) {
            // Abort discards the replacements and erasures made before the failure, so the drawing
            // is left as it was before Apply.
            transaction.Abort();
            return new(false, "블록 업데이트를 적용하지 못했습니다. 도면 변경은 롤백되었습니다 · " + exception.Message);
        }
    }

    private static List<Candidate> FindCandidates(Database database, Transaction transaction, IReadOnlyList<AssetDefinition> catalog) {
        // ToDictionary throws on a duplicate AssetId in the catalog; inside Apply this lands in
        // the catch, while in Preview it propagates.
        var byId = catalog.ToDictionary(asset => asset.AssetId, StringComparer.Ordinal);
        var blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        var modelSpace = (BlockTableRecord)transaction.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        var result = new List<Candidate>();
        foreach (ObjectId id in modelSpace) {
            if (transaction.GetObject(id, OpenMode.ForRead) is not BlockReference block) continue;
            using var data = block.GetXDataForApplication("DORVARIX");
            // References without readable DORVARIX metadata, or marked detached, are left
            // untouched.
            if (!AssetMetadataCodec.TryDecode(data, out var metadata, out _) || metadata is null || metadata.Detached) continue;
            // References whose asset id is not in the catalog are skipped.
            if (!byId.TryGetValue(metadata.AssetId, out var asset)) continue;
            var versionNewer = IsNewer(asset.Version, metadata.Version);
            var targetRepairNeeded = !BlockInsertionService.ReferenceMatchesAsset(transaction, block, asset);
            // A reference is picked when the catalog version is newer, or when
            // ReferenceMatchesAsset reports a mismatch; either one is enough.
            if (!versionNewer && !targetRepairNeeded) continue;
            result.Add(new(id, asset));
        }
        return result;
    }

    /// <summary>
    /// Both strings must parse as System.Version, otherwise the result is false and only the match
    /// check can pick the reference. Parts compare numerically, so "1.10" counts as newer than
    /// "1.9".
    /// </summary>
    private static bool IsNewer(string candidate, string current) =>
        Version.TryParse(candidate, out var left) && Version.TryParse(current, out var right) && left > right;

    /// <summary>
    /// Pairs the reference to replace with the catalog asset that replaces it.
    /// </summary>
    private sealed record Candidate(ObjectId ObjectId, AssetDefinition Asset);
}
