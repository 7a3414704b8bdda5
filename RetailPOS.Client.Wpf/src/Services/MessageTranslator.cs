namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Translates English text written in code (dialogs, status lines) into the running language:
/// the text is looked up among the English strings of the localization files and replaced by
/// the same key's string in the current language. Text with no such entry, and any text while
/// the language is English, is returned unchanged.
/// </summary>
public static class MessageTranslator
{
    private static readonly object Gate = new();
    private static AppLanguage? _cachedLanguage;
    private static Dictionary<string, string> _byEnglish = new(StringComparer.Ordinal);

    public static string Translate(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        var loc = LocalizationService.Current;
        if (loc is null || loc.CurrentLanguage == AppLanguage.English) return text;

        var table = TableFor(loc.CurrentLanguage);
        return table.TryGetValue(text, out var translated) ? translated : text;
    }

    private static Dictionary<string, string> TableFor(AppLanguage language)
    {
        lock (Gate)
        {
            if (_cachedLanguage == language) return _byEnglish;

            var english = LocalizationService.WordsIn(AppLanguage.English);
            var target = LocalizationService.WordsIn(language);
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (key, en) in english)
            {
                // The first key holding an English text wins when several keys share it.
                if (string.IsNullOrEmpty(en) || map.ContainsKey(en)) continue;
                if (target.TryGetValue(key, out var t) && !string.IsNullOrEmpty(t) && t != en)
                    map[en] = t;
            }

            _byEnglish = map;
            _cachedLanguage = language;
            return map;
        }
    }
}
