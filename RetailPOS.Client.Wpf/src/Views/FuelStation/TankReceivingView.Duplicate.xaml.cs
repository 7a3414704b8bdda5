/*
 * Code-behind that only loads the tank receiving view's XAML markup.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class TankReceivingView : UserControl
{
    public TankReceivingView()
    {
        InitializeComponent();
    }
}
