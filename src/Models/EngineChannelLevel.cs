namespace RackLinkControlPanel.Models
{
    /// <summary>
    /// One driver channel's level, as carried in the pipe reply's level arrays.
    /// </summary>
    public sealed class EngineChannelLevel
    {
        public uint DriverChannel { get; set; }
        public uint PeakMilli { get; set; }
    }
}
