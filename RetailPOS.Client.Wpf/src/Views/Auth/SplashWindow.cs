using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RetailPOS.Client.Wpf.Views.Auth;

/// <summary>
/// The startup splash that <see cref="SplashHost"/> runs on its own UI thread: the product
/// name, a status line and a progress bar, then a short fade when startup is done.
/// </summary>
public sealed class SplashWindow : Window
{
    private readonly TextBlock _status;
    private readonly ProgressBar _progress;

    public SplashWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        Topmost = true;
        Width = 420;
        Height = 200;
        Background = Brushes.White;
        BorderBrush = Brushes.SteelBlue;
        BorderThickness = new Thickness(1);

        _status = new TextBlock { Text = "Starting...", Margin = new Thickness(0, 24, 0, 8), Foreground = Brushes.DimGray };
        _progress = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6 };
        var panel = new StackPanel { Margin = new Thickness(32), VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock
        {
            Text = RetailPOS.Domain.Branding.AppBrand.ProductNameIn("en"),
            FontSize = 26,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.SteelBlue
        });
        panel.Children.Add(_status);
        panel.Children.Add(_progress);
        Content = panel;
    }

    /// <summary>Shows a startup step and how far startup has come (0 to 1).</summary>
    public void Report(string status, double progress)
    {
        _status.Text = status;
        _progress.Value = Math.Clamp(progress, 0, 1);
    }

    /// <summary>Fills the bar, fades the window out and closes it.</summary>
    public Task FinishAndFadeOutAsync()
    {
        _progress.Value = 1;
        var done = new TaskCompletionSource<bool>();
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(250));
        fade.Completed += (_, _) =>
        {
            Close();
            done.TrySetResult(true);
        };
        BeginAnimation(OpacityProperty, fade);
        return done.Task;
    }
}
