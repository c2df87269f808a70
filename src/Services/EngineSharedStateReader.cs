/*
 * Reads engine statistics without the pipe, from a read-only shared memory block that each engine
 * host exposes per client. TryReadStats opens the mapping, copies it into EngineSharedStats, and
 * accepts it only when the signature and version match. TryReadState turns a few fields into an
 * EnginePipeResponse shaped like the pipe reply. TryReadTelemetry copies a wider subset into an
 * EngineTelemetrySnapshot. A missing or mismatched block is reported as false rather than an
 * exception.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using RackLinkControlPanel.Models;

namespace RackLinkControlPanel.Services
{
    internal static class EngineSharedStateReader
    {
        public static bool TryReadState(int clientId, out EnginePipeResponse state)
        {
            // The out value is a fresh, empty response even when false is returned, so callers
            // never receive null.
            state = new EnginePipeResponse();
            try
            {
                EngineSharedStats stats;
                if (!TryReadStats(clientId, out stats)) return false;
                state.Ok = true;
                // Signed fields are clamped at zero before the uint cast, so -1 becomes 0 instead
                // of wrapping to 4294967295.
                state.Status = (uint)Math.Max(0, stats.Status);
                state.LastErrorCode = (uint)Math.Max(0, stats.LastErrorCode);
                state.SampleRate = (uint)Math.Max(0, stats.SampleRate);
                state.BlockFrames = (uint)Math.Max(0, stats.BlockFrames);
                // The shared block has no health fields, so health is inferred from the already
                // assigned status. Resyncing maps to Degraded and every other status to Ok, and
                // only WaitingSync sets a health reason. ABI version, message keys, recovery
                // events and levels stay at their defaults.
                state.Health = (uint)(state.EngineStatus == EngineStatus.Resyncing ? EngineHealth.Degraded : EngineHealth.Ok);
                state.HealthReason = (uint)(state.EngineStatus == EngineStatus.WaitingSync ? EngineHealthReason.WaitingSync : EngineHealthReason.None);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool TryReadTelemetry(int clientId, out EngineTelemetrySnapshot snapshot)
        {
            // Unlike TryReadState, this keeps the raw signed values without clamping. Time is the
            // panel's local clock at the moment of reading, not a timestamp from the engine.
            snapshot = null;
            EngineSharedStats stats;
            if (!TryReadStats(clientId, out stats)) return false;
            snapshot = new EngineTelemetrySnapshot
            {
                Time = DateTime.Now,
                Status = stats.Status,
                LastErrorCode = stats.LastErrorCode,
                ClientId = stats.ClientId,
                SampleRate = stats.SampleRate,
                BlockFrames = stats.BlockFrames,
                NetRecvBlocksPerSec = stats.NetRecvBlocksPerSec,
                NetDuplicateBlocksPerSec = stats.NetDuplicateBlocksPerSec,
                RttLastMicroseconds = stats.NetTimeProbeLastRttMicroseconds,
                RttP50Microseconds = stats.NetTimeProbeP50RttMicroseconds,
                RttP95Microseconds = stats.NetTimeProbeP95RttMicroseconds,
                RttP99Microseconds = stats.NetTimeProbeP99RttMicroseconds,
                RttTimeoutCount = stats.NetTimeProbeTimeoutCount,
                SyncAgeLastMicroseconds = stats.NetSyncAgeLastMicroseconds,
                SyncAgeP50Microseconds = stats.NetSyncAgeP50Microseconds,
                SyncAgeP95Microseconds = stats.NetSyncAgeP95Microseconds,
                SyncAgeP99Microseconds = stats.NetSyncAgeP99Microseconds,
                AsioQueueDepthFrames = stats.AsioQueueDepthFrames,
                AsioQueueTargetFrames = stats.AsioQueueTargetFrames,
                AsioQueueErrorFrames = stats.AsioQueueErrorFrames,
                AsioQueueDepthMicroseconds = stats.AsioQueueDepthMicroseconds,
                AsioQueueDepthCentiBlocks = stats.AsioQueueDepthCentiBlocks,
                UnderrunCount = stats.UnderrunCount,
                OverrunCount = stats.OverrunCount,
                PlaybackDroppedCount = stats.PlaybackDroppedCount,
                CaptureDroppedCount = stats.CaptureDroppedCount
            };
            return true;
        }

        private static bool TryReadStats(int clientId, out EngineSharedStats stats)
        {
            stats = default(EngineSharedStats);
            try
            {
                // The Local\ prefix places the mapping in the current session's namespace. The
                // name embeds the client id and layout version 6; for example, client 3 opens
                // RackLinkEngineStats_3_v6. A missing mapping throws and is reported as false.
                using (MemoryMappedFile file = MemoryMappedFile.OpenExisting(
                    "Local\\RackLinkEngineStats_" + clientId + "_v6",
                    MemoryMappedFileRights.Read))
                using (MemoryMappedViewAccessor accessor = file.CreateViewAccessor(
                    0,
                    Marshal.SizeOf(typeof(EngineSharedStats)),
                    MemoryMappedFileAccess.Read))
                {
                    accessor.Read(0, out stats);
                    // Rejects any block whose signature differs or whose version is not 6. On that
                    // path stats still holds the copied bytes, but the false return tells callers
                    // to ignore them.
                    if (stats.Signature != 0x474E4552u || stats.Version != 6) return false;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copied byte for byte, so this must match the writer's layout field for field. There are
        /// 69 four-byte fields taking 276 bytes; Pack = 8 aligns the final long at offset 280 after
        /// 4 bytes of padding, giving a 288-byte view. Adding, removing or reordering a field
        /// shifts these offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct EngineSharedStats
        {
            public uint Signature; public uint Version; public int Status;
            public int LastErrorCode; public int ClientId; public int SampleRate;
            public int BlockFrames; public int NetRecvBlocksPerSec;
            public int NetDuplicateBlocksPerSec; public int NetTimeProbeResponseCount;
            public int NetTimeProbeTimeoutCount; public int NetTimeProbeLastRttMicroseconds;
            public int NetTimeProbeMinRttMicroseconds; public int NetTimeProbeMaxRttMicroseconds;
            public int NetTimeProbeP50RttMicroseconds; public int NetTimeProbeP95RttMicroseconds;
            public int NetTimeProbeP99RttMicroseconds; public int NetTimeProbeOffsetValid;
            public int NetTimeProbeOffsetRttMicroseconds; public int NetTimeProbeRttBucketLe250Us;
            public int NetTimeProbeRttBucketLe500Us; public int NetTimeProbeRttBucketLe1Ms;
            public int NetTimeProbeRttBucketLe2Ms; public int NetTimeProbeRttBucketLe5Ms;
            public int NetTimeProbeRttBucketLe10Ms; public int NetTimeProbeRttBucketLe20Ms;
            public int NetTimeProbeRttBucketLe50Ms; public int NetTimeProbeRttBucketLe100Ms;
            public int NetTimeProbeRttBucketGt100Ms; public int NetSyncAgeSampleCount;
            public int NetSyncAgeLastMicroseconds; public int NetSyncAgeMinMicroseconds;
            public int NetSyncAgeMaxMicroseconds; public int NetSyncAgeP50Microseconds;
            public int NetSyncAgeP95Microseconds; public int NetSyncAgeP99Microseconds;
            public int NetSyncAgeBucketLe250Us; public int NetSyncAgeBucketLe500Us;
            public int NetSyncAgeBucketLe1Ms; public int NetSyncAgeBucketLe2Ms;
            public int NetSyncAgeBucketLe5Ms; public int NetSyncAgeBucketLe10Ms;
            public int NetSyncAgeBucketLe20Ms; public int NetSyncAgeBucketLe50Ms;
            public int NetSyncAgeBucketLe100Ms; public int NetSyncAgeBucketGt100Ms;
            public int AsioRecvBlocksPerSec; public int AsioCallbacksPerSec;
            public int AsioDequeuedBlocksPerSec; public int AsioQueueDepthFrames;
            public int AsioQueueMinFrames; public int AsioQueueMaxFrames;
            public int AsioQueueTargetFrames; public int AsioQueueErrorFrames;
            public int AsioQueueDepthMicroseconds; public int AsioQueueDepthCentiBlocks;
            public int AsioPllRatioPpm; public int AsioCallbackProcessingLastMicroseconds;
            public int AsioCallbackProcessingMaxMicroseconds; public int UnderrunCount;
            public int OverrunCount; public int PlaybackDroppedCount;
            public int CaptureDroppedCount; public int OutputRecvToAppendLastMicroseconds;
            public int OutputRecvToAppendMaxMicroseconds; public int OutputAppendToConsumeLastMicroseconds;
            public int OutputAppendToConsumeMaxMicroseconds; public int OutputServerToConsumeLastMicroseconds;
            public int OutputServerToConsumeMaxMicroseconds; public long RenderedOutputFramesTotal;
        }
    }
}
