using System.Windows;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Views.Sales;

// Code-behind for ReasonPromptWindow.xaml.
// ------------------------------------------------------
// Asks for a free-text reason of at least three characters.
// The window itself doesn't know (or care) what action the
// reason is for; the caller decides what to do with it.
public partial class ReasonPromptWindow : Window
{
    /// <summary>The trimmed reason text. Only valid after the user confirmed (not cancelled).</summary>
    public string Reason => ReasonBox.Text.Trim();

    /// <summary>
    /// The title, prompt and button text come from the caller, so the same window serves any action
    /// that needs a reason.
    /// </summary>
    public ReasonPromptWindow(string title, string message, string okText)
    {
        InitializeComponent();
        var loc = LocalizationService.Current;
        // Without a localization service the window keeps its default flow direction.
        if (loc != null)
            FlowDirection = loc.FlowDirection;
        Title = title;
        MessageText.Text = message;
        OkButton.Content = okText;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The check runs on the trimmed text, so "  ab  " is refused while "abc" is accepted.
        if (Reason.Length < 3)
        {
            ErrorText.Visibility = Visibility.Visible;
            ReasonBox.Focus();
            return;
        }
        // Setting DialogResult closes the window; cancelling leaves it false, and Reason should
        // then be ignored.
        DialogResult = true;
    }
}
