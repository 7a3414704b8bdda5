/*
 * Code-behind whose constructor only builds the ZATCA settings control from its XAML.
 */
namespace RetailPOS.Client.Wpf.Views.Administration;

public partial class ZatcaSettingsView : System.Windows.Controls.UserControl
{
    public ZatcaSettingsView()
    {
        InitializeComponent();
    }
}
