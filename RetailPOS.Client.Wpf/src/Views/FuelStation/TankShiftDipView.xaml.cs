/*
 * Code-behind that only loads the tank shift dip view's XAML markup.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class TankShiftDipView : UserControl
{
    public TankShiftDipView()
    {
        InitializeComponent();
    }
}
