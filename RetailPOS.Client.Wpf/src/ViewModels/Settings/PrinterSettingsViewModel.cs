using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Settings;

/// <summary>
/// Drives the per-terminal physical-printer assignment screen (rule 2). Lists the printers
/// Windows knows about and lets the cashier pick, for this PC only, which one is the
/// receipt printer, which is the invoice printer, and which is the kitchen printer.
/// </summary>
public partial class PrinterSettingsViewModel : ObservableObject
{
    private readonly ILocalPrinterSettingsService _printerSettings;
    private readonly IReceiptPrinter _receiptPrinter;
    private readonly IKitchenPrinter _kitchenPrinter;
    private readonly BusinessModeContext _businessMode;
    private readonly PermissionContext _permissions;

    public ObservableCollection<string> InstalledPrinters { get; } = new();

    public PrinterSettingsViewModel(
        ILocalPrinterSettingsService printerSettings,
        IReceiptPrinter receiptPrinter,
        IKitchenPrinter kitchenPrinter,
        BusinessModeContext businessMode,
        PermissionContext permissions)
    {
        _printerSettings = printerSettings;
        _receiptPrinter = receiptPrinter;
        _kitchenPrinter = kitchenPrinter;
        _businessMode = businessMode;
        _permissions = permissions;

        // A failure to list printers must not stop the screen from opening. The list stays empty,
        // and the saved assignments below are still loaded and shown.
        try
        {
            foreach (var name in _printerSettings.GetInstalledPrinterNames())
                InstalledPrinters.Add(name);
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Could not list installed printers (is the Windows Print Spooler service running?): " + ex.Message;
            IsError = true;
        }

        // Loads what this terminal already has saved. A saved name no longer installed still
        // appears here even if it is missing from InstalledPrinters.
        var current = _printerSettings.GetAssignments();
        ReceiptPrinterName = current.ReceiptPrinterName;
        InvoicePrinterName = current.InvoicePrinterName;
        KitchenPrinterName = current.KitchenPrinterName;
        StickerPrinterName = current.StickerPrinterName;
    }

    /// <summary>Kitchen printing only applies to a Restaurant.</summary>
    public bool ShowKitchenPrinter => _businessMode.CurrentType == BusinessType.Restaurant;

    /// <summary>True when the selected receipt printer is a virtual one (Print to PDF, a
    /// fax driver, OneNote...). The UI shows a red warning -- a virtual printer can't cut
    /// a physical paper receipt, and without this warning the shop owner thinks it has
    /// printed when it actually just opened a "Save As" file dialog.</summary>
    public bool ReceiptPrinterIsVirtual => IsVirtualPrinter(ReceiptPrinterName);

    private static bool IsVirtualPrinter(string? printerName)
    {
        // An empty or unset selection counts as not virtual, so no warning shows before a printer
        // is chosen.
        if (string.IsNullOrWhiteSpace(printerName)) return false;
        // Matching is a case-insensitive substring test on the display name. A physical device
        // whose name contains "Fax" is flagged too, and a renamed virtual printer is not.
        return printerName.Contains("Print to PDF", System.StringComparison.OrdinalIgnoreCase)
            || printerName.Contains("XPS Document Writer", System.StringComparison.OrdinalIgnoreCase)
            || printerName.Contains("OneNote", System.StringComparison.OrdinalIgnoreCase)
            || printerName.Contains("Fax", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Raises change notification for ReceiptPrinterIsVirtual, which has no stored field and would
    /// otherwise never refresh in the UI when the receipt selection changes.
    /// </summary>
    partial void OnReceiptPrinterNameChanged(string? value) => OnPropertyChanged(nameof(ReceiptPrinterIsVirtual));

    [ObservableProperty] private string? receiptPrinterName;
    [ObservableProperty] private string? invoicePrinterName;
    [ObservableProperty] private string? kitchenPrinterName;
    [ObservableProperty] private string? stickerPrinterName;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isError;
    [ObservableProperty] private bool isBusy;

    [RelayCommand]
    private void Save()
    {
        // The permission check comes before any write, so a denied user leaves the stored
        // assignments unchanged.
        if (!_permissions.CanEdit(PermissionModule.Settings))
        {
            StatusMessage = "You don't have permission to change printer settings.";
            IsError = true;
            return;
        }
        try
        {
            // Every save writes all four names together. A null name stays null, so clearing a
            // combo box clears that assignment.
            _printerSettings.SaveAssignments(new PrinterAssignments(
                ReceiptPrinterName, InvoicePrinterName, KitchenPrinterName, StickerPrinterName, 0, 0));
            StatusMessage = "Saved - these printers are now used by this terminal only.";
            IsError = false;
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Could not save printer settings: " + ex.Message;
            IsError = true;
        }
    }

    /// <summary>Prints a small dummy receipt to the selected receipt printer (rule 2 test
    /// print). Saves the current (unsaved) selection first so the test uses what the user
    /// just picked without needing to click Save separately.</summary>
    [RelayCommand]
    private async Task TestReceiptPrinterAsync()
    {
        // Stops before saving or printing, so an empty selection never overwrites stored settings
        // here.
        if (string.IsNullOrWhiteSpace(ReceiptPrinterName))
        {
            StatusMessage = "Select a receipt printer first.";
            IsError = true;
            return;
        }

        // IsBusy is reset in finally, so a failed print cannot leave the screen stuck busy.
        IsBusy = true;
        try
        {
            // Persists the on-screen selection before printing so the test uses the printer just
            // picked. The side effect is that a test print saves all four assignments, and like
            // Save it checks edit permission first; without it the stored printer is tested.
            if (_permissions.CanEdit(PermissionModule.Settings))
                _printerSettings.SaveAssignments(new PrinterAssignments(
                    ReceiptPrinterName, InvoicePrinterName, KitchenPrinterName, StickerPrinterName, 0, 0));
            // Fixed sample whose totals add up: 1 x 100 = 100 subtotal, with no discount or tax
            // giving 100 net, and 100 paid cash giving 0 change.
            var sample = new ReceiptData(
                "TEST-0001", System.DateTime.Now, "Test Customer",
                new[] { new ReceiptLine("Sample Item", 1m, 100m, 100m) },
                SubTotal: 100m, Discount: 0m, Tax: 0m, NetTotal: 100m,
                AmountPaid: 100m, Change: 0m, PaymentMode: "Cash");
            await _receiptPrinter.PrintReceiptAsync(sample);
            StatusMessage = $"Test receipt sent to {ReceiptPrinterName}.";
            IsError = false;
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Test print failed: " + ex.Message;
            IsError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task TestKitchenPrinterAsync()
    {
        if (string.IsNullOrWhiteSpace(KitchenPrinterName))
        {
            StatusMessage = "Select a kitchen printer first.";
            IsError = true;
            return;
        }

        IsBusy = true;
        try
        {
            // Saves the current selection first, as the receipt test does, so the ticket goes to
            // the kitchen printer just chosen. All four assignments are written, not only the
            // kitchen one, and only with edit permission, as in Save.
            if (_permissions.CanEdit(PermissionModule.Settings))
                _printerSettings.SaveAssignments(new PrinterAssignments(
                    ReceiptPrinterName, InvoicePrinterName, KitchenPrinterName, StickerPrinterName, 0, 0));
            await _kitchenPrinter.PrintKotAsync("TEST TABLE",
                new[] { new KotLine("Sample Dish", 1m, "No onions - test print") });
            StatusMessage = $"Test kitchen ticket sent to {KitchenPrinterName}.";
            IsError = false;
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Test print failed: " + ex.Message;
            IsError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
