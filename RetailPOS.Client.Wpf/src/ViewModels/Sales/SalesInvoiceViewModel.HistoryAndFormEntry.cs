using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Wpf.Layout;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

public partial class SalesInvoiceViewModel : ObservableObject, IDisposable
{
    // Remember which print channels were last ticked.
    private void SavePrintChoice()
    {
        if (!_printChoiceLoaded) return;       // don't clobber the real value mid-load
        // The two ticks map to one of four stored values. Both ticked gives "Thermal,A4".
        var value = PrintOnPayThermal
            ? (PrintOnPayA4 ? "Thermal,A4" : "Thermal")
            : (PrintOnPayA4 ? "A4" : "None");
        // Fire and forget: this is last-used state, not business data.
        _ = RunExclusiveAsync(async () =>
        {
            // A failed save is ignored and leaves the previous stored choice in place.
            try { await _settingsApi.SetValueAsync(PrintChoiceKey, value); } catch { }
        });
    }

    // ── View-this-sale mode ────────────────────────────────────────────────
    // Show History can load a saved sale into the screen. The editor then
    // shows it for reference; Modify is the action that changes the sale.

    public bool IsViewingInvoice => ViewedInvoice is not null;

    /// <summary>The inverse, for bindings.</summary>
    public bool IsNotViewingInvoice => ViewedInvoice is null;

    public bool HasHistory => _amendApi is not null;

    /// <summary>
    /// False when there is no list row for the sale as well as when the row says it can't be
    /// modified.
    /// </summary>
    public bool CanModifyViewed => ViewedInvoice is not null
                                   && _viewedListItem?.CanModify == true;

    public string ViewedInvoiceSummary
    {
        get
        {
            var i = ViewedInvoice;
            if (i is null) return "";
            // Every status other than "Completed" is shown as cancelled, which matches the reprint
            // refusal.
            var voided = i.Status != "Completed" ? $"  ·  {_loc["UI.History.Cancelled"]}" : "";
            return $"{i.InvoiceNo}  ·  {i.InvoiceDate:dd-MMM HH:mm}  ·  {i.CustomerName}  ·  " +
                   $"{Converters.CurrencyDisplay.Symbol} {i.NetTotal:N2}  ·  {i.PaymentMode}{voided}";
        }
    }

    public string ViewedInvoiceNote
    {
        get
        {
            var c = _viewedListItem;
            if (c is null) return "";
            // A server block reason wins over the tax-lock note. Any TaxLock other than ZATCA or
            // FBR falls through to the void note.
            return c.BlockReason ?? c.TaxLock switch
            {
                "ZATCA" => _loc["UI.History.NoteZatca"],
                "FBR"   => _loc["UI.History.NoteFbr"],
                _       => _loc["UI.History.NoteVoid"]
            };
        }
    }

    /// <summary>
    /// Every mutating command refuses while a saved sale is being viewed,
    /// until the user closes it or modifies it.
    /// </summary>
    protected bool BlockedWhileViewing()
    {
        if (!IsViewingInvoice) return false;
        StatusMessage = "You are viewing a saved sale - close it (or Modify it) before selling.";
        // A counter changes on every refusal, even when the message text is the same.
        ShakeSignal++;
        return true;
    }

    [RelayCommand]
    private Task ShowHistoryAsync() => RunExclusiveAsync(ShowHistoryCoreAsync);

    /// <summary>
    /// In quotation mode this button opens the quotations instead of the
    /// shift's sales.
    /// </summary>
    private async Task ShowHistoryCoreAsync()
    {
        // Quotation mode branches before the cart check, so quotations open even with items in the
        // cart.
        if (IsQuotationMode)
        {
            if (!Layout.IsCustomizing) await ShowQuotationsCoreAsync();
            return;
        }
        // History doesn't open while the layout editor is open.
        if (_amendApi is null || Layout.IsCustomizing) return;

        // Don't strand a sale in progress.
        if (!IsViewingInvoice && CartLines.Count > 0)
        {
            StatusMessage = "Finish, hold or clear the current sale before opening History.";
            ShakeSignal++;
            return;
        }

        IReadOnlyList<ShiftInvoiceDto> invoices;
        try
        {
            invoices = await _amendApi.GetShiftInvoicesAsync(_session.TerminalId);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load this shift's sales: " + ex.Message;
            return;
        }

        var window = new RetailPOS.Client.Wpf.Views.Sales.InvoiceHistoryWindow(invoices)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };
        if (window.ShowDialog() != true || window.Selected is not { } pick) return;

        // Re-read the full sale rather than trusting the list row.
        var sale = await _salesApi.GetByIdAsync(pick.Id);
        if (sale is null)
        {
            StatusMessage = "That invoice no longer exists.";
            return;
        }

        // Clears the screen before refilling it, so a previously viewed sale's lines don't mix
        // with this one.
        StartNewInvoice();

        foreach (var l in sale.Lines)
        {
            // Lines are copied straight from the saved sale with no catalogue lookup, so deleted
            // products still show. PricesIncludeVat comes from the screen's current setting.
            CartLines.Add(new CartLineViewModel
            {
                ProductId            = l.ProductId,
                ProductName          = l.ProductName,
                UnitAbbreviation     = l.UnitAbbreviation,
                BatchLabel           = l.BatchNo,
                Qty                  = l.Qty,
                UnitPrice            = l.UnitPrice,
                DiscountPct          = l.DiscountPct,
                TaxPct               = l.TaxPct,
                PricesIncludeVat     = PricesIncludeVat,
            });
        }

        OverallDiscountAmount = sale.DiscountAmount;
        _viewedListItem = pick;
        // ViewedInvoice is set only after the cart is filled.
        ViewedInvoice = sale;
        RecalculateTotals();
        StatusMessage = null;
    }

    [RelayCommand]
    private void CloseViewedInvoice()
    {
        if (!IsViewingInvoice) return;
        StartNewInvoice();
        // Refreshing the next number replaces the viewed sale's figures with the next new invoice
        // number.
        _ = RunExclusiveAsync(RefreshNextInvoiceNoAsync);
    }

    [RelayCommand]
    private async Task ReprintViewedAsync()
    {
        var inv = ViewedInvoice;
        if (inv is null) return;
        // Any status other than "Completed" blocks a reprint.
        if (inv.Status != "Completed")
        {
            // A void receipt is worse than none, so refuse rather than print it.
            StatusMessage = "This invoice was voided - it can't be reprinted as a valid receipt.";
            return;
        }
        try
        {
            await _receiptPrinter.PrintReceiptAsync(new ReceiptData(
                inv.InvoiceNo, inv.InvoiceDate,
                inv.CustomerName,
                inv.Lines.Select(l => new ReceiptLine(l.ProductName, l.Qty, l.UnitPrice, l.LineTotal, l.BatchNo, l.ExpiryDate, l.SalesInvoiceLineId)).ToList(),
                inv.SubTotal, inv.DiscountAmount, inv.TaxAmount, inv.NetTotal, inv.AmountPaid, inv.ChangeGiven, inv.PaymentMode, inv.Id,
                inv.PaymentParts?.Select(p => new ReceiptPaymentPart(p.Mode, p.Amount)).ToList(),
                null, null),
                default);
            StatusMessage = $"Reprinted {inv.InvoiceNo}.";
        }
        catch (Exception ex) { StatusMessage = $"Reprint failed: {ex.Message}"; }
    }

    [RelayCommand]
    private async Task PrintViewedA4Async()
    {
        var inv = ViewedInvoice;
        if (inv is null) return;
        try { await _a4Print.ShowSalesInvoiceAsync(inv.Id); }
        catch (Exception ex) { StatusMessage = $"A4 invoice could not be printed: {ex.Message}"; }
    }

    /// <summary>
    /// The goods leaving, not the tax - the delivery note for the viewed sale.
    /// </summary>
    [RelayCommand]
    private async Task PrintViewedDeliveryNoteAsync()
    {
        var inv = ViewedInvoice;
        if (inv is null) return;
        try { await _a4Print.ShowDeliveryNoteAsync(inv.Id); }
        catch (Exception ex) { StatusMessage = $"The delivery note could not be printed: {ex.Message}"; }
    }

    /// <summary>Comes back with a credit note or as a void.</summary>
    [RelayCommand]
    private Task ModifyViewedAsync() => RunExclusiveAsync(ModifyViewedCoreAsync);

    private async Task ModifyViewedCoreAsync()
    {
        var original = ViewedInvoice;
        if (original is null || _viewedListItem is not { } choice || _amendApi is null) return;

        // Permission is checked before the server's block reason, so a user without rights sees
        // the permission message first.
        if (!_permissions.CanEdit(PermissionModule.Sales))
        {
            StatusMessage = "You don't have permission to modify sales.";
            ShakeSignal++;
            return;
        }

        // Blocked for a reason the server gives: show it as it stands.
        if (choice.BlockReason is { } why)
        {
            StatusMessage = why;
            ShakeSignal++;
            return;
        }
        // Modify on a tax-locked invoice issues a credit note that needs
        // Sales Return - refuse before the reason prompt rather than fail server-side.
        if (choice.TaxLock != "" && !_permissions.CanAdd(PermissionModule.SalesReturn))
        {
            StatusMessage = "This sale is already with the tax authority - modifying it issues a credit note, which needs the Sales Return permission.";
            ShakeSignal++;
            return;
        }

        var prompt = choice.TaxLock switch
        {
            "ZATCA" => _loc["UI.History.ModifyZatca"],
            "FBR"   => _loc["UI.History.ModifyFbr"],
            _       => _loc["UI.History.ModifyVoid"]
        };
        var window = new RetailPOS.Client.Wpf.Views.Sales.ReasonPromptWindow(
            _loc["UI.History.ModifyTitle"],
            string.Format(prompt, original.InvoiceNo),
            _loc["UI.History.ModifyConfirm"])
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };
        // Cancelling the reason prompt returns before anything is sent to the server.
        if (window.ShowDialog() != true) return;

        AmendResultDto result;
        try
        {
            // A session with no user id sends 0.
            result = await _amendApi.TakeBackForModifyAsync(
                original.Id, _session.TerminalId, _session.UserId ?? 0, window.Reason);
        }
        catch (Exception ex)
        {
            StatusMessage = $"The sale could not be modified: {ex.Message}";
            ShakeSignal++;
            return;
        }

        // What comes back is what the invoice WAS - same customer, same lines -
        // ready to be corrected and completed.
        var src = result.Original;
        StartNewInvoice();

        var customer = CustomerOptions.FirstOrDefault(c => c.Id == src.CustomerId);
        if (customer is not null) SelectedCustomer = customer;

        var missing = 0;
        // Lines with zero or negative quantity are not carried into the new cart.
        foreach (var line in src.Lines.Where(l => l.Qty > 0))
        {
            var product = await _productApi.GetByIdAsync(line.ProductId);
            // Items that no longer exist are counted, not silently skipped, so the status message
            // can report how many were left out.
            if (product is null) { missing++; continue; }

            await AddProductToCartAsync(product.Id, line.ProductName, product.Barcode,
                product.SalesUnitId, line.UnitAbbreviation, line.UnitPrice, line.TaxPct);

            // But pin the price the customer was actually charged: what the
            // catalogue says today may have moved.
            if (CartLines.LastOrDefault(l => l.ProductId == line.ProductId) is { } cl)
            {
                cl.Qty         = line.Qty;
                cl.UnitPrice   = line.UnitPrice;
                cl.DiscountPct = line.DiscountPct;
                cl.TaxPct            = line.TaxPct;
            }
        }

        // A bill discount is the one figure the lines alone don't reproduce,
        // so it's carried over explicitly.
        OverallDiscountAmount = src.DiscountAmount;
        RecalculateTotals();

        // Any mode other than "CreditNote" is reported as a cancelled invoice.
        StatusMessage = result.Mode switch
        {
            "CreditNote" when missing == 0 =>
                $"Credit note {result.CreditNoteNo} reverses {src.InvoiceNo}. Correct the items and complete the sale - it gets a new invoice number.",
            "CreditNote" =>
                $"Credit note {result.CreditNoteNo} reverses {src.InvoiceNo}. {missing} item(s) no longer exist and were left out - correct the cart and complete the sale.",
            _ when missing == 0 =>
                $"{src.InvoiceNo} is cancelled. Correct the items and complete the sale - it gets a new invoice number.",
            _ =>
                $"{src.InvoiceNo} is cancelled. {missing} item(s) no longer exist and were left out - correct the cart and complete the sale."
        };

        // The day summary and next number are refreshed because the server has just changed a
        // sale.
        await LoadTodaySummaryAsync();
        await RefreshNextInvoiceNoAsync();
    }

    public SalesLayoutViewModel Layout { get; }

    /// <summary>
    /// When no share is stored, the product row is 2* and the cart row is 1*, a 2:1 split. With a
    /// stored share of 0.6, the split is 0.6* to 0.4*.
    /// </summary>
    public System.Windows.GridLength ProductRowHeight => IsVisualGridMode
        ? new System.Windows.GridLength(Layout.Current.ProductAreaShare ?? 2, System.Windows.GridUnitType.Star)
        : System.Windows.GridLength.Auto;

    public System.Windows.GridLength CartRowHeight =>
        IsVisualGridMode && Layout.Current.ProductAreaShare is { } share
            ? new System.Windows.GridLength(1 - share, System.Windows.GridUnitType.Star)
            : new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);

    /// <summary>
    /// Places three sample items in the cart while the layout editor is open,
    /// so what gets resized/dragged is the REAL cart with its REAL row height
    /// and columns - not an empty box you have to size by guesswork. The rows
    /// are tagged and removed on exit; nothing here touches the database.
    /// </summary>
    private void ShowSampleLines(bool show)
    {
        if (show)
        {
            if (CartLines.Count > 0) return; // never overwrite a real cart
            var item = _loc["UI.Layout.SampleItem"];
            // The sample lines total 90 + 60 + 120 = 270 before tax.
            foreach (var s in new[] {
                (n: 1, qty: 2m,  price: 45m),
                (n: 2, qty: 12m, price: 5m),
                (n: 3, qty: 1m,  price: 120m)})
            {
                var line = new CartLineViewModel
                {
                    ProductName = string.Format(item, s.n),
                    UnitAbbreviation = "PCS",
                    Qty = s.qty,
                    UnitPrice = s.price,
                    TaxPct = 15m,
                    PricesIncludeVat = PricesIncludeVat,
                };
                _sampleLines.Add(line);
                CartLines.Add(line);
            }
        }
        else
        {
            // Only the tagged sample lines are removed. Lines added while the editor was open stay
            // in the cart.
            foreach (var l in _sampleLines) CartLines.Remove(l);
            _sampleLines.Clear();
        }
        RecalculateTotals();
    }

    // ── Item entry window - actions ────────────────────────────────────────

    /// <summary>Qty × Price less the per-line discount (0–100%) - the amount column.</summary>
    public decimal FormAmount
    {
        get
        {
            var qty   = ParseOrZero(FormQtyText);
            var price = ParseOrZero(FormPriceText);
            var disc  = ParseOrZero(FormDiscountText);
            var gross = qty * price;
            // A worked example: qty 3, price 10 and discount 15 give gross 30 and an amount of 30
            // - 4.5 = 25.50. Unparsable fields count as 0. Math.Round on a decimal rounds half to
            // even by default.
            return Math.Round(gross - gross * disc / 100m, 2);
        }
    }

    public string FormProductInfo => SelectedFormProduct is null ? string.Empty
        : $"Stock: {SelectedFormProduct.CurrentStock:N2} {SelectedFormProduct.UnitAbbreviation}   ·   " +
          $"Price: {SelectedFormProduct.SalePrice:N2}   ·   Avg cost: {SelectedFormProduct.CostPrice:N2}";

    /// <summary>
    /// Parsing uses the current culture. Empty or unparsable text gives 0 rather than an error.
    /// </summary>
    private static decimal ParseOrZero(string text) =>
        decimal.TryParse(text, out var d) ? d : 0m;

    /// <summary>
    /// Filter the dropdown list as the cashier types.
    ///
    /// Small catalogue: case-insensitive match on name, code or barcode,
    /// capped at 50 rows so it stays snappy. Large catalogue: a debounced
    /// server search over the full catalogue.
    /// </summary>
    private void ApplyFormFilter(string? text)
    {
        if (IsBigCatalogue) { ScheduleServerFormSearch(text?.Trim() ?? string.Empty); return; }

        var q = text?.Trim() ?? string.Empty;
        // An empty query lists the first 50 items but keeps the dropdown closed.
        var matches = string.IsNullOrEmpty(q) ? _allFormEntryProducts
            : _allFormEntryProducts.Where(p =>
                p.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                p.Code.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                p.Barcode.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

        FormEntryProducts.Clear();
        foreach (var p in matches.Take(50)) FormEntryProducts.Add(p);
        IsFormDropDownOpen = !string.IsNullOrEmpty(q) && FormEntryProducts.Count > 0;
    }

    // Large-catalogue path: debounced SERVER-side search - per-keystroke
    // requests would hammer the server on a large catalogue. The query is
    // capped at 50 rows and only active items are listed.
    private void ScheduleServerFormSearch(string query)
    {
        // The pending search is cancelled before the empty-query check as well. Otherwise a search
        // started before the box was cleared could refill the list afterwards.
        _formSearchDelay?.Cancel();
        if (query.Length == 0)
        {
            FormEntryProducts.Clear();
            IsFormDropDownOpen = false;
            return;
        }
        // The lambda captures this instance of the token source, not the field. The check after
        // the await then refers to this search, even after the field holds a newer one.
        var cts = _formSearchDelay = new CancellationTokenSource();
        // Waits 300 ms and then searches only if no newer keystroke has cancelled this token. The
        // wait runs on the thread pool, so the work is sent back to the dispatcher because
        // FormEntryProducts is bound to the view.
        Task.Delay(300, cts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled) return;
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    // Capped at 50, so a dropdown never needs to page - a fresh
                    // search replaces the list.
                    var results = await _productApi.SearchAsync(query, null, null, cts.Token, 50);
                    // A reply can still arrive after a newer keystroke has cancelled this token.
                    // Dropping it here stops an older search from overwriting newer results.
                    if (cts.IsCancellationRequested) return;
                    FormEntryProducts.Clear();
                    // Inactive items are removed after the server has capped the results at 50, so
                    // the dropdown can show fewer than 50 rows.
                    foreach (var p in results.Where(p => p.IsActive))
                        FormEntryProducts.Add(new FormEntryProductOption(p));
                    IsFormDropDownOpen = FormEntryProducts.Count > 0;
                }
                catch (OperationCanceledException) { /* superseded by a newer keystroke */ }
                catch (Exception ex) { StatusMessage = "Could not search items: " + ex.Message; }
            });
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Loads the item list once; large catalogues use the server search instead.
    /// </summary>
    private async Task LoadFormEntryProductsAsync()
    {
        // The size check runs before the cache check, so a large catalogue never fills the local
        // list.
        if (await GetCatalogueSizeAsync() > BigCatalogueThreshold) return;  // server search path
        // A load that found no active items leaves the list empty, so the next call fetches again.
        if (_allFormEntryProducts.Count > 0) return; // already loaded

        try
        {
            var all = await _productApi.SearchAsync(null);
            _allFormEntryProducts = all
                .Where(p => p.IsActive)
                .Select(p => new FormEntryProductOption(p))
                .ToList();
            ApplyFormFilter(FormSearchText); // refresh dropdown against any text already typed
        }
        catch (Exception ex) { StatusMessage = "Could not load the item list: " + ex.Message; }
    }

    [RelayCommand]
    private Task AddFormEntry() => RunExclusiveAsync(AddFormEntryCoreAsync);

    private async Task AddFormEntryCoreAsync()
    {
        var product = SelectedFormProduct;
        if (product is null) { StatusMessage = "Pick an item first."; ShakeSignal++; return; }

        var qty = ParseOrZero(FormQtyText);
        // Unparsable quantity reads as 0 and is rejected. An empty price reads as 0 and is
        // accepted. The 0 and 100 bounds on discount are both allowed.
        if (qty <= 0) { StatusMessage = "Quantity must be greater than zero."; ShakeSignal++; return; }
        var price = ParseOrZero(FormPriceText);
        if (price < 0) { StatusMessage = "Price cannot be negative."; ShakeSignal++; return; }
        var discount = ParseOrZero(FormDiscountText);
        if (discount is < 0 or > 100) { StatusMessage = "Discount must be between 0 and 100 percent."; ShakeSignal++; return; }

        var qtyBefore = CartLines.ToDictionary(l => l, l => l.Qty);
        await AddProductToCartAsync(product.Id, product.Name, product.Barcode,
            product.SalesUnitId, product.UnitAbbreviation, price, product.TaxRatePercent);

        // A newly added line takes the form's figures. When the item merged into a line already
        // in the cart, the form's quantity is added to that line's earlier quantity.
        if (CartLines.LastOrDefault(l => !qtyBefore.ContainsKey(l)) is { } line)
        {
            line.Qty = qty;
            line.UnitPrice = price;       // override the product default
            line.DiscountPct = discount;
        }
        else if (CartLines.FirstOrDefault(l => qtyBefore.TryGetValue(l, out var q) && q != l.Qty) is { } merged)
        {
            merged.Qty = qtyBefore[merged] + qty;
        }
        RecalculateTotals();
        ResetFormEntry();
    }

    private void ResetFormEntry()
    {
        SelectedFormProduct = null;
        FormSearchText = string.Empty;
        FormQtyText = "1";
        FormPriceText = string.Empty;
        FormDiscountText = "0";
        ApplyFormFilter(string.Empty);
        // FormAmount is computed, so its change has to be raised explicitly.
        OnPropertyChanged(nameof(FormAmount));
    }

    public string CustomerBalanceText => string.Format(_loc["SalesInvoice.BalancePrefix"], $"{Converters.CurrencyDisplay.Symbol} {CustomerBalance:N2}");

    [RelayCommand]
    private void ToggleDiscountMode()
    {
        // Switching to percent recomputes the amount from SubTotal, so subtotal 200 at 10% gives
        // 20.00. Switching back to amount keeps that figure.
        IsDiscountModePercent = !IsDiscountModePercent;
        // Recalculate the overall amount when switching to percent mode
        if (IsDiscountModePercent)
            OverallDiscountAmount = Math.Round(SubTotal * DiscountPercentInput / 100m, 2);
    }

    // Explicit twins of ToggleDiscountMode, for buttons that set one mode.
    [RelayCommand]
    private void SetDiscountModePercent()
    {
        IsDiscountModePercent = true;
        OverallDiscountAmount = Math.Round(SubTotal * DiscountPercentInput / 100m, 2);
    }

    [RelayCommand]
    private void SetDiscountModeAmount()
    {
        // The last computed amount stays as it is.
        IsDiscountModePercent = false;
    }

    [RelayCommand]
    private void ToggleNoteEntry()
    {
        ShowNoteEntry = !ShowNoteEntry;
    }

    [RelayCommand]
    private void ApplyCoupon()
    {
        // Flag the gap rather than silently doing nothing.
        StatusMessage = "Coupon codes aren't built yet - apply a discount directly for now.";
    }

    // ── Hold / Recall ─────────────────────────────────────────────────────

    public Task LoadHeldOrderAsync(SalesInvoiceResultDto heldOrder) =>
        RunExclusiveAsync(() => LoadHeldOrderCoreAsync(heldOrder));

    private async Task LoadHeldOrderCoreAsync(SalesInvoiceResultDto heldOrder)
    {
        try
        {
            // The held id is set before any line loads, so it stays set even if loading fails part
            // way. The catch then tells the cashier to check the cart.
            _resumingHeldInvoiceId = heldOrder.Id;
            OverallDiscountAmount = heldOrder.DiscountAmount;
            Notes = null;
            // Show the held invoice's own reference while the cart is refilled below.
            NextInvoiceNo = heldOrder.InvoiceNo;

            var customer = CustomerOptions.FirstOrDefault(c => c.Id == heldOrder.CustomerId);
            if (customer is not null) SelectedCustomer = customer;

            foreach (var line in heldOrder.Lines)
            {
                var product = await _productApi.GetByIdAsync(line.ProductId);
                // Products that no longer exist are dropped without a count, unlike in Modify.
                if (product is null) continue;
                // Tax is passed as 0 here because the saved TaxPct overwrites it below.
                var qtyBefore = CartLines.ToDictionary(l => l, l => l.Qty);
                await AddProductToCartAsync(product.Id, line.ProductName, product.Barcode,
                    product.SalesUnitId, line.UnitAbbreviation, line.UnitPrice, 0m);

                // Restore the line detail (qty/price/discount/tax) the AddProductToCartAsync
                // helper doesn't set - so a resumed hold costs out exactly as before.
                if (CartLines.LastOrDefault(l => !qtyBefore.ContainsKey(l)) is { } cl)
                {
                    cl.Qty         = line.Qty;
                    cl.UnitPrice   = line.UnitPrice;
                    cl.DiscountPct = line.DiscountPct;
                    cl.TaxPct      = line.TaxPct;
                }
                else if (CartLines.FirstOrDefault(l => qtyBefore.TryGetValue(l, out var q) && q != l.Qty) is { } merged)
                {
                    merged.Qty = qtyBefore[merged] + line.Qty;
                }
            }
            RecalculateTotals();
            StatusMessage = $"Resumed held order - complete the sale to finalize invoice {heldOrder.InvoiceNo}.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not fully load held order {heldOrder.InvoiceNo}: {ex.Message} - check the cart before completing this sale.";
        }
    }
}
