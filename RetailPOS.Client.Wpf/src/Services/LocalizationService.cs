/*
 * Loads per-language key/string tables from JSON files beside the app, adds an optional brand
 * overlay and product-name substitution, and serves strings through an indexer that falls back to
 * English, then to the key. SetLanguage swaps the active table, and the generated change hook then
 * raises notices for the indexer and layout direction so bindings refresh. WordsIn builds
 * standalone tables without touching the live instance.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System;

namespace RetailPOS.Client.Wpf.Services;

public partial class LocalizationService : ObservableObject
{
    /// <summary>
    /// Set by the constructor, so the most recently built instance wins, and it stays null until
    /// one is built.
    /// </summary>
    public static LocalizationService Current { get; private set; } = null!;

    [ObservableProperty]
    private AppLanguage currentLanguage;

    public bool IsRightToLeft => CurrentLanguage is AppLanguage.Urdu or AppLanguage.Arabic;

    public FlowDirection FlowDirection => IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public event EventHandler? LanguageChanged;

    /// <summary>
    /// _current starts as the very same table as _english and is replaced, never edited, on each
    /// language switch.
    /// </summary>
    private Dictionary<string, string> _current = new();
    private Dictionary<string, string> _english = new();

    public LocalizationService()
    {
        Current = this;
        _english = LoadDictionary(AppLanguage.English);
        _current = _english;
    }

    public string this[string key]
    {
        get
        {
            // An empty string counts as untranslated, so lookup falls through to English and then
            // to the key itself.
            if (_current.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value))
                return value;

            if (_english.TryGetValue(key, out var fallback) && !string.IsNullOrEmpty(fallback))
                return fallback;

            return key;
        }
    }

    public void SetLanguage(AppLanguage language)
    {
        // If this build doesn't offer Urdu, fall back to its first UI language.
        if (language == AppLanguage.Urdu && !RetailPOS.Domain.Branding.AppBrand.UiLanguages.Contains("Urdu"))
            language = Enum.Parse<AppLanguage>(RetailPOS.Domain.Branding.AppBrand.UiLanguages[0]);

        // The table is loaded before CurrentLanguage is set, so the change notices already see the
        // new strings; choosing the current language again reloads the files but raises no
        // notices.
        _current = LoadDictionary(language);
        CurrentLanguage = language;
    }

    partial void OnCurrentLanguageChanged(AppLanguage value)
    {
        // "Item[]" tells WPF that every indexer value may have changed.
        OnPropertyChanged("Item[]");
        OnPropertyChanged(nameof(IsRightToLeft));
        OnPropertyChanged(nameof(FlowDirection));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A key/string table for a language, limited to keys starting with any of
    /// <paramref name="prefixes"/> (an empty list takes every key).
    /// <para>
    /// The key set is always the English dictionary's; a language whose own file
    /// doesn't translate a key keeps its English string.
    /// </para>
    /// </summary>
    public static IReadOnlyDictionary<string, string> WordsIn(AppLanguage language, params string[] prefixes)
    {
        bool Selected(string key) => prefixes.Length == 0 || prefixes.Any(p => key.StartsWith(p, StringComparison.Ordinal));

        var words = LoadDictionary(AppLanguage.English)
            .Where(kv => Selected(kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value);

        if (language != AppLanguage.English)
        {
            foreach (var (key, value) in LoadDictionary(language))
            {
                // Empty translations are skipped so the English string stays, while keys found
                // only in the translated file are added too.
                if (Selected(key) && !string.IsNullOrEmpty(value))
                    words[key] = value;
            }
        }

        return words;
    }

    private static Dictionary<string, string> LoadDictionary(AppLanguage language)
    {
        var fileName = language switch
        {
            AppLanguage.Urdu => "ur.json",
            AppLanguage.Arabic => "ar.json",
            _ => "en.json"
        };

        var baseDict = ReadFile(fileName);

        // Arabian brand: overlay arabian.<file> over the base strings
        // (not for Urdu).
        if (RetailPOS.Domain.Branding.AppBrand.IsArabian && language != AppLanguage.Urdu)
        {
            // Overlay entries replace base entries of the same key, so a brand file needs only the
            // keys it changes.
            foreach (var kv in ReadFile($"arabian.{fileName}"))
                baseDict[kv.Key] = kv.Value;
        }

        // Replace the "[App]" token with the product name in this language.
        var appName = RetailPOS.Domain.Branding.AppBrand.ProductNameIn(language switch
        {
            AppLanguage.Urdu => "ur",
            AppLanguage.Arabic => "ar",
            _ => "en",
        });

        // Keys are copied to a list first because the loop writes back into the dictionary it is
        // querying.
        foreach (var key in baseDict.Where(kv => kv.Value.Contains("[App]", StringComparison.Ordinal)).Select(kv => kv.Key).ToList())
            baseDict[key] = baseDict[key].Replace("[App]", appName, StringComparison.Ordinal);

        return baseDict;
    }

    private static Dictionary<string, string> ReadFile(string fileName)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Resources", "Localization", fileName);
        try
        {
            // A missing file, like unreadable or invalid JSON below, gives an empty table, so
            // lookups then fall back to the key.
            if (!File.Exists(path))
                return new();

            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
        }
        catch
        {
            return new();
        }
    }
}
