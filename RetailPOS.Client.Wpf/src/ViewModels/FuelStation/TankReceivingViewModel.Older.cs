/*
 * View model for recording a fuel delivery into a tank against a supplier, capturing dip readings,
 * stated quantity, unit cost, payment mode and optional tanker paperwork. The constructor starts
 * InitializeAsync without awaiting it, which loads tanks, suppliers and recent receipts, and
 * Refresh reruns that load. Picking a tank prefills the dip before reading, and edits to the three
 * quantity fields re-raise the computed variance. Save validates, posts the receipt, clears entry
 * fields and reloads, while ClaimShortage acts on a receipt picked from the recent list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public partial class TankReceivingViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly ISupplierApiClient _supplierApi;
    private readonly PermissionContext _permissions;
    /// <summary>
    /// Both trailing dependencies are optional: with no pump operations client ClaimShortage does
    /// nothing, and with no session the claim is sent with user id 0.
    /// </summary>
    private readonly IPumpOperationsApiClient? _pumpOps;
    private readonly UserSessionService? _session;

    public TankReceivingViewModel(IFuelStationApiClient fuelApi, ISupplierApiClient supplierApi, PermissionContext permissions,
        IPumpOperationsApiClient? pumpOps = null, UserSessionService? session = null)
    {
        _fuelApi = fuelApi;
        _supplierApi = supplierApi;
        _permissions = permissions;
        _pumpOps = pumpOps;
        _session = session;
        ReceiptDate = DateTime.Now;
        // Not awaited, so the constructor returns before the lists are filled; InitializeAsync
        // catches its own errors and reports them through StatusMessage.
        _ = InitializeAsync();
    }

    public ObservableCollection<TankDto> TankOptions { get; } = new();
    public ObservableCollection<SupplierListItemDto> SupplierOptions { get; } = new();
    public ObservableCollection<TankReceiptDto> RecentReceipts { get; } = new();
    /// <summary>
    /// SaveAsync turns the chosen entry into a PaymentMode with Enum.Parse, so each string here has
    /// to match an enum member name.
    /// </summary>
    public ObservableCollection<string> PaymentModeOptions { get; } = new() { "Bank", "Cash", "Cheque", "Card" };

    [ObservableProperty] private TankDto? selectedTank;
    [ObservableProperty] private SupplierListItemDto? selectedSupplier;
    [ObservableProperty] private DateTime receiptDate;
    [ObservableProperty] private decimal dipBeforeLiters;
    [ObservableProperty] private decimal dipAfterLiters;
    [ObservableProperty] private decimal supplierStatedQuantityLiters;
    [ObservableProperty] private decimal unitCost;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string selectedPaymentMode = "Bank";

    // Decanting check - tanker arrival paperwork. All optional.
    [ObservableProperty] private string? tankLorryNo;
    [ObservableProperty] private string? driverName;
    [ObservableProperty] private string? sealNumbers;
    [ObservableProperty] private bool? sealsIntact;
    /// <summary>
    /// Density and temperature are kept as text so the fields can stay blank; Optional turns them
    /// into nullable numbers when saving.
    /// </summary>
    [ObservableProperty] private string invoiceDensityText = string.Empty;
    [ObservableProperty] private string observedDensityText = string.Empty;
    [ObservableProperty] private string temperatureText = string.Empty;

    [ObservableProperty] private TankReceiptDto? selectedReceipt;

    /// <summary>
    /// Computed rather than stored, so the change handlers below must raise its notification.
    /// Example: before 1,000, after 5,900, stated 5,000 gives -100, a shortage.
    /// </summary>
    public decimal VarianceLiters => DipAfterLiters - DipBeforeLiters - SupplierStatedQuantityLiters;

    [RelayCommand]
    private async Task ClaimShortageAsync()
    {
        // Returns without any message when no receipt is selected or no pump operations client was
        // supplied.
        if (SelectedReceipt is null || _pumpOps is null) return;
        // Claiming is gated by the same add permission as saving a receipt.
        if (!_permissions.CanAdd(PermissionModule.PumpMeterReading))
        {
            StatusMessage = "You don't have permission to record tank receipts.";
            return;
        }
        try
        {
            var debitNoteNo = await _pumpOps.ClaimShortDeliveryAsync(
                SelectedReceipt.Id, _session?.UserId ?? 0);
            StatusMessage = $"Shortage claimed from the supplier - purchase return {debitNoteNo}.";
            // Reloads the recent list so it reflects the claim just raised.
            await LoadRecentAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not claim the shortage: " + ex.Message;
        }
    }

    /// <summary>
    /// Blank or unparsable text becomes null instead of failing, e.g. "12.5" gives 12.5 and ""
    /// gives null.
    /// </summary>
    private static decimal? Optional(string text)
        => decimal.TryParse(text, out var v) ? v : null;

    [RelayCommand]
    private Task RefreshAsync() => InitializeAsync();

    private async Task InitializeAsync()
    {
        try
        {
            var tanks = await _fuelApi.GetTanksAsync();
            TankOptions.Clear();
            foreach (var tank in tanks) TankOptions.Add(tank);
            // Null when no tanks come back; setting it fires OnSelectedTankChanged, which
            // overwrites DipBeforeLiters with the tank's stock.
            SelectedTank = TankOptions.FirstOrDefault();

            var suppliers = await _supplierApi.SearchAsync();
            SupplierOptions.Clear();
            foreach (var supplier in suppliers) SupplierOptions.Add(supplier);
            SelectedSupplier = SupplierOptions.FirstOrDefault();

            await LoadRecentAsync();
        }
        catch (Exception ex)
        {
            // An exception at any step skips the remaining steps, so suppliers or receipts may
            // stay unloaded until Refresh.
            StatusMessage = "Could not load this screen: " + ex.Message + " - press Refresh to try again.";
        }
    }

    private async Task LoadRecentAsync()
    {
        var receipts = await _fuelApi.GetTankReceiptsAsync();
        RecentReceipts.Clear();
        // Keeps only the first fifteen receipts in the order the API returns them.
        foreach (var receipt in receipts.Take(15)) RecentReceipts.Add(receipt);
    }

    // Snapshots the tank's recorded stock as "dip before" when a tank is
    // picked, so the common in-system-tank case needs no extra typing - the
    // operator only needs to enter what they actually measured.
    partial void OnSelectedTankChanged(TankDto? value)
    {
        // Clearing the selection leaves the previous dip before value unchanged.
        if (value is not null) DipBeforeLiters = value.CurrentStockLiters;
    }

    partial void OnDipBeforeLitersChanged(decimal value) => OnPropertyChanged(nameof(VarianceLiters));
    partial void OnDipAfterLitersChanged(decimal value) => OnPropertyChanged(nameof(VarianceLiters));
    partial void OnSupplierStatedQuantityLitersChanged(decimal value) => OnPropertyChanged(nameof(VarianceLiters));

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.PumpMeterReading))
        {
            StatusMessage = "You don't have permission to record tank receipts.";
            return;
        }
        // Dip readings may be zero; only quantity and unit cost must be positive.
        if (SelectedTank is null || SelectedSupplier is null || SupplierStatedQuantityLiters <= 0 || UnitCost <= 0)
        {
            StatusMessage = "Tank, Supplier, a positive Quantity, and Unit Cost are required.";
            return;
        }
        if (DipAfterLiters < DipBeforeLiters)
        {
            StatusMessage = "Dip After cannot be less than Dip Before - the fuel level can't drop during a delivery.";
            return;
        }
        // Rejects a reading above capacity before anything is sent to the server.
        if (DipAfterLiters > SelectedTank.CapacityLiters)
        {
            StatusMessage = $"Dip After ({DipAfterLiters:N2} L) exceeds this tank's capacity ({SelectedTank.CapacityLiters:N2} L). Check the reading or the tank's capacity setting.";
            return;
        }

        // Reset in the finally block so a failed save still releases the busy state.
        IsBusy = true;
        try
        {
            var dto = new CreateTankReceiptDto(
                SelectedTank.Id,
                SelectedSupplier.Id,
                ReceiptDate,
                DipBeforeLiters,
                DipAfterLiters,
                SupplierStatedQuantityLiters,
                UnitCost,
                Enum.Parse<PaymentMode>(SelectedPaymentMode),
                Decanting: new TankDecantingCheckDto(
                    TankLorryNo, DriverName, SealNumbers, SealsIntact,
                    Optional(InvoiceDensityText), Optional(ObservedDensityText), Optional(TemperatureText)));

            var result = await _fuelApi.RecordTankReceiptAsync(dto);
            // Uses the variance returned by the server rather than the local VarianceLiters, and
            // only suggests a claim when it is negative.
            StatusMessage = $"Saved - {result.PurchaseInvoiceNo}. Variance: {result.VarianceLiters:N2} L."
                + (result.VarianceLiters < 0
                    ? " Select it on the right and press \"Claim shortage\" to raise a credit note to the supplier."
                    : "");
            // Tank, supplier, dips, date and payment mode are not cleared here; the reload below
            // reselects the first tank and supplier and refreshes dip before from the reloaded
            // stock.
            SupplierStatedQuantityLiters = 0;
            UnitCost = 0;
            TankLorryNo = DriverName = SealNumbers = null;
            SealsIntact = null;
            InvoiceDensityText = ObservedDensityText = TemperatureText = string.Empty;
            // Load failures are caught inside InitializeAsync, so they show the load message
            // rather than "Save failed".
            await InitializeAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
