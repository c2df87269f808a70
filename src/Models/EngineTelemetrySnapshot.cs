using System;

namespace RackLinkControlPanel.Models
{
    public sealed class EngineTelemetrySnapshot
    {
        public DateTime Time { get; set; }
        public int Status { get; set; }
        public int LastErrorCode { get; set; }
        public int ClientId { get; set; }
        public int SampleRate { get; set; }
        public int BlockFrames { get; set; }
        public int NetRecvBlocksPerSec { get; set; }
        public int NetDuplicateBlocksPerSec { get; set; }
        public int RttLastMicroseconds { get; set; }
        public int RttP50Microseconds { get; set; }
        public int RttP95Microseconds { get; set; }
        public int RttP99Microseconds { get; set; }
        public int RttTimeoutCount { get; set; }
        public int SyncAgeLastMicroseconds { get; set; }
        public int SyncAgeP50Microseconds { get; set; }
        public int SyncAgeP95Microseconds { get; set; }
        public int SyncAgeP99Microseconds { get; set; }
        public int AsioQueueDepthFrames { get; set; }
        public int AsioQueueTargetFrames { get; set; }
        public int AsioQueueErrorFrames { get; set; }
        public int AsioQueueDepthMicroseconds { get; set; }
        public int AsioQueueDepthCentiBlocks { get; set; }
        public int UnderrunCount { get; set; }
        public int OverrunCount { get; set; }
        public int PlaybackDroppedCount { get; set; }
        public int CaptureDroppedCount { get; set; }

        /// <summary>
        /// Depth arrives in hundredths of a block, e.g. 250 gives 2.5 blocks.
        /// </summary>
        public double QueueBlocks
        {
            get { return AsioQueueDepthCentiBlocks / 100.0; }
        }

        public double QueueMs
        {
            // Microseconds to milliseconds, e.g. 1500 gives 1.5 ms.
            get { return AsioQueueDepthMicroseconds / 1000.0; }
        }

        public double RttLastMs
        {
            get { return RttLastMicroseconds / 1000.0; }
        }

        /// <summary>
        /// Counts only playback and capture drops; underruns and overruns are kept separately and
        /// are not added.
        /// </summary>
        public int DropTotal
        {
            get { return PlaybackDroppedCount + CaptureDroppedCount; }
        }
    }
}
