/*
 * Code-behind that only loads the XAML-defined low-stock view content.
 */
namespace RetailPOS.Client.Wpf.Views.Stock;

public partial class LowStockView
{
    public LowStockView() => InitializeComponent();
}
