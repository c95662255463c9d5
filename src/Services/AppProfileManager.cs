using System.Diagnostics;
using System.Text.Json;
using Serilog;

namespace SelriLio.Services;

/// <summary>
/// Per-app dictation profiles, keyed by process name as Windows shows it without ".exe" (e.g.
/// <c>{ "slack": { "trailingSpace": false } }</c>), read once from app-profiles.json in the data root.
/// The file is written by hand, so a missing or broken one just means no profiles.
/// </summary>
public sealed class AppProfileManager
{
    private readonly Dictionary<string, AppProfile> _profiles = new(StringComparer.OrdinalIgnoreCase);

    public AppProfileManager()
    {
        var path = Path.Combine(DataPaths.Active, "app-profiles.json");
        if (!File.Exists(path))
            return;
        try
        {
            var profiles = JsonSerializer.Deserialize<Dictionary<string, AppProfile>>(
                File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            foreach (var (appName, profile) in profiles ?? [])
                _profiles[appName] = profile;
            Log.Information("Loaded {Count} app profile(s)", _profiles.Count);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            Log.Warning(ex, "Could not read {Path}; no app profiles in use", path);
        }
    }

    /// <summary>The app the user is dictating into and its profile; (null, null) when no app has focus.</summary>
    public (string? appName, AppProfile? profile) GetForegroundAppProfile()
    {
        try
        {
            var processId = Win32.ForegroundProcessId();
            if (processId == 0)
                return (null, null);
            using var process = Process.GetProcessById(processId);
            return (process.ProcessName, GetProfile(process.ProcessName));
        }
        catch (ArgumentException)
        {
            // The foreground app exited between the two calls.
            return (null, null);
        }
    }

    internal AppProfile? GetProfile(string appName) => _profiles.GetValueOrDefault(appName);

    /// <summary>The executable of a running process with this name, whose icon stands for the app.</summary>
    public static string? GetProcessIconPath(string appName)
    {
        if (appName.Length == 0)
            return null;
        var processes = Process.GetProcessesByName(appName);
        try
        {
            return processes.FirstOrDefault()?.MainModule?.FileName;
        }
        finally
        {
            foreach (var process in processes)
                process.Dispose();
        }
    }
}
