/*
 * Wraps MessageBox so each dialog's text and caption pass through MessageTranslator and use
 * right-to-left reading and alignment when the current localization is right-to-left. The shorter
 * overloads fill in an empty caption, an OK button, no icon and no default result, then delegate
 * to the five-argument form; a separate overload takes an owner window.
 */
using System.Windows;
using System.Windows.Controls;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>English-only dialogs are applied globally through MessageTranslator.</summary>
public static class AppDialog
{
    public static MessageBoxResult Show(string text) =>
        Show(text, string.Empty, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);

    public static MessageBoxResult Show(string text, string caption) =>
        Show(text, caption, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);

    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button) =>
        Show(text, caption, button, MessageBoxImage.None, MessageBoxResult.None);

    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon) =>
        Show(text, caption, button, icon, MessageBoxResult.None);

    public static MessageBoxResult Show(
        string text,
        string caption,
        MessageBoxButton button,
        MessageBoxImage icon,
        MessageBoxResult defaultResult)
    {
        // With no current LocalizationService the null-conditional yields null, which is not true,
        // so left-to-right options apply.
        var options = LocalizationService.Current?.IsRightToLeft == true
            ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign
            : MessageBoxOptions.None;

        return MessageBox.Show(
            MessageTranslator.Translate(text),
            MessageTranslator.Translate(caption),
            button,
            icon,
            defaultResult,
            options);
    }

    public static MessageBoxResult Show(
        System.Windows.Window? owner,
        string text,
        string caption,
        MessageBoxButton button,
        MessageBoxImage icon)
    {
        // Same right-to-left rule as above; the default result is fixed at None here.
        var options = LocalizationService.Current?.IsRightToLeft == true
            ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign
            : MessageBoxOptions.None;

        return MessageBox.Show(
            owner,
            MessageTranslator.Translate(text),
            MessageTranslator.Translate(caption),
            button,
            icon,
            MessageBoxResult.None,
            options);
    }
}
