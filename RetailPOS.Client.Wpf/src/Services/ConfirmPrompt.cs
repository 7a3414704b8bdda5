/*
 * Shows a translated Yes/No question box that defaults to No and returns true only when the user
 * picks Yes.
 */
using System.Windows;
using MessageBox = System.Windows.MessageBox;

namespace RetailPOS.Client.Wpf.Services;

public static class ConfirmPrompt
{
    public static bool Ask(string text) =>
        MessageBox.Show(MessageTranslator.Translate(text), "ArabianPOS",
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
}
