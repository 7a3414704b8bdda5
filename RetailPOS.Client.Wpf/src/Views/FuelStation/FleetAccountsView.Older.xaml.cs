using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

/// <summary>Fleet Accounts workspace — tank debt summary, customer deposits, and item accounts.</summary>
public partial class FleetAccountsView : UserControl
{
    /// <summary>
    /// Constructor only; all three areas are bound in XAML.
    /// </summary>
    public FleetAccountsView() => InitializeComponent();
}
