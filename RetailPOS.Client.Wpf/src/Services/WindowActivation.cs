using System.Windows;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Startup windows open before the shell, often while another program has the focus, so
/// Windows would leave them behind it. This brings a window to the front once it is on screen.
/// </summary>
public static class WindowActivation
{
    public static void BringToFrontWhenShown(Window window)
    {
        window.ContentRendered += OnShown;

        static void OnShown(object? sender, EventArgs e)
        {
            if (sender is not Window w) return;
            w.ContentRendered -= OnShown;
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
            // Toggling Topmost lifts the window above the foreground program without keeping it
            // on top afterwards.
            var wasTopmost = w.Topmost;
            w.Topmost = true;
            w.Activate();
            w.Topmost = wasTopmost;
            w.Focus();
        }
    }
}
