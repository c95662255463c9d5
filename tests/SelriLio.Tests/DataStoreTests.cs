using SelriLio.Data;
using SelriLio.Services;

namespace SelriLio.Tests;

public sealed class DataStoreTests
{
    [Fact]
    public void DatabaseKeyIsEmptyWithoutDpapi()
    {
        var keyFile = Path.Combine(DataPaths.Active, "dpapi-test.key");
        Assert.Equal("", DatabaseKeyManager.GetOrCreateKey(keyFile));
        Assert.False(File.Exists(keyFile));
    }
}
