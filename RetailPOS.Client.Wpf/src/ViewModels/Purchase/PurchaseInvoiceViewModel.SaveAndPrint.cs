using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Enums;
using RetailPOS.Client.Core;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.ViewModels.Sales;
using RetailPOS.Domain.Branding;
using RetailPOS.Client.Wpf.Layout;
using System.Windows;

namespace RetailPOS.Client.Wpf.ViewModels.Purchase;

public partial class PurchaseInvoiceViewModel : ObservableObject, IDisposable
{
    /// <summary>Recall a held draft into the form (#315). Resolves each line's product first
    /// — a product deleted since would fail the purchase line's product FK at save time, so it
    /// is left out and reported instead of loaded.</summary>
    private async Task LoadDraftAsync(PurchaseHeldDraft draft)
    {
        // StartNewCore clears _resumedDraftId, so the draft id must be set after it, as it is
        // below.
        StartNewCore();
        var supplier = SupplierOptions.FirstOrDefault(s => s.Id == draft.SupplierId);
        if (supplier != null) SelectedSupplier = supplier;
        var warehouse = WarehouseOptions.FirstOrDefault(w => w.Id == draft.WarehouseId);
        if (warehouse != null) SelectedWarehouse = warehouse;
        ReferenceNo = draft.ReferenceNo;
        OtherCharges = draft.OtherCharges;
        BillDiscountIsPercent = draft.BillDiscountIsPercent;
        BillDiscountInput = draft.BillDiscountInput;
        // A payment mode no longer offered falls back to Cash.
        SelectedPaymentMode = PaymentModeOptions.Contains(draft.PaymentMode) ? draft.PaymentMode : "Cash";
        PaidAmount = draft.PaidAmount;
        Notes = draft.Notes;
        ShowNoteEntry = !string.IsNullOrWhiteSpace(draft.Notes);
        var missing = 0;
        foreach (var line in draft.Lines)
        {
            var product = await _productApi.GetByIdAsync(line.ProductId);
            // A product that no longer exists is skipped and counted for the status message.
            if (product == null) { missing++; continue; }
            var unit = product.AvailableUnits?.FirstOrDefault(u => u.Id == line.UnitId);
            // A unit that is no longer among the product's units falls back to its purchase unit.
            var newLine = NewLine(product, line.ProductName, unit?.Id ?? product.PurchaseUnitId,
                unit?.Abbreviation ?? product.PurchaseUnitAbbreviation, line.UnitCost);
            newLine.Qty = line.Qty;
            newLine.DiscountPct = line.DiscountPct;
            newLine.TaxPct = line.TaxPct;
            // A null batch is stored as an empty string.
            newLine.BatchNo = line.BatchNo ?? string.Empty;
            newLine.ExpiryDate = line.ExpiryDate;
            newLine.Gtin = line.Gtin;
            newLine.SerialNumber = line.SerialNumber;
            CartLines.Add(newLine);
        }
        RecalculateTotals();
        _resumedDraftId = draft.Id;
        StatusMessage = missing == 0
            ? "Held purchase recalled - check it and Save."
            : $"Held purchase recalled - {missing} item(s) no longer exist and were left out. Check it and Save.";
    }

    /// <summary>Saving (or starting fresh) deletes the draft that was recalled.</summary>
    private async Task ForgetResumedDraftAsync()
    {
        // Nothing was recalled, so there is no draft to delete.
        if (_resumedDraftId == null) return;
        try
        {
            var json = await _settingsApi.GetValueAsync("Purchase.HeldDrafts");
            await _settingsApi.SetValueAsync("Purchase.HeldDrafts",
                PurchaseHeldDraftStore.Remove(json, _resumedDraftId));
        }
        catch { /* keep the draft if the delete fails */ }
        // The id is cleared even when the delete failed. The draft stays stored but is no longer
        // tied to this form.
        _resumedDraftId = null;
        await RefreshHeldDraftCountAsync();
    }

    private bool CanPrintA4(PurchaseInvoiceListItemDto? row) => row != null || LastSavedInvoiceId != null;

    /// <summary>Opens "Print document" for a bill (#249).</summary>
    [RelayCommand(CanExecute = nameof(CanPrintA4))]
    private async Task PrintA4(PurchaseInvoiceListItemDto? row)
    {
        // A row from the list takes priority over the last saved bill.
        if (row != null) await PrintPurchaseInvoiceAsync(row.Id);
        else if (LastSavedInvoiceId is { } id) await PrintPurchaseInvoiceAsync(id);
    }

    /// <summary>Save the purchase through the exclusive runner.</summary>
    [RelayCommand]
    private Task SaveAsync() => RunExclusiveAsync(SaveCoreAsync);

    /// <summary>The on-screen "New" button: wipe the form for a fresh bill. When a bill
    /// is open (viewed or being modified) the pickers are restored to today's defaults —
    /// #325: starting over from an opened bill must not leave it on screen.</summary>
    [RelayCommand]
    private void StartNew()
    {
        // Captured before StartNewCore, which clears both the viewed invoice and the modification.
        var wasBrowsing = IsViewingInvoice || IsModifying;
        StartNewCore();
        if (wasBrowsing)
        {
            RestoreDefaultPickers();
        }
    }

    /// <summary>ClearLinesAndReset equivalent (resets master view).</summary>
    private void StartNewCore()
    {
        ViewedInvoice = null;
        _viewedListItem = null;
        if (_modifying != null)
        {
            _modifying = null;
            // Notify only when a modification was actually dropped.
            OnModifyingChanged();
        }
        // #315: starting over abandons the recalled draft's identity. The draft itself is
        // only deleted when THIS bill is saved — losing the unsaved work must stay deliberate.
        _resumedDraftId = null;
        CartLines.Clear();
        ReferenceNo = null;
        OtherCharges = 0m;
        BillDiscountInput = 0m;
        BillDiscountIsPercent = false;
        PaidAmount = 0m;
        SelectedPaymentMode = "Cash";
        // The kind returns to the default for the current supplier's VAT status.
        IsB2B = _supplierHasVat;
        Notes = null;
        ShowNoteEntry = false;
        SelectedPurchaseOrder = null;
        IsVoidPromptOpen = false;
        RecalculateTotals();
    }

    /// <summary>Reloads the data behind the pickers that an opened purchase may have
    /// overridden (#325): the supplier's open orders and the next invoice number. Supplier
    /// and Store keep whatever was chosen — those are the user's live context, not the
    /// document's.</summary>
    private void RestoreDefaultPickers()
    {
        RunExclusiveAsync(() => LoadOpenOrdersAsync(SelectedSupplier?.Id));
        RunExclusiveAsync(RefreshNextInvoiceNoAsync);
    }

    // ═══ #350 dynamic form layout mirror ═══════════════════════════════════════════════
    public SalesLayoutViewModel Layout { get; private set; } = null!;
    /// <summary>Purchase has recent-products history too — one global list (terminal-private
    /// in POS is an honest deviation).</summary>
    public bool HasHistory => true;

    /// <summary>Wires the mirror; a null layout is an ungated terminal (design-time guard).</summary>
    private void InitializeMirror(SalesLayoutViewModel? layout)
    {
        // Without a session the terminal id is 0, the same fallback PrintChoiceKey uses.
        Layout = layout ?? new SalesLayoutViewModel(null, _session?.TerminalId ?? 0, false, ScreenLayoutProfile.Purchase);
        Layout.LayoutChanged += (_, _) =>
        {
            // Refresh both row heights once the customized layout arrives.
            OnPropertyChanged(nameof(ProductRowHeight));
            OnPropertyChanged(nameof(CartRowHeight));
        };
        Layout.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SalesLayoutViewModel.IsCustomizing))
                ShowSampleLines(Layout.IsCustomizing);
        };
        Layout.LoadAsync();
        // Restores the remembered A4/GRN choices for this terminal before the first save.
        _ = RunExclusiveAsync(LoadPrintChoiceAsync);
    }

    /// <summary>Fake demo lines for the customization preview — never reach the invoice API.</summary>
    private void ShowSampleLines(bool show)
    {
        if (show)
        {
            // A cart with real lines gets no samples, so the preview never mixes with a bill in
            // progress.
            if (CartLines.Count > 0) return;
            var name = _loc["UI.Layout.SampleItem"];
            foreach (var (n, qty, price) in new[] { (1, 10m, 45m), (2, 24m, 5m), (3, 2m, 120m) })
            {
                var line = new PurchaseLineViewModel
                {
                    ProductName = string.Format(name, n),
                    UnitAbbreviation = "PCS",
                    Qty = qty,
                    UnitCost = price,
                    TaxPct = 15m,
                };
                _sampleLines.Add(line);
                CartLines.Add(line);
            }
        }
        else
        {
            // Removes only the tracked sample instances, so any real lines stay in the cart.
            foreach (var line in _sampleLines) CartLines.Remove(line);
            _sampleLines.Clear();
        }
        RecalculateTotals();
    }

    // ═══ #396 a purchase now carries the bill's payment mode (paid/on account/split) ═══

    /// <summary>True when the bill is paid by several methods — the payment button opens
    /// the same split window the sales Pay screen uses.</summary>
    public bool IsSplitPayment => SelectedPaymentMode == "Split";
    public bool IsOnAccount => SelectedPaymentMode == "Credit";

    /// <summary>Amount paid is derived (the whole total on account) or broken down by a
    /// split — a typed paid amount is what BECOMES a supplier balance for an otherwise
    /// fully-paid bill, so on-account is read-only instead of trusting leftover text.</summary>
    public bool IsPaidAmountReadOnly => IsSplitPayment || IsOnAccount;

    /// <summary>Applies a mode chosen in the popup. Leaving on-account with nothing paid
    /// fills the paid amount with the total.</summary>
    private void ChoosePaymentMode(string mode)
    {
        // Split sets the mode only once the window is confirmed. Cancelling leaves the previous
        // mode and paid amount in place.
        if (mode == "Split") AskSplitParts();
        else
        {
            // This check reads the mode that is being left, so it must run before
            // SelectedPaymentMode changes. Only a zero paid amount is filled with the total; a
            // typed partial payment is kept as it is.
            if (mode != "Credit" && IsOnAccount && PaidAmount == 0) PaidAmount = TotalAmount;
            if (PaymentModeOptions.Contains(mode)) SelectedPaymentMode = mode;
        }
    }

    /// <summary>Opens the split window for this bill; a confirmed split becomes the paid
    /// amount (every cent inside the window must be covered). Returns whether it applied.</summary>
    private bool AskSplitParts()
    {
        // A split needs a positive total to divide.
        if (CartLines.Count == 0 || TotalAmount <= 0)
        {
            StatusMessage = "Add items before splitting the payment.";
            return false;
        }
        var parts = Views.Sales.SplitPaymentWindow.Ask(TotalAmount,
            true, _splitParts, BankChoice.Options.ToList());
        // Null means the window was cancelled; the mode and the earlier parts stay unchanged.
        if (parts == null) return false;
        SelectedPaymentMode = "Split";
        _splitParts = parts;
        SplitSummary = SplitPaymentText.Describe(parts);
        // The paid amount is the sum of the parts; for example 60 cash plus 40 bank gives 100.
        PaidAmount = parts.Sum(p => p.Amount);
        return true;
    }

    /// <summary>Restores a bill's recorded mode and parts when it is opened for browsing —
    /// the paid amount itself is restored by the header load so bills saved before this
    /// feature (paid = total, mode cash) come back exactly as recorded.</summary>
    private void RestorePayment(string? mode, IReadOnlyList<PaymentPartDto>? parts)
    {
        // A null mode, or one no longer offered, opens as Cash.
        SelectedPaymentMode = PaymentModeOptions.Contains(mode) ? mode! : "Cash";
        if (mode == "Split" && parts is { Count: > 0 })
        {
            _splitParts = parts;
            SplitSummary = SplitPaymentText.Describe(parts);
        }
    }

    /// <summary>Re-check a running split before every save (#411): when it no longer fits
    /// the total, the split window is asked again.</summary>
    private bool SplitStillValidOrAsked() =>
        !IsSplitPayment || SplitPaymentText.StillFits(TotalAmount, _splitParts, false) || AskSplitParts();

    /// <summary>Parts for this bill: a split's own parts, or nothing.</summary>
    private IReadOnlyList<PaymentPartDto>? PartsForSave
    {
        get
        {
            // Parts left over from an earlier split are not sent once another mode is chosen.
            if (!IsSplitPayment) return null;
            return _splitParts;
        }
    }

    /// <summary>The B2B switch card shows only for the tax-typed brand (Arabian) — a plain
    /// brand has one kind of purchase and the card would only ever read as a mistake.</summary>
    public bool ShowB2BSwitch => AppBrand.IsArabian;

    /// <summary>Mirrors the switch: B2C == !IsB2B (#328a).</summary>
    public bool IsB2C => !IsB2B;

    /// <summary>Which kind the switch shows and the next save uses (#344). True = tax invoice
    /// (B2B); false = simplified (B2C). Switching to B2B demands the supplier's VAT number
    /// first (#406); switching back to B2C is always allowed.</summary>
    [RelayCommand]
    private void SetInvoiceKind(string kind)
    {
        if (kind == "B2B" && !_supplierHasVat)
        {
            StatusMessage = "A tax invoice needs the supplier's VAT number - add it to the supplier, or record this purchase as simplified.";
            ShakeSignal++;
            // Force the switch back to B2C so it never shows a kind the save would not accept.
            IsB2B = false;
            return;
        }
        IsB2B = kind == "B2B";
    }

    /// <summary>Captures whether the picked supplier carries a VAT number (the
    /// simplified-vs-tax switch only makes sense then) — read from the supplier record itself.
    /// An opened bill keeps its kind. A failed lookup just leaves no VAT number; it is a
    /// convenience default, not a gate.</summary>
    private async Task LoadSupplierKindAsync(int? supplierId)
    {
        // Reset first, so a missing supplier or a failed lookup leaves no VAT number rather than
        // the previous supplier's.
        _supplierHasVat = false;
        if (supplierId is { } id)
        {
            try
            {
                var detail = await _supplierApi.GetByIdAsync(id);
                // A blank or whitespace-only number counts as no VAT number.
                _supplierHasVat = !string.IsNullOrWhiteSpace(detail?.NtnNumber);
            }
            catch { /* keep the default — lookup failure is not a reason to block entry */ }
        }
        // An opened bill keeps the kind it was saved with. Otherwise the switch follows the
        // supplier: B2B with a VAT number, B2C without one.
        if (!IsViewingInvoice) IsB2B = _supplierHasVat;
    }

    /// <summary>True when the bill discount is a percentage.</summary>
    public bool IsDiscountModePercent => BillDiscountIsPercent;

    /// <summary>Segmented-toggle clicks — real bool setters.</summary>
    [RelayCommand]
    private void SetDiscountModePercent() => BillDiscountIsPercent = true;

    [RelayCommand]
    private void SetDiscountModeAmount() => BillDiscountIsPercent = false;

    /// <summary>Two-way switch — the binding's convert-back lands here.</summary>
    [RelayCommand]
    private void ToggleDiscountMode() => BillDiscountIsPercent = !BillDiscountIsPercent;

    /// <summary>Purchase has no coupon engine yet — honest message.</summary>
    [RelayCommand]
    private void ApplyCoupon() =>
        StatusMessage = "Coupon codes aren't built yet - apply a discount directly for now.";

    private bool CanPrintGrn() => LastSavedInvoiceId != null;

    /// <summary>Prints the warehouse copy — the same just-saved bill as the A4 invoice (#426).</summary>
    [RelayCommand(CanExecute = nameof(CanPrintGrn))]
    private async Task PrintGoodsReceivedNote()
    {
        // CanPrintGrn keeps this command disabled while no saved id exists.
        try { await _a4Print.ShowGoodsReceivedNoteAsync(LastSavedInvoiceId!.Value); }
        catch (Exception ex) { StatusMessage = "The goods received note could not be printed: " + ex.Message; }
    }

    /// <summary>The register toolbar's GRN button prints the opened bill (014 #489).</summary>
    [RelayCommand]
    private async Task PrintViewedGoodsReceivedNote()
    {
        if (ViewedInvoice is not { } inv) return;
        try { await _a4Print.ShowGoodsReceivedNoteAsync(inv.Id); }
        catch (Exception ex) { StatusMessage = "The goods received note could not be printed: " + ex.Message; }
    }

    /// <summary>Per-terminal key for what to print after a save.</summary>
    private string PrintChoiceKey => $"Purchase.PrintAfterSave.T{_session?.TerminalId ?? 0}";

    /// <summary>Loads the remembered A4/GRN choices for this terminal (#426).</summary>
    private async Task LoadPrintChoiceAsync()
    {
        try
        {
            var json = await _settingsApi.GetValueAsync(PrintChoiceKey);
            // This is a substring match: "A4,GRN" ticks both, "None" ticks neither, and a missing
            // value leaves both false.
            PrintOnSaveA4 = json?.Contains("A4", StringComparison.OrdinalIgnoreCase) == true;
            PrintOnSaveGrn = json?.Contains("GRN", StringComparison.OrdinalIgnoreCase) == true;
        }
        catch { /* keep the defaults — a missing setting is simply nothing remembered yet */ }
        // Set even when the load failed. SavePrintChoice ignores tick changes until this flag is
        // set.
        _printChoiceLoaded = true;
    }

    /// <summary>Saves the choice the instant a tick changes (#426), once it has been loaded.</summary>
    private void SavePrintChoice()
    {
        if (!_printChoiceLoaded) return;
        // Examples: A4 only stores "A4", both store "A4,GRN", and neither gives "" which is
        // written as "None".
        var value = string.Join(",", new[]
        {
            PrintOnSaveA4 ? "A4" : null,
            PrintOnSaveGrn ? "GRN" : null,
        }.Where(v => v != null));
        RunExclusiveAsync(async () =>
        {
            // "None" is an explicit written choice, so an empty value is stored as "None".
            try { await _settingsApi.SetValueAsync(PrintChoiceKey, value.Length == 0 ? "None" : value); }
            catch { /* remembering the choice is a convenience, never a reason to fail the save */ }
        });
    }

    /// <summary>Prints according to the remembered choice after a successful save (#426).
    /// Printing failures surface in the status line but never undo the saved bill.</summary>
    private async Task PrintAfterSaveAsync(int invoiceId)
    {
        try
        {
            // A4 prints before GRN in a single try, so a failed A4 print also skips the GRN.
            if (PrintOnSaveA4) await _a4Print.ShowPurchaseInvoiceAsync(invoiceId);
            if (PrintOnSaveGrn) await _a4Print.ShowGoodsReceivedNoteAsync(invoiceId);
        }
        catch (Exception ex) { StatusMessage += $" (printing failed: {ex.Message})"; }
    }
}
