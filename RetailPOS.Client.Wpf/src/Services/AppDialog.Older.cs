using System.Windows;
using RetailPOS.WpfUI.Localization;
using MessageBox = System.Windows.MessageBox;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Drop-in for <see cref="MessageBox.Show(string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult)"/>
/// that translates the prompt for the running language at the one point every message passes through - so
/// already-saved English text (confirm/warn/info) reads in the user's language without an entry per call site.
/// In a right-to-left language the prompt also flips to right-to-left reading and right alignment.
/// LocalizationService is consulted per call (not captured), so a language chosen later is still honoured.
/// </summary>
public static class AppDialog
{
    public static MessageBoxResult Show(string text) => Show(text, string.Empty);

    public static MessageBoxResult Show(string text, string caption)
        => Show(text, caption, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);

    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button)
        => Show(text, caption, button, MessageBoxImage.None, MessageBoxResult.None);

    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        => Show(text, caption, button, icon, MessageBoxResult.None);

    /// <summary>
    /// Every overload ends here or in the owner overload, so translation and right-to-left handling
    /// happen once for all callers.
    /// </summary>
    public static MessageBoxResult Show(
        string text,
        string caption,
        MessageBoxButton button,
        MessageBoxImage icon,
        MessageBoxResult defaultResult)
    {
        // Read on each call, so a language switched at runtime affects the next dialog; with no
        // current service the layout stays left-to-right.
        var options = LocalizationService.Current?.IsRightToLeft == true
            ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign
            : MessageBoxOptions.None;
        // Caption is translated too, including the empty caption passed by the shorter overloads.
        return MessageBox.Show(
            MessageTranslator.Translate(text),
            MessageTranslator.Translate(caption),
            button, icon, defaultResult, options);
    }

    /// <summary>
    /// Owner variant keeps the same right-to-left rule but always uses MessageBoxResult.None as the
    /// default.
    /// </summary>
    public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon)
    {
        var options = LocalizationService.Current?.IsRightToLeft == true
            ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign
            : MessageBoxOptions.None;
        return MessageBox.Show(owner, MessageTranslator.Translate(text), MessageTranslator.Translate(caption), button, icon, MessageBoxResult.None, options);
    }
}
