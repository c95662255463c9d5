/*
 * Checks the migration that moves user data from an install folder into a data folder, inside a
 * temp tree that Dispose deletes. Known files and folders move over, and other files such as the
 * app's dll stay behind. A file that already exists in the data folder is never replaced: a
 * clashing top-level database lands in a rescue folder, while a clashing file inside a merged
 * folder stays in the install folder. Put and Read take a root, so the same helpers work on either
 * side.
 */
using SelriLio.Services;

namespace SelriLio.Tests;

public sealed class InstallRootMigrationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("selrilio-installroot-").FullName;
    private string Install => Path.Combine(_root, "install");
    private string Data => Path.Combine(_root, "data");

    public void Dispose() => Directory.Delete(_root, true);

    private static void Put(string root, string relative, string content = "x")
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    private static string Read(string root, string relative) => File.ReadAllText(Path.Combine(root, relative));

    [Fact]
    public void Run_MovesLegacyFilesAndFolders_LeavingOtherFilesBehind()
    {
        Put(Install, "settings.json", "{}");
        Put(Install, "SelriLio.dll");
        Put(Install, "Recordings/sub/a.wav");

        InstallRootMigration.Run(Install, Data);

        Assert.Equal("{}", Read(Data, "settings.json"));
        Assert.True(File.Exists(Path.Combine(Data, "Recordings/sub/a.wav")));
        Assert.False(File.Exists(Path.Combine(Install, "settings.json")));
        Assert.False(Directory.Exists(Path.Combine(Install, "Recordings")));
        Assert.True(File.Exists(Path.Combine(Install, "SelriLio.dll")));
        Assert.False(File.Exists(Path.Combine(Data, "SelriLio.dll")));
        // Nothing collided, so no rescue folder is created.
        Assert.False(Directory.Exists(Path.Combine(Data, InstallRootMigration.RescueFolderName)));
    }

    [Fact]
    public void Run_NeverOverwritesANewerFile_AndKeepsOnlyTheLatestRescue()
    {
        Put(Data, "data.db", "current");
        // Each of the two runs finds a legacy database clashing with the current one. The rescue
        // ends up holding the second copy, so a later rescue replaces the earlier one.
        Put(Install, "data.db", "legacy 1");
        InstallRootMigration.Run(Install, Data);
        Put(Install, "data.db", "legacy 2");
        InstallRootMigration.Run(Install, Data);

        Assert.Equal("current", Read(Data, "data.db"));
        Assert.Equal("legacy 2", Read(Data, Path.Combine(InstallRootMigration.RescueFolderName, "data.db")));
        Assert.False(File.Exists(Path.Combine(Install, "data.db")));
    }

    [Fact]
    public void Run_MergesIntoAnExistingFolder_KeepingCollisionsInTheSource()
    {
        // Logs exists on both sides with a clash on a.log; WhisperModels exists on both sides
        // without a clash.
        Put(Data, "Logs/a.log", "current");
        Put(Install, "Logs/a.log", "legacy");
        Put(Install, "Logs/b.log", "b");
        Put(Install, "Logs/old/c.log", "c");
        Put(Data, "WhisperModels/m.bin");
        Put(Install, "WhisperModels/n.bin");

        InstallRootMigration.Run(Install, Data);

        Assert.Equal("current", Read(Data, "Logs/a.log"));
        Assert.Equal("legacy", Read(Install, "Logs/a.log"));
        Assert.Equal("b", Read(Data, "Logs/b.log"));
        Assert.Equal("c", Read(Data, "Logs/old/c.log"));
        // Logs/old moved in full, so its emptied source folder is deleted. Logs itself stays
        // because a.log remains in it.
        Assert.False(Directory.Exists(Path.Combine(Install, "Logs/old"))); // emptied, so removed
        Assert.True(File.Exists(Path.Combine(Data, "WhisperModels/n.bin")));
        // Nothing was left behind, so the whole WhisperModels source folder is removed.
        Assert.False(Directory.Exists(Path.Combine(Install, "WhisperModels")));
    }
}
