/*
 * Checks that a factory reset deletes the user data in a data folder and removes a separate legacy
 * folder, working inside a temporary tree that Dispose deletes recursively. Put writes a
 * one-character file at a path relative to the temp root and creates its folders first.
 */
using SelriLio.Services;

namespace SelriLio.Tests;

public sealed class FactoryResetFilesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temp folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("selrilio-reset-").FullName;
    private string Data => Path.Combine(_root, "data");

    public void Dispose() => Directory.Delete(_root, true);

    private void Put(string relative)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
    }

    [Fact]
    public void DeleteAll_RemovesTheUserDataAndTheLegacyFolder_AndNothingElse()
    {
        Put("data/settings.json");
        Put("data/data.db");
        Put("data/Recordings/a.wav");
        Put("data/WhisperModels/sub/m.bin");
        Put("data/app-profiles.json");
        Put("legacy/data.db");

        // DeleteAll returns whatever it could not delete, so an empty result means everything
        // targeted went.
        var remaining = FactoryResetFiles.DeleteAll(Data, Path.Combine(_root, "legacy"));

        Assert.Empty(remaining);
        // app-profiles.json is the only entry left in the data folder. The settings, database,
        // recordings and model folders are all gone.
        Assert.Equal(new[] { "app-profiles.json" }, Directory.EnumerateFileSystemEntries(Data).Select(Path.GetFileName));
        Assert.False(Directory.Exists(Path.Combine(_root, "legacy")));
    }

    [Fact]
    public void DeleteAll_DoesNotDeleteTheDataFolderItself_WhenTheLegacyPathResolvesToIt()
    {
        Put("data/settings.json");
        Put("data/keep.txt");

        // "other/../data" resolves to the data folder itself. The reset removes settings.json
        // there but keeps keep.txt and the folder.
        var remaining = FactoryResetFiles.DeleteAll(Data, Path.Combine(_root, "other", "..", "data"));

        Assert.Empty(remaining);
        Assert.True(File.Exists(Path.Combine(Data, "keep.txt")));
        Assert.False(File.Exists(Path.Combine(Data, "settings.json")));
    }
}
