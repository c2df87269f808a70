namespace RackLinkControlPanel.Models
{
    /// <summary>
    /// Pairs a metric value with a drawn height; nothing here computes one from the other.
    /// </summary>
    public sealed class MetricPoint
    {
        public double Value { get; set; }
        public double Height { get; set; }
    }
}
