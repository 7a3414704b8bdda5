/*
 * Code-behind with no logic beyond loading the XAML layout on construction.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelDistribution;

public partial class TankerManagementView : UserControl
{
    public TankerManagementView() => InitializeComponent();
}
