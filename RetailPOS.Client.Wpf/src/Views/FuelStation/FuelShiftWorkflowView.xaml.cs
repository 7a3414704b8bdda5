/*
 * Prints the shift report element, sending it straight to the configured invoice printer when one
 * is set and otherwise letting the user pick a printer.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class FuelShiftWorkflowView : UserControl
{
    public FuelShiftWorkflowView() { InitializeComponent(); }

    private void OnPrintClicked(object sender, RoutedEventArgs e)
    {
        // Invoice printer rule: dedicated printer when configured.
        var assignments = App.Services.GetRequiredService<ILocalPrinterSettingsService>().GetAssignments();
        var dialog = new PrintDialog();

        // With a printer name configured, no dialog is shown at all; the user is asked only if
        // that queue cannot be opened.
        if (!string.IsNullOrWhiteSpace(assignments.InvoicePrinterName))
        {
            try
            {
                var server = new LocalPrintServer();
                dialog.PrintQueue = server.GetPrintQueue(assignments.InvoicePrinterName);
            }
            catch
            {
                // Any failure opening the named queue falls back to the dialog, and cancelling it
                // aborts printing.
                if (dialog.ShowDialog() != true) return;
            }
        }
        else if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The printable area reflects the chosen queue, whether it was set in code or picked in
        // the dialog.
        var size = new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        // Measure and Arrange lay the report out at page size so PrintVisual renders that layout
        // rather than the on-screen one.
        ShiftReportDocument.Measure(size);
        ShiftReportDocument.Arrange(new Rect(new Point(0, 0), size));
        dialog.PrintVisual(ShiftReportDocument, "Fuel Shift Report");
    }
}
