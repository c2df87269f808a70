using System;

namespace RackLinkControlPanel.Models
{
    /// <summary>
    /// A timestamped diagnostic record whose severity is free text rather than an enum.
    /// </summary>
    public sealed class DiagnosticEvent
    {
        public DateTime Time { get; set; }
        public string Severity { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
    }
}
