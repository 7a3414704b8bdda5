using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Settings;

/// <summary>
/// Screen 10c (light/dark mode, animations, onboarding) plus Theme Settings: preset palettes
/// and custom accent colour. Theme changes are applied live for a preview, and the theme is
/// only committed to disk when Save is pressed. Theme changes don't need a restart - they
/// recolour the running app instantly.
/// </summary>
public partial class AppearanceSettingsViewModel : ObservableObject
{
    private readonly IThemeService _themeService;
    private readonly IAnimationSettingsService _animationSettings;
    private readonly IOnboardingTourService _tourService;
    private readonly RibbonStyleService _ribbonStyle;

    /// <summary>
    /// Which ribbon the app uses. Setting it saves straight away rather than waiting for Save.
    /// </summary>
    [ObservablePropertyAttribute]
    [NotifyPropertyChangedFor(nameof(IsClassicRibbon))]
    private bool isModernRibbon;

    /// <summary>
    /// Mirror of <see cref="IsModernRibbon"/>, purely so the radio pair has two distinct
    /// bindings to point at rather than needing a value converter.
    /// </summary>
    public bool IsClassicRibbon
    {
        get => !IsModernRibbon;
        // Setting false is ignored, because the radio pair only ever sets true on the button being
        // checked; IsModernRibbon stays the single source of truth.
        set { if (value) IsModernRibbon = false; }
    }

    public ObservableCollection<ThemePreset> Presets { get; } =
        new ObservableCollection<ThemePreset>(ThemePresets.All);

    [ObservablePropertyAttribute]
    private ThemePreset selectedPreset;

    [ObservablePropertyAttribute]
    private bool isDarkMode;

    /// <summary>
    /// The hex shown in the custom-colour picker - seeded from the current theme's accent so
    /// opening the screen shows what's currently applied rather than a blank default, and updated
    /// whenever a preset is picked so the picker keeps in sync with the active colour.
    /// </summary>
    [ObservablePropertyAttribute]
    private string customAccentHex = "#6D5EF5";

    [ObservablePropertyAttribute]
    private bool animationsEnabled;

    [ObservablePropertyAttribute]
    private string? statusMessage;

    [ObservablePropertyAttribute]
    private bool isError;

    [ObservablePropertyAttribute]
    private bool isBusy;

    public AppearanceSettingsViewModel(
        IThemeService themeService,
        IAnimationSettingsService animationSettings,
        IOnboardingTourService tourService,
        RibbonStyleService ribbonStyle)
    {
        _ribbonStyle = ribbonStyle;
        // This writes the backing field, so OnIsModernRibbonChanged does not fire and the
        // unchanged style is not re-saved each time the screen opens.
        isModernRibbon = ribbonStyle.IsModern;
        _themeService = themeService;
        _animationSettings = animationSettings;
        _tourService = tourService;
        // This writes the backing field, so the preset is not re-applied over the live theme
        // and a custom accent that is already applied is kept.
        selectedPreset = ThemePresets.All.FirstOrDefault(p => p.Name == _themeService.CurrentTheme.Name)
                         ?? ThemePresets.Indigo;
        IsDarkMode = _themeService.IsDarkMode;
        // The picker is seeded from the live theme, so a custom accent that is already applied
        // shows rather than the preset's accent.
        CustomAccentHex = _themeService.CurrentTheme.PrimaryAccentHex;
        // This writes the backing field, so the current value is not pushed back to the animation
        // settings service during construction.
        animationsEnabled = _animationSettings.AnimationsEnabled;
    }

    /// <summary>
    /// The task is discarded because SaveRibbonStyleAsync catches its own exceptions and reports
    /// them through StatusMessage.
    /// </summary>
    partial void OnIsModernRibbonChanged(bool value) => _ = SaveRibbonStyleAsync(value);

    partial void OnSelectedPresetChanged(ThemePreset value)
    {
        _themeService.ApplyPreset(value);
        // Picking a preset replaces any typed custom colour in the picker with the preset's
        // accent.
        CustomAccentHex = value.PrimaryAccentHex;
    }

    partial void OnIsDarkModeChanged(bool value) => _themeService.SetDarkMode(value);

    partial void OnAnimationsEnabledChanged(bool value) => _animationSettings.AnimationsEnabled = value;

    /// <summary>
    /// The ribbon isn't part of the theme file everything else here shares, so it saves the
    /// moment it's toggled instead of waiting for Save.
    /// </summary>
    private async Task SaveRibbonStyleAsync(bool modern)
    {
        try
        {
            await _ribbonStyle.SaveAsync(modern ? "Modern" : "Classic");

            IsError = false;
            StatusMessage = modern
                ? "Modern ribbon on - Home shows the owner's dashboard; each tab opens its screens as tiles."
                : "Classic ribbon on.";
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = "The ribbon changed but could not be saved: " + ex.Message;
        }
    }

    [RelayCommand]
    private void SelectPreset(ThemePreset preset) => SelectedPreset = preset;

    /// <summary>
    /// Applies the typed hex as the current theme's accent (a darker shade for the hover
    /// state, computed automatically). Like the other theme changes it is previewed live and
    /// committed by Save.
    /// </summary>
    [RelayCommand]
    private void ApplyCustomAccent()
    {
        try
        {
            // A more subdued accent while the pointer's over it, rather than a lighter one -
            // a lighter accent is too close to the Accent2 gradient's end stop and vanishes
            // against it.
            string hoverHex = DarkenHexColor(CustomAccentHex, 0.15);
            // An unparseable hex throws inside DarkenHexColor, before anything is applied, and the
            // catch below reports it.
            _themeService.ApplyCustomAccent(CustomAccentHex, hoverHex);
            StatusMessage = "Custom color applied.";
            IsError = false;
        }
        catch
        {
            StatusMessage = "Invalid color code — use format #RRGGBB.";
            IsError = true;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // IsBusy stays set for the whole save, and the finally block clears it even when the save
        // fails.
        IsBusy = true;
        try
        {
            await _themeService.SaveCurrentThemeAsync();
            StatusMessage = "Theme saved — will be remembered next time the app starts.";
            IsError = false;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not save the theme: " + ex.Message;
            IsError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RestartTourAsync()
    {
        IsBusy = true;
        try
        {
            await _tourService.ResetTourAsync();
            StatusMessage = "Tour reset — it'll show again the next time the app starts.";
            IsError = false;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not reset the tour: " + ex.Message;
            IsError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static string DarkenHexColor(string hex, double factor)
    {
        // Scale toward black rather than subtracting a fixed amount, so every accent shifts
        // by the same proportion.
        byte darken(byte channel) =>
            (byte)Math.Max(0, channel - channel * factor);

        var accent = (Color)ColorConverter.ConvertFromString(hex);
        var result = Color.FromRgb(darken(accent.R), darken(accent.G), darken(accent.B));
        // The output is always #RRGGBB, so any alpha in the input is dropped.
        return $"#{result.R:X2}{result.G:X2}{result.B:X2}";
    }
}
