/*
 * Applies a preset, a custom accent hex pair or dark mode, exposes the current preset and mode,
 * and saves or loads these preferences asynchronously.
 */
using System.Threading.Tasks;

namespace RetailPOS.Client.Wpf.Services
{
    public interface IThemeService
    {
        ThemePreset CurrentTheme { get; }
        bool IsDarkMode { get; }

        void ApplyPreset(ThemePreset preset);
        void ApplyCustomAccent(string primaryAccentHex, string primaryAccentDarkHex);
        void SetDarkMode(bool enabled);

        // Persist preferences and reload on startup
        Task LoadSavedThemeAsync();
        Task SaveCurrentThemeAsync();
    }
}
