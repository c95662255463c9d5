using System.Runtime.CompilerServices;
using SelriLio.Services;

namespace SelriLio.Tests;

/// <summary>
/// Points the data root at a fresh temp folder before any test runs: DataStore, SettingsService
/// and TrialManager capture it in static fields the first time they are touched.
/// </summary>
internal static class TestDataRoot
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        DataPaths.Active = Path.Combine(Path.GetTempPath(), "SelriLio.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataPaths.Active);
    }
}
