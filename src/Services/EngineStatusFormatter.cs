/*
 * Turns an EnginePipeResponse into the text, glyph and meter values shown on a ClientProfile.
 * Apply picks the status line from EngineStatus, takes the health line from BuildHealthText and
 * the glyph from EngineHealth, then forwards channel levels. BuildHealthText may keep the
 * profile's previous health text, so it must run before HealthText is overwritten.
 * HasActionableHealthText tells callers whether a state carries health information of its own.
 */
using RackLinkControlPanel.Models;

namespace RackLinkControlPanel.Services
{
    internal static class EngineStatusFormatter
    {
        public static void Apply(ClientProfile profile, EnginePipeResponse state)
        {
            var localization = LocalizationService.Current;
            // Set as soon as a state reports both a sample rate and a block size, even on a failed
            // reply, and never cleared here.
            if (state.SampleRate > 0 && state.BlockFrames > 0) profile.HasSeenServerFormat = true;
            // A reply with ok false skips the status switch but still forwards levels if the reply
            // carried them.
            if (!state.Ok)
            {
                profile.StatusText = localization.Text("status.error");
                profile.HealthText = localization.Text("status.engine_no_response");
                profile.StatusGlyph = "\uEA39";
                ApplyLevels(profile, state);
                return;
            }
            switch (state.EngineStatus)
            {
                case EngineStatus.Running:
                    // For Running, a sync-wait reason outranks health: Running with reason
                    // WaitingSync shows the waiting text even when health is Ok.
                    profile.StatusText = state.EngineHealthReason == EngineHealthReason.WaitingSync
                        ? localization.Text("status.waiting_racklink")
                        : state.EngineHealth == EngineHealth.Ok
                            ? localization.Text("status.running")
                            : localization.Text("status.running_warnings");
                    break;
                case EngineStatus.WaitingSync: profile.StatusText = localization.Text("status.waiting_racklink"); break;
                case EngineStatus.Resyncing: profile.StatusText = localization.Text("status.recovering"); break;
                case EngineStatus.Starting: profile.StatusText = localization.Text("status.starting"); break;
                case EngineStatus.Stopping: profile.StatusText = localization.Text("status.stopping"); break;
                case EngineStatus.Failed: profile.StatusText = localization.Text("status.error"); break;
                // Statuses without a case here, such as Created or Stopped, show the untranslated
                // enum name.
                default: profile.StatusText = state.EngineStatus.ToString(); break;
            }
            profile.HealthText = BuildHealthText(profile, state);
            switch (state.EngineHealth)
            {
                case EngineHealth.Ok: profile.StatusGlyph = "\uE73E"; break;
                case EngineHealth.Degraded: profile.StatusGlyph = "\uE7BA"; break;
                case EngineHealth.Recovering: profile.StatusGlyph = "\uE895"; break;
                case EngineHealth.Failed: profile.StatusGlyph = "\uEA39"; break;
                default: profile.StatusGlyph = "\uE946"; break;
            }
            ApplyLevels(profile, state);
        }

        private static void ApplyLevels(ClientProfile profile, EnginePipeResponse state)
        {
            if (state.InputLevels != null && state.OutputLevels != null)
                profile.UpdateChannelLevels(state.InputLevels, state.OutputLevels);
        }

        public static bool HasActionableHealthText(EnginePipeResponse state)
        {
            // Returns true when the state itself would drive the health line through a message
            // key, an error key, a sync wait, a healthy running format, or a non-None reason or
            // error code. Returns false when only the previous text or lifecycle wording would
            // apply.
            if (!string.IsNullOrWhiteSpace(state.HealthMessageKey) ||
                !string.IsNullOrWhiteSpace(state.LastErrorKey))
                return true;
            if (state.EngineStatus == EngineStatus.WaitingSync ||
                state.EngineHealthReason == EngineHealthReason.WaitingSync)
                return true;
            if (state.EngineStatus == EngineStatus.Running &&
                state.EngineHealth == EngineHealth.Ok &&
                state.SampleRate > 0 && state.BlockFrames > 0)
                return true;
            return state.EngineHealthReason != EngineHealthReason.None ||
                state.EngineError != EngineError.None;
        }

        private static string BuildHealthText(ClientProfile profile, EnginePipeResponse state)
        {
            var localization = LocalizationService.Current;
            // Branches are tried in priority order: sync wait, healthy running format, message
            // key, failed error, health reason, previous text, then lifecycle text.
            if (state.EngineStatus == EngineStatus.WaitingSync ||
                state.EngineHealthReason == EngineHealthReason.WaitingSync)
                return localization.Text("status.waiting_sync");
            if (state.EngineStatus == EngineStatus.Running &&
                state.EngineHealth == EngineHealth.Ok &&
                state.SampleRate > 0 && state.BlockFrames > 0)
                return localization.Format("status.buffer_format", state.SampleRate, state.BlockFrames);
            if (!string.IsNullOrWhiteSpace(state.HealthMessageKey))
                return localization.Text(state.HealthMessageKey);
            if (state.EngineStatus == EngineStatus.Failed && state.EngineError != EngineError.None)
            {
                if (!string.IsNullOrWhiteSpace(state.LastErrorKey)) return localization.Text(state.LastErrorKey);
                // Without an error key, the raw error enum name is shown.
                return state.EngineError.ToString();
            }
            if (state.EngineHealthReason != EngineHealthReason.None) return state.EngineHealthReason.ToString();
            // Keeps the previous health text through states that bring nothing new. The exceptions
            // are the generic status.state_updated text and the lifecycle statuses, which get
            // their own wording below.
            if (!string.IsNullOrWhiteSpace(profile.HealthText) &&
                profile.HealthText != localization.Text("status.state_updated") &&
                state.EngineStatus != EngineStatus.Created && state.EngineStatus != EngineStatus.Starting &&
                state.EngineStatus != EngineStatus.Stopping && state.EngineStatus != EngineStatus.Stopped) return profile.HealthText;
            switch (state.EngineStatus)
            {
                case EngineStatus.Created: return localization.Text("status.engine_created");
                case EngineStatus.Starting: return localization.Text("status.starting_engine");
                case EngineStatus.Stopping: return localization.Text("status.stopping_engine");
                case EngineStatus.Stopped: return localization.Text("status.engine_stopped");
                default: return state.EngineStatus.ToString();
            }
        }
    }
}
