namespace RackLinkControlPanel.Models
{
    /// <summary>
    /// Custom is also what an unknown or blank stored mode name reads back as.
    /// </summary>
    public enum LatencyMode
    {
        Low,
        Stable,
        Safe,
        Custom
    }
}
