namespace RetailPOS.Client.Wpf.Views.Stock;

public partial class StockTransferView
{
    /// <summary>
    /// Code-behind only loads the XAML; warehouses, lines and the save come from the bound view
    /// model.
    /// </summary>
    public StockTransferView() => InitializeComponent();
}
