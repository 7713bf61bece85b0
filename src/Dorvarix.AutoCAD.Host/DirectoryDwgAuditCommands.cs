/*
 * Provides an AutoCAD command that audits a directory of drawings without prompting. It takes the
 * source folder, output folder and manifest path from environment variables, runs
 * DirectoryDwgAuditService, writes the manifest, and prints a summary line.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace Dorvarix.AutoCAD.Host;

public sealed class DirectoryDwgAuditCommands
{
    [CommandMethod("DORVARIXNET-AUDIT-DWG-DIRECTORY", CommandFlags.Session)]
    public void AuditDirectory()
    {
        var source = Environment.GetEnvironmentVariable("DORVARIX_CAD_DIRECTORY_AUDIT_SOURCE");
        var output = Environment.GetEnvironmentVariable("DORVARIX_CAD_DIRECTORY_AUDIT_OUTPUT");
        var manifest = Environment.GetEnvironmentVariable("DORVARIX_CAD_DIRECTORY_AUDIT_MANIFEST");
        // All three variables are required, and a blank value counts as missing.
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(output) || string.IsNullOrWhiteSpace(manifest))
        {
            throw new InvalidOperationException("directory_audit_environment_missing");
        }

        var result = DirectoryDwgAuditService.Audit(source, output);
        DirectoryDwgAuditService.WriteManifest(manifest, result);
        // With no active document, nothing is printed. A typical line reads
        // "DORVARIX_DWG_DIRECTORY_AUDIT:3/4:failed=1".
        Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
            $"\nDORVARIX_DWG_DIRECTORY_AUDIT:{result.Passed}/{result.TotalFiles}:failed={result.Failed}\n");
    }
}
