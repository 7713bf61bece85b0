/*
 * Registers two AutoCAD commands that take their settings from environment variables instead of
 * prompts, and each throws when any of its variables is missing or blank. The normalize command
 * runs DirectoryDwgScaleNormalizationService over a source directory, writes its manifest and
 * prints a count line. The verify command needs an active document, which it passes to
 * DirectoryDwgReleaseVerificationService with the root and prefix. It then writes that manifest
 * and prints begin and result marker lines. The Session flag runs both commands in application
 * context.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Dorvarix.AutoCAD.Host;

public sealed class DirectoryDwgReleaseCommands
{
    [CommandMethod("DORVARIXNET-NORMALIZE-DWG-DIRECTORY", CommandFlags.Session)]
    public void NormalizeDirectory()
    {
        var source = Environment.GetEnvironmentVariable(
            "DORVARIX_CAD_DIRECTORY_NORMALIZE_SOURCE");
        var output = Environment.GetEnvironmentVariable(
            "DORVARIX_CAD_DIRECTORY_NORMALIZE_OUTPUT");
        var manifest = Environment.GetEnvironmentVariable(
            "DORVARIX_CAD_DIRECTORY_NORMALIZE_MANIFEST");
        if (string.IsNullOrWhiteSpace(source)
            || string.IsNullOrWhiteSpace(output)
            || string.IsNullOrWhiteSpace(manifest))
            throw new InvalidOperationException("directory_normalization_environment_missing");

        var result = DirectoryDwgScaleNormalizationService.Normalize(source, output);
        DirectoryDwgScaleNormalizationService.WriteManifest(manifest, result);
        // The summary line is printed only when a document is active; normalization and the
        // manifest are written either way.
        Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
            $"\nDORVARIX_DWG_DIRECTORY_NORMALIZE:{result.NormalizedCount}/{result.SourceCount}:failed={result.FailedCount}\n");
    }

    [CommandMethod("DORVARIXNET-VERIFY-DIRECTORY-RELEASE", CommandFlags.Session)]
    public void VerifyRelease()
    {
        var root = Environment.GetEnvironmentVariable("DORVARIX_CAD_DIRECTORY_RELEASE_ROOT");
        var manifest = Environment.GetEnvironmentVariable("DORVARIX_CAD_DIRECTORY_RELEASE_VERIFY_MANIFEST");
        var prefix = Environment.GetEnvironmentVariable("DORVARIX_CAD_DIRECTORY_RELEASE_VERIFY_PREFIX");
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(manifest)
            || string.IsNullOrWhiteSpace(prefix))
            throw new InvalidOperationException("directory_release_verification_environment_missing");
        // Unlike normalization, verification throws when no document is active, before any output
        // is written.
        var document = Application.DocumentManager.MdiActiveDocument
            ?? throw new InvalidOperationException("directory_release_verification_document_missing");
        document.Editor.WriteMessage("\nDORVARIX_DWG_RELEASE_VERIFY:begin\n");
        var result = DirectoryDwgReleaseVerificationService.Verify(document, root, prefix);
        DirectoryDwgReleaseVerificationService.WriteManifest(manifest, result);
        document.Editor.WriteMessage(
            $"\nDORVARIX_DWG_RELEASE_VERIFY:{result.Passed}/{result.TotalAssets}:failed={result.Failed}\n");
    }
}
