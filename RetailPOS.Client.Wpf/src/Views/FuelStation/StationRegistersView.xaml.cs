/*
 * Code-behind whose constructor only builds the station registers view from XAML.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class StationRegistersView : UserControl
{
    public StationRegistersView()
    {
        InitializeComponent();
    }
}
