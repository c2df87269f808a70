namespace RackLinkControlPanel.Models
{
    /// <summary>
    /// One meter per routed driver channel. Peaks fall to zero when no level arrives.
    /// </summary>
    public sealed class ChannelMeter
    {
        public uint DriverChannel { get; set; }
        public uint PeakMilli { get; set; }
    }
}
