// Stand-in for the Windows PDF/OCR WinRT APIs: Windows.Globalization.Language, a BCP-47 tag.
namespace Windows.Globalization;

public sealed class Language(string languageTag)
{
    public string LanguageTag { get; } = languageTag;
}
