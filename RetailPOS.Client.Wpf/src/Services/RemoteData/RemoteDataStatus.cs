using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.Services.RemoteData;

/// <summary>Shell-facing remote data state: the banner text the main window shows for remote data entry.
/// Null text and a false warning flag collapse the banner. Static, so a singleton can publish and the shell
/// can subscribe without wiring.</summary>
public sealed partial class RemoteDataStatus : ObservableObject
{
    /// <summary>True when this PC runs as a remote laptop.</summary>
    public static bool IsLaptop { get; set; }

    /// <summary>
    /// One shared instance: the shell binds to it and the agents write to it.
    /// </summary>
    public static RemoteDataStatus Current { get; } = new();

    /// <summary>The banner text; null hides it.</summary>
    [ObservableProperty] string? bannerText;

    /// <summary>True while the banner is a warning rather than informational.</summary>
    [ObservableProperty] bool isWarning;

    /// <summary>Sets the banner on the UI thread; non-UI callers (the agents' background loops) post to it.</summary>
    public void Set(string? text, bool warning)
    {
        void Assign()
        {
            // Whitespace-only text counts as null, so the banner collapses.
            BannerText = string.IsNullOrWhiteSpace(text) ? null : text;
            IsWarning = warning;
        }
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no Application, or when already on the UI thread, the values are set at once.
        // Otherwise they are posted and applied later.
        if (dispatcher is null || dispatcher.CheckAccess()) { Assign(); return; }
        dispatcher.BeginInvoke(Assign);
    }
}
