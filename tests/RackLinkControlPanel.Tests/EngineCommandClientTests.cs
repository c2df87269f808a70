using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RackLinkControlPanel.Models;
using RackLinkControlPanel.Services;
using Xunit;

namespace RackLinkControlPanel.Tests;

public sealed class EngineCommandClientTests
{
    private const string FullState =
        "{\"ok\":true,\"abiVersion\":5,\"status\":4,\"health\":1,\"healthReason\":3,\"lastErrorCode\":0," +
        "\"sampleRate\":48000,\"blockFrames\":128,\"actualSampleRate\":44100,\"actualBlockFrames\":256," +
        "\"recoveryEventCount\":1,\"recoveryEventCapacity\":16,\"healthMessageKey\":\"engine.underrun\"," +
        "\"recoveryEvents\":[{\"sequence\":7,\"tickMs\":1234,\"type\":2,\"reason\":1,\"typeName\":\"attempt_started\"," +
        "\"reasonName\":\"waiting_sync\",\"attempt\":1,\"maxAttempts\":3,\"errorCode\":1,\"messageKey\":\"engine.retry\"}]," +
        "\"inputLevels\":[{\"driverChannel\":2,\"peakMilli\":500}],\"outputLevels\":[{\"driverChannel\":0,\"peakMilli\":0},{\"driverChannel\":5,\"peakMilli\":999}]}";

    private static int NextClientId()
    {
        return 700000 + new Random().Next(100000);
    }

    // Serves `connections` connections of the engine's pipe: one command line in, one reply line out.
    private static async Task<List<string>> ServeAsync(int clientId, int connections, string reply)
    {
        var commands = new List<string>();
        for (int i = 0; i < connections; i++)
        {
            using (var server = new NamedPipeServerStream("RackLinkEngineHost_" + clientId, PipeDirection.InOut, 1,
                       PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                await server.WaitForConnectionAsync();
                var reader = new StreamReader(server, Encoding.ASCII, false, 256, true);
                commands.Add(await reader.ReadLineAsync());
                byte[] bytes = Encoding.UTF8.GetBytes(reply + "\n");
                await server.WriteAsync(bytes, 0, bytes.Length);
                await server.FlushAsync();
            }
        }
        return commands;
    }

    [Fact]
    public async Task GetStateParsesTheEnginesJsonLine()
    {
        int clientId = NextClientId();
        Task<List<string>> server = Task.Run(() => ServeAsync(clientId, 1, FullState));

        EnginePipeResponse state = await EngineCommandClient.GetStateAsync(clientId, CancellationToken.None);

        Assert.Equal(new[] { "GET_STATE" }, await server);
        Assert.True(state.Ok);
        Assert.Equal(EngineStatus.Running, state.EngineStatus);
        Assert.Equal(EngineHealth.Degraded, state.EngineHealth);
        Assert.Equal(EngineHealthReason.PlaybackUnderrun, state.EngineHealthReason);
        Assert.Equal(48000u, state.SampleRate);
        Assert.Equal(128u, state.BlockFrames);
        Assert.Equal(44100u, state.ActualSampleRate);
        Assert.Equal(256u, state.ActualBlockFrames);
        Assert.Equal(16u, state.RecoveryEventCapacity);
        Assert.Equal("engine.underrun", state.HealthMessageKey);
        EngineRecoveryEvent recovery = Assert.Single(state.RecoveryEvents);
        Assert.Equal(7UL, recovery.Sequence);
        Assert.Equal(1234UL, recovery.TickMs);
        Assert.Equal(EngineRecoveryEventType.AttemptStarted, recovery.EventType);
        Assert.Equal(EngineHealthReason.WaitingSync, recovery.EventReason);
        Assert.Equal(EngineError.ConfigureFormatFailed, recovery.EventError);
        Assert.Equal(3u, recovery.MaxAttempts);
        Assert.Equal("engine.retry", recovery.MessageKey);
        EngineChannelLevel input = Assert.Single(state.InputLevels);
        Assert.Equal(2u, input.DriverChannel);
        Assert.Equal(500u, input.PeakMilli);
        Assert.Equal(new uint[] { 0, 5 }, Array.ConvertAll(state.OutputLevels, level => level.DriverChannel));
    }

    [Fact]
    public async Task GetStateRefusesAnotherAbiVersion()
    {
        int clientId = NextClientId();
        _ = Task.Run(() => ServeAsync(clientId, 2, "{\"ok\":true,\"abiVersion\":4,\"status\":4}"));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => EngineCommandClient.GetStateAsync(clientId, CancellationToken.None));

        Assert.Contains("ABI version: 4", error.Message);
    }

    [Fact]
    public async Task StopSendsStop()
    {
        int clientId = NextClientId();
        Task<List<string>> server = Task.Run(() => ServeAsync(clientId, 1, "{\"ok\":true}"));

        await EngineCommandClient.StopAsync(clientId, CancellationToken.None);

        Assert.Equal(new[] { "STOP" }, await server);
    }
}
