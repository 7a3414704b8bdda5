using System.Windows.Threading;

namespace RetailPOS.Client.Wpf.Views.Auth;

/// <summary>
/// Shows the startup splash on its own STA thread with its own WPF dispatcher, so it
/// stays responsive while the main thread does startup work.
/// </summary>
public sealed class SplashHost
{
    private SplashWindow? _window;
    private Dispatcher? _dispatcher;
    private readonly ManualResetEventSlim _ready = new(false);

    /// <summary>
    /// Blocks the caller until the splash is up, for at most 5 seconds; after a timeout, Report and
    /// CloseAsync do nothing until the fields are set.
    /// </summary>
    public void Start()
    {
        var thread = new Thread(() =>
        {
            _window = new SplashWindow();
            _dispatcher = Dispatcher.CurrentDispatcher;
            _window.Show();
            _ready.Set();
            Dispatcher.Run();
        })
        {
            // A background thread, so a splash dispatcher that is still running can't keep the
            // process alive after the main app exits.
            IsBackground = true,
            Name = "SplashScreen"
        };
        // WPF windows need an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        _ready.Wait(TimeSpan.FromSeconds(5));
    }

    public void Report(string status, double progress)
    {
        // Fire-and-forget: the update is queued onto the splash thread, the only thread allowed to
        // touch the splash window.
        _dispatcher?.InvokeAsync(() => _window?.Report(status, progress));
    }

    /// <summary>
    /// Lets the splash window finish and fade out, then shuts the splash's WPF
    /// dispatcher down.
    /// </summary>
    public async Task CloseAsync()
    {
        if (_dispatcher is null || _window is null)
        {
            return;
        }

        // The dispatcher returns as soon as the async lambda yields, so this source is what really
        // waits for the fade to finish.
        var finished = new TaskCompletionSource<bool>();
        await _dispatcher.InvokeAsync(async () =>
        {
            try
            {
                await _window.FinishAndFadeOutAsync();
            }
            finally
            {
                finished.TrySetResult(true);
                // Shutdown comes after the fade and runs even if it throws, so the splash thread's
                // dispatcher loop always exits.
                _dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
            }
        });
        await finished.Task;
    }
}
