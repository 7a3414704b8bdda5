using System.Windows;
using System.Windows.Media;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.Services;

public class ThemeService : IThemeService
{
    private readonly ISystemSettingsApiClient _settingsApi;

    public ThemePreset CurrentTheme { get; private set; } = ThemePresets.Indigo;
    public bool IsDarkMode { get; private set; } = false;

    /// <summary>
    /// Only ScopedSettingsClient is accepted here, although the field is typed as the interface.
    /// </summary>
    public ThemeService(ScopedSettingsClient settingsApi)
    {
        _settingsApi = settingsApi;
    }

    public void ApplyPreset(ThemePreset preset)
    {
        CurrentTheme = preset;
        ApplyColors(preset.PrimaryAccentHex, preset.PrimaryAccentDarkHex, preset.SidebarBackgroundHex);
    }

    public void ApplyCustomAccent(string primaryAccentHex, string primaryAccentDarkHex)
    {
        // Keep the current sidebar bg, just swap accent hex.
        CurrentTheme = new ThemePreset("Custom", primaryAccentHex, primaryAccentDarkHex, CurrentTheme.SidebarBackgroundHex);
        ApplyColors(primaryAccentHex, primaryAccentDarkHex, CurrentTheme.SidebarBackgroundHex);
    }

    // ---- Dark mode: SURFACES only. Accent colors stay, so buttons/badges look the
    // same in both modes and every explicitly-colored control (success/warning/info
    // buttons, status cards) is untouched. ----
    private static readonly (string Key, string Light, string Dark)[] Palette =
    [
        ("ContentBackgroundBrush", "#F4F5FA", "#12141C"),
        ("CardBackgroundBrush", "#FFFFFF", "#1B1E2A"),
        ("BorderBrush2", "#E3E5EE", "#2E3245"),
        ("TextPrimaryBrush", "#1A1D29", "#ECEEF6"),
        ("TextSecondaryBrush", "#6B7280", "#A0A6BC"),
        ("InputBackgroundBrush", "#FFFFFF", "#222636"),
        ("SurfaceAltBrush", "#F4F5FA", "#252A3F"),
        ("HoverBrush", "#EEF0F8", "#2A2F45"),
        ("SelectionBrush", "#E7E4FE", "#3A3470"),
        ("ScrollTrackBrush", "#F0F1F5", "#171A24"),
        ("ScrollThumbBrush", "#C4C8D4", "#464C63"),
        // ---- Status colors ----
        ("SuccessBrush", "#16A34A", "#22C55E"),
        ("WarningBrush", "#F59E0B", "#F59E0B"),
        ("DangerBrush", "#DC2626", "#EF4444"),
        ("InfoBrush", "#2563EB", "#3B82F6"),
        // Tinted chip/badge pairs
        ("InfoSurfaceBrush", "#EAF2FE", "#16263F"),
        ("InfoTextBrush", "#14427A", "#A5C8FF"),
        ("WarningSurfaceBrush", "#FFF4E5", "#33260F"),
        ("WarningTextBrush", "#7A4F00", "#F6CF7E"),
        ("DangerSurfaceBrush", "#FDECEA", "#3A1A1C"),
        ("DangerTextBrush", "#B3261E", "#FF9F97"),
        ("SuccessSurfaceBrush", "#E3F6E8", "#14301F"),
        ("SuccessTextBrush", "#1E7B34", "#86E0A0"),
    ];

    // WPF system brushes (Window background/foreground, grid lines, labels). Windows and
    // dialogs that declare no explicit background inherit these, so mapping them is what
    // flips dialogs to dark. In light mode the keys are removed again.
    private static readonly (object Key, string Dark)[] SystemPalette =
    [
        (SystemColors.WindowBrushKey, "#222636"),
        (SystemColors.WindowTextBrushKey, "#ECEEF6"),
        (SystemColors.ControlBrushKey, "#1B1E2A"),
        (SystemColors.ControlTextBrushKey, "#ECEEF6"),
        (SystemColors.ControlLightBrushKey, "#2A2F45"),
        (SystemColors.ControlDarkBrushKey, "#464C63"),
        (SystemColors.GrayTextBrushKey, "#7D8399"),
        (SystemColors.MenuBrushKey, "#1B1E2A"),
        (SystemColors.MenuTextBrushKey, "#ECEEF6"),
        (SystemColors.InfoBrushKey, "#1B1E2A"), // ToolTip background
        (SystemColors.InfoTextBrushKey, "#ECEEF6"),
        (SystemColors.HighlightBrushKey, "#3A3470"),
        (SystemColors.HighlightTextBrushKey, "#FFFFFF"),
        (SystemColors.InactiveSelectionHighlightBrushKey, "#2E2A55"),
        (SystemColors.InactiveSelectionHighlightTextBrushKey, "#ECEEF6"),
    ];

    public void SetDarkMode(bool enabled)
    {
        IsDarkMode = enabled;
        // Writes go to the application-level dictionary, so every window that uses DynamicResource
        // picks them up. Call this on the UI thread.
        var res = System.Windows.Application.Current.Resources;

        foreach (var (key, light, dark) in Palette)
        {
            SetBrush(res, key, enabled ? dark : light);
        }

        foreach (var (key, dark) in SystemPalette)
        {
            // A fresh brush is created on every toggle. Replacing the dictionary entry is what
            // makes DynamicResource consumers update.
            if (enabled) res[key] = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(dark));
            else res.Remove(key); // back to the system default
        }
    }

    private void ApplyColors(string primaryHex, string primaryDarkHex, string sidebarHex)
    {
        var res = System.Windows.Application.Current.Resources;
        SetBrush(res, "PrimaryAccentBrush", primaryHex);
        SetBrush(res, "PrimaryAccentDarkBrush", primaryDarkHex);
        SetBrush(res, "SidebarBackgroundBrush", sidebarHex);
    }

    private static void SetBrush(ResourceDictionary res, string key, string hex)
    {
        // ConvertFromString throws on malformed hex, and the brush already stored under that key
        // is left in place.
        var color = (Color)ColorConverter.ConvertFromString(hex);
        res[key] = new SolidColorBrush(color);
    }

    /// <summary>
    /// Loads the saved theme preset + dark mode from system settings on launch.
    /// Falls back to Indigo on error.
    /// </summary>
    public async Task LoadSavedThemeAsync()
    {
        try
        {
            var presetName = await _settingsApi.GetValueAsync("Appearance.ThemePreset");
            var darkMode = await _settingsApi.GetValueAsync("Appearance.DarkMode");
            var customAccent = await _settingsApi.GetValueAsync("Appearance.CustomAccent");
            var customAccentDark = await _settingsApi.GetValueAsync("Appearance.CustomAccentDark");

            // Saved custom accents win over the preset name. They are applied on top of the
            // current sidebar background, so a custom theme loaded at launch always keeps Indigo's
            // sidebar.
            if (!string.IsNullOrEmpty(customAccent) && !string.IsNullOrEmpty(customAccentDark))
            {
                ApplyCustomAccent(customAccent, customAccentDark);
            }
            else if (!string.IsNullOrEmpty(presetName))
            {
                // An unknown saved name, such as "Custom" with its accents missing, falls back to
                // Indigo instead of keeping the current theme.
                var preset = ThemePresets.All.FirstOrDefault(p => p.Name == presetName) ?? ThemePresets.Indigo;
                ApplyPreset(preset);
            }

            // Dark mode is applied only when the saved text parses as a bool. A missing or
            // malformed value leaves surfaces as they are.
            if (bool.TryParse(darkMode, out var dark)) SetDarkMode(dark);
        }
        catch
        {
            // Network/error — fall back to defaults silently
            ApplyPreset(ThemePresets.Indigo);
        }
    }

    public async Task SaveCurrentThemeAsync()
    {
        // The name is saved even for custom themes, so "Custom" is stored and only the accent keys
        // can restore it.
        await _settingsApi.SetValueAsync("Appearance.ThemePreset", CurrentTheme.Name);
        await _settingsApi.SetValueAsync("Appearance.DarkMode", IsDarkMode.ToString());
        // Custom accent keys are written for custom themes and cleared otherwise, so a preset
        // chosen later is restored on the next launch.
        if (CurrentTheme.Name == "Custom")
        {
            await _settingsApi.SetValueAsync("Appearance.CustomAccent", CurrentTheme.PrimaryAccentHex);
            await _settingsApi.SetValueAsync("Appearance.CustomAccentDark", CurrentTheme.PrimaryAccentDarkHex);
        }
        else
        {
            await _settingsApi.SetValueAsync("Appearance.CustomAccent", string.Empty);
            await _settingsApi.SetValueAsync("Appearance.CustomAccentDark", string.Empty);
        }
    }
}
