/*
 * IsIpAddress accepts only four dotted decimal parts of at most 255 each, and returns false for
 * null instead of throwing.
 */
using BRIRENEX.APP.Services;

namespace BRIRENEX.NetzProxy.Tests;

public class NetworkTests
{
    [Theory]
    [InlineData("192.168.1.10", true)]
    [InlineData(null, false)]
    [InlineData("192.168.1", false)]
    [InlineData("192.168.1.", false)]
    [InlineData("192.168.1.256", false)]
    [InlineData("a.b.c.d", false)]
    public void IsIpAddressAcceptsOnlyDottedIpv4(string? text, bool expected)
    {
        Assert.Equal(expected, Network.IsIpAddress(text));
    }
}
