namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Raised when a shift is opened or closed, so the shell's shift indicator refreshes at once
/// instead of on its next timer tick.
/// </summary>
public static class ShiftSignal
{
    public static event EventHandler? Changed;

    public static void Raise() => Changed?.Invoke(null, EventArgs.Empty);
}
