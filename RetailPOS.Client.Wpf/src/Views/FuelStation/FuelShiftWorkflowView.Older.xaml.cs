/*
 * Prints the shift report visual from the XAML to the invoice printer set in local printer
 * settings. When no printer is set, it asks through the print dialog instead. The settings service
 * is fetched from the app's service provider on every click.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class FuelShiftWorkflowView : UserControl
{
    public FuelShiftWorkflowView() => InitializeComponent();

    /// <summary>Prints the rendered shift report on the configured invoice printer, or asks for a printer through the print dialog.</summary>
    private void OnPrintClicked(object sender, RoutedEventArgs e)
    {
        string? configuredPrinter = App.Services.GetRequiredService<ILocalPrinterSettingsService>().GetAssignments().InvoicePrinterName;

        var dialog = new PrintDialog();
        if (!string.IsNullOrWhiteSpace(configuredPrinter))
        {
            try
            {
                var server = new System.Printing.LocalPrintServer();
                dialog.PrintQueue = server.GetPrintQueue(configuredPrinter);
            }
            catch
            {
                // If the named queue can't be opened, the user picks a printer in the dialog, and
                // cancelling ends the click without printing.
                if (dialog.ShowDialog() != true) return;
            }
        }
        else if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Measuring and arranging to the chosen queue's printable area lays the report out for the
        // page instead of the screen.
        var size = new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        ShiftReportDocument.Measure(size);
        ShiftReportDocument.Arrange(new Rect(new Point(0, 0), size));
        dialog.PrintVisual(ShiftReportDocument, "Fuel Shift Report");
    }
}
