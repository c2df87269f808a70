namespace RackLinkControlPanel.Models
{
    /// <summary>
    /// Raw uint fields mirror the pipe reply. The typed properties below cast them without range
    /// checks, so unknown numbers pass through as unnamed enum values.
    /// </summary>
    public sealed class EnginePipeResponse
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public string LastErrorKey { get; set; }
        public string HealthMessageKey { get; set; }
        public uint AbiVersion { get; set; }
        public uint Status { get; set; }
        public uint Health { get; set; }
        public uint HealthReason { get; set; }
        public uint LastErrorCode { get; set; }
        public uint SampleRate { get; set; }
        public uint BlockFrames { get; set; }
        public uint ActualSampleRate { get; set; }
        public uint ActualBlockFrames { get; set; }
        public uint RecoveryEventCount { get; set; }
        public uint RecoveryEventCapacity { get; set; }
        public EngineRecoveryEvent[] RecoveryEvents { get; set; }
        public EngineChannelLevel[] InputLevels { get; set; }
        public EngineChannelLevel[] OutputLevels { get; set; }

        /// <summary>
        /// Unchecked cast; a Status above 7 yields a value that matches no named EngineStatus.
        /// </summary>
        public EngineStatus EngineStatus
        {
            get { return (EngineStatus)Status; }
        }

        public EngineHealth EngineHealth
        {
            get { return (EngineHealth)Health; }
        }

        public EngineHealthReason EngineHealthReason
        {
            get { return (EngineHealthReason)HealthReason; }
        }

        public EngineError EngineError
        {
            get { return (EngineError)LastErrorCode; }
        }
    }
}
