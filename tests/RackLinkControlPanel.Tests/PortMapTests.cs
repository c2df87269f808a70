/*
 * Checks PortMap's route detection and how it matches meters against a channel list.
 */
using RackLinkControlPanel.Models;
using Xunit;

namespace RackLinkControlPanel.Tests;

public sealed class PortMapTests
{
    [Fact]
    public void ARouteNeedsAHardwareAndARackChannel()
    {
        Assert.False(new PortMap().HasAnyRoute);
        // Input hardware paired with output rack channels is not a route; the hardware and rack
        // channels must be on the same side.
        Assert.False(new PortMap { InputHardware = new[] { 0 }, OutputRack = new[] { 1 } }.HasAnyRoute);
        Assert.True(new PortMap { OutputHardware = new[] { 3 }, OutputRack = new[] { 0 } }.HasAnyRoute);
    }

    [Fact]
    public void MetersMatchTheNonNegativeChannelsInOrder()
    {
        var meters = new[] { new ChannelMeter { DriverChannel = 3 }, new ChannelMeter { DriverChannel = 5 } };

        // Entries of -1 are skipped, and the remaining channels must match the meters in both
        // count and order.
        Assert.True(PortMap.HasSameChannels(meters, new[] { 3, -1, 5 }));
        Assert.False(PortMap.HasSameChannels(meters, new[] { 5, 3 }));
        Assert.False(PortMap.HasSameChannels(meters, new[] { 3, 5, 6 }));
    }
}
