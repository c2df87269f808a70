/*
 * Checks which engine states EngineStatusFormatter.HasActionableHealthText treats as worth
 * showing, one state per theory row.
 */
using RackLinkControlPanel.Models;
using RackLinkControlPanel.Services;
using Xunit;

namespace RackLinkControlPanel.Tests;

public sealed class EngineStatusFormatterTests
{
    /// <summary>
    /// A health message key or an error key makes the text actionable, and so does status 2 alone.
    /// Status 4 is actionable with a nonzero sample rate but not with zero. Status 7 is actionable
    /// with error code 1 or 2. Status 1 with nothing set is not.
    /// </summary>
    [Theory]
    [InlineData(1u, 0u, 0u, 0u, 0u, "engine.message", null, true)]
    [InlineData(7u, 3u, 0u, 2u, 0u, null, "engine.error", true)]
    [InlineData(2u, 0u, 0u, 0u, 0u, null, null, true)]
    [InlineData(4u, 1u, 1u, 0u, 48000u, null, null, true)]
    [InlineData(4u, 0u, 0u, 0u, 48000u, null, null, true)]
    [InlineData(4u, 0u, 0u, 0u, 0u, null, null, false)]
    [InlineData(4u, 1u, 3u, 0u, 48000u, null, null, true)]
    [InlineData(7u, 3u, 0u, 1u, 0u, null, null, true)]
    [InlineData(1u, 0u, 0u, 0u, 0u, null, null, false)]
    public void HealthTextIsActionableOnlyWhenTheStateSaysSomething(
        uint status, uint health, uint reason, uint errorCode, uint sampleRate, string healthKey, string errorKey, bool expected)
    {
        // BlockFrames is 128 only when a sample rate is given, so a zero-rate row has no stream
        // format at all.
        var state = new EnginePipeResponse
        {
            Ok = true, Status = status, Health = health, HealthReason = reason, LastErrorCode = errorCode,
            SampleRate = sampleRate, BlockFrames = sampleRate == 0 ? 0u : 128u,
            HealthMessageKey = healthKey, LastErrorKey = errorKey
        };

        Assert.Equal(expected, EngineStatusFormatter.HasActionableHealthText(state));
    }
}
