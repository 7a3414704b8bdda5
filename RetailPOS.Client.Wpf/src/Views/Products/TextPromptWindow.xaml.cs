/*
 * Modal single-line text prompt. Ask opens the window over the given owner, or the main window
 * when the owner is null, with the initial text preselected. It returns the trimmed entry, or null
 * when the dialog is closed any other way.
 */
using System.Windows;
using System.Windows.Input;

namespace RetailPOS.Client.Wpf.Views.Products;

public partial class TextPromptWindow : Window
{
    /// <summary>
    /// Private, so callers go through Ask, which reads Result only after a true dialog result.
    /// </summary>
    private TextPromptWindow(string title, string prompt, string initial)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = initial;
        // Focusing and selecting wait for Loaded, so typing replaces the initial text straight
        // away.
        Loaded += (_, _) =>
        {
            InputBox.Focus();
            InputBox.SelectAll();
        };
    }

    /// <summary>The entered text, or null when cancelled.</summary>
    public string? Result { get; private set; }

    public static string? Ask(Window? owner, string title, string prompt, string initial = "")
    {
        var window = new TextPromptWindow(title, prompt, initial) { Owner = owner ?? System.Windows.Application.Current.MainWindow };
        return window.ShowDialog() == true ? window.Result : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var text = InputBox.Text.Trim();
        // Blank or whitespace-only input leaves the dialog open with Result unset.
        if (text.Length == 0) return;
        Result = text;
        DialogResult = true;
    }

    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter submits through the same path as the OK button, including the blank-input check.
        if (e.Key == Key.Enter) Ok_Click(sender, e);
    }
}
