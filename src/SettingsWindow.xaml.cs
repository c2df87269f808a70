/*
 * Edits application settings in a dialog and builds a new AppSettings instead of changing the one
 * passed in. The constructor loads the localizer for the stored language, then fills the controls
 * from the given settings. On Save, ReadSettings validates the fields and returns the new
 * settings, which are exposed through Settings before the dialog closes with a true result.
 * Validation errors are thrown with a localized message that is shown in ErrorText, and the dialog
 * stays open. Cancel or Escape leaves Settings null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RackLinkControlPanel.Services;
using System.Windows;

namespace RackLinkControlPanel;

public partial class SettingsWindow
{
    /// <summary>
    /// Used only to carry WindowWidth and WindowHeight into the new settings, because the dialog
    /// has no controls for them.
    /// </summary>
    private readonly AppSettings sourceSettings;
    private readonly LocalizationService localizer = LocalizationService.Current;

    public SettingsWindow(AppSettings settings)
    {
        InitializeComponent();
        WindowPlacement.CenterOnActiveScreen(this);
        sourceSettings = settings;
        // The language must be loaded before ApplyLocalization, which reads every label from this
        // same localizer.
        localizer.Load(settings.LanguageCode);
        ApplyLocalization();
        LoadLanguages(settings.LanguageCode);
        AutoDiscoveryBox.IsChecked = settings.AutoDiscovery;
        ServerAddressBox.Text = settings.ServerAddress;
        // The address can be edited only when auto-discovery is off; AutoDiscoveryChanged keeps
        // this in step after load.
        ServerAddressBox.IsEnabled = !settings.AutoDiscovery;
        ServerPortBox.Text = settings.ServerPort.ToString(CultureInfo.InvariantCulture);
        ClientPrefixBox.Text = settings.ClientPrefix.ToString(CultureInfo.InvariantCulture);
        LaunchWithWindowsBox.IsChecked = settings.LaunchWithWindows;
        StartMinimizedBox.IsChecked = settings.StartMinimizedToTray;
    }

    public AppSettings? Settings { get; private set; }

    private void AutoDiscoveryChanged(object sender, RoutedEventArgs e)
    {
        // A null (indeterminate) checkbox counts as unchecked, so the address box is enabled.
        ServerAddressBox.IsEnabled = !AutoDiscoveryBox.IsChecked
                                             .GetValueOrDefault();
    }

    private void GeneratePrefixClick(object sender, RoutedEventArgs e)
    {
        ClientPrefixBox.Text = ConfigStore.GenerateClientPrefix()
                                  .ToString(CultureInfo.InvariantCulture);
    }

    private void SaveClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // ReadSettings throws before DialogResult is set, so on invalid input the window stays
            // open and the catch shows the message.
            Settings = ReadSettings();
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message; ErrorText.Visibility = Visibility.Visible;
        }
    }

    private void CancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private AppSettings ReadSettings()
    {
        // The prefix must parse as an invariant-culture integer above zero, so "0", "-5" and "12a"
        // are all rejected.
        if (!int.TryParse(ClientPrefixBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture,
                          out var prefix) || prefix <= 0)
            throw new InvalidOperationException(localizer.Text("settings.error_prefix"));

        // The port must be in the range 1 to 65535: "65536" and "0" fail, while "8080" passes.
        if (!int.TryParse(ServerPortBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture,
                          out var port) || port is <= 0 or > 65535)
            throw new InvalidOperationException(localizer.Text("settings.error_port"));

        // A blank address falls back to loopback, and the address is stored even when
        // auto-discovery is on.
        var address = string.IsNullOrWhiteSpace(ServerAddressBox.Text)
            ? "127.0.0.1"
            : ServerAddressBox.Text.Trim();

        return new AppSettings(prefix,
                               AutoDiscoveryBox.IsChecked.GetValueOrDefault(),
                               address,
                               port,
                               LaunchWithWindowsBox.IsChecked.GetValueOrDefault(),
                               StartMinimizedBox.IsChecked.GetValueOrDefault(),
                               sourceSettings.WindowWidth,
                               sourceSettings.WindowHeight,
                               GetSelectedLanguageCode());
    }

    private void ApplyLocalization()
    {
        Title = localizer.Text("settings.title");
        HeadingText.Text = localizer.Text("settings.heading");
        SubtitleText.Text = localizer.Text("settings.subtitle");
        LanguageLabel.Text = localizer.Text("settings.language");
        AutoDiscoveryBox.Content = localizer.Text("settings.auto_discovery");
        ServerAddressLabel.Text = localizer.Text("settings.ip_address");
        ServerPortLabel.Text = localizer.Text("settings.port");
        ClientPrefixLabel.Text = localizer.Text("settings.device_id_prefix");
        PrefixHelpText.Text = localizer.Text("settings.prefix_help");
        LaunchWithWindowsBox.Content = localizer.Text("settings.launch_windows");
        StartMinimizedBox.Content = localizer.Text("settings.start_minimized");
        GeneratePrefixButton.ToolTip = localizer.Text("settings.generate_prefix");
        CancelButton.Content = localizer.Text("dialog.cancel");
        SaveButton.Content = localizer.Text("dialog.save");
    }

    private void LoadLanguages(string languageCode)
    {
        var languages = localizer.LoadLanguages();
        LanguageBox.ItemsSource = languages;
        // Matching is case-insensitive. It tries the saved code, then the default language code,
        // then the first entry, and gives null if the list is empty.
        LanguageBox.SelectedItem = languages.FirstOrDefault(item => item.Code.Equals(
            languageCode,
            StringComparison.OrdinalIgnoreCase)) ?? languages.FirstOrDefault(item => item.Code.Equals(
                                                                                 LocalizationService.DefaultLanguageCode,
                                                                                 StringComparison.OrdinalIgnoreCase)) ?? languages.FirstOrDefault();
    }

    /// <summary>
    /// If nothing is selected, the default language code is saved.
    /// </summary>
    private string GetSelectedLanguageCode() =>
        LanguageBox.SelectedItem is RackLinkControlPanel.Models.LanguageOption selectedLanguage
            ? selectedLanguage.Code
            : LocalizationService.DefaultLanguageCode;


    /// <summary>
    /// Only Escape is handled; unlike the preset dialog, Return does not trigger Save here.
    /// </summary>
    private void WindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Escape) return;
        e.Handled = true;
        DialogResult = false;
    }
}
