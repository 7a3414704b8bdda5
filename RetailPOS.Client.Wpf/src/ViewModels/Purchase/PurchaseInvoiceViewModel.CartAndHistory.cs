/*
 * Runs the cart-and-history side of the purchase screen: building cart lines, filling batch
 * details from GS1 scans, opening saved purchases read-only, and then modifying, voiding, holding
 * and recalling them. `CartLines` is the shared cart, and every line change feeds
 * `RecalculateTotals`. While `ViewedInvoice` is set, the screen is in viewing mode and
 * `BlockedWhileViewing` turns away data entry; Modify leaves that mode and records the original in
 * `_modifying`. Held drafts live as one serialized value under the settings key
 * "Purchase.HeldDrafts", which is read, changed through `PurchaseHeldDraftStore` and written back
 * whole. Commands that call the server go through `RunExclusiveAsync`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Purchase;

/// <summary>
/// Purchase Invoice - stock in. Priced off the product's cost price; the human edits qty/cost/discount/tax.
/// </summary>
public partial class PurchaseInvoiceViewModel : ObservableObject, IDisposable
{
    /// <summary>Builds a cart line for a product, with its unit choices, and keeps totals in step with it.</summary>
    private PurchaseLineViewModel NewLine(ProductDetailDto product, string name, int unitId, string unitAbbr, decimal unitCost)
    {
        // Unlike `AddProductToCart`, takes tax rate, batch tracking and unit choices from the
        // product DTO rather than from separate arguments.
        var line = new PurchaseLineViewModel
        {
            ProductId = product.Id,
            ProductName = name,
            UnitId = unitId,
            UnitAbbreviation = unitAbbr,
            UnitCost = unitCost,
            TracksBatches = product.TracksBatches,
            TaxPct = product.TaxRatePercent,
        };

        // A null unit list leaves the line with no unit choices rather than failing.
        foreach (var option in product.AvailableUnits ?? Array.Empty<ProductUnitOptionDto>())
        {
            line.UnitOptions.Add(option);
        }

        // If `unitId` is not among the options, the selected option stays null while `UnitId`
        // still holds the id.
        line.SelectedUnitOption = line.UnitOptions.FirstOrDefault(u => u.Id == unitId);
        // Any property change on the line, such as qty, cost or discount, triggers a full totals
        // recalculation.
        line.PropertyChanged += (_, _) => RecalculateTotals();
        return line;
    }

    /// <summary>Adds one of the product to the cart - a second add of the same product bumps its qty.</summary>
    private void AddProductToCart(
        int productId,
        string name,
        int unitId,
        string unitAbbr,
        decimal costPrice,
        bool tracksBatches,
        decimal taxPercent = 0m,
        IReadOnlyList<ProductUnitOptionDto>? availableUnits = null)
    {
        if (BlockedWhileViewing())
        {
            return;
        }

        // Matches on product only, not unit, so adding the same product under another unit bumps
        // the existing line in its existing unit.
        var existing = CartLines.FirstOrDefault(l => l.ProductId == productId);
        if (existing is not null)
        {
            // For example, qty 2 becomes 3; the line's own change handler recalculates, and so
            // does the call below.
            existing.Qty += 1m;
        }
        else
        {
            // Builds the line from the passed values rather than a product DTO, but wires options,
            // selection and the totals handler the same way `NewLine` does.
            var line = new PurchaseLineViewModel
            {
                ProductId = productId,
                ProductName = name,
                UnitId = unitId,
                UnitAbbreviation = unitAbbr,
                UnitCost = costPrice,
                TracksBatches = tracksBatches,
                TaxPct = taxPercent,
            };

            foreach (var option in availableUnits ?? Array.Empty<ProductUnitOptionDto>())
            {
                line.UnitOptions.Add(option);
            }

            line.SelectedUnitOption = line.UnitOptions.FirstOrDefault(u => u.Id == unitId);
            line.PropertyChanged += (_, _) => RecalculateTotals();
            CartLines.Add(line);
        }

        RecalculateTotals();
        // A successful add clears any earlier warning.
        StatusMessage = null;
    }

    [RelayCommand]
    private Task ScanBatchBarcodeAsync() => RunExclusiveAsync(ScanBatchBarcodeCoreAsync);

    /// <summary>Reads batch/expiry/GTIN/serial off a GS1 scan into the selected cart line.</summary>
    private async Task ScanBatchBarcodeCoreAsync()
    {
        if (BlockedWhileViewing())
        {
            return;
        }
        // The scan needs a target line, because the barcode carries batch data but does not add a
        // product.
        if (SelectedCartLine is null)
        {
            StatusMessage = "Select a line in the cart first, then scan the medicine's barcode.";
            return;
        }
        if (string.IsNullOrWhiteSpace(BatchScanInput))
        {
            StatusMessage = "Scan or paste the barcode first.";
            return;
        }

        try
        {
            // Input is trimmed before it is sent, and the call is passed no cancellation.
            var scan = await _gs1Api.ScanBarcodeAsync(BatchScanInput.Trim(), CancellationToken.None);

            // A scan that yields only a serial number is treated as unreadable, because at least a
            // batch, expiry or GTIN is needed.
            if (scan.BatchNo is null && scan.ExpiryDate is null && scan.Gtin is null)
            {
                StatusMessage = "Could not read a batch/expiry/GTIN from that scan - check it's a GS1 DataMatrix code, or enter the details manually.";
                BatchScanInput = string.Empty;
                return;
            }

            // Only fields present in the scan overwrite the line, so a partial scan keeps values
            // already typed in.
            if (!string.IsNullOrWhiteSpace(scan.BatchNo))
            {
                SelectedCartLine.BatchNo = scan.BatchNo;
            }
            if (scan.ExpiryDate.HasValue)
            {
                SelectedCartLine.ExpiryDate = scan.ExpiryDate;
            }
            if (!string.IsNullOrWhiteSpace(scan.Gtin))
            {
                SelectedCartLine.Gtin = scan.Gtin;
            }
            if (!string.IsNullOrWhiteSpace(scan.SerialNumber))
            {
                SelectedCartLine.SerialNumber = scan.SerialNumber;
            }

            // The details are written either way; a GTIN that matches a different product only
            // changes the message to a warning.
            StatusMessage = scan.MatchedProductId is null || scan.MatchedProductId == SelectedCartLine.ProductId
                ? "Batch details filled in from the scan."
                : "Scanned OK, but this GTIN matches \"" + scan.MatchedProductName + "\" - double check you scanned the right line.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Scan failed: " + ex.Message;
        }
        finally
        {
            // Clears the box on every path, including failures, so the next scan starts empty.
            BatchScanInput = string.Empty;
        }
    }

    [RelayCommand]
    private void RemoveLine(PurchaseLineViewModel line)
    {
        if (BlockedWhileViewing())
        {
            return;
        }

        // The line is removed before totals are recalculated, so the totals no longer count it.
        CartLines.Remove(line);
        RecalculateTotals();
    }

    [RelayCommand]
    private void ClearCart()
    {
        if (BlockedWhileViewing())
        {
            return;
        }

        // Empties the whole cart in one step, then refreshes totals.
        CartLines.Clear();
        RecalculateTotals();
    }

    /// <summary>
    /// Both flags are exposed so bindings can show or hide without a converter.
    /// </summary>
    public bool IsViewingInvoice => ViewedInvoice is not null;
    public bool IsNotViewingInvoice => ViewedInvoice is null;

    /// <summary>Same gate as Sales (19.10): Modify only while nothing after it
    /// depends on it; Void allowed over those checks.</summary>
    public bool CanModifyViewed => ViewedInvoice is not null && _viewedListItem is { CanModify: true };
    /// <summary>
    /// Void needs the invoice not already cancelled and a history item whose block reason is null
    /// or non-empty, and no mention of a return. For example, a block reason of "Has returns" turns
    /// Void off, while any other non-empty reason still allows it.
    /// </summary>
    public bool CanVoidViewed => ViewedInvoice is { Status: not "Cancelled" } && _viewedListItem is { BlockReason: null or { Length: > 0 } } && !HasReturnsBlock;
    // Voiding is off once the block reason mentions a return.
    private bool HasReturnsBlock =>
        _viewedListItem?.BlockReason?.Contains("return", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Banner line for the viewed purchase - empty while just composing one.</summary>
    public string ViewedInvoiceSummary =>
        ViewedInvoice is null ? ""
        : $"{ViewedInvoice.InvoiceNo}  ·  {ViewedInvoice.InvoiceDate:dd-MMM HH:mm}  ·  {ViewedInvoice.SupplierName}  ·  {CurrencyDisplay.Symbol} {ViewedInvoice.TotalAmount:N2}  ·  {ViewedInvoice.PaymentMode}"
          + (ViewedInvoice.Status == "Cancelled" ? "  ·  " + _loc["UI.History.Cancelled"] : "");

    /// <summary>Why Void/Modify is off - empty when no saved purchase is open.</summary>
    public string ViewedInvoiceNote =>
        _viewedListItem is null ? "" : _viewedListItem.BlockReason ?? _loc["Purchase.History.NoteModify"];

    /// <summary>True when the cashier tries to enter data while viewing; says so and shakes.</summary>
    private bool BlockedWhileViewing()
    {
        // Outside viewing mode, nothing is blocked and no message is set.
        if (!IsViewingInvoice)
        {
            return false;
        }

        StatusMessage = "You are viewing a saved purchase - close it (or Modify it) before entering a new one.";
        // Incrementing, rather than setting, makes each blocked attempt a new change the view can
        // react to.
        ShakeSignal++;
        return true;
    }

    [RelayCommand]
    private Task ShowHistoryAsync() => RunExclusiveAsync(ShowHistoryCoreAsync);

    private async Task ShowHistoryCoreAsync()
    {
        // History replaces the grid, so opening it over an unsaved cart would lose it.
        if (!IsViewingInvoice && CartLines.Count > 0)
        {
            // Only blocks when composing; while a saved purchase is open, its lines are a
            // read-only copy and can be replaced.
            StatusMessage = "Save, hold or clear the current purchase before opening History.";
            ShakeSignal++;
            return;
        }

        var dialog = new Views.Purchase.PurchaseHistoryWindow(_purchaseApi)
        {
            Owner = System.Windows.Application.Current?.MainWindow,
        };

        // A closed dialog or one with no selection leaves the screen as it was.
        if (dialog.ShowDialog() != true || dialog.Selected is not { } pick)
        {
            return;
        }

        await OpenViewedAsync(pick);
    }

    /// <summary>
    /// Loads a saved purchase into the header + cart, read-only; shared by History
    /// and the refresh after a void.
    /// </summary>
    private async Task OpenViewedAsync(PurchaseHistoryItemDto pick)
    {
        PurchaseInvoiceResultDto invoice;
        try
        {
            // Always refetches the full invoice by id, so the history item only supplies the id
            // and the block state.
            invoice = await _purchaseApi.GetByIdAsync(pick.Id);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not open the purchase: " + ex.Message;
            return;
        }

        // A null result means the record is gone; the current screen is left untouched.
        if (invoice is null)
        {
            StatusMessage = "That invoice no longer exists.";
            return;
        }

        // Resets the screen before loading, so nothing from the previous purchase leaks into the
        // view.
        StartNewCore();

        foreach (var line in invoice.Lines)
        {
            // These lines get no unit options and no totals handler, because they are only
            // displayed; totals are computed once below.
            CartLines.Add(new PurchaseLineViewModel
            {
                ProductId = line.ProductId,
                ProductName = line.ProductName,
                UnitId = line.UnitId,
                UnitAbbreviation = line.UnitAbbreviation,
                Qty = line.Qty,
                UnitCost = line.UnitCost,
                DiscountPct = line.DiscountPct,
                TaxPct = line.TaxPct,
                BatchNo = line.BatchNo ?? string.Empty,
                ExpiryDate = line.ExpiryDate,
                Gtin = line.Gtin,
                SerialNumber = line.SerialNumber,
                TracksBatches = !string.IsNullOrEmpty(line.BatchNo),
            });
        }

        OtherCharges = invoice.OtherCharges;

        RestorePayment(invoice.PaymentMode, invoice.PaymentParts);
        BankChoice.Select(invoice.MoneyAccountId);

        PaidAmount = invoice.PaidAmount;

        // A null B2B flag leaves the current setting as it is.
        if (invoice.IsB2B is { } b2b)
        {
            IsB2B = b2b;
        }

        ReferenceNo = invoice.ReferenceNo;
        Notes = invoice.Notes;
        _viewedListItem = pick;
        ViewedInvoice = invoice;
        RecalculateTotals();
        // Shows the void reason only for a cancelled invoice that has one; otherwise the message
        // is cleared.
        StatusMessage = invoice.Status == "Cancelled" && invoice.VoidReason is { } voidReason
            ? "Voided: " + voidReason
            : null;
    }

    [RelayCommand]
    private void CloseViewedInvoice()
    {
        // Does nothing when no saved purchase is open.
        if (!IsViewingInvoice)
        {
            return;
        }

        // Resets the form and then puts the default supplier and warehouse pickers back.
        StartNewCore();
        RestoreDefaultPickers();
    }

    [RelayCommand]
    private async Task PrintViewedA4Async()
    {
        // Reads the invoice once into a local, so the id printed is the one that was checked.
        var invoice = ViewedInvoice;
        if (invoice is null)
        {
            return;
        }

        try
        {
            await _a4Print.ShowPurchaseInvoiceAsync(invoice.Id, CancellationToken.None);
        }
        catch (Exception ex)
        {
            StatusMessage = "A4 invoice could not be printed: " + ex.Message;
        }
    }

    [RelayCommand]
    private Task ModifyViewedAsync() => RunExclusiveAsync(ModifyViewedCoreAsync);

    private async Task ModifyViewedCoreAsync()
    {
        var invoice = ViewedInvoice;
        if (invoice is null || _viewedListItem is null)
        {
            return;
        }

        // The edit permission is checked first, then the server-supplied block reason, which is
        // shown as it is.
        if (!_permissions.CanEdit(PermissionModule.Purchase))
        {
            StatusMessage = "You don't have permission to modify purchases.";
            ShakeSignal++;
            return;
        }
        if (_viewedListItem.BlockReason is { } block)
        {
            StatusMessage = block;
            ShakeSignal++;
            return;
        }

        // Reason is captured up front but the original stays
        // untouched until re-Save - Cancel is always safe.
        var prompt = new Views.Sales.ReasonPromptWindow(
            _loc["Purchase.History.ModifyTitle"],
            string.Format(_loc["Purchase.History.ModifyMessage"], invoice.InvoiceNo),
            _loc["Purchase.History.ModifyConfirm"])
        {
            Owner = System.Windows.Application.Current?.MainWindow,
        };
        // Cancelling the prompt leaves the viewed invoice open and unchanged.
        if (prompt.ShowDialog() != true)
        {
            return;
        }
        // Looks up the supplier and warehouse before the view is cleared; if either is no longer
        // listed, the current picker value is kept.
        var supplier = SupplierOptions.FirstOrDefault(s => s.Id == invoice.SupplierId);
        var warehouse = WarehouseOptions.FirstOrDefault(w => w.Id == invoice.WarehouseId);

        // Clearing the view ends viewing mode, so `BlockedWhileViewing` stops blocking edits to
        // the rebuilt cart.
        ViewedInvoice = null;
        _viewedListItem = null;
        CartLines.Clear();
        // Keeps the original's id, number, the entered reason, its date and its purchase order for
        // the later Save.
        _modifying = (invoice.Id, invoice.InvoiceNo, prompt.Reason, invoice.InvoiceDate, invoice.PurchaseOrderId);
        // The dependent properties are computed, so they must be announced by hand after each
        // change to `_modifying`.
        OnModifyingChanged();

        if (supplier is not null) SelectedSupplier = supplier;
        if (warehouse is not null) SelectedWarehouse = warehouse;
        ReferenceNo = invoice.ReferenceNo;
        OtherCharges = invoice.OtherCharges;
        RestorePayment(invoice.PaymentMode, invoice.PaymentParts);
        BankChoice.Select(invoice.MoneyAccountId);
        PaidAmount = invoice.PaidAmount;
        if (invoice.IsB2B is { } b2b) IsB2B = b2b;
        Notes = invoice.Notes;
        // The note box opens only if the original had notes.
        ShowNoteEntry = !string.IsNullOrWhiteSpace(invoice.Notes);

        // Counts lines whose product no longer exists, so the message can report how many were
        // dropped.
        int missing = 0;
        foreach (var line in invoice.Lines)
        {
            // Fetches each product in turn, one call per line; a failing call is not caught here,
            // leaving only the lines already added.
            var product = await _productApi.GetByIdAsync(line.ProductId);
            if (product is null) { missing++; continue; }

            // A zero unit id falls back to the product's purchase unit.
            int unitId = line.UnitId != 0 ? line.UnitId : product.PurchaseUnitId;
            // Uses `NewLine`, so rebuilt lines get unit choices and live totals, unlike read-only
            // viewed lines.
            var vm = NewLine(product, line.ProductName, unitId, line.UnitAbbreviation, line.UnitCost);
            vm.Qty = line.Qty;
            vm.DiscountPct = line.DiscountPct;
            // Restores the saved tax rate over the product's current rate that `NewLine` applied.
            vm.TaxPct = line.TaxPct;
            vm.BatchNo = line.BatchNo ?? string.Empty;
            vm.ExpiryDate = line.ExpiryDate;
            vm.Gtin = line.Gtin;
            vm.SerialNumber = line.SerialNumber;
            CartLines.Add(vm);
        }

        // Totals are recalculated once more after all lines are in.
        RecalculateTotals();
        StatusMessage = missing == 0
            ? $"Modifying {invoice.InvoiceNo}: correct the items and Save - the corrected purchase replaces it (stock and accounts reversed) under a new number. Nothing changes until you Save."
            : $"Modifying {invoice.InvoiceNo}: {missing} item(s) no longer exist and were left out. Correct the items and Save - nothing changes until you Save.";
    }

    /// <summary>
    /// Empty unless a modify is in progress.
    /// </summary>
    public string ModifyBannerText =>
        _modifying is { } m
            ? string.Format(_loc["Purchase.History.ModifyBanner"], m.InvoiceNo)
            : "";

    /// <summary>
    /// Busy wins over modify, so the button shows processing text during a save.
    /// </summary>
    public string SaveButtonText => IsBusy
        ? _loc["SalesInvoice.Processing"]
        : IsModifying ? _loc["Purchase.SaveChanges"] : _loc["Common.Save"];

    /// <summary>
    /// Must be called after every change to `_modifying`, or bound text such as the banner and
    /// button label goes stale.
    /// </summary>
    private void OnModifyingChanged()
    {
        OnPropertyChanged(nameof(IsModifying));
        OnPropertyChanged(nameof(ModifyBannerText));
        OnPropertyChanged(nameof(SaveButtonText));
        OnPropertyChanged(nameof(CanPickPurchaseOrder));
    }

    [RelayCommand]
    private void CancelModify()
    {
        if (!IsModifying)
        {
            return;
        }

        // The number is read before the reset, so the message can still name it.
        var numberBeingModified = _modifying!.Value.InvoiceNo;
        StartNewCore();
        RestoreDefaultPickers();
        StatusMessage = "Modify cancelled - " + numberBeingModified + " is unchanged.";
    }

    // ===== VOID (behavior spec 19.11) =====

    [RelayCommand]
    private void OpenVoidPrompt()
    {
        var invoice = ViewedInvoice;
        if (invoice is null)
        {
            return;
        }
        // A cancelled invoice cannot be voided again; the user is told why.
        if (invoice.Status == "Cancelled")
        {
            StatusMessage = invoice.InvoiceNo + " is already voided.";
            ShakeSignal++;
            return;
        }
        // Voiding needs delete rights, a stricter check than the edit rights Modify needs.
        if (!_permissions.CanDelete(PermissionModule.Purchase))
        {
            StatusMessage = "Voiding a purchase invoice needs a manager (someone with delete rights on Purchases).";
            ShakeSignal++;
            return;
        }

        // Each opening starts with an empty reason.
        VoidReasonInput = string.Empty;
        IsVoidPromptOpen = true;
    }

    [RelayCommand]
    private void CancelVoidPrompt() => IsVoidPromptOpen = false;

    [RelayCommand]
    private Task ConfirmVoidAsync() => RunExclusiveAsync(ConfirmVoidCoreAsync);

    private async Task ConfirmVoidCoreAsync()
    {
        var invoice = ViewedInvoice;
        if (invoice is null)
        {
            return;
        }
        // A blank or whitespace reason is refused, and the prompt's own shake signal fires rather
        // than the screen's.
        if (string.IsNullOrWhiteSpace(VoidReasonInput))
        {
            StatusMessage = "A reason is required to void this invoice.";
            VoidShakeSignal++;
            return;
        }

        try
        {
            // Sends user id 0 when there is no session.
            var result = await _purchaseApi.VoidInvoiceAsync(
                invoice.Id, _session?.UserId ?? 0, VoidReasonInput);

            IsVoidPromptOpen = false;
            // Rebuilds a history item from the void result so `OpenViewedAsync` can reload it; the
            // non-empty block reason keeps Modify and Void off afterwards.
            var refetched = new PurchaseHistoryItemDto(
                result.Id, result.InvoiceNo, result.InvoiceDate, result.SupplierName,
                result.ReferenceNo, result.Lines.Count, result.TotalAmount, result.PaidAmount,
                result.PaymentMode, result.Status, "This purchase is already cancelled.");
            await OpenViewedAsync(refetched);
            // Set after reloading, because `OpenViewedAsync` writes its own status message.
            StatusMessage = "Voided " + result.InvoiceNo + ".";
            // Today's summary and the supplier balance both change when a purchase is voided, so
            // both are reloaded.
            await LoadTodaySummaryAsync();
            await LoadSupplierBalanceAsync(SelectedSupplier?.Id);
        }
        catch (Exception ex)
        {
            StatusMessage = "Void failed: " + ex.Message;
            VoidShakeSignal++;
        }
    }

    // ===== HELD DRAFTS (behavior spec 19.15) =====

    /// <summary>
    /// Re-reads the held-draft count from the settings row. Errors keep the last count.
    /// </summary>
    private async Task RefreshHeldDraftCountAsync()
    {
        try
        {
            var json = await _settingsApi.GetValueAsync("Purchase.HeldDrafts");
            // The count is the number of drafts parsed from the stored value.
            HeldDraftCount = PurchaseHeldDraftStore.Parse(json).Count;
        }
        catch
        {
            // Keep the last known count.
        }
    }

    [RelayCommand]
    private Task HoldPurchaseAsync() => RunExclusiveAsync(HoldPurchaseCoreAsync);

    private async Task HoldPurchaseCoreAsync()
    {
        if (BlockedWhileViewing())
        {
            return;
        }
        // A modify in progress must be saved or cancelled first, because a draft does not record
        // the `_modifying` link.
        if (IsModifying)
        {
            StatusMessage = "A purchase being modified can't be put on hold - Save it or cancel the modify.";
            ShakeSignal++;
            return;
        }
        if (!_permissions.CanAdd(PermissionModule.Purchase))
        {
            StatusMessage = "You don't have permission to record purchases.";
            ShakeSignal++;
            return;
        }
        if (CartLines.Count == 0)
        {
            StatusMessage = "Nothing to hold - add at least one item.";
            ShakeSignal++;
            return;
        }

        // A recalled draft keeps its id; otherwise a new GUID in "N" form (32 hex digits, no
        // hyphens) is used.
        var draft = new PurchaseHeldDraft
        {
            Id = _resumedDraftId ?? Guid.NewGuid().ToString("N"),
            HeldBy = _session?.FullName,
            TerminalId = _session?.TerminalId,
            SupplierId = SelectedSupplier?.Id,
            SupplierName = SelectedSupplier?.Name ?? string.Empty,
            WarehouseId = SelectedWarehouse?.Id,
            PurchaseOrderId = SelectedPurchaseOrder?.Id,
            ReferenceNo = ReferenceNo,
            OtherCharges = OtherCharges,
            BillDiscountInput = BillDiscountInput,
            BillDiscountIsPercent = BillDiscountIsPercent,
            PaidAmount = PaidAmount,
            PaymentMode = SelectedPaymentMode,
            Notes = Notes,
            Lines = CartLines
                .Select(l => new PurchaseHeldDraftLine
                {
                    ProductId = l.ProductId,
                    ProductName = l.ProductName,
                    UnitId = l.UnitId,
                    Qty = l.Qty,
                    UnitCost = l.UnitCost,
                    DiscountPct = l.DiscountPct,
                    TaxPct = l.TaxPct,
                    BatchNo = string.IsNullOrWhiteSpace(l.BatchNo) ? null : l.BatchNo,
                    ExpiryDate = l.ExpiryDate,
                    Gtin = l.Gtin,
                    SerialNumber = l.SerialNumber,
                })
                .ToList(),
        };
        // The total is worked out from the draft's own lines and charges, not taken from the
        // screen.
        draft.Total = PurchaseHeldDraftStore.ComputeTotal(draft);

        try
        {
            // Reads the current list and writes back the whole list with this draft added.
            var json = await _settingsApi.GetValueAsync("Purchase.HeldDrafts");
            await _settingsApi.SetValueAsync(
                "Purchase.HeldDrafts",
                PurchaseHeldDraftStore.Add(json, draft));

            // The form is reset only after the write succeeds, so a failure keeps the cart on
            // screen.
            StartNewCore();
            RestoreDefaultPickers();
            StatusMessage = "Purchase held. Recall it later with Recall.";
            await RefreshHeldDraftCountAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not hold this purchase: " + ex.Message;
            ShakeSignal++;
        }
    }

    [RelayCommand]
    private Task RecallPurchaseAsync() => RunExclusiveAsync(RecallPurchaseCoreAsync);

    private async Task RecallPurchaseCoreAsync()
    {
        if (BlockedWhileViewing())
        {
            return;
        }
        // Recalling would replace the cart, so an unsaved cart or a modify in progress blocks it.
        if (CartLines.Count > 0 || IsModifying)
        {
            StatusMessage = "Save, hold or clear the current purchase before recalling a held one.";
            ShakeSignal++;
            return;
        }

        List<PurchaseHeldDraft> drafts;
        try
        {
            // Parsed once here; deletes made inside the window go straight to settings.
            var json = await _settingsApi.GetValueAsync("Purchase.HeldDrafts");
            drafts = PurchaseHeldDraftStore.Parse(json);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load held purchases: " + ex.Message;
            return;
        }

        // The window gets a delete callback, so each delete is saved as it happens.
        var win = new Views.Purchase.PurchaseHeldDraftsWindow(
            drafts, draft => DeleteDraftAsync(draft))
        {
            Owner = System.Windows.Application.Current?.MainWindow,
        };
        var picked = win.ShowDialog() == true ? win.Selected : null;

        // Refreshed whether or not a draft was picked, since deletes in the window change the
        // count.
        await RefreshHeldDraftCountAsync();

        if (picked is not null)
        {
            await LoadDraftAsync(picked);
        }
    }

    /// <summary>
    /// The window's Delete target - clears from the settings blob and
    /// reports whether it worked, so a failure leaves the draft listed.
    /// </summary>
    private async Task<bool> DeleteDraftAsync(PurchaseHeldDraft draft)
    {
        try
        {
            // Re-reads the latest value, removes the draft by id and writes the result back.
            var json = await _settingsApi.GetValueAsync("Purchase.HeldDrafts");
            await _settingsApi.SetValueAsync(
                "Purchase.HeldDrafts",
                PurchaseHeldDraftStore.Remove(json, draft.Id));
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not delete the held purchase: " + ex.Message;
            return false;
        }
    }
}
