/*
 * Keeps the purchase order page ready for scanning: the scan box gets focus on load, and Enter
 * there runs the view model's scan-or-search command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetailPOS.Client.Wpf.ViewModels.Purchase;

namespace RetailPOS.Client.Wpf.Views.Purchase;

public partial class PurchaseOrderView : UserControl
{
    public PurchaseOrderView()
    {
        InitializeComponent();
        Loaded += (_, _) => ScanBox.Focus();
    }

    private async void ScanBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not PurchaseOrderViewModel vm) return;
        await vm.ScanOrSearchCommand.ExecuteAsync(null);
        // Refocus after the awaited command so the next scan lands here.
        ScanBox.Focus();
    }
}
