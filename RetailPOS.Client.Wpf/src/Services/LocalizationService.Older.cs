/*
 * Serves translated texts from a flat key-to-text JSON file per language under the app's
 * Resources/Localization folder, with English kept loaded as a fallback. Switching language
 * reloads the dictionary and then raises change notifications so indexer bindings and flow
 * direction refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.IO;
using System.Text.Json;
using WpfFlowDirection = System.Windows.FlowDirection;

namespace RetailPOS.Client.Wpf.Services;

public partial class LocalizationService : ObservableObject
{
    public static LocalizationService Current { get; private set; } = null!;

    [ObservableProperty]
    private AppLanguage currentLanguage = AppLanguage.English;

    public bool IsRightToLeft => CurrentLanguage is AppLanguage.Urdu or AppLanguage.Arabic;
    public WpfFlowDirection FlowDirection => IsRightToLeft ? WpfFlowDirection.RightToLeft : WpfFlowDirection.LeftToRight;

    public event EventHandler? LanguageChanged;

    private Dictionary<string, string> _current = new();
    private Dictionary<string, string> _english = new();

    public LocalizationService()
    {
        // Current tracks the most recently constructed instance.
        Current = this;
        _english = LoadDictionary(AppLanguage.English);
        _current = _english;
    }

    public string this[string key]
    {
        get
        {
            // Lookup order is the current language, then English, then the key itself; an empty
            // text counts as missing.
            if (_current.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v)) return v;
            if (_english.TryGetValue(key, out var en) && !string.IsNullOrEmpty(en)) return en;
            return key;
        }
    }

    public void SetLanguage(AppLanguage language)
    {
        // The dictionary is swapped first so handlers raised by the property setter already read
        // the new texts.
        _current = LoadDictionary(language);
        CurrentLanguage = language;
    }

    private static Dictionary<string, string> LoadDictionary(AppLanguage language)
    {
        var file = language switch
        {
            AppLanguage.Urdu => "ur.json",
            AppLanguage.Arabic => "ar.json",
            _ => "en.json"
        };
        var path = Path.Combine(AppContext.BaseDirectory, "Resources", "Localization", file);
        try
        {
            // A missing, unreadable or malformed file gives an empty dictionary, so lookups fall
            // back to English or the key.
            if (!File.Exists(path)) return new Dictionary<string, string>();
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
        }
        catch { return new Dictionary<string, string>(); }
    }

    partial void OnCurrentLanguageChanged(AppLanguage value)
    {
        // Item[] is the name WPF listens on for indexer bindings, so every this[...] binding
        // re-reads its text.
        OnPropertyChanged("Item[]");
        OnPropertyChanged(nameof(IsRightToLeft));
        OnPropertyChanged(nameof(FlowDirection));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }
}
