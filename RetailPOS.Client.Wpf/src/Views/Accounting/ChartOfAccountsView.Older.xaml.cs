/*
 * Code-behind whose constructor only builds the chart of accounts control from its XAML.
 */
namespace RetailPOS.Client.Wpf.Views.Accounting;

public partial class ChartOfAccountsView : System.Windows.Controls.UserControl
{
    public ChartOfAccountsView()
    {
        InitializeComponent();
    }
}
