/*
 * Tests EngineSharedStateReader by creating a named memory-mapped file laid out like the reader's
 * private stats struct, then checking that TryReadState and TryReadTelemetry accept it, reject it,
 * or convert its fields. Publish writes a signature at offset 0 and version 6 at offset 4, then
 * sets the requested fields at offsets taken from the struct itself. Each test picks a random
 * client id, so map names differ between tests. The map stays open only inside each test's using
 * block.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Runtime.InteropServices;
using RackLinkControlPanel.Models;
using RackLinkControlPanel.Services;
using Xunit;

namespace RackLinkControlPanel.Tests;

public sealed class EngineSharedStateReaderTests
{
    /// <summary>
    /// Reflection finds the non-public nested struct, so the map's size and field offsets follow
    /// its declared layout. If the struct is renamed or made public, this lookup returns null and
    /// every test fails.
    /// </summary>
    private static readonly Type StatsType =
        typeof(EngineSharedStateReader).GetNestedType("EngineSharedStats", BindingFlags.NonPublic);

    // Publishes the engine's stats map as the engine does, setting the named fields of its struct.
    private static MemoryMappedFile Publish(int clientId, uint signature, params (string Field, int Value)[] fields)
    {
        // The name joins the client id with a "_v6" suffix, and the size is the struct's
        // marshalled size. CreateNew throws if a map with this name already exists.
        var file = MemoryMappedFile.CreateNew("Local\\RackLinkEngineStats_" + clientId + "_v6", Marshal.SizeOf(StatsType));
        using (MemoryMappedViewAccessor view = file.CreateViewAccessor())
        {
            // These header offsets are literal numbers, not field names. The first test shows that
            // the reader accepts this signature value.
            view.Write(0, signature);
            view.Write(4, 6u);
            // Each value is written as a 4-byte int at the named field's offset, whatever type
            // that field is declared with.
            foreach (var (field, value) in fields)
                view.Write((int)Marshal.OffsetOf(StatsType, field), value);
        }
        return file;
    }

    private static int NextClientId()
    {
        // Ids fall between 800000 and 899999, which keeps them apart from low ids and makes
        // collisions between tests unlikely.
        return 800000 + new Random().Next(100000);
    }

    [Fact]
    public void WaitingSyncStatusReadsAsWaitingSyncWithItsReason()
    {
        int clientId = NextClientId();
        // Status 2 should map to WaitingSync as both the status and the health reason, while
        // overall health stays Ok.
        using (Publish(clientId, 0x474E4552u, ("Status", 2), ("SampleRate", 48000), ("BlockFrames", 64)))
        {
            Assert.True(EngineSharedStateReader.TryReadState(clientId, out EnginePipeResponse state));
            Assert.True(state.Ok);
            Assert.Equal(EngineStatus.WaitingSync, state.EngineStatus);
            Assert.Equal(EngineHealthReason.WaitingSync, state.EngineHealthReason);
            Assert.Equal(EngineHealth.Ok, state.EngineHealth);
            Assert.Equal(48000u, state.SampleRate);
            Assert.Equal(64u, state.BlockFrames);
        }
    }

    [Fact]
    public void AWrongSignatureOrNoMapReadsAsNothing()
    {
        int clientId = NextClientId();
        // A map whose signature does not match must read as absent for both calls, and telemetry
        // must also return a null snapshot.
        using (Publish(clientId, 0x12345678u, ("Status", 4)))
        {
            Assert.False(EngineSharedStateReader.TryReadState(clientId, out _));
            Assert.False(EngineSharedStateReader.TryReadTelemetry(clientId, out EngineTelemetrySnapshot snapshot));
            Assert.Null(snapshot);
        }
        // An id with no map at all also reads as absent.
        Assert.False(EngineSharedStateReader.TryReadState(clientId + 1, out _));
    }

    [Fact]
    public void TelemetryMapsTheEngineCounters()
    {
        int clientId = NextClientId();
        using (Publish(clientId, 0x474E4552u,
                   ("Status", 4), ("ClientId", clientId), ("NetTimeProbeLastRttMicroseconds", 1500),
                   ("NetTimeProbeP99RttMicroseconds", 2500), ("NetTimeProbeTimeoutCount", 3),
                   ("NetSyncAgeP99Microseconds", 900), ("AsioQueueDepthCentiBlocks", 250),
                   ("AsioQueueDepthMicroseconds", 5333), ("UnderrunCount", 4), ("OverrunCount", 5),
                   ("PlaybackDroppedCount", 6), ("CaptureDroppedCount", 7)))
        {
            Assert.True(EngineSharedStateReader.TryReadTelemetry(clientId, out EngineTelemetrySnapshot snapshot));
            Assert.Equal(4, snapshot.Status);
            Assert.Equal(clientId, snapshot.ClientId);
            // The raw values are converted as follows: 1500 µs gives 1.5 ms and 250 centi-blocks
            // gives 2.5 blocks. 5333 µs gives 5.333 ms, while the P99 RTT stays in microseconds.
            // DropTotal is playback 6 plus capture 7, which is 13; the underruns (4) and overruns
            // (5) are left out.
            Assert.Equal(1.5, snapshot.RttLastMs);
            Assert.Equal(2500, snapshot.RttP99Microseconds);
            Assert.Equal(3, snapshot.RttTimeoutCount);
            Assert.Equal(900, snapshot.SyncAgeP99Microseconds);
            Assert.Equal(2.5, snapshot.QueueBlocks);
            Assert.Equal(5.333, snapshot.QueueMs);
            Assert.Equal(4, snapshot.UnderrunCount);
            Assert.Equal(5, snapshot.OverrunCount);
            Assert.Equal(13, snapshot.DropTotal);
        }
    }
}
