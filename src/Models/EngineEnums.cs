namespace RackLinkControlPanel.Models
{
    // The engine's numbers, as RackLinkEngineHost reports them over the pipe and the shared memory.
    public enum EngineStatus : uint
    {
        Created = 0,
        Starting = 1,
        WaitingSync = 2,
        Resyncing = 3,
        Running = 4,
        Stopping = 5,
        Stopped = 6,
        Failed = 7
    }

    /// <summary>
    /// Values are cast straight from the reported numbers, so an unlisted number still casts
    /// without error.
    /// </summary>
    public enum EngineHealth : uint
    {
        Ok = 0,
        Degraded = 1,
        Recovering = 2,
        Failed = 3
    }

    public enum EngineHealthReason : uint
    {
        None = 0,
        WaitingSync = 1,
        Resyncing = 2,
        PlaybackUnderrun = 3,
        PlaybackOverrun = 4,
        InputCaptureDropped = 5,
        OutputBlockDropped = 6,
        DeviceLost = 7,
        AsioCallbackStopped = 8,
        SampleRateMismatch = 9,
        BufferSizeMismatch = 10,
        OutputReadyFailed = 11
    }

    public enum EngineError : uint
    {
        None = 0,
        ConfigureFormatFailed = 1
    }

    /// <summary>
    /// Numbering starts at 1, so a Type of 0 casts to an unnamed value.
    /// </summary>
    public enum EngineRecoveryEventType : uint
    {
        Requested = 1,
        AttemptStarted = 2,
        AttemptFailed = 3,
        Succeeded = 4,
        Exhausted = 5
    }
}
