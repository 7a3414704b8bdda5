using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Picks the shell navigation layout — classic collapsible sidebar or the modern
/// module strip. Stored on the server as a branch-scoped setting
/// ("Appearance.RibbonStyle").
/// </summary>
public class RibbonStyleService
{
    public const string SettingKey = "Appearance.RibbonStyle";
    public const string Classic = "Classic";
    public const string Modern = "Modern";

    private readonly ISystemSettingsApiClient _settingsApi;

    public string Style { get; private set; } = Classic;
    public bool IsModern => Style == Modern;

    public event EventHandler? Changed;

    /// <summary>
    /// Takes the concrete ScopedSettingsClient and stores it as the interface, so the container
    /// must register that concrete type.
    /// </summary>
    public RibbonStyleService(ScopedSettingsClient settingsApi) => _settingsApi = settingsApi;

    public async Task LoadAsync()
    {
        try
        {
            var value = await _settingsApi.GetValueAsync(SettingKey);
            // Anything other than the exact "Modern", including null or an unknown value, resolves
            // to Classic.
            Set(value == Modern ? Modern : Classic);
        }
        catch
        {
            // No saved preference yet, or the call failed — the layout stays as it is.
        }
    }

    public async Task SaveAsync(string style)
    {
        // Applied locally before the save, so a failed save still leaves the new layout showing,
        // and the exception goes to the caller.
        Set(style == Modern ? Modern : Classic);
        await _settingsApi.SetValueAsync(SettingKey, Style);
    }

    private void Set(string style)
    {
        // Changed fires only on a real switch, so repeated loads of the same value don't re-render
        // the shell.
        if (style == Style) return;
        Style = style;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
