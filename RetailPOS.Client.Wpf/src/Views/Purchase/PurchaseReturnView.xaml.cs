/*
 * Drives keyboard flow for purchase return lookup: Enter or the search button runs the view
 * model's search, Down moves into the invoice grid, and Enter or double-click there opens the
 * selected invoice.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Wpf.ViewModels.Purchase;

namespace RetailPOS.Client.Wpf.Views.Purchase;

public partial class PurchaseReturnView : UserControl
{
    public PurchaseReturnView()
    {
        InitializeComponent();
        Loaded += (_, _) => LookupBox.Focus();
    }

    private async void LookupBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not PurchaseReturnViewModel vm) return;

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await vm.SearchEnterAsync();
            return;
        }

        if (e.Key == Key.Down && InvoiceGrid.Items.Count > 0)
        {
            e.Handled = true;
            InvoiceGrid.Focus();
            // SelectedIndex is -1 with no selection, so Math.Max turns that into row 0 and the
            // first invoice becomes current.
            InvoiceGrid.SelectedIndex = Math.Max(InvoiceGrid.SelectedIndex, 0);
            // ContainerFromIndex returns null for a row not yet generated; then only the grid
            // itself holds focus.
            if (InvoiceGrid.ItemContainerGenerator.ContainerFromIndex(InvoiceGrid.SelectedIndex) is DataGridRow row)
                row.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is PurchaseReturnViewModel vm)
            await vm.SearchEnterAsync();
    }

    private async void InvoiceGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is PurchaseReturnViewModel vm && InvoiceGrid.SelectedItem != null)
            await vm.OpenInvoiceCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Handled in the preview phase so Enter opens the invoice before the grid's own Enter handling
    /// moves the selection down a row.
    /// </summary>
    private async void InvoiceGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not PurchaseReturnViewModel vm) return;
        e.Handled = true;
        await vm.OpenInvoiceCommand.ExecuteAsync(null);
    }
}
