/*
 * Keeps keyboard focus on the scan box and runs the view model's scan command when Enter is
 * pressed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetailPOS.Client.Wpf.ViewModels.Stock;

namespace RetailPOS.Client.Wpf.Views.Stock;

public partial class StockAdjustmentView
{
    public StockAdjustmentView()
    {
        InitializeComponent();
        Loaded += (_, _) => ScanBox.Focus();
    }

    private async void ScanBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Every other key passes through unhandled.
        if (e.Key != Key.Enter) return;
        if (DataContext is not StockAdjustmentViewModel vm) return;

        await vm.ScanOrSearchCommand.ExecuteAsync(null);
        // Refocus after the await, so the next scan lands in the box.
        ScanBox.Focus();
    }
}
