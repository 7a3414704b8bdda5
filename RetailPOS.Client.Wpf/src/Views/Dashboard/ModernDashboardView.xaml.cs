/*
 * Code-behind for the dashboard user control that only loads its XAML layout.
 */
namespace RetailPOS.Client.Wpf.Views.Dashboard;

public partial class ModernDashboardView : System.Windows.Controls.UserControl
{
    public ModernDashboardView()
    {
        InitializeComponent();
    }
}
