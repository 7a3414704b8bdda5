/*
 * Code-behind for the restaurant order view that passes input to RestaurantOrderViewModel
 * commands. Enter in the scan box runs the scan-or-search command, and a click on a product card
 * runs the grid-selection command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Wpf.ViewModels.Restaurant;

namespace RetailPOS.Client.Wpf.Views.Restaurant;

public partial class RestaurantOrderView : UserControl
{
    public RestaurantOrderView()
    {
        InitializeComponent();
        // The scan box takes focus as soon as the view loads.
        Loaded += (_, _) => ScanBox.Focus();
    }

    private async void ScanBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        if (DataContext is not RestaurantOrderViewModel vm)
            return;
        await vm.ScanOrSearchCommand.ExecuteAsync(null);
        // Focus goes back to the scan box after the command finishes, so the next scan can be
        // typed straight away.
        ScanBox.Focus();
    }

    private async void GridProductCard_Click(object sender, MouseButtonEventArgs e)
    {
        // Each product card carries its ProductListItemDto in Tag, and a click on an element
        // without one is ignored.
        if (sender is not FrameworkElement element || element.Tag is not ProductListItemDto product)
            return;
        if (DataContext is not RestaurantOrderViewModel vm)
            return;
        await vm.SelectGridProductCommand.ExecuteAsync(product);
    }
}
