namespace RetailPOS.Client.Wpf.Views.Stock;

public partial class StockCountView
{
    /// <summary>
    /// Code-behind only loads the XAML; the count sheet and its commands come from the bound view
    /// model.
    /// </summary>
    public StockCountView() => InitializeComponent();
}
