/*
 * Code-behind whose constructor only builds the quick tank sale view from XAML.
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
