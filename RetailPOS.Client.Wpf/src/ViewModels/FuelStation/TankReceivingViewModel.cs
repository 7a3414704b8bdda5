using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>Records fuel delivered by the tanker into a storage tank — the operator enters the
/// tank's dip before/after, the supplier's stated quantity, and the supplier cost.</summary>
public partial class TankReceivingViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly ISupplierApiClient _supplierApi;
    private readonly PermissionContext _permissions;

    public ObservableCollection<TankDto> TankOptions { get; } = new();
    public ObservableCollection<SupplierListItemDto> SupplierOptions { get; } = new();
    // Delivery orders awaiting receipt.
    public ObservableCollection<FuelOrderDto> FuelOrders { get; } = new();

    private readonly IPumpOperationsApiClient? _pumpOps;
    private readonly RetailPOS.Client.Core.Services.UserSessionService? _session;
    private readonly IPumpRoutineApiClient? _routine;

    // The most recent receipts (or every cost-pending one when filtered) — for after-the-fact corrections.
    public ObservableCollection<TankReceiptDto> RecentReceipts { get; } = new();

    // Delivery order the receipt is recorded against, if any.
    [ObservableProperty] private FuelOrderDto? selectedFuelOrder;
    [ObservableProperty] private TankDto? selectedTank;
    [ObservableProperty] private SupplierListItemDto? selectedSupplier;
    [ObservableProperty] private DateTime receiptDate;
    [ObservableProperty] private decimal dipBeforeLiters;
    [ObservableProperty] private decimal dipAfterLiters;
    [ObservableProperty] private decimal supplierStatedQuantityLiters;
    [ObservableProperty] private decimal unitCost;
    [ObservableProperty] private string? supplierInvoiceNo;
    // Decanting check: the truck's paperwork and seals recorded with the receipt.
    [ObservableProperty] private string? tankLorryNo;
    [ObservableProperty] private string? driverName;
    [ObservableProperty] private string? sealNumbers;
    [ObservableProperty] private bool? sealsIntact;
    [ObservableProperty] private string invoiceDensityText = string.Empty;
    [ObservableProperty] private string observedDensityText = string.Empty;
    [ObservableProperty] private string temperatureText = string.Empty;
    [ObservableProperty] private bool costPending;
    // Freight/forwarding - free text while typing (avoids a decimal↔string formatting feedback
    // loop in the textbox); parsed on save and fed into LandedCostText for the live preview.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LandedCostText))]
    private string freightText = string.Empty;
    [ObservableProperty] private bool freightOnSupplierBill = true;
    [ObservableProperty] private string? freightPaidTo;
    // Only needed when paying someone other than the supplier on the spot - schema default covers the rest.
    [ObservableProperty] private string freightPaymentMode = "Cash";
    public IReadOnlyList<string> FreightPaymentModes { get; } = new[] { "Cash", "Bank" };

    [ObservableProperty] private bool showCostPendingOnly;

    [ObservableProperty] private string selectedPaymentMode = "Bank";
    public ObservableCollection<string> PaymentModeOptions { get; } = new ObservableCollection<string>
        { "Bank", "Cash", "Cheque", "Card" };

    [ObservableProperty] private string? statusMessage;

    /// <summary>Shown on the Tank Receiving tile so an operator can see cost-pending receipts
    /// waiting for the invoice without opening the screen.</summary>
    public int CostPendingCount => _pendingCount;
    private int _pendingCount;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private TankReceiptDto? selectedReceipt;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditing))]
    private int? editingReceiptId;

    /// <summary>True while correcting an existing receipt rather than recording a new one.</summary>
    public bool IsEditing => EditingReceiptId is not null;

    /// <summary>True when there are delivery orders awaiting receipt.</summary>
    public bool HasFuelOrders => FuelOrders.Count > 0;

    public TankReceivingViewModel(IFuelStationApiClient fuelApi, ISupplierApiClient supplierApi,
        PermissionContext permissions, IPumpOperationsApiClient? pumpOps = null,
        RetailPOS.Client.Core.Services.UserSessionService? session = null,
        IPumpRoutineApiClient? routine = null)
    {
        // Delivery orders awaiting receipt are only available when the routine client is registered.
        _routine = routine;
        // _routine is assigned before this call because LoadFuelOrdersAsync dereferences it; the
        // other fields are not used by that load.
        if (routine is not null)
            _ = LoadFuelOrdersAsync();
        _fuelApi = fuelApi;
        _supplierApi = supplierApi;
        _permissions = permissions;
        _pumpOps = pumpOps;
        _session = session;
        ReceiptDate = DateTime.Now;
        _ = InitializeAsync();
    }

    private async Task LoadFuelOrdersAsync()
    {
        try
        {
            // The list is cleared before the request, so a failed load leaves it empty rather than
            // stale.
            FuelOrders.Clear();
            // Outstanding orders only — a partial arrival
            // needs another receipt to add the rest.
            var orders = await _routine!.GetFuelOrdersAsync(openOnly: true);
            foreach (var order in orders) FuelOrders.Add(order);
            OnPropertyChanged(nameof(HasFuelOrders));
        }
        catch { } // a failure here must not break the screen
    }

    /// <summary>Live preview of the landed cost per litre: supplier price plus the freight spread
    /// over the supplier-stated quantity.</summary>
    public string? LandedCostText
    {
        get
        {
            // Unparseable or negative freight counts as 0 here, so the preview disappears instead
            // of showing a wrong figure.
            var f = FreightValue;
            if (f <= 0 || SupplierStatedQuantityLiters <= 0) return null;
            // Example: unit cost 2.10, freight 500 and stated quantity 10,000 L give 2.10 + 500 /
            // 10,000 = 2.15.
            return (UnitCost + f / SupplierStatedQuantityLiters).ToString("N2");
        }
    }

    /// <summary>
    /// SaveAsync rejects unparseable or negative freight text first, so a saved receipt only gets 0
    /// here when the box is empty or holds zero.
    /// </summary>
    private decimal FreightValue => decimal.TryParse(FreightText, out var v) && v > 0 ? v : 0m;

    /// <summary>Dip After minus Dip Before minus the supplier-stated quantity. 0 means the tank
    /// gained exactly what the supplier stated; a negative number means less arrived than stated,
    /// a positive one means more.</summary>
    public decimal VarianceLiters => DipAfterLiters - DipBeforeLiters - SupplierStatedQuantityLiters;

    /// <summary>Starts correcting an existing receipt: loads it back into the form and switches the
    /// save button to "Save correction".</summary>
    [RelayCommand]
    private void EditReceipt(TankReceiptDto? receipt)
    {
        if (receipt is null) return;

        if (!_permissions.CanEdit(PermissionModule.Purchases))
        { StatusMessage = "You don't have permission to change tank receipts."; return; }
        // Once a shortage has been claimed, a change to the quantities would no longer match the
        // purchase return already raised.
        if (receipt.IsShortClaimed)
        { StatusMessage = "A short-delivery claim was made on this receipt - it can no longer be changed."; return; }

        // Keep the current selection when the receipt's tank/supplier is no longer in the lists.
        SelectedTank = TankOptions.FirstOrDefault(t => t.Id == receipt.TankId) ?? SelectedTank;
        SelectedSupplier = SupplierOptions.FirstOrDefault(s => s.Id == receipt.SupplierId) ?? SelectedSupplier;
        ReceiptDate = receipt.ReceiptDate;
        DipBeforeLiters = receipt.DipBeforeLiters;
        DipAfterLiters = receipt.DipAfterLiters;
        SupplierStatedQuantityLiters = receipt.SupplierStatedQuantityLiters;
        UnitCost = receipt.UnitCost;
        SupplierInvoiceNo = receipt.SupplierInvoiceNo;
        CostPending = receipt.CostPending;
        FreightText = receipt.Freight > 0 ? receipt.Freight.ToString("0.##") : string.Empty;
        FreightOnSupplierBill = receipt.FreightOnSupplierBill;
        FreightPaidTo = receipt.FreightPaidTo;
        // A stored payment mode that is not in the options list leaves the current selection
        // unchanged.
        if (receipt.PaymentMode is { } pm && PaymentModeOptions.Contains(pm))
            SelectedPaymentMode = pm;
        TankLorryNo = receipt.Decanting?.TankLorryNo;
        DriverName = receipt.Decanting?.DriverName;
        SealNumbers = receipt.Decanting?.SealNumbers;
        SealsIntact = receipt.Decanting?.SealsIntact;
        // Missing density or temperature values become empty boxes, which Optional turns back into
        // null on save.
        InvoiceDensityText = receipt.Decanting?.InvoiceDensity?.ToString() ?? string.Empty;
        ObservedDensityText = receipt.Decanting?.ObservedDensity?.ToString() ?? string.Empty;
        TemperatureText = receipt.Decanting?.TemperatureC?.ToString() ?? string.Empty;
        EditingReceiptId = receipt.Id;
        StatusMessage = $"Editing receipt {receipt.PurchaseInvoiceNo} - change it and press Save, or Cancel edit.";
    }

    private void ClearFreight()
    {
        FreightText = string.Empty;
        FreightOnSupplierBill = true;
        FreightPaidTo = null;
        FreightPaymentMode = "Cash";
    }

    [RelayCommand]
    private void CancelEdit()
    {
        EditingReceiptId = null;
        // Tank, supplier, date, dips and payment mode are left as they are so the next receipt can
        // start from them.
        SupplierStatedQuantityLiters = 0;
        UnitCost = 0;
        SupplierInvoiceNo = null;
        CostPending = false;
        ClearFreight();
        TankLorryNo = DriverName = SealNumbers = null;
        SealsIntact = null;
        InvoiceDensityText = ObservedDensityText = TemperatureText = string.Empty;
        StatusMessage = null;
    }

    /// <summary>
    /// Empty or unparseable text becomes null, so these optional readings never block a save.
    /// </summary>
    private static decimal? Optional(string text) =>
        decimal.TryParse(text, out var v) ? v : null;

    /// <summary>Claims a short delivery on the selected receipt against its supplier, which raises
    /// a purchase return for the shortage.</summary>
    [RelayCommand]
    private async Task ClaimShortageAsync()
    {
        // Claiming needs the pump-operations client; without it the command does nothing.
        if (SelectedReceipt is null || _pumpOps is null) return;
        if (!_permissions.CanAdd(PermissionModule.Purchases))
        {
            StatusMessage = "You don't have permission to record tank receipts.";
            return;
        }

        try
        {
            // Without a session the claim is sent with user id 0.
            var purchaseReturnNo = await _pumpOps.ClaimShortDeliveryAsync(
                SelectedReceipt.Id, _session?.UserId ?? 0);
            StatusMessage = $"Shortage claimed from the supplier - purchase return {purchaseReturnNo}.";
            // Reloading refreshes the receipt's claimed state, so the same receipt is then blocked
            // from editing.
            await LoadRecentAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not claim the shortage: " + ex.Message;
        }
    }

    [RelayCommand]
    private Task RefreshAsync() => InitializeAsync();

    private async Task InitializeAsync()
    {
        // The current tank/supplier selection is kept across reloads.
        try
        {
            {
                var keepTankId = SelectedTank?.Id;
                var keepSupplierId = SelectedSupplier?.Id;

                var tanks = await _fuelApi.GetTanksAsync();
                TankOptions.Clear(); foreach (var t in tanks) TankOptions.Add(t);
                // When the reload changes the selection, OnSelectedTankChanged resets Dip Before
                // to the tank's stock, so after a save it starts from the new balance.
                SelectedTank = TankOptions.FirstOrDefault(t => t.Id == keepTankId) ?? TankOptions.FirstOrDefault();

                var suppliers = await _supplierApi.SearchAsync(null);
                SupplierOptions.Clear(); foreach (var s in suppliers) SupplierOptions.Add(s);
                // Recent receipts must be loaded before the supplier is chosen, because with no
                // earlier selection the default is the supplier of the most recent receipt.
                await LoadRecentAsync();
                SelectedSupplier = SupplierOptions.FirstOrDefault(s => s.Id == (keepSupplierId ?? RecentReceipts.FirstOrDefault()?.SupplierId))
                                   ?? SupplierOptions.FirstOrDefault();
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load this screen: " + ex.Message + " - press Refresh to try again.";
        }
    }

    private async Task LoadRecentAsync()
    {
        var recent = await _fuelApi.GetTankReceiptsAsync();
        RecentReceipts.Clear();
        // The cost-pending filter lists every pending receipt; unfiltered, only the first 15
        // returned are shown.
        foreach (var r in ShowCostPendingOnly ? recent.Where(r => r.CostPending) : recent.Take(15))
            RecentReceipts.Add(r);
        // The count comes from the full list, not the filtered or trimmed one, so the tile stays
        // right whichever filter is on.
        _pendingCount = recent.Count(r => r.CostPending);
        OnPropertyChanged(nameof(CostPendingCount));
    }

    partial void OnSelectedTankChanged(TankDto? value)
    {
        // Default the starting dip to the tank's last known balance so operators only type what
        // changed (the amount added), not the whole figure again.
        if (value is not null) DipBeforeLiters = value.CurrentStockLiters;
    }

    partial void OnDipBeforeLitersChanged(decimal value) => OnPropertyChanged(nameof(VarianceLiters));
    partial void OnDipAfterLitersChanged(decimal value) => OnPropertyChanged(nameof(VarianceLiters));
    partial void OnSupplierStatedQuantityLitersChanged(decimal value)
    {
        OnPropertyChanged(nameof(VarianceLiters));
        OnPropertyChanged(nameof(LandedCostText));
    }
    partial void OnUnitCostChanged(decimal value) => OnPropertyChanged(nameof(LandedCostText));
    partial void OnShowCostPendingOnlyChanged(bool value)
    {
        // Refreshed from the server whenever the filter flips, so the list and the
        // pending count don't go stale.
        _ = LoadRecentAsync();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // A new receipt needs add permission; a correction needs edit permission.
        if (!IsEditing ? !_permissions.CanAdd(PermissionModule.Purchases)
                       : !_permissions.CanEdit(PermissionModule.Purchases))
        {
            StatusMessage = "You don't have permission to record tank receipts.";
            return;
        }

        // A unit cost of 0 is accepted only when the cost is marked pending, for deliveries whose
        // invoice has not arrived yet.
        if (SelectedTank is null || SelectedSupplier is null || SupplierStatedQuantityLiters <= 0
            || UnitCost < 0 || (UnitCost == 0 && !CostPending))
        { StatusMessage = "Tank, Supplier, a positive Quantity, and Unit Cost are required."; return; }

        // Example: before 3,000 and after 12,950 with 10,000 stated gives a variance of -50 L, a
        // shortage.
        if (DipAfterLiters < DipBeforeLiters)
        { StatusMessage = "Dip After cannot be less than Dip Before - the fuel level can't drop during a delivery."; return; }

        if (!string.IsNullOrWhiteSpace(FreightText) &&
            (!decimal.TryParse(FreightText, out var freightCheck) || freightCheck < 0))
        { StatusMessage = "Freight must be a number (or leave it empty)."; return; }

        // Capacity is checked only against Dip After, since a valid Dip Before cannot be higher.
        if (DipAfterLiters > SelectedTank.CapacityLiters)
        {
            StatusMessage = $"Dip After ({DipAfterLiters:N2} L) exceeds this tank's capacity ({SelectedTank.CapacityLiters:N2} L). Check the reading or the tank's capacity setting.";
            return;
        }

        IsBusy = true;
        try
        {
            // Enum.Parse throws for a name PaymentMode does not define; the catch below reports it
            // as a failed save.
            var paymentMode = Enum.Parse<PaymentMode>(SelectedPaymentMode);

            var req = new CreateTankReceiptDto(
                SelectedTank.Id,
                SelectedSupplier.Id,
                ReceiptDate,
                DipBeforeLiters,
                DipAfterLiters,
                SupplierStatedQuantityLiters,
                UnitCost,
                paymentMode,
                new TankDecantingCheckDto(
                    TankLorryNo, DriverName, SealNumbers, SealsIntact,
                    Optional(InvoiceDensityText), Optional(ObservedDensityText), Optional(TemperatureText)),
                SupplierInvoiceNo,
                SelectedFuelOrder?.PurchaseOrderId,
                CostPending,
                FreightValue,
                FreightOnSupplierBill,
                FreightPaidTo,
                FreightPaymentMode == "Bank" ? PaymentMode.Bank : PaymentMode.Cash);

            if (EditingReceiptId is { } editId)
            {
                var updated = await _fuelApi.UpdateTankReceiptAsync(editId, req, _session?.UserId ?? 0);
                // CancelEdit clears StatusMessage, so the message has to be set after it, not
                // before.
                CancelEdit();
                StatusMessage = $"Receipt corrected - purchase is now {updated.PurchaseInvoiceNo}.";
                // Reloading picks up the corrected stock and the updated receipt list.
                await InitializeAsync();
            }
            else
            {
                var result = await _fuelApi.RecordTankReceiptAsync(req);
                // Variance comes from the server result, not from the local VarianceLiters.
                StatusMessage = $"Saved - {result.PurchaseInvoiceNo}. Variance: {result.VarianceLiters:N2} L."
                    + (result.VarianceLiters < 0
                        ? " Select it on the right and press \"Claim shortage\" to raise a credit note to the supplier."
                        : "");
                // Keep the tank/supplier selection, just reset the volume fields for the next receipt.
                SupplierStatedQuantityLiters = 0;
                // Dip Before is not reset here; the reload sets it to the tank's new stock when
                // the tank selection changes.
                DipAfterLiters = 0;
                UnitCost = 0;
                SupplierInvoiceNo = null;
                CostPending = false;
                ClearFreight();
                TankLorryNo = DriverName = SealNumbers = null;
                SealsIntact = null;
                InvoiceDensityText = ObservedDensityText = TemperatureText = string.Empty;
                await InitializeAsync();
            }
        }
        catch (Exception ex) { StatusMessage = "Save failed: " + ex.Message; }
        finally { IsBusy = false; }
    }
}
