/*
 * Fuel price view whose constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class FuelPriceView : UserControl
{
    public FuelPriceView() => InitializeComponent();
}
