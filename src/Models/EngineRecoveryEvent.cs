namespace RackLinkControlPanel.Models
{
    /// <summary>
    /// One recovery log entry. TypeName and ReasonName arrive with the numbers and are not derived
    /// from them here.
    /// </summary>
    public sealed class EngineRecoveryEvent
    {
        public ulong Sequence { get; set; }
        public ulong TickMs { get; set; }
        public uint Type { get; set; }
        public uint Reason { get; set; }
        public uint Attempt { get; set; }
        public uint MaxAttempts { get; set; }
        public uint ErrorCode { get; set; }
        public string TypeName { get; set; }
        public string ReasonName { get; set; }
        public string MessageKey { get; set; }

        /// <summary>
        /// Unchecked cast; a Type of 0 matches no named value.
        /// </summary>
        public EngineRecoveryEventType EventType
        {
            get { return (EngineRecoveryEventType)Type; }
        }

        public EngineHealthReason EventReason
        {
            get { return (EngineHealthReason)Reason; }
        }

        public EngineError EventError
        {
            get { return (EngineError)ErrorCode; }
        }
    }
}
