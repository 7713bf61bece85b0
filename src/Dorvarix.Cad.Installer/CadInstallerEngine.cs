/*
 * Copies the Dorvarix.bundle folder beside the running installer into the per-user roaming AutoCAD
 * plug-in folder, reporting each stage through StatusChanged. InstallAsync runs the work on a
 * thread-pool thread, so StatusChanged handlers are raised off the caller's thread. An existing
 * bundle is deleted as a whole before the copy, so files left out of a new bundle do not remain. A
 * folder that cannot be deleted becomes an InvalidOperationException that asks the user to close
 * AutoCAD.
 */
using System.Diagnostics;
using System.IO;

namespace Dorvarix.Cad.Installer;

/// <summary>
/// Installs the plug-in bundle carried beside the installer into the user's AutoCAD
/// ApplicationPlugins folder, where AutoCAD loads it by its PackageContents.xml on start.
/// </summary>
public sealed class CadInstallerEngine
{
    private const string BundleName = "Dorvarix.bundle";

    public event EventHandler<string>? StatusChanged;

    /// <summary>
    /// GetProcessesByName takes the name without .exe. Install does not call this check itself.
    /// </summary>
    public static bool IsAutoCadRunning() => Process.GetProcessesByName("acad").Length > 0;

    /// <summary>
    /// The token is checked before each file is copied, so cancelling midway leaves the files
    /// copied so far in place.
    /// </summary>
    public Task InstallAsync(CancellationToken cancellationToken) =>
        Task.Run(() => Install(cancellationToken), cancellationToken);

    private void Install(CancellationToken cancellationToken)
    {
        var source = Path.Combine(AppContext.BaseDirectory, BundleName);
        var target = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Autodesk",
            "ApplicationPlugins",
            BundleName);

        Report("설치 파일을 확인하고 있습니다");
        // PackageContents.xml must sit at the bundle root. Without it, nothing is deleted or
        // copied.
        if (!File.Exists(Path.Combine(source, "PackageContents.xml")))
        {
            throw new InvalidOperationException($"설치 파일을 찾을 수 없습니다: {source}");
        }

        if (Directory.Exists(target))
        {
            Report("이전 버전을 제거하고 있습니다");
            try
            {
                Directory.Delete(target, recursive: true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                throw new InvalidOperationException("이전 버전을 제거하지 못했습니다. AutoCAD를 종료한 뒤 다시 시도해 주세요.", error);
            }
        }

        Report("플러그인 파일을 복사하고 있습니다");
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Relative paths keep the bundle's subfolder layout. Only folders that contain files
            // are created, so empty source folders are not reproduced.
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }

        Report("설치를 마쳤습니다");
    }

    private void Report(string status) => StatusChanged?.Invoke(this, status);
}
