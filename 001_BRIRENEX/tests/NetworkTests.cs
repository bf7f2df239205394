using BRIRENEX.APP.Services;

namespace BRIRENEX.NetzProxy.Tests;

public class NetworkTests
{
    [Theory]
    [InlineData("192.168.1.10", true)]
    [InlineData("0.0.0.0", true)]
    [InlineData(null, false)]
    [InlineData("", false)]
    [InlineData("192.168.1", false)]
    [InlineData("192.168.1.", false)]
    [InlineData("192.168.1.256", false)]
    [InlineData("192.168.1.1.1", false)]
    [InlineData("a.b.c.d", false)]
    [InlineData("::1", false)]
    public void IsIpAddressAcceptsOnlyDottedIpv4(string? text, bool expected)
    {
        Assert.Equal(expected, Network.IsIpAddress(text));
    }
}
