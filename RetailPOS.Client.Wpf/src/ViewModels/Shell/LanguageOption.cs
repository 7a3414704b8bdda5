using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Shell;

/// <summary>
/// One entry in the language dropdown.
/// </summary>
public record LanguageOption(AppLanguage Value, string DisplayName);
