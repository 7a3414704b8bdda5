using System.Windows.Controls;
using System.Windows.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Wpf.ViewModels.Sales;

namespace RetailPOS.Client.Wpf.Views.Sales;

/// <summary>
/// The simple sales screen inside <see cref="SalesInvoiceView"/>: the scan line, the products grid,
/// the cart and the pay buttons, bound to the same <see cref="SalesInvoiceViewModel"/>.
/// </summary>
public partial class SimpleSalesPanel : UserControl
{
    public SimpleSalesPanel()
    {
        InitializeComponent();
    }

    /// <summary>Puts the caret back on the scan line after a function key has run its command.</summary>
    public void FocusScanBox()
    {
        ScanBox.Focus();
        ScanBox.SelectAll();
    }

    private async void ProductList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBox { SelectedItem: ProductListItemDto product }) return;
        if (DataContext is not SalesInvoiceViewModel vm) return;
        await vm.SelectGridProductCommand.ExecuteAsync(product);
        FocusScanBox();
    }
}
