/*
 * Ties the invoice studio view model's Resume and Pause to the view being loaded and unloaded. It
 * also opens a design in the editor when one is picked from the designs list. Both handlers do
 * nothing if the DataContext is not an InvoiceStudioViewModel.
 */
namespace RetailPOS.Client.Wpf.Views.Settings;

using System.Windows.Controls;
using RetailPOS.Client.Wpf.ViewModels.Settings;

public partial class InvoiceStudioView : UserControl
{
    public InvoiceStudioView()
    {
        this.InitializeComponent();

        this.Loaded += (_, _) => (this.DataContext as InvoiceStudioViewModel)?.Resume();
        this.Unloaded += (_, _) => (this.DataContext as InvoiceStudioViewModel)?.Pause();
    }

    /// <summary>
    /// Selecting a design row in the picker immediately opens it in the editor.
    /// </summary>
    private void DesignsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a single newly added item counts, so clearing the selection leaves AddedItems empty
        // and opens nothing.
        if (this.DataContext is InvoiceStudioViewModel viewModel &&
            e.AddedItems.Count == 1 &&
            e.AddedItems[0] is RetailPOS.Application.DTOs.PrintDesignSummaryDto design)
        {
            viewModel.OpenDesignCommand.Execute(design);
        }
    }
}
