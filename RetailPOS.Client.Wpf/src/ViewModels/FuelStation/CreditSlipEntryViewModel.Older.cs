using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BubbleSheetStudio.Models;
using BubbleSheetStudio.Rendering;
using BubbleSheetStudio.Scanning;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Back-office Nozzle Credit-Sales entry. On load it fills two pickers - every active
/// credit vehicle on file and every active product (fuel types first) - then rows
/// accumulate locally, with running totals, before a final "Save All" posts each one
/// as a nozzle credit sale.
///
/// Vehicle resolution: type a vehicle code or a unique plate-number prefix -
/// blank/unmatched rows can't be added at all.
///
/// Price snapshot: a fleet-specific price overrides the station's current fuel price;
/// non-fuel products use their catalog sale price, and emergency transfers use cost.
/// </summary>
public partial class CreditSlipEntryViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly IShiftApiClient _shiftApi;
    private readonly IProductApiClient _productApi;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly IReceiptPrinter _receiptPrinter;
    /// <summary>
    /// Both the printed blank form and the photo reader lay out exactly this many rows per page.
    /// Changing it breaks reading of sheets printed with the old value.
    /// </summary>
    private const int RowsPerPage = 3;

    [ObservableProperty]
    private ObservableCollection<CreditSlipEntryRow> _entries = new();
    [ObservableProperty]
    private ObservableCollection<CreditVehicleDto> _availableVehicles = new();
    [ObservableProperty]
    private ObservableCollection<CreditSlipProductOption> _availableProducts = new();
    [ObservableProperty]
    private string _newEntryVehicleCodeText = string.Empty;
    [ObservableProperty]
    private string _newEntrySlipNoText;
    /// <summary>
    /// Emergency transfer: the liters are sold at cost rather than at the vehicle's
    /// fleet or the station's fuel price.
    /// </summary>
    [ObservableProperty]
    private bool _newEntryIsEmergencyTransfer;
    [ObservableProperty]
    private CreditSlipProductOption _selectedNewEntryProduct;
    [ObservableProperty]
    private string _newEntryLitersText = string.Empty;
    [ObservableProperty]
    private string _resolvedVehiclePreview = string.Empty;
    /// <summary>Unit price shown for the selected vehicle/product - the fleet-pricing
    /// override if one is set, else the station's current fuel/product price.</summary>
    [ObservableProperty]
    private decimal _currentUnitPrice;
    /// <summary>
    /// The total to charge the customer. Typing Liters auto-fills it from
    /// Liters × Unit Price until the employee types an amount themselves; a typed
    /// amount is stored as-is. With Liters left empty, liters are derived from
    /// this amount and the unit price.
    /// </summary>
    [ObservableProperty]
    private string _newEntryAmountText = string.Empty;
    /// <summary>True once the employee types the amount, until the next vehicle/
    /// product/emergency-flag change - while true, typing Liters never recomputes
    /// the amount.</summary>
    private bool _amountManuallyEdited;
    /// <summary>True while the app itself (not the employee's own typing) is updating
    /// <see cref="NewEntryAmountText"/>, so that update doesn't flip
    /// <see cref="_amountManuallyEdited"/>.</summary>
    private bool _suppressAmountAutoUpdate;

    [ObservableProperty]
    private bool _isBusy;
    private int? _shiftSessionId;

    [ObservableProperty]
    private DateTime _slipDate = DateTime.Today;

    [ObservableProperty]
    private string _printRowCountText = "12";
    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>On by default; prints a receipt for each entry once it has been saved.</summary>
    [ObservableProperty]
    private bool _printReceiptsOnSave = true;

    private readonly FuelWorkflowModeContext _mode;
    public bool BubbleSheetsEnabled => _mode.BubbleSheetsEnabled;

    private readonly IManagerApprovalPrompt? _approval;
    /// <summary>
    /// This is the customer the current unit price was fetched for, and it is null when no vehicle
    /// resolves. It lets code and plate typing for the same customer skip a refetch.
    /// </summary>
    private int? _pricedForCustomerId;
    /// <summary>Incremented by each price fetch; only the latest fetch may apply its result.</summary>
    private int _priceRequestVersion;

    public CreditSlipEntryViewModel(
        IFuelStationApiClient fuelApi,
        IShiftApiClient shiftApi,
        IProductApiClient productApi,
        UserSessionService session,
        PermissionContext permissions,
        IReceiptPrinter receiptPrinter,
        FuelWorkflowModeContext mode,
        IManagerApprovalPrompt? approval = null)
    {
        _approval = approval;
        _fuelApi = fuelApi;
        _shiftApi = shiftApi;
        _productApi = productApi;
        _session = session;
        _permissions = permissions;
        _receiptPrinter = receiptPrinter;
        _mode = mode;
        WeakEvents.FuelMode<CreditSlipEntryViewModel>(_mode, this,
            static (vm) => vm.OnPropertyChanged(nameof(BubbleSheetsEnabled)));

        // The load is fire-and-forget. LoadAsync catches all of its own exceptions, so a failure
        // shows up only in StatusMessage.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            await RefreshVehiclesAndProductsAsync();
            // Required by the save path. Fetched up front so a terminal with no open shift
            // surfaces a clear warning rather than a failure at Save All time.
            _shiftSessionId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            if (_shiftSessionId is null)
                StatusMessage = "No shift is open on this terminal - open one before saving credit slip entries.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load this screen: " + DescribeException(ex);
        }
    }

    /// <summary>
    /// Refreshes both the credit-vehicle picker and the product picker from the server.
    /// Called once when the screen opens and again by the "Refresh" command, so a
    /// vehicle created elsewhere while this screen is open can be picked up.
    /// </summary>
    private async Task RefreshVehiclesAndProductsAsync()
    {
        var vehicles = await _fuelApi.GetCreditVehiclesAsync();
        AvailableVehicles = new ObservableCollection<CreditVehicleDto>(
            vehicles.Where(v => v.IsActive));

        var tanks = await _fuelApi.GetTanksAsync();
        // Fuel options are distinct products among the tanks. A product stocked in several tanks
        // appears once, named after its first tank.
        var fuelOptions = tanks
            .GroupBy(t => t.ProductId)
            .Select(g => new CreditSlipProductOption
            {
                ProductId = g.Key,
                ProductName = g.First().ProductName,
                IsFuel = true,
            })
            .ToList();
        var fuelProductIds = fuelOptions.Select(f => f.ProductId).ToHashSet();

        var allProducts = await _productApi.SearchAsync(null, null, null, CancellationToken.None);
        var otherOptions = allProducts
            .Where(p => p.IsActive && !fuelProductIds.Contains(p.Id))
            .Select(p => new CreditSlipProductOption
            {
                ProductId = p.Id,
                ProductName = p.Name,
                IsFuel = false,
            })
            .ToList();

        AvailableProducts = new ObservableCollection<CreditSlipProductOption>(fuelOptions.Concat(otherOptions));
        // After a refresh the preview is re-run because the vehicle list may have changed what the
        // typed text resolves to.
        UpdateResolvedVehiclePreview();
    }

    /// <summary>
    /// Resolves the unit price for a product: emergency transfer always uses the
    /// product's cost price; a fuel product with a resolved vehicle uses that vehicle's
    /// fleet price; any other fuel product uses the station's current fuel price; a
    /// non-fuel product uses its catalog sale price.
    /// </summary>
    private async Task<decimal> GetUnitPriceAsync(CreditSlipProductOption product, bool isEmergencyTransfer = false, CreditVehicleDto? vehicle = null)
    {
        // Emergency transfer always charges at cost, regardless of which vehicle is selected.
        if (isEmergencyTransfer)
        {
            var costProduct = await _productApi.GetByIdAsync(product.ProductId);
            // A missing product prices at zero rather than failing. That zero is caught later by
            // the zero-price checks in AddManualEntryAsync.
            return costProduct?.CostPrice ?? 0m;
        }
        if (product.IsFuel && vehicle is not null)
            return await _fuelApi.GetFleetPriceAsync(vehicle.Id, product.ProductId);
        if (product.IsFuel)
            return await _fuelApi.GetCurrentFuelPriceAsync(product.ProductId);
        var saleProduct = await _productApi.GetByIdAsync(product.ProductId);
        return saleProduct?.SalePrice ?? 0m;
    }

    [RelayCommand]
    private async Task RefreshVehiclesAsync()
    {
        try
        {
            await RefreshVehiclesAndProductsAsync();
            StatusMessage = $"Refreshed - {AvailableVehicles.Count} active vehicle(s) available.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Refresh failed: " + DescribeException(ex);
        }
    }

    private CreditVehicleDto? TryResolveVehicle(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // Exact code match first - always unambiguous if it hits.
        if (int.TryParse(text, out var asCode))
        {
            // The exact code match takes priority even when the same digits also prefix one or
            // more plates.
            var byCode = AvailableVehicles.FirstOrDefault(v => v.VehicleCode == asCode);
            if (byCode is not null)
                return byCode;
        }
        // Otherwise try a plate-number PREFIX match, but only accept it when exactly one
        // active vehicle matches, so typing a common prefix never silently picks the
        // wrong vehicle.
        var byPlate = AvailableVehicles
            .Where(v => v.PlateNumber.StartsWith(text, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Zero matches or several matches both return null, so an ambiguous plate prefix can never
        // be added.
        return byPlate.Count == 1 ? byPlate[0] : null;
    }

    /// <summary>Re-fetches the current price for the selected vehicle + product combination.</summary>
    private async Task RefreshCurrentUnitPriceAsync()
    {
        var requestVersion = ++_priceRequestVersion;
        if (SelectedNewEntryProduct is null)
        {
            CurrentUnitPrice = 0m;
            return;
        }
        try
        {
            var price = await GetUnitPriceAsync(SelectedNewEntryProduct, NewEntryIsEmergencyTransfer, TryResolveVehicle(NewEntryVehicleCodeText));
            if (requestVersion != _priceRequestVersion)
                return;
            CurrentUnitPrice = price;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not fetch the current price: " + DescribeException(ex);
            return;
        }
        // A fresh vehicle/product/emergency-flag change brings this entry back to
        // auto-computed mode - whatever the employee typed before no longer applies.
        _amountManuallyEdited = false;
        RecomputeAmountPreviewIfNotManuallyEdited();
    }

    private void RecomputeAmountPreviewIfNotManuallyEdited()
    {
        // Employee-typed amount wins until a fresh round of vehicle/fuel/emergency
        // input resets _amountManuallyEdited.
        if (_amountManuallyEdited)
            return;
        // Empty, unparseable, zero or negative liters leave the amount text untouched. This is so
        // an amount typed first, for deriving liters, is not cleared.
        if (!decimal.TryParse(NewEntryLitersText, out var liters) || liters <= 0)
            return;
        // The suppression flag has to be set before the assignment. The assignment fires
        // OnNewEntryAmountTextChanged synchronously, and without the flag that handler would mark
        // this auto-fill as manual typing.
        _suppressAmountAutoUpdate = true;
        // The amount is rounded to cents. For example, 20 L × 1.2345 gives 24.69.
        NewEntryAmountText = Math.Round(liters * CurrentUnitPrice, 2).ToString("0.00");
        _suppressAmountAutoUpdate = false;
    }

    private void UpdateResolvedVehiclePreview()
    {
        if (string.IsNullOrWhiteSpace(NewEntryVehicleCodeText))
        {
            ResolvedVehiclePreview = string.Empty;
            return;
        }
        var text = NewEntryVehicleCodeText;
        var resolved = TryResolveVehicle(text);
        if (resolved is not null)
        {
            ResolvedVehiclePreview = $"✓ {resolved.VehicleCode} - {resolved.PlateNumber} - {resolved.CustomerName}";
            return;
        }
        // This check rebuilds the failure reason from the same two lookups TryResolveVehicle uses,
        // to tell "ambiguous" apart from "no match".
        var isCodeMatch = int.TryParse(text, out var asCode) && AvailableVehicles.Any(v => v.VehicleCode == asCode);
        var plateMatchCount = AvailableVehicles.Count(v => v.PlateNumber.StartsWith(text, StringComparison.OrdinalIgnoreCase));
        ResolvedVehiclePreview = !isCodeMatch && plateMatchCount > 1
            ? $"⚠ {plateMatchCount} vehicles match \"{text}\" - use 🔍 Browse All Vehicles to pick the right one."
            : "✗ No matching active vehicle - check the code, or press Refresh if it was just created.";
    }

    private void RefreshTotals()
    {
        OnPropertyChanged(nameof(TotalLiters));
        OnPropertyChanged(nameof(TotalAmount));
    }

    public decimal TotalLiters => Entries.Sum(e => e.Liters);
    public decimal TotalAmount => Entries.Sum(e => e.Amount);

    private static string DescribeException(Exception ex)
    {
        var parts = new List<string>();
        // The exception messages are joined from outermost to innermost, for example "Outer ->
        // Inner".
        for (var cur = ex; cur is not null; cur = cur.InnerException)
            parts.Add(cur.Message);
        return string.Join(" -> ", parts);
    }

    [RelayCommand]
    private async Task AddManualEntryAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.Credit))
        {
            StatusMessage = "You don't have permission to add credit slip entries.";
            return;
        }
        // Emergency transfer bypasses the customer's credit limit - check it against
        // Approve rather than Add so a regular attendant can't use it.
        if (NewEntryIsEmergencyTransfer && !_permissions.CanApprove(PermissionModule.Credit))
        {
            StatusMessage = "Emergency Transfer needs manager approval rights - a regular attendant can't bypass a customer's credit limit this way.";
            return;
        }

        var vehicle = TryResolveVehicle(NewEntryVehicleCodeText);
        if (vehicle is null)
        {
            StatusMessage = "Enter a valid vehicle code or plate number - no active vehicle matches.";
            return;
        }
        if (SelectedNewEntryProduct is null)
        {
            StatusMessage = "Select a fuel type.";
            return;
        }
        bool hasLiters = decimal.TryParse(NewEntryLitersText, out var liters) && liters > 0;
        // Either positive liters or a positive amount is enough. Liters take precedence, and if
        // both are given the amount is kept as typed.
        if (!hasLiters && !(decimal.TryParse(NewEntryAmountText, out var amountOnly) && amountOnly > 0))
        {
            StatusMessage = "Enter the liters, or the amount written on the slip.";
            return;
        }

        try
        {
            var unitPrice = await GetUnitPriceAsync(SelectedNewEntryProduct, NewEntryIsEmergencyTransfer, vehicle);
            if (!hasLiters)
            {
                // Liters are derived from the typed amount. A zero unit price here means
                // no price is set for this product - flag it rather than dividing by zero.
                if (unitPrice <= 0)
                {
                    StatusMessage = $"{SelectedNewEntryProduct.ProductName} has no price set, so the liters can't be worked out from the amount - set a fuel price or type the liters.";
                    return;
                }
                // The liters are rounded to three decimals. For example, 100.00 at 3.45 gives
                // 28.986 L. The amount that gets stored is still the typed 100.00, not 28.986 ×
                // 3.45.
                liters = Math.Round(decimal.Parse(NewEntryAmountText) / unitPrice, 3);
            }
            // This value is used only when no positive amount was typed. It is rounded to cents,
            // so 12.5 L at 1.239 gives 15.49.
            var computedAmount = Math.Round(liters * unitPrice, 2);
            // A typed amount is stored as typed, never recomputed, so a charge that
            // differs from Liters × Unit Price is preserved; the stored per-liter
            // UnitPrice is derived back from it (amount ÷ liters).
            decimal amount;
            // A typed amount that is not a positive number falls back to the computed amount. It
            // is never treated as a zero charge.
            if (decimal.TryParse(NewEntryAmountText, out var typedAmount) && typedAmount > 0)
                amount = typedAmount;
            else
                amount = computedAmount;
            // This can only be reached with a computed amount, meaning no amount was typed and the
            // unit price is zero. A typed positive amount with positive liters never lands here.
            if (amount <= 0)
            {
                // No amount typed and no price configured for this product.
                StatusMessage = $"Amount works out to zero - {SelectedNewEntryProduct.ProductName} has no price configured. Set a fuel price first, or type an amount manually.";
                return;
            }
            // Dividing the chosen amount by liters keeps Liters × UnitPrice equal to the charge.
            // For example, 10 L with a typed 152.00 stores 15.2 per liter rather than the
            // looked-up price. Liters is always above zero at this point, because it was either
            // parsed as greater than zero or derived from a positive amount and price.
            var effectiveUnitPrice = amount / liters;
            var isEmergency = NewEntryIsEmergencyTransfer;
            Entries.Add(new CreditSlipEntryRow
            {
                VehicleCode = vehicle.VehicleCode,
                VehicleDisplay = $"{vehicle.VehicleCode} - {vehicle.PlateNumber} - {vehicle.CustomerName}",
                CreditVehicleId = vehicle.Id,
                ProductId = SelectedNewEntryProduct.ProductId,
                ProductName = SelectedNewEntryProduct.ProductName,
                Liters = liters,
                UnitPrice = effectiveUnitPrice,
                Source = "Manual",
                SlipDate = SlipDate,
                SlipNo = NewEntrySlipNoText,
                IsEmergencyTransfer = isEmergency,
            });
            NewEntryVehicleCodeText = string.Empty;
            NewEntryLitersText = string.Empty;
            // The emergency flag is reset after the other fields, and its change handler
            // re-fetches the price asynchronously. The manual-edit flag cleared below is reset
            // again when that fetch completes.
            NewEntrySlipNoText = null;
            NewEntryIsEmergencyTransfer = false;
            // Clearing the amount goes through the same suppression as the auto-fill, so the
            // cleared field does not count as an employee edit.
            _suppressAmountAutoUpdate = true;
            NewEntryAmountText = string.Empty;
            _suppressAmountAutoUpdate = false;
            // This is reset explicitly because NewEntryAmountText may have been typed before, and
            // the next entry has to start in auto-computed mode.
            _amountManuallyEdited = false;
            StatusMessage = isEmergency
                ? $"Added (🚨 Emergency Transfer - at cost): {vehicle.PlateNumber}, {liters:N1} L {SelectedNewEntryProduct.ProductName}, {CurrencyDisplay.Symbol} {amount:N2}."
                : $"Added: {vehicle.PlateNumber}, {liters:N1} L {SelectedNewEntryProduct.ProductName}, {CurrencyDisplay.Symbol} {amount:N2}.";
            RefreshTotals();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not add entry: " + DescribeException(ex);
        }
    }

    [RelayCommand]
    private void RemoveEntry(CreditSlipEntryRow row)
    {
        // Removing a row is local only. Nothing has been posted for rows still in the list.
        Entries.Remove(row);
        RefreshTotals();
    }

    /// <summary>
    /// Builds the blank printable Credit Slip form for a given total row count - one
    /// 3-row block per page, each row with a vehicle-code, fuel-type and liters field.
    /// </summary>
    private FormDesign BuildCreditSlipTableDesign(int totalRowsNeeded)
    {
        var design = new FormDesign
        {
            Title = "Credit Slip Entries",
            Pages = new List<FormPage>(),
        };

        // The same product list the picker already shows - fuel types only, since this
        // form is filled with fuel liters, never general store items.
        var productChoices = AvailableProducts.Where(p => p.IsFuel).Select(p => p.ProductName).ToList();

        // A zero row count still produces one page. For example, 12 rows gives 4 pages and 7 rows
        // gives 3.
        int pageCount = Math.Max(1, (int)Math.Ceiling(totalRowsNeeded / (double)RowsPerPage));
        for (int p = 0; p < pageCount; p++)
            design.Pages.Add(new FormPage { Title = $"Page {p + 1}" });

        for (int i = 0; i < totalRowsNeeded; i++)
        {
            int page = i / RowsPerPage;
            int slot = i % RowsPerPage;
            // Each row's fields sit on one line. The first slot is at 30 and each next slot adds
            // 70, so 30, 100 and 170 for three rows per page.
            double y = 30 + slot * 70;

            // The HostFieldKey uses the global row index, not the slot on its page. This keeps the
            // keys unique across all pages, and the upload loop looks rows up by the same names.
            design.Pages[page].Blocks.Add(new FormBlock { Type = BlockType.NumericDigitGrid, Label = $"Entry {i + 1}: Vehicle Code", X = 15, Y = y, DigitCount = 3, HostFieldKey = $"Row{i}_VehicleCode" });
            // The choice list is the fuel product names in picker order. Scanned values are
            // matched back by exact name, so renaming a product invalidates sheets printed
            // earlier.
            design.Pages[page].Blocks.Add(new FormBlock { Type = BlockType.ChoiceGrid, Label = "Fuel Type", X = 53, Y = y, Choices = productChoices, HostFieldKey = $"Row{i}_Product" });
            design.Pages[page].Blocks.Add(new FormBlock { Type = BlockType.NumericDigitGrid, Label = "Liters", X = 116, Y = y, DigitCount = 5, DecimalPlaces = 1, HostFieldKey = $"Row{i}_Liters" });
        }

        return design;
    }

    [RelayCommand]
    private void PrintBlankSheets()
    {
        if (!int.TryParse(PrintRowCountText, out var totalRowsNeeded) || totalRowsNeeded <= 0)
        {
            StatusMessage = "Enter how many entry rows you need printed.";
            return;
        }
        // The form's fuel-type choices come from the fuel products only.
        if (!AvailableProducts.Any(p => p.IsFuel))
        {
            StatusMessage = "No fuel types found for this station yet.";
            return;
        }
        var printerName = new PrinterSettings().PrinterName;
        if (string.IsNullOrWhiteSpace(printerName))
        {
            StatusMessage = "No default printer is set on this computer.";
            return;
        }
        try
        {
            var design = BuildCreditSlipTableDesign(totalRowsNeeded);
            FormRenderer.Print(design, printerName);
            StatusMessage = $"Sent to {printerName} - {design.Pages.Count} page(s) for {totalRowsNeeded} entries.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Print failed: " + DescribeException(ex);
        }
    }

    [RelayCommand]
    private async Task UploadBubbleSheetsAsync()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Photos|*.jpg;*.jpeg;*.png;*.bmp",
            Title = "Choose all filled Credit Slip photos, one per printed page, in order",
            Multiselect = true,
        };
        if (dialog.ShowDialog() is not true)
            return;

        IsBusy = true;
        try
        {
            // The row count is inferred from the photo count at three rows per page. Photos have
            // to be full pages, given in print order, for the row keys to line up.
            var totalRowsNeeded = dialog.FileNames.Length * RowsPerPage;
            var design = BuildCreditSlipTableDesign(totalRowsNeeded);

            // One FormDesign covering every photo, so each row keeps its own unique
            // host field key across pages.
            List<FieldReadResult> results;
            // A single photo uses the one-page scan. The second branch scans several bitmaps
            // against the same multi-page design.
            if (dialog.FileNames.Length == 1)
            {
                using (var bitmap = new Bitmap(dialog.FileNames[0]))
                    results = FormScanner.Scan(bitmap, design);
            }
            else
            {
                // If one file fails to load here, the bitmaps already created are not disposed by
                // the finally below, because the list was never assigned. The exception is then
                // reported as a read failure.
                var bitmaps = dialog.FileNames.Select(f => new Bitmap(f)).ToList();
                try
                {
                    results = FormScanner.ScanMultiPage(bitmaps, design);
                }
                finally
                {
                    foreach (var b in bitmaps)
                        b.Dispose();
                }
            }

            var added = 0;
            var skipped = 0;
            for (int i = 0; i < totalRowsNeeded; i++)
            {
                var vehicleResult = results.FirstOrDefault(r => r.HostFieldKey == $"Row{i}_VehicleCode");
                var productResult = results.FirstOrDefault(r => r.HostFieldKey == $"Row{i}_Product");
                var litersResult = results.FirstOrDefault(r => r.HostFieldKey == $"Row{i}_Liters");

                // A row where all three fields are blank is an unused line on the form. It is
                // skipped silently and not counted as skipped.
                if (string.IsNullOrWhiteSpace(vehicleResult?.Value) && string.IsNullOrWhiteSpace(productResult?.Value) && string.IsNullOrWhiteSpace(litersResult?.Value))
                    continue;

                // Any partly filled row, or one with an unparseable code or liters value, is
                // counted as skipped rather than guessed at.
                if (vehicleResult?.Value is not { } vehicleText ||
                    !int.TryParse(vehicleText, out var code) ||
                    productResult?.Value is not { } productName ||
                    litersResult?.Value is not { } litersText ||
                    !decimal.TryParse(litersText, out var liters))
                {
                    skipped++;
                    continue;
                }
                // Scanned rows match by vehicle code only, never by plate prefix, because the form
                // has only a digits field. Inactive vehicles are absent from the list and are
                // skipped.
                var vehicle = AvailableVehicles.FirstOrDefault(v => v.VehicleCode == code);
                var product = AvailableProducts.FirstOrDefault(p => p.IsFuel && p.ProductName == productName);
                if (vehicle is null || product is null)
                {
                    skipped++;
                    continue;
                }

                // Scanned rows are always priced as non-emergency at the current price. Their
                // UnitPrice is the looked-up price, not derived back from an amount.
                var unitPrice = await GetUnitPriceAsync(product, false, vehicle);
                Entries.Add(new CreditSlipEntryRow
                {
                    VehicleCode = vehicle.VehicleCode,
                    VehicleDisplay = $"{vehicle.VehicleCode} - {vehicle.PlateNumber} - {vehicle.CustomerName}",
                    CreditVehicleId = vehicle.Id,
                    ProductId = product.ProductId,
                    ProductName = product.ProductName,
                    Liters = liters,
                    UnitPrice = unitPrice,
                    Source = "Scanned",
                    Confidence = Math.Min(vehicleResult.Confidence, Math.Min(productResult.Confidence, litersResult.Confidence)),
                    SlipDate = SlipDate,
                });
                added++;
            }

            RefreshTotals();
            StatusMessage = skipped == 0
                ? $"Added {added} entries from {dialog.FileNames.Length} photo(s)."
                : $"Added {added} entries; {skipped} row(s) couldn't be matched to a real vehicle/fuel type and were skipped - check those rows and add them manually if needed.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not read the photo(s): " + DescribeException(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveAllAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.Credit))
        {
            StatusMessage = "You don't have permission to save credit slip entries.";
            return;
        }
        if (Entries.Count == 0)
        {
            StatusMessage = "No entries to save.";
            return;
        }
        var userId = _session.UserId;
        if (userId is null)
        {
            StatusMessage = "No user is logged in.";
            return;
        }
        if (_shiftSessionId is null)
        {
            StatusMessage = "No shift is open on this terminal - open one before saving.";
            return;
        }

        IsBusy = true;
        var savedCount = 0;
        try
        {
            // The loop iterates over a copy because entries are removed from Entries while it
            // runs.
            foreach (var entry in Entries.ToList())
            {
                var dto = new CreateNozzleCreditSaleDto(
                    _shiftSessionId.Value,
                    entry.ProductId,
                    entry.CreditVehicleId,
                    entry.Liters,
                    entry.UnitPrice,
                    userId.Value,
                    entry.SlipDate,
                    entry.SlipNo,
                    entry.IsEmergencyTransfer,
                    PriceApprovedByManager: false);
                NozzleCreditSaleDto saved;
                try
                {
                    saved = await _fuelApi.RecordNozzleCreditSaleAsync(dto);
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("per liter, but the") && _approval is not null)
                {
                    // Server-side price guard tripped - ask whether the manager approves
                    // this one row, then retry with PriceApprovedByManager = true.
                    if (!await _approval.ApproveAsync($"{entry.VehicleDisplay}: {ex.Message}"))
                        throw;
                    saved = await _fuelApi.RecordNozzleCreditSaleAsync(
                        dto with { PriceApprovedByManager = true });
                }
                // Remove only after a confirmed post - never optimistically - so a
                // mid-run failure leaves the remaining rows loaded for a retry.
                Entries.Remove(entry);
                savedCount++;
                if (PrintReceiptsOnSave)
                {
                    try
                    {
                        await _receiptPrinter.PrintReceiptAsync(new ReceiptData(
                            saved.SlipNo ?? $"CR-{saved.Id}",
                            saved.SlipDate,
                            saved.VehiclePlateNumber,
                            new[] { new ReceiptLine(saved.ProductName, saved.LitersSold, saved.UnitPrice, saved.Amount) },
                            saved.Amount,
                            0m,
                            0m,
                            saved.Amount,
                            0m,
                            0m,
                            entry.IsEmergencyTransfer ? "Emergency Transfer (Credit)" : "Credit",
                            null,
                            null));
                    }
                    catch
                    {
                        // Receipt printing is auxiliary to the save itself (the save
                        // already succeeded above) - a printer failure shouldn't be
                        // reported as a sale failure.
                    }
                }
            }
            StatusMessage = $"Saved {savedCount} credit slip {(savedCount == 1 ? "entry" : "entries")}.";
        }
        catch (Exception ex)
        {
            StatusMessage = savedCount > 0
                ? $"Saved {savedCount} entr{(savedCount == 1 ? "y" : "ies")}, then failed: {DescribeException(ex)} - the remaining entries are still listed below; fix the issue and press Save All again."
                : "Save failed: " + DescribeException(ex);
        }
        finally
        {
            // Totals are refreshed even after a partial failure, so the running sums reflect only
            // the rows still listed.
            RefreshTotals();
            IsBusy = false;
        }
    }

    // MVVM Toolkit [ObservableProperty] property-changed partial hooks.
    partial void OnNewEntryVehicleCodeTextChanged(string value)
    {
        // The preview is updated on every keystroke, but pricing below reacts only to a change of
        // customer.
        UpdateResolvedVehiclePreview();
        // Re-price only when the resolved customer actually changes - a plate prefix and
        // a code for the same vehicle resolve the same customer and shouldn't refetch.
        var newCustomerId = TryResolveVehicle(value)?.CustomerId;
        // A null customer, meaning no vehicle has resolved yet, counts as a customer of its own.
        // Clearing the field after an entry therefore triggers a re-price to the non-fleet price.
        if (newCustomerId != _pricedForCustomerId)
        {
            _pricedForCustomerId = newCustomerId;
            // With no product selected there is nothing to price. Selecting a product later calls
            // the refresh itself.
            if (SelectedNewEntryProduct is not null)
                _ = RefreshCurrentUnitPriceAsync();
        }
    }
    /// <summary>
    /// The product, emergency-flag and customer changes can each start an overlapping, un-awaited
    /// price fetch. Only the most recently started fetch sets CurrentUnitPrice.
    /// </summary>
    partial void OnSelectedNewEntryProductChanged(CreditSlipProductOption? value) => _ = RefreshCurrentUnitPriceAsync();
    partial void OnNewEntryLitersTextChanged(string value) => RecomputeAmountPreviewIfNotManuallyEdited();
    partial void OnNewEntryIsEmergencyTransferChanged(bool value) => _ = RefreshCurrentUnitPriceAsync();

    partial void OnNewEntryAmountTextChanged(string value)
    {
        // Suppressed = this change came from the app's own auto-update path, not from
        // the employee - leave _amountManuallyEdited false so that path can keep
        // recomputing. A plain (non-suppressed) change means the employee typed it.
        if (_suppressAmountAutoUpdate)
            return;
        _amountManuallyEdited = true;
    }
}
