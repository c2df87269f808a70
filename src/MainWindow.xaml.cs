/*
 * Hosts the main window of a WPF desktop app that manages a list of client profiles, each tied to
 * an ASIO device name, and starts, stops and monitors one engine per client through a host
 * service. Start must run after construction: it loads settings, language, presets and clients,
 * creates the tray icon and begins a one-second poll of every running client. Button handlers,
 * keyboard shortcuts, tray menu items and the poll timer all act on the shared Clients collection
 * and its IsRunning flags. Changes to IsRunning feed back into the toggle-all button and the tray
 * menu. Closing the window only hides it to the tray; a real exit goes through the tray Exit item,
 * which first stops every running client.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using System.Drawing;
using RackLinkControlPanel.Models;
using RackLinkControlPanel.Services;

namespace RackLinkControlPanel
{
    public sealed partial class MainWindow : Window, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Upper size limits for the window in its normal state; the lower limits are the window's
        /// MinWidth and MinHeight. Start, WindowSizeChanged and SaveMainWindowSize all clamp to
        /// this range, so a stored width of 2000 reopens at 1280.
        /// </summary>
        private const double NormalMaxWidth = 1280d;
        private const double NormalMaxHeight = 720d;

        private readonly ConfigStore configStore = new ConfigStore();
        private readonly LocalizationService localizer = LocalizationService.Current;
        /// <summary>
        /// One single-slot semaphore per client id, added by GetClientPollLock and not removed in
        /// this class. It keeps a timer poll and a start-triggered poll from querying the same
        /// engine at the same time.
        /// </summary>
        private readonly Dictionary<int, SemaphoreSlim> clientPollLocks = new Dictionary<int, SemaphoreSlim>();
        private readonly SupportBundleService supportBundleService;
        /// <summary>
        /// ASIO device names from the registry, refreshed by every LoadState. LoadClients receives
        /// them, and AddClientClick offers only the names not already used.
        /// </summary>
        private string[] devices = Array.Empty<string>();
        private EngineHostService hostService;
        private DispatcherTimer pollTimer;
        private AppSettings settings;
        private PresetProfile activePreset;
        /// <summary>
        /// Set while a timer tick is walking the clients, so a tick that fires during the awaits of
        /// the previous one returns at once.
        /// </summary>
        private bool polling;
        /// <summary>
        /// True during a bulk start or stop; it disables the toggle-all button and, through
        /// UpdateTrayMenu, the tray start/stop item.
        /// </summary>
        private bool togglingAll;
        /// <summary>
        /// Set only once a real exit has begun, so queued timer ticks do no more polling.
        /// </summary>
        private bool isClosing;
        /// <summary>
        /// Separates a real exit from close-to-tray. ExitGracefullyAsync sets it and clears it
        /// again if some client will not stop.
        /// </summary>
        private bool exitRequested;
        /// <summary>
        /// Suppresses PresetSelectionChanged while LoadPresetList rebuilds the list and reassigns
        /// ActivePreset.
        /// </summary>
        private bool updatingPresetSelection;
        /// <summary>
        /// Re-entrancy guard. Setting Width or Height inside WindowSizeChanged raises SizeChanged
        /// again.
        /// </summary>
        private bool applyingNormalBounds;
        private bool disposed;
        private WinForms.NotifyIcon trayIcon;
        private WinForms.ContextMenuStrip trayMenu;
        private WinForms.ToolStripMenuItem trayStartStopItem;
        private WinForms.ToolStripMenuItem trayShowHideItem;
        private WinForms.ToolStripMenuItem trayExitItem;
        private Icon trayIconImage;

        /// <summary>
        /// Localized strings exposed for XAML bindings. ApplyLocalization raises PropertyChanged
        /// for each one so the bindings re-read them after a language load.
        /// </summary>
        public string CloseNoticeToolTip => localizer.Text("main.close");
        public string IdPrefixText => localizer.Text("main.id_prefix") + " ";
        public string InputShortText => localizer.Text("main.input_short");
        public string OutputShortText => localizer.Text("main.output_short");
        public string EditChannelsToolTip => localizer.Text("main.edit_channels");
        public string DiagnosticsToolTip => localizer.Text("main.diagnostics");
        public string DeleteDeviceToolTip => localizer.Text("main.delete_device");
        public string ExportSupportBundleText => localizer.Text("main.export_support_bundle");
        public ObservableCollection<ClientProfile> Clients { get; } = new ObservableCollection<ClientProfile>();
        public ObservableCollection<PresetProfile> Presets { get; } = new ObservableCollection<PresetProfile>();

        /// <summary>
        /// SetField raises PropertyChanged only when the assigned preset differs from the current
        /// one.
        /// </summary>
        public PresetProfile ActivePreset
        {
            get => activePreset;
            set => SetField(ref activePreset, value);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Only the support bundle service and the UI are built here. The host service, settings,
        /// poll timer and tray icon are created in Start, and the handlers that use them assume
        /// Start has run.
        /// </summary>
        public MainWindow()
        {
            supportBundleService = new SupportBundleService(configStore);
            InitializeComponent();
            DataContext = this;
        }

        public void Start()
        {
            hostService = new EngineHostService(configStore);
            // Captured before LoadSettings, so the first-run decision reflects whether a settings
            // file existed at startup.
            bool showedFirstRunSettings = !configStore.HasSettingsFile;
            settings = configStore.LoadSettings();
            localizer.Load(settings.LanguageCode);
            ApplyLocalization();
            // The size is applied before centering, so placement uses the final clamped size. For
            // example, a stored height of 900 becomes 720.
            Width = Clamp(settings.WindowWidth, MinWidth, NormalMaxWidth);
            Height = Clamp(settings.WindowHeight, MinHeight, NormalMaxHeight);
            WindowPlacement.CenterOnActiveScreen(this);
            // LoadState loads the settings and language a second time, then the presets, clients
            // and devices. The tray icon is created after it, so its menu starts with localized
            // text and the right start/stop label.
            LoadState();
            InitializeTrayIcon();
            // Polls every client once a second. The polling flag makes a tick skip if the previous
            // tick is still awaiting.
            pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
            pollTimer.Tick += PollTimerTick;
            pollTimer.Start();
            // Queued at ApplicationIdle so it runs after startup work settles. On first run the
            // window is shown and then the settings dialog. With start-minimized the window stays
            // hidden and only the tray menu is refreshed. Otherwise the window is shown.
            if (showedFirstRunSettings)
                Dispatcher.BeginInvoke(new Action(ShowFirstRunSettings), DispatcherPriority.ApplicationIdle);
            else if (settings.StartMinimizedToTray)
                Dispatcher.BeginInvoke(new Action(UpdateTrayMenu), DispatcherPriority.ApplicationIdle);
            else
                Dispatcher.BeginInvoke(new Action(ShowMainWindow), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// The close button or Alt+F4 only hides the window while exitRequested is false. A real
        /// close stops polling, saves the clamped size and disposes the tray icon and host service.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            if (!exitRequested)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }

            isClosing = true;
            pollTimer?.Stop();
            SaveMainWindowSize();
            Dispose();
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. WindowClosing calls it on a real
        /// exit.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;

            disposed = true;
            pollTimer?.Stop();
            DisposeTrayIcon();
            if (hostService != null)
            {
                hostService.Dispose();
                hostService = null;
            }
            GC.SuppressFinalize(this);
        }

        private void WindowStateChanged(object sender, EventArgs e)
        {
            // Minimizing is turned into hide-to-tray, except during an exit.
            if (WindowState == WindowState.Minimized && !exitRequested) HideToTray();
        }

        private void WindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only the Normal state is clamped, so a maximized window keeps the screen size.
            if (applyingNormalBounds || WindowState != WindowState.Normal) return;

            var clampedWidth = Clamp(Width, MinWidth, NormalMaxWidth);
            var clampedHeight = Clamp(Height, MinHeight, NormalMaxHeight);
            // The half-pixel tolerance avoids reassigning for rounding noise. Dragging to 1300 by
            // 700 sets Width to 1280. That raises SizeChanged again, and the guard flag makes the
            // nested call return.
            if (Math.Abs(clampedWidth - Width) < 0.5 && Math.Abs(clampedHeight - Height) < 0.5) return;

            applyingNormalBounds = true;
            try
            {
                Width = clampedWidth;
                Height = clampedHeight;
            }
            finally
            {
                applyingNormalBounds = false;
            }
        }

        /// <summary>
        /// Full reload from storage, used at startup, by the refresh button, F5 or Ctrl+R, and
        /// after a preset switch or save. With devices present it hides any notice, so callers that
        /// want a message show it after this call.
        /// </summary>
        private void LoadState()
        {
            devices = RegistryService.GetAsioDevices();
            settings = configStore.LoadSettings();
            localizer.Load(settings.LanguageCode);
            ApplyLocalization();
            LoadPresetList();
            LoadClients();
            UpdateEmptyState();
            UpdateToggleAllButton();
            if (devices.Length == 0)
            {
                ShowNotice(localizer.Text("notice.no_asio_registry"));
                return;
            }

            HideNotice();
        }

        /// <summary>
        /// Updates named elements directly and raises change notifications for the bound text
        /// properties, each client and the tray exit item. The tray start/stop and show/hide labels
        /// are refreshed through UpdateToggleAllButton, which calls UpdateTrayMenu.
        /// </summary>
        private void ApplyLocalization()
        {
            Title = localizer.Text("app.title");
            MainTitleText.Text = localizer.Text("app.title");
            MainSubtitleText.Text = localizer.Text("main.subtitle");
            PresetBox.ToolTip = localizer.Text("main.active_preset");
            SavePresetButton.ToolTip = localizer.Text("main.save_preset");
            SettingsButton.ToolTip = localizer.Text("main.settings");
            RefreshButton.ToolTip = localizer.Text("main.refresh");
            AddClientButton.ToolTip = localizer.Text("main.add_device");
            DevicesHeadingText.Text = localizer.Text("main.devices");
            EmptyStateTitleText.Text = localizer.Text("main.no_devices_title");
            EmptyStateSubtitleText.Text = localizer.Text("main.no_devices_subtitle");
            OnPropertyChanged(nameof(CloseNoticeToolTip));
            OnPropertyChanged(nameof(IdPrefixText));
            OnPropertyChanged(nameof(InputShortText));
            OnPropertyChanged(nameof(OutputShortText));
            OnPropertyChanged(nameof(EditChannelsToolTip));
            OnPropertyChanged(nameof(DiagnosticsToolTip));
            OnPropertyChanged(nameof(DeleteDeviceToolTip));
            OnPropertyChanged(nameof(ExportSupportBundleText));
            foreach (var client in Clients) client.NotifyLocalizationChanged();
            if (trayExitItem != null) trayExitItem.Text = localizer.Text("tray.exit");
            UpdateToggleAllButton();
        }

        private void LoadPresetList()
        {
            var presets = configStore.LoadPresets();
            updatingPresetSelection = true;
            try
            {
                Presets.Clear();
                foreach (var preset in presets) Presets.Add(preset);
                // Matches the stored active id case-insensitively and falls back to the first
                // preset, or to null when none are stored.
                ActivePreset = Presets.FirstOrDefault(p => p.PresetId.Equals(configStore.ActivePresetId, StringComparison.OrdinalIgnoreCase))
                               ?? Presets.FirstOrDefault();
            }
            finally
            {
                updatingPresetSelection = false;
            }
        }

        /// <summary>
        /// Rebuilds Clients from stored profiles. ToDictionary requires every ClientId in the
        /// current list to be unique.
        /// </summary>
        private void LoadClients()
        {
            var existingClients = Clients.ToDictionary(client => client.ClientId);
            Clients.Clear();
            foreach (var client in configStore.LoadClients(devices))
            {
                // A profile object already shown whose engine the host service still reports as
                // running is kept, so its live status and diagnostics survive the reload. Its
                // handler is removed before being added so it is not subscribed twice.
                if (existingClients.TryGetValue(client.ClientId, out var existing) &&
                    hostService.IsRunning(client.ClientId))
                {
                    existing.PropertyChanged -= ClientPropertyChanged;
                    existing.PropertyChanged += ClientPropertyChanged;
                    Clients.Add(existing);
                    continue;
                }

                client.PropertyChanged += ClientPropertyChanged;
                // For a profile newly read from storage, readable shared state decides IsRunning:
                // any status other than Stopped or Failed counts as running. A running engine is
                // handed to TrackExisting so later polls can reach it.
                if (EngineSharedStateReader.TryReadState(client.ClientId, out var state))
                {
                    client.IsRunning = state.EngineStatus != EngineStatus.Stopped &&
                                       state.EngineStatus != EngineStatus.Failed;
                    if (client.IsRunning) hostService.TrackExisting(client);
                    EngineStatusFormatter.Apply(client, state);
                    EngineTelemetrySnapshot telemetry;
                    // The telemetry read result is ignored, so UpdateDiagnostics receives whatever
                    // value the out parameter holds when the read fails.
                    EngineSharedStateReader.TryReadTelemetry(client.ClientId, out telemetry);
                    client.UpdateDiagnostics(state, telemetry);
                }
                Clients.Add(client);
            }
        }

        private async void PresetSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selections made during a reload, a null selection, and a pick of the preset
            // that is already active.
            if (updatingPresetSelection || ActivePreset == null) return;
            if (ActivePreset.PresetId.Equals(configStore.ActivePresetId, StringComparison.OrdinalIgnoreCase)) return;
            // Running clients are stopped one at a time before switching. If any is still running,
            // the list is reloaded, which reselects the stored active preset, and the switch is
            // dropped.
            if (Clients.Any(client => client.IsRunning))
            {
                foreach (var client in Clients.Where(item => item.IsRunning).ToArray()) await StopClientAsync(client);
                if (Clients.Any(client => client.IsRunning))
                {
                    ShowNotice(localizer.Text("notice.stop_before_preset"));
                    LoadPresetList();
                    return;
                }
            }
            // Stores the new active id and then reloads everything. The notice comes after
            // LoadState so its HideNotice does not clear it.
            configStore.SetActivePreset(ActivePreset.PresetId, new List<PresetProfile>(Presets));
            LoadState();
            ShowNotice(localizer.Format("notice.preset_selected", ActivePreset.FriendlyName));
        }

        private void SavePresetClick(object sender, RoutedEventArgs e)
        {
            // The dialog is prefilled with the current preset's name, or the default name when no
            // preset is active.
            var dialog = new SavePresetWindow(ActivePreset == null ? ConfigStore.DefaultPresetName : ActivePreset.FriendlyName)
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true) return;
            try
            {
                // Copies of the client and preset lists are passed. The result is added to Presets
                // only if its id is not already listed, compared case-insensitively. It then
                // becomes the active preset and a full reload follows. Any failure is shown as a
                // notice.
                var preset = configStore.SavePresetSnapshot(dialog.PresetName, new List<ClientProfile>(Clients), settings, new List<PresetProfile>(Presets));
                if (!Presets.Any(item => item.PresetId.Equals(preset.PresetId, StringComparison.OrdinalIgnoreCase)))
                    Presets.Add(preset);
                configStore.SetActivePreset(preset.PresetId, new List<PresetProfile>(Presets));
                LoadState();
                ShowNotice(localizer.Format("notice.preset_saved", preset.FriendlyName));
            }
            catch (Exception ex)
            {
                ShowNotice(ex.Message);
            }
        }

        private void SettingsClick(object sender, RoutedEventArgs e)
        {
            ShowSettingsDialog();
        }

        private void OpenFirstRunSettings()
        {
            // Rechecks for a settings file, so the dialog is skipped if one exists by the time
            // this queued call runs.
            if (!configStore.HasSettingsFile) ShowSettingsDialog();
        }

        private void ShowFirstRunSettings()
        {
            // The window is shown first so the settings dialog has a visible owner.
            ShowMainWindow();
            OpenFirstRunSettings();
        }

        private void ShowSettingsDialog()
        {
            // Captured before the dialog so a language change can be detected afterwards.
            var previousLanguage = settings.LanguageCode;
            var dialog = new SettingsWindow(settings)
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true) return;

            // Cancelling leaves settings untouched. On OK, the settings and every client are saved
            // with the new values. The localizer is not reloaded here, which is why a language
            // change only produces the restart-required notice.
            settings = dialog.Settings;
            configStore.SaveSettings(settings);
            foreach (var client in Clients) configStore.SaveClient(client, settings);
            ShowNotice(previousLanguage.Equals(settings.LanguageCode, StringComparison.OrdinalIgnoreCase)
                ? localizer.Text("notice.settings_saved")
                : localizer.Text("notice.settings_saved_restart_required"));
        }

        private void AddClientClick(object sender, RoutedEventArgs e)
        {
            // Limited to ConfigStore.MaxClients clients.
            if (Clients.Count >= ConfigStore.MaxClients)
            {
                ShowNotice(localizer.Text("notice.max_clients"));
                return;
            }

            // Device names are compared case-insensitively. With devices A and B and an existing
            // client on "a", only B is offered.
            var usedDevices = new HashSet<string>(Clients.Select(client => client.DeviceName), StringComparer.OrdinalIgnoreCase);
            var availableDevices = devices.Where(device => !usedDevices.Contains(device)).ToArray();
            if (availableDevices.Length == 0)
            {
                // Separates having no devices at all from having every device already in use.
                ShowNotice(devices.Length == 0
                    ? localizer.Text("notice.no_asio")
                    : localizer.Text("notice.all_asio_added"));
                return;
            }

            var dialog = new NewClientWindow(availableDevices, GetNextClientId(), null)
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                // The profile is saved before being added to the list, so a failed save leaves
                // Clients unchanged and shows the error.
                var profile = dialog.Profile;
                profile.PropertyChanged += ClientPropertyChanged;
                configStore.SaveClient(profile, settings);
                Clients.Add(profile);
                UpdateEmptyState();
                UpdateToggleAllButton();
                ShowNotice(localizer.Text("notice.device_added"));
            }
            catch (Exception ex)
            {
                ShowNotice(ex.Message);
            }
        }

        private void EditClientClick(object sender, RoutedEventArgs e)
        {
            if (!TryGetClient(sender, out var profile)) return;
            // Only stopped clients can be edited. The dialog gets the existing profile and only
            // its current device name, and that profile is then saved.
            if (profile.IsRunning)
            {
                ShowNotice(localizer.Text("notice.stop_before_edit"));
                return;
            }

            var dialog = new NewClientWindow(new[] { profile.DeviceName }, profile.ClientId, profile)
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true) return;

            configStore.SaveClient(profile, settings);
            ShowNotice(localizer.Text("notice.device_settings_saved"));
        }

        private async void ToggleClientClick(object sender, RoutedEventArgs e)
        {
            if (!TryGetClient(sender, out var profile)) return;
            if (profile.IsRunning) await StopClientAsync(profile);
            else await StartClientAsync(profile);
        }

        private async void ApplyLatencyRecommendationClick(object sender, RoutedEventArgs e)
        {
            if (!TryGetClient(sender, out var profile)) return;

            // A recommendation of zero or less means none is available, and one equal to the
            // current value is already applied. Both cases just show the summary.
            var recommendedBlocks = profile.RecommendedClientLatencyBlocks;
            if (recommendedBlocks <= 0 || recommendedBlocks == profile.ClientLatencyBlocks)
            {
                ShowNotice(profile.LatencyRecommendationSummary);
                return;
            }

            // A running client is stopped first, and the change is abandoned if it is still
            // running. For example, with recommended 4, current 2 and the client running: stop,
            // set 4 blocks in Custom mode, save the settings and client, then start again.
            var wasRunning = profile.IsRunning;
            if (wasRunning)
            {
                await StopClientAsync(profile);
                if (profile.IsRunning)
                {
                    ShowNotice(localizer.Text("notice.latency_apply_stop_failed"));
                    return;
                }
            }

            profile.ClientLatencyBlocks = recommendedBlocks;
            profile.LatencyMode = LatencyMode.Custom;
            configStore.SaveSettings(settings);
            configStore.SaveClient(profile, settings);
            ShowNotice(localizer.Format("notice.latency_recommendation_applied", recommendedBlocks));

            if (wasRunning) await StartClientAsync(profile);
        }

        private async void DeleteClientClick(object sender, RoutedEventArgs e)
        {
            if (!TryGetClient(sender, out var profile)) return;
            // Deletion requires a stopped client. The host is still asked to stop it, with a
            // six-second limit, and any failure or timeout is ignored so deletion always
            // continues.
            if (profile.IsRunning)
            {
                ShowNotice(localizer.Text("notice.stop_before_delete"));
                return;
            }

            try
            {
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6)))
                {
                    await hostService.StopAsync(profile, cts.Token);
                }
            }
            catch
            {
            }

            configStore.DeleteClient(profile);
            Clients.Remove(profile);
            UpdateEmptyState();
            UpdateToggleAllButton();
        }

        private async void ToggleAllClick(object sender, RoutedEventArgs e)
        {
            await ToggleAllClientsAsync();
        }

        /// <summary>
        /// If any client is running, only the running ones are stopped and none are started.
        /// Otherwise every client is started, and mapping conflicts are reported once for the whole
        /// set, so each start skips its own check. The finally block re-enables the button even
        /// after a failure.
        /// </summary>
        private async Task ToggleAllClientsAsync()
        {
            togglingAll = true;
            UpdateToggleAllButton();
            try
            {
                if (Clients.Any(client => client.IsRunning))
                {
                    foreach (var client in Clients.Where(item => item.IsRunning).ToArray()) await StopClientAsync(client);
                    return;
                }

                var launchSet = Clients.Where(item => !item.IsRunning).ToArray();
                ReportMappingConflicts(launchSet);
                foreach (var client in launchSet) await StartClientAsync(client, true);
            }
            finally
            {
                togglingAll = false;
                UpdateToggleAllButton();
            }
        }

        private void RefreshClick(object sender, RoutedEventArgs e)
        {
            LoadState();
        }

        private void ToggleDiagnosticsClick(object sender, RoutedEventArgs e)
        {
            if (!TryGetClient(sender, out var client)) return;
            client.DiagnosticsExpanded = !client.DiagnosticsExpanded;
        }

        private async void ExportSupportBundleClick(object sender, RoutedEventArgs e)
        {
            if (!TryGetClient(sender, out var profile)) return;

            try
            {
                EnginePipeResponse liveState = null;
                // Live state is requested only for a client the host reports as running, with a
                // 2.5-second limit. Otherwise null is passed. Any failure, including a timeout,
                // becomes a notice.
                if (hostService.IsRunning(profile.ClientId))
                {
                    using (var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(2500)))
                    {
                        liveState = await EngineCommandClient.GetStateAsync(profile.ClientId, cts.Token);
                    }
                }
                var bundlePath = supportBundleService.Create(profile, liveState);
                ShowNotice(localizer.Format("notice.support_bundle_saved", bundlePath));
            }
            catch (Exception ex)
            {
                ShowNotice(localizer.Format("notice.support_bundle_failed", ex.Message));
            }
        }

        private void ExportSupportBundleTextClick(object sender, MouseButtonEventArgs e)
        {
            // Marking the mouse event handled stops it from routing further. The click is
            // forwarded with the same sender, so TryGetClient still finds the client through its
            // DataContext.
            e.Handled = true;
            ExportSupportBundleClick(sender, new RoutedEventArgs());
        }

        private void WindowKeyDown(object sender, KeyEventArgs e)
        {
            // The bitwise test only requires Ctrl to be among the held modifiers, so Ctrl+Shift+N
            // also adds a device.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.N)
            {
                e.Handled = true;
                AddClientClick(sender, new RoutedEventArgs());
                return;
            }
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.P)
            {
                e.Handled = true;
                SettingsClick(sender, new RoutedEventArgs());
                return;
            }
            if (e.Key == Key.F5 || ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.R))
            {
                e.Handled = true;
                LoadState();
            }
        }

        private async Task StartClientAsync(ClientProfile profile, bool mappingConflictsAlreadyReported = false)
        {
            try
            {
                // Checks conflicts between the running clients and this one, unless the caller
                // already checked a whole launch set.
                if (!mappingConflictsAlreadyReported)
                {
                    var launchSet = Clients.Where(client => client.IsRunning || client.ClientId == profile.ClientId).ToArray();
                    ReportMappingConflicts(launchSet);
                }

                // Settings and the profile are saved before the host starts, after
                // ApplyLatencyModeForStart may have adjusted the profile. If Start throws,
                // IsRunning stays false and the message is shown.
                configStore.SaveSettings(settings);
                profile.ApplyLatencyModeForStart();
                configStore.SaveClient(profile, settings);
                hostService.Start(profile);
                // Marked running with a starting status right away. The poll that follows replaces
                // this with the state the engine reports.
                profile.IsRunning = true;
                profile.StatusText = localizer.Text("status.starting");
                profile.HealthText = profile.HasSeenServerFormat
                    ? localizer.Text("status.restore_connection")
                    : localizer.Text("status.connecting_device");
                profile.StatusGlyph = "\uE895";
                await PollClientAsync(profile);
            }
            catch (Exception ex)
            {
                ShowNotice(ex.Message);
            }
        }

        private void ReportMappingConflicts(IEnumerable<ClientProfile> launchSet)
        {
            var conflicts = MappingConflictService.FindConflicts(launchSet);
            if (conflicts.Count == 0) return;

            var detail = BuildMappingConflictDetail(conflicts);
            ShowWarningNotice(localizer.Format("notice.mapping_conflict", detail));
        }

        private string BuildMappingConflictDetail(IReadOnlyList<MappingConflict> conflicts)
        {
            // Lists at most four conflicts, with channels shown 1-based. Six conflicts give four
            // items plus a "more" entry for 2, joined with "; ".
            var items = conflicts.Take(4).Select(conflict => localizer.Format(
                "mapping_conflict.item",
                localizer.Text(conflict.DirectionKey),
                conflict.RackChannel + 1,
                string.Join(", ", conflict.Clients.Select(client => client.DeviceName)))).ToList();
            if (conflicts.Count > items.Count) items.Add(localizer.Format("mapping_conflict.more", conflicts.Count - items.Count));
            return string.Join("; ", items);
        }

        private async Task StopClientAsync(ClientProfile profile)
        {
            try
            {
                // Six-second stop limit. MarkStopped runs only if StopAsync returns without
                // throwing. On failure the profile stays marked running, which the preset switch,
                // latency apply and exit paths check.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6)))
                {
                    await hostService.StopAsync(profile, cts.Token);
                }
                EngineHostService.MarkStopped(profile);
            }
            catch (Exception ex)
            {
                ShowNotice(ex.Message);
            }
        }

        private async void PollTimerTick(object sender, EventArgs e)
        {
            // The async void tick yields to the dispatcher at each await. Without the polling
            // flag, later ticks would start overlapping passes.
            if (polling || isClosing) return;
            polling = true;
            try
            {
                // Iterates a snapshot, so clients added or removed during the awaits do not
                // disturb the loop.
                foreach (var profile in Clients.ToArray())
                    await PollClientAsync(profile);
            }
            finally
            {
                polling = false;
            }
        }

        private async Task PollClientAsync(ClientProfile profile)
        {
            // Exited processes are reaped first, so the running check below reflects engines that
            // have ended.
            hostService.ReapExited(profile);
            if (!hostService.IsRunning(profile.ClientId)) return;

            var pollLock = GetClientPollLock(profile.ClientId);
            // A zero timeout makes the wait non-blocking. If another poll for this client holds
            // the lock, this one is skipped rather than queued.
            if (!await pollLock.WaitAsync(0)) return;

            try
            {
                using (var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(2500)))
                {
                    var response = await EngineCommandClient.GetStateAsync(profile.ClientId, cts.Token);
                    EngineStatusFormatter.Apply(profile, response);
                    EngineTelemetrySnapshot telemetry;
                    EngineSharedStateReader.TryReadTelemetry(profile.ClientId, out telemetry);
                    profile.UpdateDiagnostics(response, telemetry);
                    // An engine reporting Failed is stopped, which marks the profile stopped when
                    // the stop succeeds.
                    if (response.EngineStatus == EngineStatus.Failed)
                        await StopClientAsync(profile);
                }
            }
            catch (Exception exception)
            {
                // When the command fails, shared state is the fallback. The engine's own health
                // text is kept if it is actionable; otherwise the command error replaces it.
                if (EngineSharedStateReader.TryReadState(profile.ClientId, out var state))
                {
                    EngineStatusFormatter.Apply(profile, state);
                    EngineTelemetrySnapshot telemetry;
                    if (EngineSharedStateReader.TryReadTelemetry(profile.ClientId, out telemetry))
                        profile.UpdateDiagnostics(state, telemetry);
                    if (!EngineStatusFormatter.HasActionableHealthText(state))
                        profile.HealthText = BuildEngineCommandError(exception);
                    return;
                }

                // With neither channel readable, the client shows a connection error and a warning
                // is added to its diagnostics log.
                profile.StatusText = localizer.Text("status.connection_error");
                profile.HealthText = BuildEngineCommandError(exception);
                profile.StatusGlyph = "\uE7BA";
                profile.AddDiagnosticEvent(localizer.Text("diagnostics.warning"), localizer.Text("status.command_unavailable_title"), exception.Message);
            }
            finally
            {
                // Released in finally so a failed poll never blocks later polls of this client.
                pollLock.Release();
            }
        }

        private string BuildEngineCommandError(Exception ex)
        {
            // Cancellation here comes from the 2.5-second token, so it is reported as a timeout.
            // TaskCanceledException derives from OperationCanceledException and takes the same
            // branch.
            return ex is OperationCanceledException
                ? localizer.Text("status.command_timeout")
                : localizer.Format("status.command_unavailable", ex.Message);
        }

        private SemaphoreSlim GetClientPollLock(int clientId)
        {
            if (clientPollLocks.TryGetValue(clientId, out var pollLock)) return pollLock;

            pollLock = new SemaphoreSlim(1, 1);
            clientPollLocks.Add(clientId, pollLock);
            return pollLock;
        }

        /// <summary>
        /// Ids are the prefix plus the first free number from 1 to 999. With prefix 100 and clients
        /// 101 and 102, the result is 103. It throws once all 999 are taken.
        /// </summary>
        private int GetNextClientId()
        {
            var prefix = settings.ClientPrefix;
            var used = new HashSet<int>();
            foreach (var value in Clients.Select(client => client.ClientId))
                used.Add(value);

            for (var i = 1; i < 1000; i++)
            {
                var candidate = prefix + i;
                if (!used.Contains(candidate)) return candidate;
            }
            throw new InvalidOperationException("Failed to allocate client id.");
        }

        /// <summary>
        /// Only IsRunning changes matter, keeping the toggle-all button and tray menu in step with
        /// each client.
        /// </summary>
        private void ClientPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ClientProfile.IsRunning)) UpdateToggleAllButton();
        }

        private void UpdateEmptyState()
        {
            EmptyState.Visibility = Clients.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ClientsList.Visibility = Clients.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void UpdateToggleAllButton()
        {
            if (ToggleAllButton == null) return;
            var hasClients = Clients.Count > 0;
            var anyRunning = Clients.Any(client => client.IsRunning);
            // Disabled when there are no clients or while a bulk toggle is in progress. The glyph
            // and tooltip switch to stop as soon as any client runs.
            ToggleAllButton.IsEnabled = hasClients && !togglingAll;
            ToggleAllButton.Content = anyRunning ? "\uE71A" : "\uE768";
            ToggleAllButton.ToolTip = anyRunning ? localizer.Text("main.stop_all") : localizer.Text("main.start_all");
            UpdateTrayMenu();
        }

        private void InitializeTrayIcon()
        {
            // Returns early if the tray icon already exists.
            if (trayIcon != null) return;

            // Parts are built in locals and moved to fields only after every step succeeds. The
            // locals are then nulled, so the finally block disposes only what a failure left
            // half-built.
            WinForms.ContextMenuStrip menu = null;
            WinForms.ToolStripMenuItem startStopItem = null;
            WinForms.ToolStripMenuItem showHideItem = null;
            WinForms.ToolStripMenuItem exitItem = null;
            WinForms.NotifyIcon icon = null;
            Icon image = null;
            try
            {
                menu = new WinForms.ContextMenuStrip();
                startStopItem = new WinForms.ToolStripMenuItem(localizer.Text("tray.start"));
                startStopItem.Click += TrayStartStopClick;
                showHideItem = new WinForms.ToolStripMenuItem(localizer.Text("tray.hide"));
                showHideItem.Click += TrayShowHideClick;
                exitItem = new WinForms.ToolStripMenuItem(localizer.Text("tray.exit"));
                exitItem.Click += TrayExitClick;
                menu.Items.Add(startStopItem);
                menu.Items.Add(showHideItem);
                menu.Items.Add(new WinForms.ToolStripSeparator());
                menu.Items.Add(exitItem);

                image = LoadTrayIcon();
                icon = new WinForms.NotifyIcon
                {
                    Icon = image,
                    Text = "RackLink Control",
                    ContextMenuStrip = menu,
                    Visible = true
                };
                icon.MouseUp += TrayIconMouseUp;

                trayMenu = menu;
                trayStartStopItem = startStopItem;
                trayShowHideItem = showHideItem;
                trayExitItem = exitItem;
                trayIconImage = image;
                trayIcon = icon;

                menu = null;
                image = null;
                icon = null;
            }
            finally
            {
                if (icon != null)
                {
                    icon.MouseUp -= TrayIconMouseUp;
                    icon.Visible = false;
                    icon.Dispose();
                }
                image?.Dispose();
                if (menu != null)
                {
                    if (startStopItem != null) startStopItem.Click -= TrayStartStopClick;
                    if (showHideItem != null) showHideItem.Click -= TrayShowHideClick;
                    if (exitItem != null) exitItem.Click -= TrayExitClick;
                    menu.Dispose();
                }
            }
            UpdateTrayMenu();
        }

        private void TrayStartStopClick(object sender, EventArgs e)
        {
            // The tray menu raises WinForms events. BeginInvoke queues the toggle on the WPF
            // dispatcher and returns without waiting for the async work.
            Dispatcher.BeginInvoke(new Action(async () => await ToggleAllClientsAsync()));
        }

        private void TrayShowHideClick(object sender, EventArgs e)
        {
            // Invoke runs the toggle synchronously on the WPF dispatcher before the click handler
            // returns.
            Dispatcher.Invoke(new Action(ToggleMainWindowVisibility));
        }

        private void TrayExitClick(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(async () => await ExitGracefullyAsync()));
        }

        private Icon LoadTrayIcon()
        {
            // Uses the icon associated with the entry executable.
            return System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().Location);
        }

        private void TrayIconMouseUp(object sender, WinForms.MouseEventArgs e)
        {
            // Only a left-button release shows the window; the right button is left to the context
            // menu.
            if (e.Button == WinForms.MouseButtons.Left)
                Dispatcher.Invoke(new Action(ShowMainWindow));
        }

        private void UpdateTrayMenu()
        {
            if (trayIcon == null || trayStartStopItem == null || trayShowHideItem == null) return;

            var running = Clients.Any(client => client.IsRunning);
            trayStartStopItem.Text = running ? localizer.Text("tray.stop") : localizer.Text("tray.start");
            // The start/stop item follows the toggle-all button, so it is disabled during a bulk
            // toggle. The show/hide label depends on whether the window is visible and not
            // minimized.
            trayStartStopItem.Enabled = Clients.Count > 0 && ToggleAllButton.IsEnabled;
            trayShowHideItem.Text = IsVisible && WindowState != WindowState.Minimized
                ? localizer.Text("tray.hide")
                : localizer.Text("tray.show");
        }

        private void ToggleMainWindowVisibility()
        {
            if (IsVisible && WindowState != WindowState.Minimized)
                HideToTray();
            else
                ShowMainWindow();
        }

        private void HideToTray()
        {
            // The size is saved before hiding, so the last normal size persists even if the app
            // later exits from the tray.
            SaveMainWindowSize();
            Hide();
            UpdateTrayMenu();
        }

        private void ShowMainWindow()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
            UpdateTrayMenu();
        }

        private async Task ExitGracefullyAsync()
        {
            // Guards against a second exit request while one is in progress.
            if (exitRequested) return;
            exitRequested = true;
            // Polling stops first so timer ticks do not poll clients while they are being stopped.
            pollTimer?.Stop();

            foreach (var client in Clients.Where(item => item.IsRunning).ToArray())
                await StopClientAsync(client);
            // If any client failed to stop, the exit is cancelled: the flag is cleared, polling
            // resumes and the window is shown with a notice.
            if (Clients.Any(item => item.IsRunning))
            {
                exitRequested = false;
                pollTimer?.Start();
                ShowMainWindow();
                ShowNotice(localizer.Text("notice.exit_canceled"));
                return;
            }

            // exitRequested is now true, so WindowClosing lets the close proceed and disposes
            // resources.
            Close();
        }

        /// <summary>
        /// Handlers are detached and the icon hidden before it is disposed. Every field is then
        /// nulled, so a second call does nothing.
        /// </summary>
        private void DisposeTrayIcon()
        {
            if (trayStartStopItem != null) trayStartStopItem.Click -= TrayStartStopClick;
            if (trayShowHideItem != null) trayShowHideItem.Click -= TrayShowHideClick;
            if (trayExitItem != null) trayExitItem.Click -= TrayExitClick;
            trayStartStopItem = null;
            trayShowHideItem = null;
            trayExitItem = null;

            if (trayIcon != null)
            {
                trayIcon.Visible = false;
                trayIcon.MouseUp -= TrayIconMouseUp;
                trayIcon.Dispose();
            }
            trayIcon = null;

            trayMenu?.Dispose();
            trayMenu = null;
            trayIconImage?.Dispose();
            trayIconImage = null;
        }

        private void SaveMainWindowSize()
        {
            // Does nothing before Start has loaded settings. The clamped size is truncated to int,
            // so 1279.6 is stored as 1279.
            if (settings == null) return;
            settings.WindowWidth = (int)Clamp(Width, MinWidth, NormalMaxWidth);
            settings.WindowHeight = (int)Clamp(Height, MinHeight, NormalMaxHeight);
            configStore.SaveSettings(settings);
        }

        private void ShowNotice(string message)
        {
            // Info and warning notices differ only in the brushes, which are looked up by resource
            // key.
            ApplyNoticeBrushes("NoticeInfoBackgroundBrush", "NoticeInfoBorderBrush");
            NoticeText.Text = message;
            NoticeBar.Visibility = Visibility.Visible;
        }

        private void ShowWarningNotice(string message)
        {
            ApplyNoticeBrushes("NoticeWarningBackgroundBrush", "NoticeWarningBorderBrush");
            NoticeText.Text = message;
            NoticeBar.Visibility = Visibility.Visible;
        }

        private void HideNotice()
        {
            NoticeBar.Visibility = Visibility.Collapsed;
        }

        private void CloseNoticeClick(object sender, RoutedEventArgs e)
        {
            HideNotice();
        }

        private void ApplyNoticeBrushes(string backgroundKey, string borderKey)
        {
            NoticeBar.Background = (System.Windows.Media.Brush)FindResource(backgroundKey);
            NoticeBar.BorderBrush = (System.Windows.Media.Brush)FindResource(borderKey);
        }

        /// <summary>
        /// Per-client buttons carry their ClientProfile as DataContext. Any other sender returns
        /// false and the handler does nothing.
        /// </summary>
        private static bool TryGetClient(object sender, out ClientProfile profile)
        {
            profile = (sender as FrameworkElement)?.DataContext as ClientProfile;
            return profile != null;
        }

        private static double Clamp(double value, double min, double max)
        {
            // When min exceeds max, min wins. Clamp(1500, 600, 1280) returns 1280.
            return Math.Max(min, Math.Min(max, value));
        }

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            // Returns false without notifying when the value is unchanged under the type's default
            // equality.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
