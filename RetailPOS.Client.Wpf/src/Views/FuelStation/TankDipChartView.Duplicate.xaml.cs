/*
 * Code-behind that only loads the tank dip chart view's XAML markup.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class TankDipChartView : UserControl
{
    public TankDipChartView()
    {
        InitializeComponent();
    }
}
