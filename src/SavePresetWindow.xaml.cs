/*
 * Asks the user for a preset name in a dialog. The constructor prefills the suggested name and
 * selects it. Save or Return trims the input, shows a localized error if nothing is left, and
 * otherwise stores the name in PresetName and closes with a true dialog result. Cancel or Escape
 * closes with false and leaves PresetName empty.
 */
using System.Windows;
using System.Windows.Input;
using RackLinkControlPanel.Services;

namespace RackLinkControlPanel;

public partial class SavePresetWindow
{
    public string PresetName { get; private set; } = "";

    public SavePresetWindow(string presetName)
    {
        InitializeComponent();
        WindowPlacement.CenterOnActiveScreen(this);
        ApplyLocalization();
        PresetNameBox.Text = presetName;
        // Selecting the prefilled text lets the first keystroke replace the suggested name.
        PresetNameBox.SelectAll();
        PresetNameBox.Focus();
    }

    private void ApplyLocalization()
    {
        var localizer = LocalizationService.Current;
        Title = localizer.Text("save_preset.title");
        NameLabel.Text = localizer.Text("save_preset.name");
        CancelButton.Content = localizer.Text("dialog.cancel");
        SaveButton.Content = localizer.Text("dialog.save");
    }

    private void SaveClick(object sender, RoutedEventArgs e)
    {
        // Trimming makes a name of only spaces count as empty; for example "  Live  " is stored as
        // "Live".
        var name = PresetNameBox.Text.Trim();
        if (name.Length == 0)
        {
            ErrorText.Text = LocalizationService.Current.Text("save_preset.enter_name");
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        PresetName = name;
        DialogResult = true;
    }

    private void CancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void WindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            DialogResult = false;
            return;
        }

        if (e.Key == Key.Return)
        {
            e.Handled = true;
            // Return runs the same validation as the Save button, so an empty name keeps the
            // dialog open here too.
            SaveClick(sender, new RoutedEventArgs());
        }
    }
}
