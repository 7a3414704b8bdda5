namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Raised when a user's picture is saved, so the shell reloads the signed-in user's photo.
/// </summary>
public static class UserPhotoSignal
{
    public static event EventHandler? Changed;

    public static void Raise() => Changed?.Invoke(null, EventArgs.Empty);
}
