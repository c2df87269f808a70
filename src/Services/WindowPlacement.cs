using System.Windows;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace RackLinkControlPanel.Services
{
    internal static class WindowPlacement
    {
        // Centres the window on the screen under the mouse pointer once its size is known,
        // so that a window sized by SizeToContent is centred with its real height.
        public static void CenterOnActiveScreen(Window window)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            SizeChangedEventHandler handler = null;
            handler = (sender, e) =>
            {
                window.SizeChanged -= handler;
                System.Drawing.Rectangle area = WinForms.Screen.FromPoint(WinForms.Control.MousePosition).WorkingArea;
                DpiScale dpi = VisualTreeHelper.GetDpi(window);
                window.Left = (area.Left + (area.Width - e.NewSize.Width * dpi.DpiScaleX) / 2) / dpi.DpiScaleX;
                window.Top = (area.Top + (area.Height - e.NewSize.Height * dpi.DpiScaleY) / 2) / dpi.DpiScaleY;
            };
            window.SizeChanged += handler;
        }
    }
}
