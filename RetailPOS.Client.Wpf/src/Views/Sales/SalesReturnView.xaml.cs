/*
 * Code-behind for the sales return view that drives invoice lookup from the keyboard. Enter in the
 * lookup box, or the search button, runs the search. Down moves into the invoice grid, and Enter
 * or a double-click in the grid opens an invoice. The lookup box takes focus once the view has
 * loaded.
 */
using System.Windows.Controls;
using System.Windows.Input;
using RetailPOS.Client.Wpf.ViewModels.Sales;

namespace RetailPOS.Client.Wpf.Views.Sales;

public partial class SalesReturnView : UserControl
{
    public SalesReturnView()
    {
        InitializeComponent();
        Loaded += (_, _) => LookupBox.Focus();
    }

    private async void LookupBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not SalesReturnViewModel vm)
            return;
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await vm.SearchEnterAsync();
        }
        else if (e.Key == Key.Down && InvoiceGrid.Items.Count > 0)
        {
            e.Handled = true;
            InvoiceGrid.Focus();
            // A SelectedIndex of -1 (no row selected) becomes 0, so the first row is chosen. Focus
            // then moves onward from that row's container. If the container is not generated, the
            // cast gives null and only the grid keeps focus.
            InvoiceGrid.SelectedIndex = Math.Max(InvoiceGrid.SelectedIndex, 0);
            (InvoiceGrid.ItemContainerGenerator.ContainerFromIndex(InvoiceGrid.SelectedIndex) as DataGridRow)?
                .MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }
    }

    private async void SearchButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is SalesReturnViewModel vm)
            await vm.SearchEnterAsync();
    }

    private async void InvoiceGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click opens nothing while no invoice row is selected.
        if (DataContext is SalesReturnViewModel vm && InvoiceGrid.SelectedItem is not null)
            await vm.OpenInvoiceCommand.ExecuteAsync(null);
    }

    private async void InvoiceGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not SalesReturnViewModel vm)
            return;
        // Enter is marked handled before the await, so the grid's own Enter handling does not also
        // run.
        e.Handled = true;
        await vm.OpenInvoiceCommand.ExecuteAsync(null);
    }
}
