namespace RackLinkControlPanel.Models
{
    public sealed class LanguageOption
    {
        public LanguageOption(string code, string displayName)
        {
            Code = code;
            DisplayName = displayName;
        }

        public string Code { get; private set; }
        public string DisplayName { get; private set; }

        /// <summary>
        /// Returns the display name, so list controls that show items through ToString show the
        /// readable name.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
