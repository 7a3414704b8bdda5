namespace RetailPOS.Client.Wpf.Views.Stock;

public partial class BreakPackView
{
    /// <summary>
    /// Code-behind only loads the XAML; the product, units and the break come from the bound view
    /// model.
    /// </summary>
    public BreakPackView() => InitializeComponent();
}
