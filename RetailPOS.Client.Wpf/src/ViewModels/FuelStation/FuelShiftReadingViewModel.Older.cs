using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows;
using BubbleSheetStudio.Models;
using BubbleSheetStudio.Rendering;
using BubbleSheetStudio.Scanning;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Nozzle readings for the cashier's open shift: set a closing reading, link a
/// credit vehicle on a per nozzle basis, then settle the shift into sales.
/// Recording readings needs the Shift permission; settling needs the Sales permission.
/// </summary>
public partial class FuelShiftReadingViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly IShiftApiClient _shiftApi;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly IReceiptPrinter _receiptPrinter;
    private readonly IAutomationApiClient _automationApi;
    private readonly LocalizationService _loc;
    private bool _skipReadingSanityChecks;
    private readonly FuelWorkflowModeContext _mode;

    public bool BubbleSheetsEnabled => _mode.BubbleSheetsEnabled;

    public ObservableCollection<CreditVehicleDto> CreditVehicleOptions { get; } = [];
    public ObservableCollection<NozzleReadingRowViewModel> Readings { get; } = [];

    public FuelShiftReadingViewModel(
        IFuelStationApiClient fuelApi, IShiftApiClient shiftApi, UserSessionService session,
        PermissionContext permissions, IReceiptPrinter receiptPrinter, IAutomationApiClient automationApi,
        LocalizationService loc, FuelWorkflowModeContext mode)
    {
        _fuelApi = fuelApi;
        _shiftApi = shiftApi;
        _session = session;
        _permissions = permissions;
        _receiptPrinter = receiptPrinter;
        _automationApi = automationApi;
        _loc = loc;
        _mode = mode;

        // Weak subscriptions let this view model be collected even though the mode and language
        // services outlive it.
        WeakEvents.FuelMode(_mode, this, static vm => vm.OnPropertyChanged(nameof(BubbleSheetsEnabled)));
        WeakEvents.Language(_loc, this, static vm => vm.OnPropertyChanged(nameof(TotalLitersSoldText)));

        CashPaymentModeOptions = new ObservableCollection<string> { "Cash", "Card", "Bank", "Wallet" };
        SelectedCashPaymentMode = "Cash";

        // The load runs without being awaited, so the constructor returns before any data arrives.
        // LoadAsync catches its own errors and shows them in StatusMessage.
        _ = InitializeAsync();
    }

    private Task InitializeAsync() => LoadAsync();

    public ObservableCollection<string> CashPaymentModeOptions { get; }

    public bool HasSettleResults => LastSettleGroups.Count > 0;

    /// <summary>
    /// Rows with a change that hasn't been saved yet, as "pump / nozzle". Bound to a
    /// banner on the page so a cashier sees which readings still need saving before
    /// pressing Settle.
    /// </summary>
    public IReadOnlyList<string> UnsavedReadings =>
        Readings.Where(r => r.HasUnsavedChange).Select(r => r.PumpName + " / " + r.NozzleNumber).ToList();

    public ObservableCollection<FuelShiftSettleGroupResultDto> LastSettleGroups { get; } = [];
    [ObservableProperty] private string selectedCashPaymentMode = null!;
    [ObservableProperty] private bool noOpenShift;
    [ObservableProperty] private int? shiftSessionId;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    /// <summary>
    /// Reacts to any property change on a loaded row so the shift totals below
    /// always match what's actually entered.
    /// </summary>
    private void Row_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(TotalLitersSold));
        OnPropertyChanged(nameof(TotalSaleAmount));
        OnPropertyChanged(nameof(TotalLitersSoldText));
        OnPropertyChanged(nameof(UnsavedReadings));
    }

    /// <summary>Total liters dispensed across all loaded nozzles this shift.</summary>
    public decimal TotalLitersSold => Readings.Sum(r => r.LitersSold);

    /// <summary>Grand total sale value across all loaded nozzles this shift.</summary>
    public decimal TotalSaleAmount => Readings.Sum(r => r.SaleAmount);

    public string TotalLitersSoldText => string.Format(_loc["FuelShiftReading.TotalLitersText"], TotalLitersSold);

    private async Task LoadCreditVehiclesAsync()
    {
        var vehicles = await _fuelApi.GetCreditVehiclesAsync();
        CreditVehicleOptions.Clear();
        foreach (var v in vehicles)
        {
            CreditVehicleOptions.Add(v);
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // Decides whether the unusually-high-reading confirmation is skipped on save.
            var automationSettings = await _automationApi.GetSettingsAsync();
            _skipReadingSanityChecks = automationSettings.SkipNozzleReadingSanityChecks;

            // Credit vehicles have to be loaded before the rows are built, because each row looks
            // up its linked vehicle in CreditVehicleOptions.
            await LoadCreditVehiclesAsync();

            var shiftId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            if (shiftId is null)
            {
                // The readings are left as they were, so rows from an earlier load can still be
                // shown while NoOpenShift is set.
                NoOpenShift = true;
                return;
            }

            NoOpenShift = false;
            ShiftSessionId = shiftId;

            // The shift is started before its readings are read. Warnings from starting it are
            // shown but don't stop the load.
            var warnings = await _fuelApi.StartFuelShiftAsync(shiftId.Value);
            if (warnings.Count > 0)
            {
                StatusMessage = string.Join(" ", warnings);
            }

            var readings = await _fuelApi.GetFuelShiftReadingsAsync(shiftId.Value);

            Readings.Clear();
            foreach (var r in readings)
            {
                var row = new NozzleReadingRowViewModel
                {
                    Id = r.Id,
                    NozzleNumber = r.NozzleNumber,
                    PumpName = r.PumpName,
                    ProductName = r.ProductName,
                    OpeningReading = r.OpeningReading,
                    UnitPriceAtReading = r.UnitPriceAtReading,
                    IsSettled = r.SalesInvoiceId.HasValue,
                    ClosingReading = r.ClosingReading,
                    MeterRolloverAt = r.MeterRolloverAt,
                    SelectedCreditVehicle = r.CreditVehicleId.HasValue
                        ? CreditVehicleOptions.FirstOrDefault(v => v.Id == r.CreditVehicleId.Value)
                        : null,
                };
                // A freshly loaded row matches the server, so it starts with no unsaved change.
                // The handler is attached after that, so filling in the row doesn't touch the
                // totals until the explicit refresh below.
                row.MarkSaved();
                row.PropertyChanged += Row_PropertyChanged;
                Readings.Add(row);
            }

            OnPropertyChanged(nameof(TotalLitersSold));
            OnPropertyChanged(nameof(TotalSaleAmount));
            OnPropertyChanged(nameof(TotalLitersSoldText));
            OnPropertyChanged(nameof(UnsavedReadings));
        }
        catch (Exception ex)
        {
            // Without this a failed load (e.g. the shift-open API blocking on a
            // too-long-open shift) just leaves the page blank with no indication of
            // what went wrong.
            StatusMessage = $"Could not load this screen: {ex.Message} - press Load to try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private FormDesign BuildNozzleSheetDesign()
    {
        const int columns = 3;
        const int perPage = columns * 2;
        var form = new FormDesign { Title = "Nozzle Closing Readings", Pages = [] };
        for (var i = 0; i < Readings.Count; i++)
        {
            // Six nozzles fit on a page, filled down a column of three rows and then across. For
            // example, index 7 goes on page 2 (7 / 6 = 1) at slot 1, which is column 0, row 1, so
            // X = 15 and Y = 98.
            var pageIndex = i / perPage;
            var withinPage = i % perPage;
            var col = withinPage / columns;
            var row = withinPage % columns;
            // Pages are added as they're needed, so the page count is always the number of
            // readings divided by six, rounded up.
            while (form.Pages.Count <= pageIndex)
            {
                form.Pages.Add(new FormPage { Title = $"Page {form.Pages.Count + 1}" });
            }
            var r = Readings[i];
            form.Pages[pageIndex].Blocks.Add(new FormBlock
            {
                Type = BlockType.NumericDigitGrid,
                Label = $"Nozzle {r.NozzleNumber} ({r.PumpName})",
                X = 15 + col * 95,
                Y = 28 + row * 70,
                DigitCount = 6,
                DecimalPlaces = 2,
                HostFieldKey = "ClosingReading_" + r.Id,
            });
        }
        return form;
    }

    [RelayCommand]
    private void PrintNozzleSheet()
    {
        if (Readings.Count == 0)
        {
            StatusMessage = "No nozzle readings loaded for this shift yet.";
            return;
        }
        // A new PrinterSettings starts out set to the system's default printer.
        var printer = new PrinterSettings().PrinterName;
        if (string.IsNullOrWhiteSpace(printer))
        {
            StatusMessage = "No default printer is set on this computer.";
            return;
        }
        try
        {
            var form = BuildNozzleSheetDesign();
            FormRenderer.Print(form, printer);
            StatusMessage = $"Sent to {printer} - {(form.Pages.Count == 1 ? "1 page" : $"{form.Pages.Count} pages")}.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Print failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task UploadAllReadingsAsync()
    {
        if (Readings.Count == 0)
        {
            StatusMessage = "No nozzle readings loaded for this shift yet.";
            return;
        }
        // The layout is rebuilt from the same Readings the printed sheet used. If rows were added,
        // removed or reordered since printing, the photo and the layout won't line up.
        var form = BuildNozzleSheetDesign();
        var pageCount = form.Pages.Count;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Photos|*.jpg;*.jpeg;*.png;*.bmp",
            Title = pageCount == 1
                ? "Choose the photo of the filled nozzle reading sheet"
                : $"Choose all {pageCount} photos, one per page, in order",
            Multiselect = pageCount > 1,
        };
        // Cancelling the dialog leaves the status message unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // Photos are taken in the order they were picked, one per page. Too few or too many photos
        // is rejected before any scanning starts.
        if (dialog.FileNames.Length != pageCount)
        {
            StatusMessage = $"This shift's sheet has {pageCount} page(s), but {dialog.FileNames.Length} photo(s) were selected - pick exactly one photo per page.";
            return;
        }
        IsBusy = true;
        try
        {
            IReadOnlyList<FieldReadResult> results;
            if (pageCount == 1)
            {
                using var bitmap = new Bitmap(dialog.FileNames[0]);
                results = FormScanner.Scan(bitmap, form);
            }
            else
            {
                var pages = dialog.FileNames
                    .Select(f => new Bitmap(f))
                    .ToList();
                // Every page bitmap is disposed even if scanning throws, so no image files are
                // left locked.
                try
                {
                    results = FormScanner.ScanMultiPage(pages, form);
                }
                finally
                {
                    foreach (var p in pages)
                    {
                        p.Dispose();
                    }
                }
            }
            var filled = 0;
            foreach (var result in results)
            {
                // A blank, unreadable or non-numeric field is skipped, so that row keeps whatever
                // reading it already had.
                if (result.HostFieldKey is null || result.Value is null || !decimal.TryParse(result.Value, out var parsed))
                {
                    continue;
                }
                var readingId = result.HostFieldKey.Replace("ClosingReading_", "");
                var row = Readings.FirstOrDefault(r => r.Id.ToString() == readingId);
                if (row is null)
                {
                    continue;
                }
                // Setting the value marks the row as unsaved, and the sanity and rollover checks
                // only run when each row is saved.
                row.ClosingReading = parsed;
                filled++;
            }
            // The unclear count covers every result field, including fields that were skipped
            // above. The 0.25 confidence threshold is kept as it stands.
            var unclear = results.Count(r => r.Confidence < 0.25);
            StatusMessage = $"Filled {filled} of {Readings.Count} nozzle reading(s)."
                + (unclear > 0 ? $" {unclear} weren't clearly marked - check them before saving." : " Review below, then save each row as usual.");
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not read the photo(s): " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Saves a single nozzle's closing reading, together with its credit vehicle if
    /// one is linked, so each nozzle is recorded on its own rather than only at
    /// one final Settle click.
    /// </summary>
    [RelayCommand]
    private async Task SaveReadingAsync(NozzleReadingRowViewModel row)
    {
        // Splitting needs the same Shift permission as saving, but printing a slip needs no
        // permission.
        if (!_permissions.CanAdd(Domain.Enums.PermissionModule.Shift))
        {
            StatusMessage = "You don't have permission to record nozzle readings.";
            return;
        }
        if (row.IsSettled)
        {
            // Never reaches the API - the row is read-only once settled, by design.
            StatusMessage = $"Nozzle {row.NozzleNumber}'s reading has already been settled into a sale and can no longer be edited.";
            return;
        }
        if (row.ClosingReading is null)
        {
            StatusMessage = "Enter a closing reading first.";
            return;
        }
        // A meter can roll over from its maximum back to zero mid-shift - that's a
        // normal reading, not an impossible one, as long as a rollover point is
        // configured for this nozzle. Any other "lower" reading (a typo, or a reading
        // that belongs to another shift) is blocked outright.
        var rolledOver = row.MeterRolledOver;
        // An equal reading is allowed and records zero liters.
        if (row.ClosingReading.Value < row.OpeningReading && !rolledOver)
        {
            StatusMessage = $"Closing reading ({row.ClosingReading.Value:N2}) can't be less than the opening reading ({row.OpeningReading:N2}) for nozzle {row.NozzleNumber}. If this meter rolled over to zero, set where it rolls over in Nozzle Setup.";
            return;
        }

        if (rolledOver)
        {
            var confirmRollover = AppDialog.Show(
                $"Nozzle {row.NozzleNumber}'s meter went past {row.MeterRolloverAt:N2} and restarted from zero? This records {row.LitersSold:N2} liters.\n\nSave?",
                "Meter Rollover - Please Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirmRollover != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // A per-nozzle, one-shift reading this big is almost always a typo or an
        // entry in the wrong unit, but still possible in a genuinely busy shift, so
        // confirm rather than hard-block. Skipped for a rollover reading, already
        // confirmed above.
        var liters = row.LitersSold;
        // The threshold is 3000 liters for a single nozzle in a single shift. The automation
        // settings loaded in LoadAsync can turn this check off, but they never turn off the
        // rollover confirmation.
        if (!rolledOver && liters > 3000 && !_skipReadingSanityChecks)
        {
            var confirm = AppDialog.Show(
                $"This closing reading implies {liters:N0} liters dispensed from nozzle {row.NozzleNumber} this shift - unusually high. Double-check the meter reading before continuing.\n\nSave anyway?",
                "Unusually High Reading - Please Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }
        }

        try
        {
            // A null vehicle id marks the reading as a cash sale. The status text below follows
            // the same rule.
            await _fuelApi.SaveClosingReadingAsync(row.Id,
                new SaveClosingReadingDto(row.ClosingReading.Value, row.SelectedCreditVehicle?.Id));
            row.MarkSaved();
            OnPropertyChanged(nameof(UnsavedReadings));
            // Only a rollover save reloads the whole screen. An ordinary save keeps the local row
            // and just clears its unsaved flag.
            if (rolledOver)
            {
                await LoadAsync();
            }
            StatusMessage = $"Reading saved for nozzle {row.NozzleNumber}"
                + (row.SelectedCreditVehicle is not null ? $" (credit: {row.SelectedCreditVehicle.PlateNumber})" : " (cash)") + ".";
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
    }

    /// <summary>
    /// In-shift fuel price change: closes a nozzle's reading at its CURRENT value
    /// (still priced at the old rate for everything dispensed before this moment)
    /// and reopens a fresh reading at that same value for the rest of the shift,
    /// priced at the current fuel price. The cashier must have entered the current
    /// meter reading in the closing reading box on this row first.
    /// </summary>
    [RelayCommand]
    private async Task SplitForPriceChangeAsync(NozzleReadingRowViewModel row)
    {
        if (!_permissions.CanAdd(Domain.Enums.PermissionModule.Shift))
        {
            StatusMessage = "You don't have permission to record nozzle readings.";
            return;
        }
        if (row.IsSettled)
        {
            StatusMessage = $"Nozzle {row.NozzleNumber}'s reading has already been settled and can't be split.";
            return;
        }
        if (row.ClosingReading is null)
        {
            StatusMessage = "Enter the CURRENT meter reading (right now, at the moment the price changed) in the closing reading box first, then use Split for Price Change.";
            return;
        }
        // This check doesn't allow for a rollover, so a rolled-over meter can't be split here.
        if (row.ClosingReading.Value < row.OpeningReading)
        {
            StatusMessage = $"Current reading ({row.ClosingReading.Value:N2}) can't be less than the opening reading ({row.OpeningReading:N2}) for nozzle {row.NozzleNumber}.";
            return;
        }

        var confirm = AppDialog.Show(
            $"This closes nozzle {row.NozzleNumber}'s current reading at {row.ClosingReading.Value:N2} (priced at the old rate for what was dispensed before now), and starts a fresh reading from that same value priced at the CURRENT fuel price. Use this only right when a price change actually took effect at the pump.\n\nContinue?",
            "Split Reading for Price Change", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _fuelApi.SplitReadingForPriceChangeAsync(row.Id, row.ClosingReading.Value);
            StatusMessage = $"Nozzle {row.NozzleNumber} split - the new reading is priced at the current fuel price.";
            // The reload brings in the new reading row that the server created at the split point.
            // Until then that row doesn't exist on this screen.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Split failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Prints a plain slip for ONE nozzle's entered closing reading, for the
    /// cashier to keep. Not an invoice - those are only generated on shift settle.
    /// Prints from whatever the row itself currently holds - never re-queries or
    /// re-derives the amount, by design.
    /// </summary>
    [RelayCommand]
    private async Task PrintSlipAsync(NozzleReadingRowViewModel row)
    {
        // No saved vs not-saved check at all - the row's own live values
        // are always exactly what this slip prints from, by design.
        if (row.ClosingReading is null)
        {
            StatusMessage = "Enter a closing reading before printing a slip.";
            return;
        }

        var customerLabel = row.SelectedCreditVehicle?.PlateNumber ?? "Walk-in";
        var lines = new List<ReceiptLine>
        {
            new(row.ProductName + " (Nozzle " + row.NozzleNumber + ")", row.LitersSold, row.UnitPriceAtReading, row.SaleAmount),
        };
        // The slip number uses the nozzle number and the time to the second. Two slips for the
        // same nozzle printed within the same second get the same number.
        var data = new ReceiptData(
            "SLIP-" + row.NozzleNumber + "-" + DateTime.Now.ToString("HHmmss"),
            DateTime.Now,
            customerLabel,
            lines,
            row.SaleAmount,
            0m,
            0m,
            row.SaleAmount,
            row.SelectedCreditVehicle is not null ? 0m : row.SaleAmount,
            0m,
            row.SelectedCreditVehicle is not null ? "Credit" : "Cash");

        try
        {
            await _receiptPrinter.PrintReceiptAsync(data);
            StatusMessage = $"Slip printed for nozzle {row.NozzleNumber}.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Print failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task SettleShiftAsync()
    {
        // Without an open shift there is nothing to settle, and the command returns without any
        // message.
        if (ShiftSessionId is null)
        {
            return;
        }
        if (!_permissions.CanAdd(Domain.Enums.PermissionModule.Sales))
        {
            StatusMessage = "You don't have permission to settle fuel sales.";
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _fuelApi.SettleFuelShiftAsync(
                ShiftSessionId.Value,
                _session.UserId ?? 1,
                SelectedCashPaymentMode);
            // Previous settle results are replaced, not added to, so only the latest settle is
            // shown.
            LastSettleGroups.Clear();
            foreach (var g in result.Groups)
            {
                LastSettleGroups.Add(g);
            }
            OnPropertyChanged(nameof(HasSettleResults));
            StatusMessage = $"Settled {result.Groups.Count} invoice(s): {result.TotalLitersSold:N2} L, Rs. {result.TotalSaleAmount:N2} total.";
            if (result.LowStockWarnings.Count > 0)
            {
                StatusMessage += " ⚠ " + string.Join(" ", result.LowStockWarnings);
            }
            // The reload picks up the settled state, so settled rows become read-only and can't be
            // edited or split again.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Settle failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
