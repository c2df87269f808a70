/*
 * Builds the main window at startup, registers it as the application's main window, then starts
 * it.
 */
using System.Windows;

namespace RackLinkControlPanel;

public partial class App : System.Windows.Application
{
    private void ApplicationStartup(object sender, StartupEventArgs e)
    {
        var window = new MainWindow();
        // Set before Start, so code running inside Start already sees this window as the main
        // window.
        MainWindow = window;
        window.Start();
    }
}
