using System.Runtime.CompilerServices;
using SelriLio.Data;
using SelriLio.Services;

// Tests share the data root and the model catalogue, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelriLio.Tests;

/// <summary>
/// Points the data root at a fresh temp folder before any test runs, and has SettingsService and
/// TrialManager capture it there (they keep it in static fields from their first use).
/// </summary>
internal static class TestDataRoot
{
    public static string Root { get; private set; } = "";

    [ModuleInitializer]
    internal static void Initialize()
    {
        Root = Directory.CreateTempSubdirectory("SelriLio.Tests").FullName;
        DataPaths.Active = Root;
        RuntimeHelpers.RunClassConstructor(typeof(SettingsService).TypeHandle);
        RuntimeHelpers.RunClassConstructor(typeof(TrialManager).TypeHandle);
    }

    /// <summary>An empty DataStore on its own data root; callers are in the "DataPaths" collection.</summary>
    public static DataStore NewDataStore()
    {
        DataPaths.Active = Directory.CreateTempSubdirectory("SelriLio.Tests").FullName;
        return new DataStore();
    }

    /// <summary>An empty audio file under the active Recordings folder.</summary>
    public static string AudioFile(string name)
    {
        Directory.CreateDirectory(DataPaths.Recordings);
        var path = Path.Combine(DataPaths.Recordings, name);
        File.WriteAllText(path, "");
        return path;
    }
}
