/*
 * Checks StorageScope naming and StorageIpRange parsing and matching without a storage provider.
 */
namespace Dravonix.Sdk.ObjectStorage.Tests;

public sealed class ScopeAndIpRangeTests
{
    [Fact]
    public void ScopeGrammarIdentityAndResourceKey()
    {
        // A null fourth segment appears as "default" in the identity, and ResourceKey appends one
        // more dot-separated segment; a dot inside a segment or a blank segment is rejected.
        var scope = new StorageScope("t1", "app", "live", null);
        Assert.Equal("t1.app.live.default", scope.Identity);
        Assert.Equal("t1.app.live.default.files", scope.ResourceKey("files"));
        Assert.Throws<ArgumentException>(() => new StorageScope("t.1", "app", "live"));
        Assert.Throws<ArgumentException>(() => new StorageScope("t1", "app", "live", " "));
        Assert.Throws<ArgumentException>(() => scope.ResourceKey("a.b"));
    }

    [Fact]
    public void IpRangeParsing()
    {
        Assert.True(StorageIpRange.TryParse("10.20.30.40/12", out var v4));
        Assert.Equal("10.16.0.0/12", v4!.Canonical);
        Assert.True(StorageIpRange.TryParse("2001:db8:abcd::1/32", out var v6));
        Assert.Equal("2001:db8::/32", v6!.Canonical);
        Assert.True(StorageIpRange.TryParse("192.168.1.5", out var host));
        Assert.Equal("192.168.1.5/32", host!.Canonical);
        Assert.False(StorageIpRange.TryParse("10.0.0.0/33", out _));
        Assert.False(StorageIpRange.TryParseAddress("10.0.0.1/32", out _));
    }

    [Fact]
    public void IpRangeContains()
    {
        StorageIpRange.TryParse("10.16.0.0/12", out var range);
        Assert.True(range!.Contains("10.31.255.255"));
        Assert.False(range.Contains("10.32.0.0"));
        StorageIpRange.TryParse("0.0.0.0/0", out var everyV4);
        Assert.False(everyV4!.Contains("::ffff:10.16.0.1"));
    }
}
