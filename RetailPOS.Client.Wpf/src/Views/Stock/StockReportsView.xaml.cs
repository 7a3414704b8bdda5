namespace RetailPOS.Client.Wpf.Views.Stock;

public partial class StockReportsView
{
    /// <summary>
    /// Code-behind only loads the XAML; the report choice, dates and lists come from the bound view
    /// model.
    /// </summary>
    public StockReportsView() => InitializeComponent();
}
