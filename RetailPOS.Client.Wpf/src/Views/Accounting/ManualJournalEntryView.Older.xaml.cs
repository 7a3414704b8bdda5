/*
 * Code-behind whose constructor only builds the manual journal entry control from XAML.
 */
namespace RetailPOS.Client.Wpf.Views.Accounting;

public partial class ManualJournalEntryView : System.Windows.Controls.UserControl
{
    public ManualJournalEntryView()
    {
        InitializeComponent();
    }
}
