/*
 * Builds a cached image of a block's stored preview icon from a source drawing. The cache file
 * sits in a folder per asset id and is named from the version plus a short digest. If that file
 * already starts with PngSignature it is returned without opening the source. Otherwise the DWG or
 * DXF is loaded into a side database, and the first block reference in model space supplies a
 * definition whose icon is saved to a staging file and then moved into place. The staging and log
 * files are removed on every exit path.
 */
using System.Drawing.Imaging;
using Autodesk.AutoCAD.DatabaseServices;
using Dorvarix.Cad.Core;

namespace Dorvarix.AutoCAD.Host;

internal static class BlockPreviewService {
    /// <summary>
    /// IsUsablePng compares the start of a cached file with these bytes, and their count sets how
    /// many bytes it reads.
    /// </summary>
    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

    internal static AssetPreviewResult FromVerifiedSource(AssetDefinition asset, string sourcePath) {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return new(false, "검증된 블록 원본이 없습니다.");
        // The asset id goes through SafeSegment, so it always forms a single folder name.
        var cacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORVARIX", "CAD", "catalog", "previews", SafeSegment(asset.AssetId));
        // The digest is used only when it carries the "sha256:" prefix in any letter case, and
        // slicing from index 7 drops exactly those seven characters; a null digest or any other
        // prefix gives an empty string.
        var digest = asset.PackageDigest?.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) == true
            ? asset.PackageDigest[7..] : string.Empty;
        // The first 12 characters are kept, or the whole digest if it is shorter, and an empty
        // digest gives "local", so version "1.2.0" without a digest caches as "1.2.0-local.png".
        var shortDigest = string.IsNullOrWhiteSpace(digest) ? "local" : digest[..Math.Min(12, digest.Length)];
        var cachePath = Path.Combine(cacheDirectory, $"{SafeSegment(asset.Version)}-{shortDigest}.png");
        // On a cache hit only the header bytes are checked; the rest of the file is not inspected.
        if (IsUsablePng(cachePath)) return new(true, "실제 블록 미리보기", cachePath, true);
        Directory.CreateDirectory(cacheDirectory);
        // The icon is saved under a unique staging name first, so cachePath changes only by one
        // move once the image is fully written.
        var stagingPath = cachePath + $".{Guid.NewGuid():N}.tmp";
        // DxfIn takes a log path, so a unique temp file name is made here and the finally block
        // removes it.
        var logPath = Path.Combine(Path.GetTempPath(), $"dorvarix-preview-{Guid.NewGuid():N}.log");
        try {
            using var database = new Database(false, true);
            // Files with a .dxf extension go through DxfIn, and all others are read as DWG;
            // CloseInput(true) loads everything into memory and closes the source file.
            if (Path.GetExtension(sourcePath).Equals(".dxf", StringComparison.OrdinalIgnoreCase)) database.DxfIn(sourcePath, logPath);
            else { database.ReadDwgFile(sourcePath, FileOpenMode.OpenForReadAndAllShare, false, null); database.CloseInput(true); }
            using var transaction = database.TransactionManager.StartOpenCloseTransaction();
            var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            // Only the first block reference in model-space order is used; other entities are
            // ignored.
            var block = modelSpace.Cast<ObjectId>().Select(id => transaction.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>().FirstOrDefault();
            if (block is null) return new(false, "원본 블록에 표시할 미리보기가 없습니다.");
            // For a dynamic block, its dynamic definition is tried before the record the reference
            // points to. Null and erased ids are filtered out, and Distinct drops the second id
            // when both name the same record.
            var candidates = new[] { block.IsDynamicBlock ? block.DynamicBlockTableRecord : ObjectId.Null, block.BlockTableRecord }
                .Where(id => !id.IsNull && !id.IsErased).Distinct().ToArray();
            foreach (var candidateId in candidates) {
                if (transaction.GetObject(candidateId, OpenMode.ForRead) is not BlockTableRecord definition || !definition.HasPreviewIcon) continue;
                using var preview = definition.PreviewIcon;
                // Icons under 8 pixels in either dimension are skipped, and the next candidate is
                // tried.
                if (preview is null || preview.Width < 8 || preview.Height < 8) continue;
                preview.Save(stagingPath, ImageFormat.Png);
                // Overwriting replaces an earlier cache file that failed the IsUsablePng check.
                File.Move(stagingPath, cachePath, true);
                transaction.Commit();
                return new(true, "실제 블록 미리보기", cachePath, true);
            }
            transaction.Commit();
            return new(false, "이 블록에는 저장된 미리보기 이미지가 없습니다.");
        } catch (Exception exception) {
            // Any failure while reading the source or saving the image becomes a failed result
            // with the exception message appended, so nothing propagates to the caller.
            return new(false, "블록 미리보기를 만들지 못했습니다 · " + exception.Message);
        } finally {
            // staging 파일과 로그 파일은 어떤 경로에서도 남기지 않는다.
            try { if (File.Exists(stagingPath)) File.Delete(stagingPath); } catch { }
            // Deletion errors are swallowed, because an exception thrown in finally would replace
            // the method's return value.
            try { if (File.Exists(logPath)) File.Delete(logPath); } catch { }
        }
    }

    /// <summary>
    /// Returns true only for an existing file whose first bytes equal PngSignature; a blank path, a
    /// missing file or an I/O error all give false.
    /// </summary>
    internal static bool IsUsablePng(string path) {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        try {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            Span<byte> header = stackalloc byte[PngSignature.Length];
            // A short read counts as unusable, which covers files shorter than the signature.
            return stream.Read(header) == header.Length && header.SequenceEqual(PngSignature);
        } catch { return false; }
    }

    /// <summary>
    /// Keeps only ASCII letters, digits, '-', '.' and '_', trims the result to 80 characters and
    /// falls back to "asset" when nothing is left, so "Door A/1" becomes "DoorA1".
    /// </summary>
    private static string SafeSegment(string value) {
        var characters = value.Where(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_').ToArray();
        return characters.Length == 0 ? "asset" : new string(characters)[..Math.Min(80, characters.Length)];
    }
}
