/*
 * Holds the animations on/off flag, loads it from the "Appearance.AnimationsEnabled" setting, and
 * on each change notifies subscribers and writes the new value back; the most recently constructed
 * instance is exposed statically.
 */
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.Services;

public class AnimationSettingsService : IAnimationSettingsService
{
    public static IAnimationSettingsService? Instance { get; private set; }

    private readonly ISystemSettingsApiClient _settingsApi;
    private bool _animationsEnabled = true;

    public AnimationSettingsService(ScopedSettingsClient settingsApi)
    {
        _settingsApi = settingsApi;
        Instance = this;
    }

    public bool AnimationsEnabled
    {
        get => _animationsEnabled;
        set
        {
            if (_animationsEnabled == value) return;
            _animationsEnabled = value;
            AnimationsEnabledChanged?.Invoke(this, value);
            // Not awaited, so the setter returns before the save finishes.
            _ = _settingsApi.SetValueAsync("Appearance.AnimationsEnabled", value.ToString());
        }
    }

    public event EventHandler<bool>? AnimationsEnabledChanged;

    public async Task LoadAsync()
    {
        try
        {
            var val = await _settingsApi.GetValueAsync("Appearance.AnimationsEnabled");
            // Writes the field directly, so loading raises no change event and saves nothing back;
            // a missing or unparsable value keeps the current one.
            if (bool.TryParse(val, out var enabled))
                _animationsEnabled = enabled;
        }
        catch { /* keep default */ }
    }
}
