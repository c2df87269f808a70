/*
 * Keeps the state behind one client's panel and raises change notifications so the bound view
 * stays current. The owner feeds it engine data through UpdateDiagnostics and UpdateChannelLevels.
 * Those calls take in the server audio format and recovery events, append telemetry to bounded
 * histories and chart series, log warnings when engine counters rise, and recompute a latency
 * recommendation. The client's block count, the last server sample rate and block size, and the
 * newest telemetry snapshot are shared state. Every setter or input that changes any of them
 * reruns UpdateLatencyRecommendation, so the advice always matches the current settings and data.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using RackLinkControlPanel.Services;

namespace RackLinkControlPanel.Models
{
    public sealed class ClientProfile : INotifyPropertyChanged
    {
        /// <summary>
        /// Newest-first cap for DiagnosticEvents; the oldest entries are dropped from the end of
        /// the list.
        /// </summary>
        private const int MaxDiagnosticEvents = 80;
        /// <summary>
        /// Per-series cap for each chart collection; older points are removed from the front.
        /// </summary>
        private const int MaxMetricPoints = 120;
        /// <summary>
        /// Bounds that ClampLatencyBlocks enforces on every computed recommendation and on the
        /// low-latency limit.
        /// </summary>
        private const int MinClientLatencyBlocks = 1;
        private const int MaxClientLatencyBlocks = 128;
        /// <summary>
        /// Fixed block counts used by the Low, Stable and Safe latency modes when a start applies a
        /// mode.
        /// </summary>
        private const int LowLatencyProfileBlocks = 1;
        private const int StableLatencyProfileBlocks = 2;
        private const int SafeLatencyProfileBlocks = 4;
        /// <summary>
        /// Length of the look-back window HasRecentLatencyPressure uses when comparing counter
        /// snapshots.
        /// </summary>
        private const int LatencyRecommendationWindowSeconds = 60;
        /// <summary>
        /// Block length in milliseconds that CalculateLowLatencyLimitBlocks compares against; a
        /// server block this long or longer gives a limit of 1 block.
        /// </summary>
        private const double ReferenceBlockMilliseconds = 2.6666666666666665;

        private string statusText = LocalizationService.Current.Text("status.stopped");
        private string healthText = LocalizationService.Current.Text("status.ready");
        private string diagnosticActionText = string.Empty;
        private string latencyRecommendationSummary = string.Empty;
        private string latencyRecommendationHint = string.Empty;
        private Brush latencyRecommendationBrush = Brushes.Goldenrod;
        /// <summary>
        /// Default status glyph, kept as given until the owner sets StatusGlyph.
        /// </summary>
        private string statusGlyph = "\uE7C3";
        private bool isRunning;
        private PortMap portMap = new PortMap();
        private LatencyMode latencyMode = LatencyMode.Custom;
        /// <summary>
        /// Client buffer depth in server blocks; 6 until a mode or the user changes it.
        /// </summary>
        private int clientLatencyBlocks = 6;
        /// <summary>
        /// Zero means there is currently no recommendation.
        /// </summary>
        private int recommendedClientLatencyBlocks;
        /// <summary>
        /// Both stay 0 until ApplyServerFormat sees a nonzero rate and block size; while either is
        /// 0, latency is shown in blocks and no recommendation is made.
        /// </summary>
        private uint serverSampleRate;
        private uint serverBlockFrames;
        private bool hasSeenServerFormat;
        private bool diagnosticsExpanded;
        private bool needsDiagnosticsAttention;
        /// <summary>
        /// Highest recovery event sequence already logged, so repeated responses do not log the
        /// same event twice.
        /// </summary>
        private ulong lastRecoveryEventSequence;
        /// <summary>
        /// Most recent telemetry sample; null until the first one arrives, and the summaries show
        /// their empty texts until then.
        /// </summary>
        private EngineTelemetrySnapshot lastTelemetry;

        public event PropertyChangedEventHandler PropertyChanged;

        public int ClientId { get; set; }
        public string DeviceName { get; set; } = string.Empty;

        public string ConfigFileName
        {
            // For example, ClientId 3 gives "3.ini".
            get { return ClientId + ".ini"; }
        }

        public string RouteSummary
        {
            get { return PortMap.Summary; }
        }

        public string LatencySummary
        {
            get
            {
                // Converts blocks to time once the server format is known: 6 blocks × 128 frames ×
                // 1000 / 48000 Hz = 16.0 ms. Before that, only the block count is shown.
                if (serverSampleRate > 0 && serverBlockFrames > 0)
                {
                    double latencyMs = clientLatencyBlocks * serverBlockFrames * 1000.0 / serverSampleRate;
                    return LocalizationService.Current.Format(
                        "telemetry.latency_ms",
                        latencyMs.ToString("0.0", CultureInfo.InvariantCulture));
                }

                return LocalizationService.Current.Format("telemetry.latency_blocks", clientLatencyBlocks);
            }
        }

        public PortMap PortMap
        {
            get { return portMap; }
            // Only a change reported by SetField refreshes RouteSummary and rebuilds the meters.
            // Setting the same map again keeps the existing meter objects.
            set
            {
                if (SetField(ref portMap, value))
                {
                    OnPropertyChanged("RouteSummary");
                    ResetMetersFromRoute();
                }
            }
        }

        public bool IsRunning
        {
            get { return isRunning; }
            set
            {
                // The button text, glyph, hint and remove permission all come from IsRunning, so
                // they are raised together whenever it flips.
                if (SetField(ref isRunning, value))
                {
                    OnPropertyChanged("ActionText");
                    OnPropertyChanged("ActionGlyph");
                    OnPropertyChanged("ActionHint");
                    OnPropertyChanged("CanRemove");
                }
            }
        }

        public string ActionText
        {
            get { return IsRunning ? LocalizationService.Current.Text("action.stop") : LocalizationService.Current.Text("action.start"); }
        }

        public string ActionGlyph
        {
            get { return IsRunning ? "\uE71A" : "\uE768"; }
        }

        public string ActionHint
        {
            get { return IsRunning ? LocalizationService.Current.Text("action.stop_device") : LocalizationService.Current.Text("action.start_device"); }
        }

        public bool CanRemove
        {
            // A profile can be removed only while it is stopped.
            get { return !IsRunning; }
        }

        public string StatusText
        {
            get { return statusText; }
            set { SetField(ref statusText, value); }
        }

        public string HealthText
        {
            get { return healthText; }
            set { SetField(ref healthText, value); }
        }

        public string DiagnosticActionText
        {
            get { return diagnosticActionText; }
            set { SetField(ref diagnosticActionText, value); }
        }

        public string LatencyRecommendationSummary
        {
            get { return latencyRecommendationSummary; }
            private set
            {
                // HasLatencyRecommendationSummary is derived from this text, so it is raised only
                // when the text actually changes.
                if (SetField(ref latencyRecommendationSummary, value))
                {
                    OnPropertyChanged("HasLatencyRecommendationSummary");
                }
            }
        }

        public bool HasLatencyRecommendationSummary
        {
            get { return !String.IsNullOrWhiteSpace(latencyRecommendationSummary); }
        }

        public string LatencyRecommendationHint
        {
            get { return latencyRecommendationHint; }
            private set { SetField(ref latencyRecommendationHint, value); }
        }

        public bool HasLatencyRecommendationAction
        {
            // Mirrors the summary's presence, so an action is offered exactly when a
            // recommendation summary is shown.
            get { return HasLatencyRecommendationSummary; }
        }

        public Brush LatencyRecommendationBrush
        {
            get { return latencyRecommendationBrush; }
            private set { SetField(ref latencyRecommendationBrush, value); }
        }

        public bool NeedsDiagnosticsAttention
        {
            get { return needsDiagnosticsAttention; }
            private set { SetField(ref needsDiagnosticsAttention, value); }
        }

        public int RecommendedClientLatencyBlocks
        {
            get { return recommendedClientLatencyBlocks; }
            private set
            {
                // HasLatencyRecommendationAction is also raised here, so bindings that read it
                // update when the recommended count moves.
                if (SetField(ref recommendedClientLatencyBlocks, value))
                {
                    OnPropertyChanged("HasLatencyRecommendationAction");
                }
            }
        }

        public string StatusGlyph
        {
            get { return statusGlyph; }
            set { SetField(ref statusGlyph, value); }
        }

        public bool HasSeenServerFormat
        {
            get { return hasSeenServerFormat; }
            set { SetField(ref hasSeenServerFormat, value); }
        }

        public bool DiagnosticsExpanded
        {
            get { return diagnosticsExpanded; }
            set { SetField(ref diagnosticsExpanded, value); }
        }

        public string QueueSummary
        {
            get
            {
                return lastTelemetry == null
                    ? LocalizationService.Current.Text("telemetry.queue_empty")
                    : LocalizationService.Current.Format("telemetry.queue", lastTelemetry.QueueBlocks.ToString("0.00", CultureInfo.InvariantCulture));
            }
        }

        public string RttSummary
        {
            get
            {
                // A last RTT of 0 µs is treated as no measurement yet and shows the empty text.
                return lastTelemetry == null || lastTelemetry.RttLastMicroseconds == 0
                    ? LocalizationService.Current.Text("telemetry.rtt_empty")
                    : LocalizationService.Current.Format("telemetry.rtt", lastTelemetry.RttLastMs.ToString("0.0", CultureInfo.InvariantCulture));
            }
        }

        public string DropSummary
        {
            get
            {
                return lastTelemetry == null
                    ? LocalizationService.Current.Text("telemetry.drops_empty")
                    : LocalizationService.Current.Format("telemetry.drops", lastTelemetry.DropTotal);
            }
        }

        public string UnderrunSummary
        {
            get
            {
                return lastTelemetry == null
                    ? LocalizationService.Current.Text("telemetry.underruns_empty")
                    : LocalizationService.Current.Format("telemetry.underruns", lastTelemetry.UnderrunCount);
            }
        }

        public int ClientLatencyBlocks
        {
            get { return clientLatencyBlocks; }
            set
            {
                // A new block count changes both the shown latency and whether the current
                // recommendation still differs from the setting, so both are refreshed.
                if (SetField(ref clientLatencyBlocks, value))
                {
                    OnPropertyChanged("LatencySummary");
                    UpdateLatencyRecommendation();
                }
            }
        }

        public LatencyMode LatencyMode
        {
            get { return latencyMode; }
            set
            {
                // A mode change only recomputes the recommendation. The block count itself is
                // applied later by ApplyLatencyModeForStart.
                if (SetField(ref latencyMode, value))
                {
                    UpdateLatencyRecommendation();
                }
            }
        }

        /// <summary>
        /// Called before a start. For Low, Stable or Safe it writes 1, 2 or 4 into
        /// ClientLatencyBlocks through the setter, which refreshes the summary and recommendation,
        /// and returns true even if the value was already equal. Custom, or any mode
        /// TryResolveLatencyModeBlocks does not map, returns false and leaves the block count
        /// untouched.
        /// </summary>
        public bool ApplyLatencyModeForStart()
        {
            if (latencyMode == LatencyMode.Custom)
            {
                return false;
            }

            int blocks;
            if (!TryResolveLatencyModeBlocks(out blocks))
            {
                return false;
            }

            ClientLatencyBlocks = blocks;
            return true;
        }

        public ObservableCollection<ChannelMeter> InputMeters { get; } = new ObservableCollection<ChannelMeter>();
        public ObservableCollection<ChannelMeter> OutputMeters { get; } = new ObservableCollection<ChannelMeter>();
        public ObservableCollection<DiagnosticEvent> DiagnosticEvents { get; } = new ObservableCollection<DiagnosticEvent>();
        public ObservableCollection<MetricPoint> QueuePoints { get; } = new ObservableCollection<MetricPoint>();
        public ObservableCollection<MetricPoint> RttPoints { get; } = new ObservableCollection<MetricPoint>();
        public ObservableCollection<MetricPoint> DropPoints { get; } = new ObservableCollection<MetricPoint>();
        public ObservableCollection<MetricPoint> UnderrunPoints { get; } = new ObservableCollection<MetricPoint>();
        /// <summary>
        /// Raw snapshots kept for CSV export and the pressure window, capped at 600 entries by
        /// AddTelemetrySample.
        /// </summary>
        public List<EngineTelemetrySnapshot> TelemetryHistory { get; } = new List<EngineTelemetrySnapshot>();

        /// <summary>
        /// Copies peak levels onto the existing meters by driver channel. A meter whose channel is
        /// missing from the list is set to 0.
        /// </summary>
        public void UpdateChannelLevels(
            IReadOnlyList<EngineChannelLevel> inputLevels,
            IReadOnlyList<EngineChannelLevel> outputLevels)
        {
            UpdateMeterPeaks(InputMeters, inputLevels);
            UpdateMeterPeaks(OutputMeters, outputLevels);
        }

        /// <summary>
        /// Zeroes peaks but keeps the meter objects, so the view keeps its layout while idle.
        /// </summary>
        public void ClearChannelLevels()
        {
            foreach (ChannelMeter meter in InputMeters)
            {
                meter.PeakMilli = 0;
            }

            foreach (ChannelMeter meter in OutputMeters)
            {
                meter.PeakMilli = 0;
            }
        }

        /// <summary>
        /// Order matters. The server format is applied first, so the recommendation computed while
        /// adding telemetry uses the new block length. Recovery events are logged before the
        /// telemetry warnings. The action text is rebuilt last from the same state. A null
        /// telemetry skips the sampling but still refreshes the action text.
        /// </summary>
        public void UpdateDiagnostics(EnginePipeResponse state, EngineTelemetrySnapshot telemetry)
        {
            ApplyServerFormat(state);
            ApplyRecoveryEvents(state);

            if (telemetry != null)
            {
                AddTelemetrySample(telemetry);
            }

            DiagnosticActionText = BuildActionText(state, telemetry);
        }

        public void AddDiagnosticEvent(string severity, string title, string detail)
        {
            // Inserted at index 0 so the newest event is first; TrimFront then drops from the end,
            // which holds the oldest.
            DiagnosticEvents.Insert(0, new DiagnosticEvent
            {
                Time = DateTime.Now,
                Severity = severity,
                Title = title,
                Detail = detail
            });

            TrimFront(DiagnosticEvents, MaxDiagnosticEvents);
        }

        /// <summary>
        /// Builds one header line plus one row per stored snapshot, with up to 600 rows. Numbers
        /// use invariant culture so the decimal point is always '.', the time uses the round-trip
        /// "o" format, and sync age is converted from microseconds to milliseconds.
        /// </summary>
        public string BuildTelemetryCsv()
        {
            List<string> lines = new List<string>
            {
                "time,status,rtt_ms,queue_blocks,queue_ms,underruns,overruns,playback_dropped,capture_dropped,drop_total,sync_age_ms"
            };

            foreach (EngineTelemetrySnapshot s in TelemetryHistory)
            {
                lines.Add(String.Join(",", new[]
                {
                    s.Time.ToString("o", CultureInfo.InvariantCulture),
                    s.Status.ToString(CultureInfo.InvariantCulture),
                    s.RttLastMs.ToString("0.###", CultureInfo.InvariantCulture),
                    s.QueueBlocks.ToString("0.###", CultureInfo.InvariantCulture),
                    s.QueueMs.ToString("0.###", CultureInfo.InvariantCulture),
                    s.UnderrunCount.ToString(CultureInfo.InvariantCulture),
                    s.OverrunCount.ToString(CultureInfo.InvariantCulture),
                    s.PlaybackDroppedCount.ToString(CultureInfo.InvariantCulture),
                    s.CaptureDroppedCount.ToString(CultureInfo.InvariantCulture),
                    s.DropTotal.ToString(CultureInfo.InvariantCulture),
                    (s.SyncAgeLastMicroseconds / 1000.0).ToString("0.###", CultureInfo.InvariantCulture)
                }));
            }

            return String.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// The recommendation summary and hint are stored as already-translated strings, so they
        /// are rebuilt in the new language rather than only re-raised.
        /// </summary>
        public void NotifyLocalizationChanged()
        {
            OnPropertyChanged("ActionText");
            OnPropertyChanged("ActionHint");
            OnPropertyChanged("LatencySummary");
            OnPropertyChanged("QueueSummary");
            OnPropertyChanged("RttSummary");
            OnPropertyChanged("DropSummary");
            OnPropertyChanged("UnderrunSummary");
            OnPropertyChanged("LatencyRecommendationHint");
            UpdateLatencyRecommendation();
        }

        private void ResetMetersFromRoute()
        {
            // Meters are built from the route's rack channel lists; a route change rebuilds them
            // only when the channel sets differ.
            ResetMeterCollection(InputMeters, PortMap.InputRack);
            ResetMeterCollection(OutputMeters, PortMap.OutputRack);
        }

        /// <summary>
        /// Logs each recovery event once, in ascending sequence order. Because each is inserted at
        /// the top of DiagnosticEvents, the highest sequence ends up first.
        /// </summary>
        private void ApplyRecoveryEvents(EnginePipeResponse state)
        {
            if (state == null || state.RecoveryEvents == null)
            {
                return;
            }

            // If the batch's highest sequence is positive but below the last one seen, the
            // sequence has restarted on the engine side. Resetting to 0 lets the new events be
            // logged instead of being skipped as old. For example, last seen 42 and batch max 3
            // resets the marker and logs events 1 to 3.
            ulong maxSequence = state.RecoveryEvents.Select(e => e.Sequence).DefaultIfEmpty(0UL).Max();
            if (maxSequence > 0 && maxSequence < lastRecoveryEventSequence)
            {
                lastRecoveryEventSequence = 0;
            }

            foreach (EngineRecoveryEvent item in state.RecoveryEvents.OrderBy(e => e.Sequence))
            {
                // Sequence 0 is treated as unnumbered and never logged. Anything at or below the
                // marker has already been logged.
                if (item.Sequence == 0 || item.Sequence <= lastRecoveryEventSequence)
                {
                    continue;
                }

                lastRecoveryEventSequence = item.Sequence;
                AddDiagnosticEvent(
                    LocalizationService.Current.Text("diagnostics.recovery"),
                    BuildRecoveryTitle(item),
                    BuildRecoveryDetail(item));
            }
        }

        private void ApplyServerFormat(EnginePipeResponse state)
        {
            // A response with a zero rate or block size leaves the last known format in place
            // instead of clearing it.
            if (state == null || state.SampleRate == 0 || state.BlockFrames == 0)
            {
                return;
            }

            // Notifications and recomputation happen only when the format actually changes.
            if (serverSampleRate == state.SampleRate && serverBlockFrames == state.BlockFrames)
            {
                return;
            }

            serverSampleRate = state.SampleRate;
            serverBlockFrames = state.BlockFrames;
            OnPropertyChanged("LatencySummary");
            UpdateLatencyRecommendation();
        }

        /// <summary>
        /// The attempt title includes the attempt number and maximum. Unknown event types fall back
        /// to the engine's own type name, or to a generic title when that name is blank.
        /// </summary>
        private static string BuildRecoveryTitle(EngineRecoveryEvent item)
        {
            switch (item.EventType)
            {
                case EngineRecoveryEventType.Requested:
                    return LocalizationService.Current.Text("diagnostics.recovery_requested");
                case EngineRecoveryEventType.AttemptStarted:
                    return LocalizationService.Current.Format("diagnostics.recovery_attempt", item.Attempt, item.MaxAttempts);
                case EngineRecoveryEventType.AttemptFailed:
                    return LocalizationService.Current.Text("diagnostics.recovery_attempt_failed");
                case EngineRecoveryEventType.Succeeded:
                    return LocalizationService.Current.Text("diagnostics.recovered");
                case EngineRecoveryEventType.Exhausted:
                    return LocalizationService.Current.Text("diagnostics.recovery_failed");
                default:
                    return String.IsNullOrWhiteSpace(item.TypeName) ? LocalizationService.Current.Text("diagnostics.recovery_event") : item.TypeName;
            }
        }

        private static string BuildRecoveryDetail(EngineRecoveryEvent item)
        {
            LocalizationService localization = LocalizationService.Current;
            // An explicit message key from the engine takes precedence over every type and reason
            // mapping below.
            if (!String.IsNullOrWhiteSpace(item.MessageKey))
            {
                return localization.Text(item.MessageKey);
            }

            // Within each type, WaitingSync selects the network wording and Resyncing selects the
            // initial-ASIO wording. Any other reason gets the runtime wording.
            switch (item.EventType)
            {
                case EngineRecoveryEventType.Requested:
                    return localization.Text("diagnostics.recovery_detail_requested");
                case EngineRecoveryEventType.AttemptStarted:
                    if (item.EventReason == EngineHealthReason.WaitingSync)
                    {
                        return localization.Text("diagnostics.recovery_detail_network_retrying");
                    }

                    return item.EventReason == EngineHealthReason.Resyncing
                        ? localization.Text("diagnostics.recovery_detail_initial_asio_retrying")
                        : localization.Text("diagnostics.recovery_detail_runtime_retrying");
                case EngineRecoveryEventType.AttemptFailed:
                    // A format configuration error is checked before the reason, so it overrides
                    // the network and ASIO texts for failed attempts.
                    if (item.EventError == EngineError.ConfigureFormatFailed)
                    {
                        return localization.Text("diagnostics.recovery_detail_configure_failed");
                    }

                    if (item.EventReason == EngineHealthReason.WaitingSync)
                    {
                        return localization.Text("diagnostics.recovery_detail_network_failed_retry");
                    }

                    return item.EventReason == EngineHealthReason.Resyncing
                        ? localization.Text("diagnostics.recovery_detail_initial_asio_failed_retry")
                        : localization.Text("diagnostics.recovery_detail_runtime_failed_retry");
                case EngineRecoveryEventType.Succeeded:
                    if (item.EventReason == EngineHealthReason.WaitingSync)
                    {
                        return localization.Text("diagnostics.recovery_detail_network_succeeded");
                    }

                    return item.EventReason == EngineHealthReason.Resyncing
                        ? localization.Text("diagnostics.recovery_detail_initial_asio_succeeded")
                        : localization.Text("diagnostics.recovery_detail_runtime_succeeded");
                case EngineRecoveryEventType.Exhausted:
                    if (item.EventReason == EngineHealthReason.WaitingSync)
                    {
                        return localization.Text("diagnostics.recovery_detail_network_exhausted");
                    }

                    return item.EventReason == EngineHealthReason.Resyncing
                        ? localization.Text("diagnostics.recovery_detail_initial_asio_exhausted")
                        : localization.Text("diagnostics.recovery_detail_runtime_exhausted");
                default:
                    return localization.Text("diagnostics.recovery_event");
            }
        }

        private void AddTelemetrySample(EngineTelemetrySnapshot telemetry)
        {
            // The previous sample is kept so per-sample deltas and counter increases can be
            // computed below.
            EngineTelemetrySnapshot previous = lastTelemetry;
            lastTelemetry = telemetry;
            TelemetryHistory.Add(telemetry);

            // History is capped at 600 snapshots by removing the oldest.
            if (TelemetryHistory.Count > 600)
            {
                TelemetryHistory.RemoveAt(0);
            }

            AddMetricPoint(QueuePoints, telemetry.QueueBlocks);
            AddMetricPoint(RttPoints, telemetry.RttLastMs);
            // Drop and underrun series chart the increase since the previous sample, not the
            // running total. The first sample charts 0, and a counter that went down, for example
            // after an engine restart, charts 0 instead of a negative bar.
            AddMetricPoint(DropPoints, previous == null ? 0 : Math.Max(0, telemetry.DropTotal - previous.DropTotal));
            AddMetricPoint(UnderrunPoints, previous == null ? 0 : Math.Max(0, telemetry.UnderrunCount - previous.UnderrunCount));

            // Each counter that rose since the last sample adds one warning per sample, however
            // large the jump.
            if (previous != null)
            {
                if (telemetry.UnderrunCount > previous.UnderrunCount)
                {
                    AddDiagnosticEvent(
                        LocalizationService.Current.Text("diagnostics.warning"),
                        LocalizationService.Current.Text("diagnostics.buffer_underrun"),
                        LocalizationService.Current.Text("diagnostics.buffer_underrun_detail"));
                }

                if (telemetry.PlaybackDroppedCount > previous.PlaybackDroppedCount)
                {
                    AddDiagnosticEvent(
                        LocalizationService.Current.Text("diagnostics.warning"),
                        LocalizationService.Current.Text("diagnostics.playback_dropped"),
                        LocalizationService.Current.Text("diagnostics.playback_dropped_detail"));
                }

                if (telemetry.CaptureDroppedCount > previous.CaptureDroppedCount)
                {
                    AddDiagnosticEvent(
                        LocalizationService.Current.Text("diagnostics.warning"),
                        LocalizationService.Current.Text("diagnostics.input_dropped"),
                        LocalizationService.Current.Text("diagnostics.input_dropped_detail"));
                }

                if (telemetry.RttTimeoutCount > previous.RttTimeoutCount)
                {
                    AddDiagnosticEvent(
                        LocalizationService.Current.Text("diagnostics.warning"),
                        LocalizationService.Current.Text("diagnostics.network_timeout"),
                        LocalizationService.Current.Text("diagnostics.network_timeout_detail"));
                }
            }

            OnPropertyChanged("QueueSummary");
            OnPropertyChanged("RttSummary");
            OnPropertyChanged("DropSummary");
            OnPropertyChanged("UnderrunSummary");
            // Runs after lastTelemetry and the history are updated, so the pressure check and
            // percentiles see this sample.
            UpdateLatencyRecommendation();
        }

        /// <summary>
        /// Recomputes the recommendation and republishes its texts. The summary and hint are blank
        /// when there is no recommendation or when it equals the current block count. Otherwise the
        /// summary explains the direction and cause: below the low-latency limit, lowering, raising
        /// under recent pressure, or raising for network timing.
        /// </summary>
        private void UpdateLatencyRecommendation()
        {
            LocalizationService localization = LocalizationService.Current;

            LatencyRecommendation recommendation = CalculateLatencyRecommendation();
            RecommendedClientLatencyBlocks = recommendation.Blocks;
            if (recommendation.Blocks <= 0)
            {
                LatencyRecommendationHint = string.Empty;
                LatencyRecommendationSummary = string.Empty;
            }
            else if (recommendation.Blocks == clientLatencyBlocks)
            {
                LatencyRecommendationHint = string.Empty;
                LatencyRecommendationSummary = string.Empty;
            }
            else
            {
                LatencyRecommendationHint = recommendation.Blocks == clientLatencyBlocks
                    ? string.Empty
                    : localization.Format("telemetry.latency_set_hint", recommendation.Blocks);

                if (recommendation.Reason == LatencyRecommendationReason.LowLatencyLimit)
                {
                    LatencyRecommendationSummary = localization.Text("telemetry.latency_recommendation_below_limit");
                }
                else
                {
                    // A recommendation below the current count always reads as "lower", whatever
                    // its reason. Above the current count, the wording depends on whether recent
                    // pressure caused it.
                    LatencyRecommendationSummary = recommendation.Blocks < clientLatencyBlocks
                        ? localization.Text("telemetry.latency_recommendation_lower")
                        : recommendation.Reason == LatencyRecommendationReason.RecentPressure
                            ? localization.Text("telemetry.latency_recommendation_raise_pressure")
                            : localization.Text("telemetry.latency_recommendation_raise_network");
                }
            }

            OnPropertyChanged("HasLatencyRecommendationAction");
            LatencyRecommendationBrush = Brushes.Goldenrod;
            UpdateDiagnosticsAttention(recommendation);
        }

        /// <summary>
        /// Attention is flagged only when a real reason exists and a summary is actually shown, so
        /// a recommendation that matches the current setting raises no flag.
        /// </summary>
        private void UpdateDiagnosticsAttention(LatencyRecommendation recommendation)
        {
            NeedsDiagnosticsAttention = recommendation.Reason != LatencyRecommendationReason.None &&
                                       LatencyRecommendationSummary.Length > 0;
        }

        /// <summary>
        /// Checks are applied in order, and the first match wins. First, no format means no advice.
        /// Second, a setting at or below the low-latency limit is raised. Third, no telemetry means
        /// no advice. Fourth, counter growth in the last minute means one more block. Fifth, a fast
        /// network with a short queue means limit + 1. Otherwise the target time from RTT and queue
        /// percentiles is rounded up to whole blocks.
        /// </summary>
        private LatencyRecommendation CalculateLatencyRecommendation()
        {
            if (serverSampleRate == 0 || serverBlockFrames == 0)
            {
                return new LatencyRecommendation(0, LatencyRecommendationReason.None);
            }

            double blockMs = serverBlockFrames * 1000.0 / serverSampleRate;
            if (blockMs <= 0)
            {
                return new LatencyRecommendation(0, LatencyRecommendationReason.None);
            }

            int lowLatencyLimit = CalculateLowLatencyLimitBlocks(blockMs);
            // Below the limit, the limit itself is recommended; exactly at the limit, one block
            // more. For example, with a limit of 2, a setting of 1 gives 2 and a setting of 2
            // gives 3.
            if (clientLatencyBlocks <= lowLatencyLimit)
            {
                return new LatencyRecommendation(
                    ClampLatencyBlocks(
                        clientLatencyBlocks < lowLatencyLimit
                            ? lowLatencyLimit
                            : lowLatencyLimit + 1),
                    LatencyRecommendationReason.LowLatencyLimit,
                    lowLatencyLimit);
            }

            if (lastTelemetry == null)
            {
                return new LatencyRecommendation(0, LatencyRecommendationReason.None);
            }

            if (HasRecentLatencyPressure())
            {
                return new LatencyRecommendation(
                    ClampLatencyBlocks(clientLatencyBlocks + 1),
                    LatencyRecommendationReason.RecentPressure);
            }

            // Each percentile falls back to the next available measurement when it is not
            // positive: P99 falls back to P95, then to the last value. The queue figure comes from
            // the sync-age measurements.
            int rttP99 = PreferPositive(lastTelemetry.RttP99Microseconds, lastTelemetry.RttP95Microseconds, lastTelemetry.RttLastMicroseconds);
            int rttP50 = PreferPositive(lastTelemetry.RttP50Microseconds, lastTelemetry.RttLastMicroseconds, rttP99);
            int queueP99 = PreferPositive(lastTelemetry.SyncAgeP99Microseconds, lastTelemetry.SyncAgeP95Microseconds, lastTelemetry.SyncAgeLastMicroseconds);
            // With neither RTT nor queue data there is nothing to size against, so no advice is
            // given.
            if (rttP99 <= 0 && queueP99 <= 0)
            {
                return new LatencyRecommendation(0, LatencyRecommendationReason.None);
            }

            double rttP99Ms = rttP99 / 1000.0;
            double rttP50Ms = rttP50 / 1000.0;
            double queueP99Ms = queueP99 / 1000.0;
            double oneWayNetworkMs = rttP99Ms * 0.5;
            // Jitter is the P99 to P50 RTT spread, but never less than a quarter block.
            double oneWayJitterMs = Math.Max(blockMs * 0.25, Math.Max(0, rttP99Ms - rttP50Ms));

            // A network path shorter than 0.35 blocks one way, with no queue data or a queue under
            // 0.75 blocks, is treated as stable. Example: 256 frames at 48000 Hz is a 5.333 ms
            // block, and an RTT P99 of 2000 µs gives 1 ms one way, below 1.867 ms.
            if (rttP99 > 0 && oneWayNetworkMs < blockMs * 0.35)
            {
                if (queueP99 <= 0 || queueP99Ms < blockMs * 0.75)
                {
                    return new LatencyRecommendation(
                        ClampLatencyBlocks(lowLatencyLimit + 1),
                        LatencyRecommendationReason.StableNetwork,
                        lowLatencyLimit);
                }
            }

            // Example with 5.333 ms blocks, RTT P99 10000 µs, P50 4000 µs and queue P99 3000 µs:
            // one way is 5 ms and jitter is 6 ms. The target is max(11, 3) + 2.667 = 13.667 ms,
            // and 13.667 / 5.333 = 2.56, which rounds up to 3 blocks.
            double targetMs = Math.Max(
                oneWayNetworkMs + oneWayJitterMs,
                queueP99Ms) + blockMs * 0.5;

            return new LatencyRecommendation(
                ClampLatencyBlocks((int)Math.Ceiling(targetMs / blockMs)),
                LatencyRecommendationReason.NetworkTiming);
        }

        /// <summary>
        /// The out value is preset to the current count, so a false result leaves callers with the
        /// unchanged setting.
        /// </summary>
        private bool TryResolveLatencyModeBlocks(out int blocks)
        {
            blocks = clientLatencyBlocks;
            switch (latencyMode)
            {
                case LatencyMode.Low:
                    blocks = LowLatencyProfileBlocks;
                    return true;
                case LatencyMode.Stable:
                    blocks = StableLatencyProfileBlocks;
                    return true;
                case LatencyMode.Safe:
                    blocks = SafeLatencyProfileBlocks;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Compares the newest snapshot with the first one taken within the last 60 seconds. If
        /// none is that recent, it compares with the oldest stored snapshot. Any rise in underruns,
        /// playback or capture drops, or RTT timeouts counts as pressure.
        /// </summary>
        private bool HasRecentLatencyPressure()
        {
            if (TelemetryHistory.Count < 2)
            {
                return false;
            }

            DateTime cutoff = DateTime.Now.AddSeconds(-LatencyRecommendationWindowSeconds);
            EngineTelemetrySnapshot windowStart = TelemetryHistory.FirstOrDefault(item => item.Time >= cutoff)
                ?? TelemetryHistory.First();
            EngineTelemetrySnapshot windowEnd = lastTelemetry;
            if (windowEnd == null)
            {
                return false;
            }

            return windowEnd.UnderrunCount > windowStart.UnderrunCount ||
                   windowEnd.PlaybackDroppedCount > windowStart.PlaybackDroppedCount ||
                   windowEnd.CaptureDroppedCount > windowStart.CaptureDroppedCount ||
                   windowEnd.RttTimeoutCount > windowStart.RttTimeoutCount;
        }

        /// <summary>
        /// Returns the first positive argument, or 0. For example, (0, 1500, 900) gives 1500 and
        /// (0, -1, 0) gives 0.
        /// </summary>
        private static int PreferPositive(int primary, int secondary, int fallback)
        {
            if (primary > 0)
            {
                return primary;
            }

            if (secondary > 0)
            {
                return secondary;
            }

            return fallback > 0 ? fallback : 0;
        }

        /// <summary>
        /// For example, 0 becomes 1 and 200 becomes 128.
        /// </summary>
        private static int ClampLatencyBlocks(int value)
        {
            return Math.Max(MinClientLatencyBlocks, Math.Min(MaxClientLatencyBlocks, value));
        }

        /// <summary>
        /// Gives the smallest power of two blocks that covers the reference duration, capped at 64
        /// (2^6). At 64 frames and 48000 Hz the block is 1.333 ms, the ratio is 2 and the result is
        /// 2. At 32 frames the block is 0.667 ms, the ratio is 4 and the result is 4. Blocks at or
        /// above the reference length give 1.
        /// </summary>
        private static int CalculateLowLatencyLimitBlocks(double blockMs)
        {
            if (blockMs <= 0)
            {
                return MinClientLatencyBlocks;
            }

            double ratio = ReferenceBlockMilliseconds / blockMs;
            if (ratio <= 1)
            {
                return MinClientLatencyBlocks;
            }

            int power = (int)Math.Ceiling(Math.Log(ratio, 2));
            return ClampLatencyBlocks(1 << Math.Min(power, 6));
        }

        /// <summary>
        /// Result of CalculateLatencyRecommendation. Blocks of 0 means no advice, and LimitBlocks
        /// is set only by the low-latency and stable-network branches.
        /// </summary>
        private struct LatencyRecommendation
        {
            public LatencyRecommendation(int blocks, LatencyRecommendationReason reason, int limitBlocks = 0)
            {
                Blocks = blocks;
                Reason = reason;
                LimitBlocks = limitBlocks;
            }

            public int Blocks { get; private set; }
            public LatencyRecommendationReason Reason { get; private set; }
            public int LimitBlocks { get; private set; }
        }

        /// <summary>
        /// Cause behind a recommendation. None pairs with a block count of 0 and never triggers the
        /// attention flag.
        /// </summary>
        private enum LatencyRecommendationReason
        {
            None,
            StableNetwork,
            NetworkTiming,
            RecentPressure,
            LowLatencyLimit
        }

        /// <summary>
        /// Appends a point, drops the oldest beyond 120, then rescales every bar to the series
        /// maximum, so heights range from 2 to 40. For example, with a maximum of 4, a value of 1
        /// gets a height of 2 + 9.5 = 11.5. A maximum under 0.001 is replaced by 1, so an all-zero
        /// series draws flat 2-high bars.
        /// </summary>
        private static void AddMetricPoint(ObservableCollection<MetricPoint> points, double value)
        {
            points.Add(new MetricPoint { Value = value });
            while (points.Count > MaxMetricPoints)
            {
                points.RemoveAt(0);
            }

            double max = points.Select(item => item.Value).DefaultIfEmpty(0).Max();
            if (max < 0.001)
            {
                max = 1;
            }

            foreach (MetricPoint point in points)
            {
                point.Height = 2 + Math.Min(38, Math.Max(0, point.Value / max * 38));
            }
        }

        /// <summary>
        /// Maps the engine's current health reason to a suggested action. With no specific reason,
        /// past underruns in the telemetry still produce a note. Otherwise an Ok engine gets the
        /// no-action text, and any other state gets an empty string. A null state also gives an
        /// empty string.
        /// </summary>
        private static string BuildActionText(EnginePipeResponse state, EngineTelemetrySnapshot telemetry)
        {
            if (state == null)
            {
                return string.Empty;
            }

            switch (state.EngineHealthReason)
            {
                case EngineHealthReason.WaitingSync:
                    return LocalizationService.Current.Text("diagnostics.open_daw");
                case EngineHealthReason.PlaybackUnderrun:
                    return LocalizationService.Current.Text("diagnostics.increase_latency");
                case EngineHealthReason.PlaybackOverrun:
                    return LocalizationService.Current.Text("diagnostics.check_cpu_network");
                case EngineHealthReason.InputCaptureDropped:
                    return LocalizationService.Current.Text("diagnostics.reduce_load");
                case EngineHealthReason.OutputBlockDropped:
                    return LocalizationService.Current.Text("diagnostics.increase_latency_or_reduce_load");
                case EngineHealthReason.DeviceLost:
                    return LocalizationService.Current.Text("diagnostics.reconnect_device");
                case EngineHealthReason.AsioCallbackStopped:
                    return LocalizationService.Current.Text("diagnostics.restart_device");
                case EngineHealthReason.SampleRateMismatch:
                    return LocalizationService.Current.Text("diagnostics.match_sample_rate");
                case EngineHealthReason.BufferSizeMismatch:
                    return LocalizationService.Current.Text("diagnostics.match_buffer_size");
                case EngineHealthReason.OutputReadyFailed:
                    return LocalizationService.Current.Text("diagnostics.output_ready_failed");
                default:
                    if (telemetry != null && telemetry.UnderrunCount > 0)
                    {
                        return LocalizationService.Current.Text("diagnostics.previous_underruns");
                    }

                    return state.EngineHealth == EngineHealth.Ok ? LocalizationService.Current.Text("diagnostics.no_action") : string.Empty;
            }
        }

        private static void ResetMeterCollection(ObservableCollection<ChannelMeter> meters, int[] driverChannels)
        {
            // An unchanged channel set keeps the current meter objects and their peaks instead of
            // rebuilding them.
            if (PortMap.HasSameChannels(meters, driverChannels))
            {
                return;
            }

            meters.Clear();
            foreach (int channel in driverChannels)
            {
                // Negative entries are skipped and get no meter.
                if (channel < 0)
                {
                    continue;
                }

                meters.Add(new ChannelMeter
                {
                    DriverChannel = (uint)channel
                });
            }
        }

        private static void UpdateMeterPeaks(IEnumerable<ChannelMeter> meters, IReadOnlyList<EngineChannelLevel> levels)
        {
            foreach (ChannelMeter target in meters)
            {
                uint peak = 0;
                // Linear search that takes the first level whose driver channel matches the
                // meter's channel.
                for (int j = 0; j < levels.Count; j++)
                {
                    if (levels[j].DriverChannel == target.DriverChannel)
                    {
                        peak = levels[j].PeakMilli;
                        break;
                    }
                }

                target.PeakMilli = peak;
            }
        }

        /// <summary>
        /// The property name comes from the calling member via CallerMemberName. Equal values
        /// return false and raise no event, which is why callers raise dependent properties only on
        /// a true result.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Removes items from the end until at most maxCount remain. AddDiagnosticEvent inserts at
        /// the front, so the end holds the oldest entries.
        /// </summary>
        private static void TrimFront<T>(ObservableCollection<T> items, int maxCount)
        {
            while (items.Count > maxCount)
            {
                items.RemoveAt(items.Count - 1);
            }
        }
    }
}
