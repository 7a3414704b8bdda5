using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

/// <summary>
/// One option on the Item History page's filter row. The
/// <see cref="Key"/> identifies the history kind; <see cref="Label"/> is
/// the translated display name.
/// </summary>
/// <param name="Key">Stable English identifier (e.g. <c>Transfer</c>).</param>
public sealed record HistoryKindOption(string Key)
{
    /// <summary>
    /// Translated display text — resolved via the static
    /// <see cref="MessageTranslator"/> so the view can bind directly.
    /// </summary>
    public string Label => MessageTranslator.Translate(Key);
}
