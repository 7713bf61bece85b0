/*
 * Checks that the installer copies a bundle from beside the test binaries into the per-user
 * ApplicationPlugins folder and replaces an older copy there. It also checks that the installer
 * fails without touching the target when no bundle exists. The constructor points XDG_CONFIG_HOME
 * at a fresh temp folder and deletes any leftover source bundle; Dispose restores the variable and
 * removes the folder. WriteSourceBundle writes a small bundle with short text contents for the
 * installed files to be compared against.
 */
namespace Dorvarix.Cad.Installer.Tests;

// ApplicationData follows XDG_CONFIG_HOME on Linux, so each test installs into its own folder.
public sealed class CadInstallerEngineTests : IDisposable
{
    /// <summary>
    /// The source path is shared by every test in the output folder, so the constructor removes any
    /// copy left by an earlier test.
    /// </summary>
    private readonly string _source = Path.Combine(AppContext.BaseDirectory, "Dorvarix.bundle");
    private readonly string _config = Directory.CreateTempSubdirectory("dorvarix-installer-").FullName;
    private readonly string? _savedConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public CadInstallerEngineTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        if (Directory.Exists(_source))
        {
            Directory.Delete(_source, recursive: true);
        }
    }

    /// <summary>
    /// The target resolves under the redirected config folder, never the real one.
    /// </summary>
    private string Target => Path.Combine(_config, "Autodesk", "ApplicationPlugins", "Dorvarix.bundle");

    [Fact]
    public async Task Install_copies_the_bundle_into_ApplicationPlugins_and_reports_each_step()
    {
        WriteSourceBundle();
        var engine = new CadInstallerEngine();
        var statuses = new List<string>();
        // Status messages are collected in the order they are raised.
        engine.StatusChanged += (_, status) => statuses.Add(status);

        await engine.InstallAsync(CancellationToken.None);

        Assert.True(File.Exists(Path.Combine(Target, "PackageContents.xml")));
        Assert.Equal("dll", File.ReadAllText(Path.Combine(Target, "Contents", "Win64", "Dorvarix.AutoCAD.Host.dll")));
        Assert.Equal("release", File.ReadAllText(Path.Combine(Target, "Resources", "channel.txt")));
        // Exactly three status messages are expected, in this order, for a successful install.
        Assert.Equal(["설치 파일을 확인하고 있습니다", "플러그인 파일을 복사하고 있습니다", "설치를 마쳤습니다"], statuses);
    }

    [Fact]
    public async Task Reinstall_replaces_an_older_copy()
    {
        WriteSourceBundle();
        // An older copy holding a file the new bundle lacks must not survive the reinstall.
        Directory.CreateDirectory(Path.Combine(Target, "Contents", "Win64"));
        File.WriteAllText(Path.Combine(Target, "Contents", "Win64", "Dorvarix.Old.dll"), "old");

        await new CadInstallerEngine().InstallAsync(CancellationToken.None);

        Assert.False(File.Exists(Path.Combine(Target, "Contents", "Win64", "Dorvarix.Old.dll")));
        Assert.True(File.Exists(Path.Combine(Target, "Contents", "Win64", "Dorvarix.AutoCAD.Host.dll")));
    }

    [Fact]
    public async Task Install_without_the_bundle_fails_with_a_message_and_installs_nothing()
    {
        // No source bundle is written here, and the constructor deleted any old one.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new CadInstallerEngine().InstallAsync(CancellationToken.None));

        Assert.Contains("설치 파일을 찾을 수 없습니다", error.Message);
        Assert.False(Directory.Exists(Target));
    }

    private void WriteSourceBundle()
    {
        Directory.CreateDirectory(Path.Combine(_source, "Contents", "Win64"));
        Directory.CreateDirectory(Path.Combine(_source, "Resources"));
        File.WriteAllText(Path.Combine(_source, "PackageContents.xml"), "<ApplicationPackage />");
        File.WriteAllText(Path.Combine(_source, "Contents", "Win64", "Dorvarix.AutoCAD.Host.dll"), "dll");
        File.WriteAllText(Path.Combine(_source, "Resources", "channel.txt"), "release");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _savedConfig);
        Directory.Delete(_config, recursive: true);
    }
}
