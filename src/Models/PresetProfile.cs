namespace RackLinkControlPanel.Models
{
    public sealed class PresetProfile
    {
        public string PresetId { get; set; } = string.Empty;
        public string FriendlyName { get; set; } = string.Empty;
    }
}
