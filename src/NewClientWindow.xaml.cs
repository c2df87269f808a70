/*
 * Runs a dialog that creates a new client profile or edits an existing one. The user picks an ASIO
 * device, a latency mode and, in Custom mode, a client latency in blocks, and routes channels on
 * two 32×32 grids, one for inputs and one for outputs. On save, CreateProfile validates the
 * controls and throws a localized exception on the first failure, which SaveClick shows inline. On
 * success it fills Profile and closes the dialog. Each ChannelMapGrid keeps a hardware-to-rack
 * dictionary as a one-to-one routing and repaints its cells from it after every change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RackLinkControlPanel.Models;
using RackLinkControlPanel.Services;

namespace RackLinkControlPanel
{
    public partial class NewClientWindow : Window
    {
        /// <summary>
        /// Sets both dimensions of each grid and of its cells array; Load drops saved routes whose
        /// channel falls outside 0..ChannelCount-1.
        /// </summary>
        private const int ChannelCount = 32;
        /// <summary>
        /// These bounds apply both at save time and when stepping; the default is used whenever the
        /// box text does not parse.
        /// </summary>
        private const int MinClientLatencyBlocks = 1;
        private const int MaxClientLatencyBlocks = 128;
        private const int DefaultClientLatencyBlocks = 6;

        private readonly int clientId;
        private readonly LocalizationService localizer = LocalizationService.Current;
        /// <summary>
        /// Null in new-client mode; when set, CreateProfile changes this same instance and returns
        /// it instead of building a new one.
        /// </summary>
        private readonly ClientProfile sourceProfile;
        private readonly ChannelMapGrid inputsMap;
        private readonly ChannelMapGrid outputsMap;

        /// <summary>
        /// Set only by a successful SaveClick, so it stays null after Cancel, Escape or a failed
        /// save.
        /// </summary>
        public ClientProfile Profile { get; private set; }

        // New-client mode sets up device, inputs and outputs for a new profile.
        // Edit mode (profile != null) keeps the device fixed, preloads the
        // input/output maps from the saved PortMap, and saving updates the
        // existing profile instead of creating a new one.
        public NewClientWindow(string[] devices, int clientId, ClientProfile profile = null)
        {
            InitializeComponent();
            WindowPlacement.CenterOnActiveScreen(this);

            this.clientId = clientId;
            this.sourceProfile = profile;

            ApplyLocalization(isNewDevice: profile == null);

            Title = profile == null ? localizer.Text("new_device.title") : localizer.Text("new_device.edit_title");
            WindowTitleText.Text = profile == null ? localizer.Text("new_device.heading") : localizer.Text("new_device.edit_heading");
            WindowSubtitleText.Text = profile == null ? localizer.Text("new_device.subtitle") : localizer.Text("new_device.edit_subtitle");
            SaveButton.Content = profile == null ? localizer.Text("new_device.add") : localizer.Text("dialog.save");
            DeviceBox.ItemsSource = devices;
            // With an empty device list nothing is selected, so saving fails with the select_asio
            // message.
            DeviceBox.SelectedIndex = devices.Length == 0 ? -1 : 0;
            // In edit mode this default is replaced by the profile's saved value below.
            ClientLatencyBox.Text = DefaultClientLatencyBlocks.ToString();
            // Pasting does not raise PreviewTextInput, so pasted text needs its own digit check.
            DataObject.AddPastingHandler(ClientLatencyBox, ClientLatencyPaste);
            ConfigureLatencyModeBox(profile == null ? LatencyMode.Stable : profile.LatencyMode);

            // Both grids must exist before the edit-mode Load calls below.
            inputsMap = new ChannelMapGrid(localizer.Text("new_device.input"));
            outputsMap = new ChannelMapGrid(localizer.Text("new_device.output"));
            InputsMapHost.Children.Add(inputsMap.Root);
            OutputsMapHost.Children.Add(outputsMap.Root);

            if (profile != null)
            {
                DeviceBox.SelectedItem = profile.DeviceName;
                DeviceBox.IsEnabled = false; // a client's ASIO device never changes once created
                ClientLatencyBox.Text = profile.ClientLatencyBlocks.ToString();
                // Load pairs each hardware entry with the rack entry at the same index.
                inputsMap.Load(profile.PortMap.InputHardware, profile.PortMap.InputRack);
                outputsMap.Load(profile.PortMap.OutputHardware, profile.PortMap.OutputRack);
            }

            // Called once here so the custom-latency controls match the starting mode before any
            // selection change.
            UpdateCustomLatencyEnabled();
        }

        private void ApplyLocalization(bool isNewDevice)
        {
            Title = isNewDevice ? localizer.Text("new_device.title") : localizer.Text("new_device.edit_title");
            WindowTitleText.Text = isNewDevice ? localizer.Text("new_device.heading") : localizer.Text("new_device.edit_heading");
            WindowSubtitleText.Text = isNewDevice ? localizer.Text("new_device.subtitle") : localizer.Text("new_device.edit_subtitle");
            DeviceLabel.Text = localizer.Text("new_device.asio_device");
            LatencyModeLabel.Text = localizer.Text("new_device.latency_mode");
            ClientLatencyLabel.Text = localizer.Text("new_device.client_latency_blocks");
            InputsTab.Header = localizer.Text("new_device.inputs");
            OutputsTab.Header = localizer.Text("new_device.outputs");
            ResetInputsText.Text = localizer.Text("new_device.reset");
            ResetOutputsText.Text = localizer.Text("new_device.reset");
            CancelButton.Content = localizer.Text("dialog.cancel");
            SaveButton.Content = isNewDevice ? localizer.Text("new_device.add") : localizer.Text("dialog.save");
        }

        /// <summary>
        /// Fills the mode list and selects the option matching selectedMode; an unmatched mode
        /// falls back to the first entry, Low.
        /// </summary>
        private void ConfigureLatencyModeBox(LatencyMode selectedMode)
        {
            LatencyModeBox.ItemsSource = new[]
            {
                new LatencyModeOption(LatencyMode.Low, localizer.Text("new_device.latency_mode_low")),
                new LatencyModeOption(LatencyMode.Stable, localizer.Text("new_device.latency_mode_stable")),
                new LatencyModeOption(LatencyMode.Safe, localizer.Text("new_device.latency_mode_safe")),
                new LatencyModeOption(LatencyMode.Custom, localizer.Text("new_device.latency_mode_custom"))
            };

            foreach (var item in LatencyModeBox.Items)
            {
                if (item is LatencyModeOption option && option.Mode == selectedMode)
                {
                    LatencyModeBox.SelectedItem = option;
                    return;
                }
            }

            LatencyModeBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Any validation failure leaves the dialog open with the message shown; setting
        /// DialogResult closes a window opened with ShowDialog.
        /// </summary>
        private void SaveClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Profile = CreateProfile();
                DialogResult = true;
            }
            catch (Exception ex)
            {
                ErrorText.Text = ex.Message;
                ErrorText.Visibility = Visibility.Visible;
            }
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ResetInputsTextClick(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so the click does not bubble on to parent elements.
            e.Handled = true;
            inputsMap.Clear();
        }

        private void ResetOutputsTextClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            outputsMap.Clear();
        }

        // Escape closes the dialog as cancelled.
        private void WindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                DialogResult = false;
            }
        }

        /// <summary>
        /// Checks run in order: device, at least one route, then latency. The first failure throws
        /// with a localized message for SaveClick to show. Latency is checked even when the mode is
        /// not Custom and its box is hidden, so a bad saved value still blocks saving. For example,
        /// "0" or "200" fails the range check, and empty text fails the parse.
        /// </summary>
        private ClientProfile CreateProfile()
        {
            var deviceName = DeviceBox.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(deviceName))
                throw new InvalidOperationException(localizer.Text("new_device.select_asio"));

            // Both grid properties order by hardware key, so InputRack[i] is the rack for
            // InputHardware[i], and likewise for outputs.
            var map = new PortMap
            {
                InputRack = inputsMap.RackChannels,
                InputHardware = inputsMap.HardwareChannels,
                OutputRack = outputsMap.RackChannels,
                OutputHardware = outputsMap.HardwareChannels
            };
            if (!map.HasAnyRoute)
                throw new InvalidOperationException(localizer.Text("new_device.assign_route"));

            if (!int.TryParse(ClientLatencyBox.Text, out int clientLatencyBlocks) ||
                clientLatencyBlocks < MinClientLatencyBlocks ||
                clientLatencyBlocks > MaxClientLatencyBlocks)
            {
                throw new InvalidOperationException(localizer.Text("new_device.latency_range"));
            }

            var latencyMode = SelectedLatencyMode;
            // Edit mode keeps the original ClientId and DeviceName and changes only the map, mode
            // and latency, on the caller's own object.
            if (sourceProfile != null)
            {
                sourceProfile.PortMap = map;
                sourceProfile.LatencyMode = latencyMode;
                sourceProfile.ClientLatencyBlocks = clientLatencyBlocks;
                return sourceProfile;
            }

            return new ClientProfile
            {
                ClientId = clientId,
                DeviceName = deviceName,
                PortMap = map,
                LatencyMode = latencyMode,
                ClientLatencyBlocks = clientLatencyBlocks
            };
        }

        /// <summary>
        /// Returns Custom when the selection is empty or is not a LatencyModeOption, which also
        /// shows the custom-latency controls.
        /// </summary>
        private LatencyMode SelectedLatencyMode
        {
            get
            {
                return LatencyModeBox.SelectedItem is LatencyModeOption option
                    ? option.Mode
                    : LatencyMode.Custom;
            }
        }

        private void LatencyModeChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateCustomLatencyEnabled();
        }

        /// <summary>
        /// Shows the label, box and both step buttons only for Custom; they are collapsed rather
        /// than hidden, so they take no layout space otherwise.
        /// </summary>
        private void UpdateCustomLatencyEnabled()
        {
            var customVisible = SelectedLatencyMode == LatencyMode.Custom
                ? Visibility.Visible
                : Visibility.Collapsed;

            ClientLatencyLabel.Visibility = customVisible;
            ClientLatencyBox.Visibility = customVisible;
            LatencyUpButton.Visibility = customVisible;
            LatencyDownButton.Visibility = customVisible;
        }

        /// <summary>
        /// Rejects any typed text that is not made up entirely of digits, so signs and spaces never
        /// reach the box through typing.
        /// </summary>
        private void ClientLatencyPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsDigits(e.Text);
        }

        /// <summary>
        /// The Up and Down arrow keys step the value by one, clamped, and the key is marked
        /// handled.
        /// </summary>
        private void ClientLatencyPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up)
            {
                StepClientLatency(+1);
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                StepClientLatency(-1);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Cancels the paste when there is no text format or the text holds a non-digit. An
        /// all-digit paste can still be out of range or overflow an int; CreateProfile catches that
        /// at save.
        /// </summary>
        private void ClientLatencyPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            if (!IsDigits(e.DataObject.GetData(DataFormats.Text) as string))
                e.CancelCommand();
        }

        private void LatencyUpClick(object sender, RoutedEventArgs e) => StepClientLatency(+1);
        private void LatencyDownClick(object sender, RoutedEventArgs e) => StepClientLatency(-1);

        /// <summary>
        /// Clamps the current value, adds delta, then clamps again. For example, "128" +1 gives
        /// 129, clamped to 128, and "abc" -1 starts from 6 and gives 5. Selecting all and focusing
        /// lets the next keystroke replace the value.
        /// </summary>
        private void StepClientLatency(int delta)
        {
            var value = ParseClientLatencyOrDefault();
            value = Math.Max(MinClientLatencyBlocks, Math.Min(MaxClientLatencyBlocks, value + delta));
            ClientLatencyBox.Text = value.ToString();
            ClientLatencyBox.SelectAll();
            ClientLatencyBox.Focus();
        }

        /// <summary>
        /// Unparsable text, including a digit string too long for int, gives 6; "500" gives 128.
        /// </summary>
        private int ParseClientLatencyOrDefault()
        {
            if (!int.TryParse(ClientLatencyBox.Text, out var value))
                return DefaultClientLatencyBlocks;

            return Math.Max(MinClientLatencyBlocks, Math.Min(MaxClientLatencyBlocks, value));
        }

        private static bool IsDigits(string text)
        {
            // Null or empty text counts as not digits, so an empty paste or empty input is
            // refused.
            if (string.IsNullOrEmpty(text)) return false;
            foreach (var ch in text)
            {
                if (!char.IsDigit(ch)) return false;
            }
            return true;
        }

        /// <summary>
        /// Pairs a mode with its localized label; ToString returns the label so the combo box has
        /// readable text to show.
        /// </summary>
        private sealed class LatencyModeOption
        {
            public LatencyModeOption(LatencyMode mode, string text)
            {
                Mode = mode;
                Text = text;
            }

            public LatencyMode Mode { get; }
            public string Text { get; }

            public override string ToString() => Text;
        }

        /// <summary>
        /// One routing grid, with rows for hardware channels and columns for RackLink channels. The
        /// dictionary key allows one rack per hardware channel, and Assign allows one hardware
        /// channel per rack. So each row and each column has at most one selected cell.
        /// </summary>
        private sealed class ChannelMapGrid
        {
            private readonly string prefix;
            private readonly Dictionary<int, int> hardwareToRack = new Dictionary<int, int>();
            /// <summary>
            /// Indexed [hardware, rack], filled by AddCell, and used by RefreshCells to repaint.
            /// </summary>
            private readonly Border[,] cells = new Border[ChannelCount, ChannelCount];
            private readonly Brush selectedBrush = new SolidColorBrush(Color.FromRgb(76, 157, 248));
            private readonly Brush normalBrush = new SolidColorBrush(Color.FromRgb(48, 54, 64));
            private readonly Brush hoverBrush = new SolidColorBrush(Color.FromRgb(58, 66, 78));

            public ChannelMapGrid(string prefix)
            {
                this.prefix = prefix;
                Root = BuildRoot();
            }

            public Grid Root { get; }

            /// <summary>
            /// Both arrays follow the same key order, so they line up index by index: {5→2, 1→7}
            /// gives hardware [1,5] and rack [7,2].
            /// </summary>
            public int[] HardwareChannels => hardwareToRack.OrderBy(pair => pair.Key).Select(pair => pair.Key).ToArray();
            public int[] RackChannels => hardwareToRack.OrderBy(pair => pair.Key).Select(pair => pair.Value).ToArray();

            /// <summary>
            /// Replaces the whole routing. Pairs run up to the shorter array's length, and
            /// out-of-range pairs are skipped. Each pair goes through Assign, so a repeated rack
            /// keeps only the later hardware: hardware [0,3] with rack [4,4] leaves just 3→4.
            /// </summary>
            public void Load(int[] hardwareChannels, int[] rackChannels)
            {
                hardwareToRack.Clear();
                var count = Math.Min(hardwareChannels.Length, rackChannels.Length);
                for (var i = 0; i < count; i++)
                {
                    var hardware = hardwareChannels[i];
                    var rack = rackChannels[i];
                    if (hardware < 0 || hardware >= ChannelCount || rack < 0 || rack >= ChannelCount)
                        continue;
                    Assign(hardware, rack);
                }
                RefreshCells();
            }

            public void Clear()
            {
                hardwareToRack.Clear();
                RefreshCells();
            }

            /// <summary>
            /// Column 0 holds the row labels and row 0 the column numbers, so the cell for
            /// (hardware, rack) sits at row hardware+1 and column rack+1 in a 33×33 layout.
            /// </summary>
            private Grid BuildRoot()
            {
                var grid = new Grid
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top
                };

                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(128) });
                for (var c = 0; c < ChannelCount; c++)
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
                for (var r = 0; r < ChannelCount; r++)
                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });

                AddLabel(grid, LocalizationService.Current.Text("new_device.grid_corner"), 0, 0);
                for (var c = 0; c < ChannelCount; c++)
                    AddLabel(grid, (c + 1).ToString(), 0, c + 1);

                for (var hardware = 0; hardware < ChannelCount; hardware++)
                {
                    AddLabel(grid, prefix + " " + (hardware + 1), hardware + 1, 0);
                    for (var rack = 0; rack < ChannelCount; rack++)
                        AddCell(grid, hardware, rack);
                }

                return grid;
            }

            private static void AddLabel(Grid grid, string text, int row, int column)
            {
                var block = new TextBlock
                {
                    Text = text,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(174, 184, 196)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetRow(block, row);
                Grid.SetColumn(block, column);
                grid.Children.Add(block);
            }

            /// <summary>
            /// The Tag holds the cell's (hardware, rack) pair, which the mouse handlers read back.
            /// </summary>
            private void AddCell(Grid grid, int hardware, int rack)
            {
                var cell = new Border
                {
                    Width = 26,
                    Height = 26,
                    Margin = new Thickness(1),
                    Background = normalBrush,
                    Tag = Tuple.Create(hardware, rack),
                    ToolTip = prefix + " " + (hardware + 1) + " -> RackLink " + (rack + 1)
                };
                cell.MouseEnter += CellMouseEnter;
                cell.MouseLeave += CellMouseLeave;
                cell.MouseLeftButtonUp += CellMouseLeftButtonUp;
                cells[hardware, rack] = cell;
                Grid.SetRow(cell, hardware + 1);
                Grid.SetColumn(cell, rack + 1);
                grid.Children.Add(cell);
            }

            /// <summary>
            /// Clicking the cell that is already routed removes that route. Any other click assigns
            /// it, replacing this row's previous rack and taking the rack away from whichever row
            /// held it. All cells are then repainted.
            /// </summary>
            private void CellMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
            {
                var border = (Border)sender;
                var coordinates = (Tuple<int, int>)border.Tag;
                var hardware = coordinates.Item1;
                var rack = coordinates.Item2;

                if (hardwareToRack.TryGetValue(hardware, out var currentRack) && currentRack == rack)
                    hardwareToRack.Remove(hardware);
                else
                    Assign(hardware, rack);

                RefreshCells();
            }

            /// <summary>
            /// Only unselected cells take the hover colour, so a routed cell stays highlighted
            /// under the pointer.
            /// </summary>
            private void CellMouseEnter(object sender, MouseEventArgs e)
            {
                var border = (Border)sender;
                var coordinates = (Tuple<int, int>)border.Tag;
                if (!hardwareToRack.TryGetValue(coordinates.Item1, out var rack) || rack != coordinates.Item2)
                    border.Background = hoverBrush;
            }

            /// <summary>
            /// Restores the colour from the current routing, because the click handler may have
            /// changed it while the pointer was over the cell.
            /// </summary>
            private void CellMouseLeave(object sender, MouseEventArgs e)
            {
                var border = (Border)sender;
                var coordinates = (Tuple<int, int>)border.Tag;
                border.Background = hardwareToRack.TryGetValue(coordinates.Item1, out var rack) && rack == coordinates.Item2
                    ? selectedBrush
                    : normalBrush;
            }

            /// <summary>
            /// Frees the rack first, then sets the row: {2→5} with Assign(7,5) becomes {7→5}. If
            /// the hardware already had another rack, the indexer overwrites it.
            /// </summary>
            private void Assign(int hardware, int rack)
            {
                var existing = hardwareToRack.Where(pair => pair.Value == rack).Select(pair => (int?)pair.Key).FirstOrDefault();
                if (existing.HasValue)
                    hardwareToRack.Remove(existing.Value);
                hardwareToRack[hardware] = rack;
            }

            /// <summary>
            /// Repaints every cell from the dictionary; this is needed after changes that affect
            /// cells other than the one clicked.
            /// </summary>
            private void RefreshCells()
            {
                for (var hardware = 0; hardware < ChannelCount; hardware++)
                {
                    for (var rack = 0; rack < ChannelCount; rack++)
                    {
                        var selected = hardwareToRack.TryGetValue(hardware, out var value) && value == rack;
                        cells[hardware, rack].Background = selected ? selectedBrush : normalBrush;
                    }
                }
            }
        }
    }
}
