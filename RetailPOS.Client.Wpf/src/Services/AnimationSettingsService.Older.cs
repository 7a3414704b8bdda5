/*
 * Holds the animations on/off flag, loading it from the Appearance.AnimationsEnabled setting and
 * saving each change back while raising AnimationsEnabledChanged; Instance exposes the most
 * recently constructed service.
 */
using System.Windows;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.WpfUI.Services;

namespace RetailPOS.Client.Wpf.Services;

public class AnimationSettingsService : IAnimationSettingsService
{
    private readonly ISystemSettingsApiClient _settingsApi;
    public static IAnimationSettingsService? Instance { get; private set; }

    private bool _animationsEnabled = true;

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

    public AnimationSettingsService(ScopedSettingsClient settingsApi)
    {
        _settingsApi = settingsApi;
        Instance = this;
    }

    public event EventHandler<bool>? AnimationsEnabledChanged;

    public async Task LoadAsync()
    {
        try
        {
            var value = await _settingsApi.GetValueAsync("Appearance.AnimationsEnabled");
            // Writes the field, not the property, so loading neither raises the event nor saves
            // back; a failed or unparsable read keeps the default true.
            if (bool.TryParse(value, out var enabled)) _animationsEnabled = enabled;
        }
        catch { }
    }
}
