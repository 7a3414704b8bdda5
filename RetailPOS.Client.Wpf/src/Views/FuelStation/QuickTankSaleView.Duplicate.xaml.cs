/*
 * Code-behind that only loads the quick tank sale view's XAML markup.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class QuickTankSaleView : UserControl
{
    public QuickTankSaleView()
    {
        InitializeComponent();
    }
}
