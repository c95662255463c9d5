using System.Reflection;

namespace SelriLio.Services;

/// <summary>
/// The program's version as the web services see it, read once from the assembly so feedback and
/// update checks report the same build as the About page.
/// </summary>
public static class AppVersionInfo
{
    /// <summary>The informational version without its "+commit" metadata, e.g. "1.4.2".</summary>
    public static string AppVersion { get; } = typeof(AppVersionInfo).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];

    public static string UserAgent { get; } = $"SelriLio-Windows/{AppVersion}";
}
