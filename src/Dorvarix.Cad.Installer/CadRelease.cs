/*
 * Reads the release version and channel from the installer assembly's metadata attributes and
 * builds the summary strings the installer shows from them.
 */
namespace Dorvarix.Cad.Installer;

public static class CadRelease
{
    public static string Version { get; } = ReadMetadata("ReleaseVersion", "0.0.0");

    public static string Channel { get; } = ReadMetadata("ReleaseChannel", "beta");

    public static string ComponentSummary => $"AutoCAD 2025+ · {Channel} {Version} · 도킹 팔레트 · 벽체·문·창 도구 · 블록 라이브러리";

    public static string CompletionSummary => $"DORVARIX CAD {Version} · {Channel} · AutoCAD 2025+";

    /// <summary>
    /// Takes the first metadata attribute whose key matches exactly, case included; if there is
    /// none, or its value is null, the fallback is returned, so Version becomes "0.0.0" when unset.
    /// </summary>
    private static string ReadMetadata(string key, string fallback) =>
        typeof(CadRelease).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), inherit: false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, key, StringComparison.Ordinal))
            ?.Value
        ?? fallback;
}
