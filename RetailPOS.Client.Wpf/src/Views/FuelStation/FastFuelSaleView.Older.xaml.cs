/*
 * Fast fuel sale view whose constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class FastFuelSaleView : UserControl
{
    public FastFuelSaleView() => InitializeComponent();
}
