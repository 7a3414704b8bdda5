/*
 * Handles customer search and quick-add, the B2B/B2C invoice kind gated by the customer's VAT
 * number, and the per-terminal print-after-sale choice. It also loads a sale from this shift's
 * history into the cart for viewing, reprinting or modifying, sizes the product and cart rows for
 * the layout, and filters products for form entry. CustomerMatches is always rebuilt from
 * CustomerOptions and capped, so the drop-down never lists more than 100 customers. Loading a past
 * sale goes StartNewInvoice, then cart lines, then ViewedInvoice; while ViewedInvoice is set,
 * BlockedWhileViewing refuses new selling until the sale is closed or modified. Several commands
 * go through RunExclusiveAsync.
 */
using System.Windows;
using System.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Helpers;
using RetailPOS.Client.Wpf.Layout;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.Views;
using RetailPOS.Client.Wpf.Views.Customers;
using RetailPOS.Client.Wpf.Views.Inventory;
using RetailPOS.Client.Wpf.Views.Sales;
using RetailPOS.Client.Core.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Models;
namespace RetailPOS.Client.Wpf.ViewModels.Sales;

public partial class SalesInvoiceViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Matches the trimmed text against name, code or phone, ignoring case. Spaces are stripped
    /// from both the phone and the query, so "0300 12" matches a stored "030012345". An empty query
    /// lists every customer, subject to the cap below.
    /// </summary>
    private void FilterCustomers(string text)
    {
        var query = text?.Trim() ?? string.Empty;

        var filtered = string.IsNullOrEmpty(query)
            ? CustomerOptions.ToList()
            : CustomerOptions.Where(c =>
                   c.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || c.Code.Contains(query, StringComparison.OrdinalIgnoreCase)
                || (c.Phone?.Replace(" ", "").Contains(query.Replace(" ", ""), StringComparison.OrdinalIgnoreCase) ?? false))
                .ToList();

        CustomerMatches.Clear();
        // Only the first 100 matches are shown, which keeps the drop-down short for large customer
        // lists.
        foreach (var c in filtered.Take(100))
            CustomerMatches.Add(c);

        // The drop-down opens only while something is typed and at least one customer matches.
        IsCustomerDropDownOpen = !string.IsNullOrEmpty(query) && CustomerMatches.Count > 0;
    }

    public void ResetCustomerSearch()
    {
        // The flag is held true while the pick, text and drop-down state are rewritten together,
        // and it is cleared in finally even if one of those writes throws.
        _syncingCustomerPick = true;
        try
        {
            CustomerMatches.Clear();
            foreach (var c in CustomerOptions.Take(100))
                CustomerMatches.Add(c);

            // A selected customer beyond the first 100 is put at the top, so the box can still
            // show it as picked.
            if (SelectedCustomer is not null && !CustomerMatches.Contains(SelectedCustomer))
                CustomerMatches.Insert(0, SelectedCustomer);

            CustomerPick = SelectedCustomer;
            CustomerSearchText = SelectedCustomer?.Name ?? string.Empty;
            IsCustomerDropDownOpen = false;
        }
        finally
        {
            _syncingCustomerPick = false;
        }
    }

    /// <summary>Enter in the customer box selects the highlighted / only match and closes the drop-down.</summary>
    public void PickTopCustomerMatch()
    {
        // Takes the highlighted pick, or the first match when nothing is highlighted; with no
        // matches the selection is left as it was. The reset then puts the selected customer's
        // name back in the box.
        var pick = CustomerPick ?? CustomerMatches.FirstOrDefault();
        if (pick is not null) SelectedCustomer = pick;
        ResetCustomerSearch();
    }

    [RelayCommand]
    private async Task AddCustomer()
    {
        // Carry the drop-down query (name or phone) into the quick-add form.
        var typed = CustomerSearchText?.Trim();
        // When the box still shows the selected customer's name, nothing was typed, so no name is
        // passed to the form.
        var seedName = (SelectedCustomer is not null && typed == SelectedCustomer.Name) ? null : typed;
        // Takes the text from each code's first digit onward and parses it; a code whose tail is
        // not all digits counts as 0. Example: codes "CUS-0012" and "CUS-0007" give max 12, so the
        // next code is "CUS-0013". An empty list gives "CUS-0001".
        var nextCode = "CUS-" + (CustomerOptions
            .Select(c =>
            {
                var digits = new string(c.Code.SkipWhile(ch => !char.IsDigit(ch)).ToArray());
                return int.TryParse(digits, out var n) ? n : 0;
            })
            .DefaultIfEmpty(0).Max() + 1).ToString("0000");

        var dlg = new QuickAddCustomerWindow(_customerApi, nextCode, seedName)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };

        // Cancelled, or closed without a new id: the search box is restored and nothing is
        // reloaded.
        if (dlg.ShowDialog() != true || dlg.CreatedCustomerId is not int newId)
        {
            ResetCustomerSearch();
            return;
        }

        // Reload the customer list so the new one is available for selection
        try
        {
            var refreshed = await _customerApi.SearchAsync();
            CustomerOptions.Clear();
            foreach (var c in refreshed)
                CustomerOptions.Add(c);

            // If the new id is missing from the refreshed list, the previous selection stays.
            SelectedCustomer = CustomerOptions.FirstOrDefault(c => c.Id == newId) ?? SelectedCustomer;
            StatusMessage    = $"Customer added: {SelectedCustomer?.Name}";
        }
        catch (Exception ex)
        {
            // The dialog has already created the customer at this point; only the list reload
            // failed.
            StatusMessage = $"Customer was saved, but the list could not be refreshed: {ex.Message}";
        }

        ResetCustomerSearch();
    }

    [RelayCommand]
    private void ToggleTodaySummary()
    {
        IsTodaySummaryExpanded = !IsTodaySummaryExpanded;
    }

    public bool ShowPrescriptionSearch => IsPharmacyBusiness && IsSearchMode;

    public bool IsSearchMode => !IsVisualGridMode && !IsFormEntryMode;

    /// <summary>
    /// In each mode the text names the following one, in the order search, visual grid, form entry,
    /// then back to search.
    /// </summary>
    public string EntryModeButtonText =>
        IsSearchMode      ? _loc["UI.VisualGrid"]
        : IsVisualGridMode ? _loc["UI.FormEntry"]
        : _loc["UI.SearchMode"];

    /// <summary>
    /// The B2B/B2C switch is shown only when AppBrand.IsArabian is true; IsB2C is always the
    /// inverse of IsB2B.
    /// </summary>
    public bool ShowB2BSwitch => AppBrand.IsArabian;
    public bool IsB2C => !IsB2B;

    /// <summary>B2B is only allowed when the selected customer carries a VAT number.</summary>
    [RelayCommand]
    private void SetInvoiceKind(string kind)
    {
        // A refused B2B choice forces B2C back on, in case the toggle was already flipped in the
        // view.
        if (kind == "B2B" && !_customerHasVat)
        {
            StatusMessage = "A B2B tax invoice needs the customer's VAT number - choose a business customer with a VAT number, or switch to B2C.";
            ShakeSignal++;
            IsB2B = false;
            return;
        }

        // Any kind other than "B2B" selects B2C.
        IsB2B = kind == "B2B";
    }

    /// <summary>Loads the selected customer's VAT number and, for a customer with one, defaults the
    /// invoice kind to B2B.</summary>
    private async Task LoadCustomerVatAsync(int? customerId)
    {
        // Cleared before the lookup, so a null id, a missing customer or a failed call all end as
        // no VAT.
        _customerHasVat = false;
        if (customerId is int id)
        {
            try
            {
                var customer   = await _customerApi.GetByIdAsync(id);
                _customerHasVat = !string.IsNullOrWhiteSpace(customer?.VatNumber);
            }
            catch
            {
                // leave it as no-VAT - the safe side
            }
        }
        // A customer with a VAT number switches the invoice to B2B; one without forces B2C, even
        // if B2B was chosen before.
        IsB2B = _customerHasVat;
    }

    // ---- Ready-to-print choice - per terminal -------------------------------------
    //
    // WHAT is printed after a sale - a thermal receipt, an A4 tax invoice, both or none -
    // is chosen with the payment and remembered per terminal, so a cashier who always
    // takes the A4 doesn't have to re-tick it every sale.
    private string PrintChoiceKey => $"Sales.PrintAfterSale.T{_session.TerminalId}";

    /// <summary>
    /// The saved text is matched by substring, so "Thermal,A4" turns both on and "None" turns both
    /// off. A blank or missing value keeps the current defaults.
    /// </summary>
    private async Task LoadPrintChoiceAsync()
    {
        try
        {
            var saved = await _settingsApi.GetValueAsync(PrintChoiceKey);
            if (!string.IsNullOrWhiteSpace(saved))
            {
                PrintOnPayThermal = saved.Contains("Thermal", StringComparison.OrdinalIgnoreCase);
                PrintOnPayA4      = saved.Contains("A4", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch { /* no saved choice - the first-run defaults stand */ }

        // Set even when loading failed, so later changes can still be saved.
        _printChoiceLoaded = true;
    }

    private void SavePrintChoice()
    {
        // Nothing saved while the saved choice is still being loaded: it would overwrite a
        // choice we haven't read yet.
        if (!_printChoiceLoaded) return;

        var value = PrintOnPayThermal;
        var another = PrintOnPayA4;
        // Encodes the two flags as "Thermal,A4", "Thermal", "A4" or "None", which is the form
        // LoadPrintChoiceAsync reads back.
        var raw =
            value ? another ? "Thermal,A4"
                  : "Thermal"
            : another ? "A4"
            : "None";
        // The write is queued through RunExclusiveAsync and not awaited here, so the caller goes
        // on straight away.
        RunExclusiveAsync(async () =>
        {
            try { await _settingsApi.SetValueAsync(PrintChoiceKey, raw); }
            catch { /* remembering the choice is a convenience, not worth a dialog */ }
        });
    }

    // ---- Viewing a sale saved earlier this shift (Modify) --------------------------

    /// <summary>True while the cart shows a sale loaded from History - not a live sale.</summary>
    public bool IsViewingInvoice => ViewedInvoice is not null;
    public bool IsNotViewingInvoice => ViewedInvoice is null;

    /// <summary>True when the History / Modify API is wired.</summary>
    public bool HasHistory => _amendApi is not null;

    /// <summary>Modify is only offered when a sale is on screen and its history entry allows it.</summary>
    public bool CanModifyViewed => ViewedInvoice is not null && _viewedListItem is { CanModify: true };

    /// <summary>
    /// Any status other than "Completed" adds the localized cancelled tag to the line.
    /// </summary>
    public string ViewedInvoiceSummary =>
        ViewedInvoice is { } v
            ? $"{v.InvoiceNo}  ·  {v.InvoiceDate:dd-MMM HH:mm}  ·  {v.CustomerName}  ·  {CurrencyDisplay.Symbol} {v.NetTotal:N2}  ·  {v.PaymentMode}"
              + (v.Status == "Completed" ? "" : $"  ·  {_loc["UI.History.Cancelled"]}")
            : "";

    /// <summary>
    /// The history entry's BlockReason wins; otherwise the note follows TaxLock, with any value
    /// other than "ZATCA" or "FBR" using the void note.
    /// </summary>
    public string ViewedInvoiceNote =>
        _viewedListItem is not { } item
            ? ""
            : item.BlockReason
              ?? (item.TaxLock switch
              {
                  "ZATCA" => _loc["UI.History.NoteZatca"],
                  "FBR"   => _loc["UI.History.NoteFbr"],
                  _       => _loc["UI.History.NoteVoid"],
              });

    /// <summary>The one gate for starting a fresh sale or an old one from History while a
    /// past sale is on screen.</summary>
    protected bool BlockedWhileViewing()
    {
        // Returns false when no saved sale is shown. On true it has already set the message and
        // shaken the view, so the caller only needs to stop.
        if (!IsViewingInvoice) return false;
        StatusMessage = "You are viewing a saved sale - close it (or Modify it) before selling.";
        ShakeSignal++;
        return true;
    }

    // ---- Invoice quotations + sale invoice history ---------------------------------
    //
    // In quotation mode the bin shows the quotations; everywhere else it shows this
    // shift's sale history with Modify.

    [RelayCommand]
    private Task ShowHistoryAsync() => RunExclusiveAsync(ShowHistoryCoreAsync);

    /// <summary>
    /// Opens either the quotations list or the shift history, depending on the mode.
    /// </summary>
    private async Task ShowHistoryCoreAsync()
    {
        if (IsQuotationMode)
        {
            // Already in quotation mode: the bin IS the quotations list. While the layout
            // is being customized nothing opens.
            if (!Layout.IsCustomizing)
                await ShowQuotationsCoreAsync();
            return;
        }

        // Without the amend API, or while the layout is being customized, History does nothing.
        if (_amendApi is null || Layout.IsCustomizing) return;

        // A live sale with lines blocks History, but a sale already being viewed may be swapped
        // for another.
        if (!IsViewingInvoice && CartLines.Count > 0)
        {
            StatusMessage = "Finish, hold or clear the current sale before opening History.";
            ShakeSignal++;
            return;
        }

        IReadOnlyList<ShiftInvoiceDto> invoices;
        try
        {
            // The list is for the current terminal's shift only.
            invoices = await _amendApi.GetShiftInvoicesAsync(_session.TerminalId);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load this shift's sales: {ex.Message}";
            return;
        }

        var dialog = new Views.Sales.InvoiceHistoryWindow(invoices)
        {
            Owner = System.Windows.Application.Current?.MainWindow,
        };
        // Cancelling the dialog leaves the cart untouched.
        if (dialog.ShowDialog() != true || dialog.Selected is not { } pick) return;

        // The full sale, with its lines, is fetched by the picked id before anything in the cart
        // changes.
        var full = await _salesApi.GetByIdAsync(pick.Id);
        if (full is null)
        {
            StatusMessage = "That invoice no longer exists.";
            return;
        }

        // Load it as the live sale: same lines, same totals, same customer - then block
        // further selling until the cashier chooses Close / Reprint / Modify.
        StartNewInvoice();
        // Lines take the current PricesIncludeVat setting, not a value stored with the old sale.
        foreach (var l in full.Lines)
        {
            CartLines.Add(new CartLineViewModel
            {
                ProductId     = l.ProductId,
                ProductName   = l.ProductName,
                UnitAbbreviation = l.UnitAbbreviation,
                BatchLabel    = l.BatchNo,
                Qty           = l.Qty,
                UnitPrice     = l.UnitPrice,
                DiscountPct   = l.DiscountPct,
                TaxPct        = l.TaxPct,
                PricesIncludeVat = PricesIncludeVat,
            });
        }
        // The stored discount is restored before the totals are recalculated, so the totals match
        // the saved sale.
        OverallDiscountAmount = full.DiscountAmount;
        _viewedListItem       = pick;
        ViewedInvoice         = full;     // must follow StartNewInvoice()'s clear
        RecalculateTotals();
        StatusMessage = null;
    }

    [RelayCommand]
    private void CloseViewedInvoice()
    {
        // Does nothing when no saved sale is shown; StartNewInvoice clears the viewed sale and the
        // cart.
        if (!IsViewingInvoice) return;
        StartNewInvoice();
        // Show the next invoice number again.
        RunExclusiveAsync(RefreshNextInvoiceNoAsync);
    }

    [RelayCommand]
    private async Task ReprintViewedAsync()
    {
        var invoice = ViewedInvoice;
        if (invoice is null) return;
        // Only a sale with status "Completed" can be reprinted.
        if (invoice.Status != "Completed")
        {
            StatusMessage = "This invoice was voided - it can't be reprinted as a valid receipt.";
            return;
        }

        try
        {
            // Rebuilds the receipt from the stored sale, including batch and expiry per line; a
            // sale with no payment parts passes null for them.
            await _receiptPrinter.PrintReceiptAsync(new ReceiptData(
                invoice.InvoiceNo,
                invoice.InvoiceDate,
                invoice.CustomerName,
                invoice.Lines.Select(l => new ReceiptLine(l.ProductName, l.Qty, l.UnitPrice, l.LineTotal, l.BatchNo, l.ExpiryDate)).ToList(),
                invoice.SubTotal,
                invoice.DiscountAmount,
                invoice.TaxAmount,
                invoice.NetTotal,
                invoice.AmountPaid,
                invoice.ChangeGiven,
                invoice.PaymentMode,
                invoice.Id,
                invoice.PaymentParts?.Select(p => new ReceiptPaymentPart(p.Mode, p.Amount)).ToList()));
            StatusMessage = $"Reprinted {invoice.InvoiceNo}.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Reprint failed: {ex.Message}";
        }
    }

    /// <summary>Full-page A4 invoice for the loaded historical sale.</summary>
    [RelayCommand]
    private async Task PrintViewedA4Async()
    {
        var invoice = ViewedInvoice;
        if (invoice is null) return;
        try
        {
            // Any failure shows up in StatusMessage instead of surfacing as an exception.
            await _a4Print.ShowSalesInvoiceAsync(invoice.Id);
        }
        catch (Exception ex)
        {
            StatusMessage = $"A4 invoice could not be printed: {ex.Message}";
        }
    }

    /// <summary>Delivery note for the loaded historical sale.</summary>
    [RelayCommand]
    private async Task PrintViewedDeliveryNoteAsync()
    {
        var invoice = ViewedInvoice;
        if (invoice is null) return;
        try
        {
            await _a4Print.ShowDeliveryNoteAsync(invoice.Id);
        }
        catch (Exception ex)
        {
            StatusMessage = $"The delivery note could not be printed: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task ModifyViewedAsync() => RunExclusiveAsync(ModifyViewedCoreAsync);

    /// <summary>
    /// Checks run in this order: edit permission, the history entry's block reason, Sales Return
    /// permission for a tax-locked sale, and then a confirmation with a reason. The server call
    /// comes only after all of them pass.
    /// </summary>
    private async Task ModifyViewedCoreAsync()
    {
        if (ViewedInvoice is not { } viewed || _viewedListItem is not { } item || _amendApi is null)
            return;

        if (!_permissions.CanEdit(PermissionModule.Sales))
        {
            StatusMessage = "You don't have permission to modify sales.";
            ShakeSignal++;
            return;
        }

        if (item.BlockReason is { } block)
        {
            StatusMessage = block;
            ShakeSignal++;
            return;
        }

        // A sale already with the tax authority can only be reversed by a credit note,
        // which is the Sales Return permission.
        if (item.TaxLock != "" && !_permissions.CanAdd(PermissionModule.SalesReturn))
        {
            StatusMessage = "This sale is already with the tax authority - modifying it issues a credit note, which needs the Sales Return permission.";
            ShakeSignal++;
            return;
        }

        // The prompt text follows TaxLock, and the invoice number is passed as the format argument
        // of the localized text.
        var action = item.TaxLock switch
        {
            "ZATCA" => _loc["UI.History.ModifyZatca"],
            "FBR"   => _loc["UI.History.ModifyFbr"],
            _       => _loc["UI.History.ModifyVoid"],
        };
        var dialog = new Views.Sales.ReasonPromptWindow(
            _loc["UI.History.ModifyTitle"],
            string.Format(action, viewed.InvoiceNo),
            _loc["UI.History.ModifyConfirm"])
        {
            Owner = System.Windows.Application.Current?.MainWindow,
        };
        if (dialog.ShowDialog() != true) return;

        AmendResultDto result;
        try
        {
            // A session without a user id is sent as user 0.
            result = await _amendApi.TakeBackForModifyAsync(
                viewed.Id, _session.TerminalId, _session.UserId ?? 0, dialog.Reason);
        }
        catch (Exception ex)
        {
            StatusMessage = $"The sale could not be modified: {ex.Message}";
            ShakeSignal++;
            return;
        }

        // The original items go back in the cart as a NEW sale, which gets its own
        // invoice number when completed.
        var original = result.Original;
        // Clears the viewed sale. The original customer is selected again only if it is still in
        // CustomerOptions.
        StartNewInvoice();
        if (CustomerOptions.FirstOrDefault(c => c.Id == original.CustomerId) is { } cust)
            SelectedCustomer = cust;

        var missing = 0;
        // Lines with zero or negative quantity are skipped.
        foreach (var line in original.Lines.Where(l => l.Qty > 0m))
        {
            // Products that no longer exist are counted so the message can report them.
            var product = await _productApi.GetByIdAsync(line.ProductId);
            if (product is null) { missing++; continue; }

            await AddProductToCartAsync(product.Id, line.ProductName, product.Barcode,
                product.SalesUnitId, line.UnitAbbreviation, line.UnitPrice, line.TaxPct);
            // The most recent cart line for this product is overwritten with the original
            // quantity, price, discount and tax, so the new sale repeats the old values rather
            // than current prices.
            var added = CartLines.LastOrDefault(l => l.ProductId == line.ProductId);
            if (added is not null)
            {
                added.Qty = line.Qty;
                added.UnitPrice = line.UnitPrice;
                added.DiscountPct = line.DiscountPct;
                added.TaxPct = line.TaxPct;
            }
        }
        OverallDiscountAmount = original.DiscountAmount;
        RecalculateTotals();

        // Mode "CreditNote" reports the credit note number; any other mode reports the original as
        // cancelled. Each version mentions the skipped items when there are any.
        StatusMessage = result.Mode == "CreditNote"
            ? (missing == 0
                ? $"Credit note {result.CreditNoteNo} reverses {original.InvoiceNo}. Correct the items and complete the sale - it gets a new invoice number."
                : $"Credit note {result.CreditNoteNo} reverses {original.InvoiceNo}. {missing} item(s) no longer exist and were left out - correct the cart and complete the sale.")
            : (missing == 0
                ? $"{original.InvoiceNo} is cancelled. Correct the items and complete the sale - it gets a new invoice number."
                : $"{original.InvoiceNo} is cancelled. {missing} item(s) no longer exist and were left out - correct the cart and complete the sale.");

        // Today's summary and the next invoice number are refreshed because the original sale was
        // reversed or cancelled.
        await LoadTodaySummaryAsync();
        await RefreshNextInvoiceNoAsync();
    }

    /// <summary>
    /// Layout.Current.ProductAreaShare sizes the rows below, and Layout.IsCustomizing blocks
    /// History.
    /// </summary>
    public RetailPOS.Client.Wpf.Layout.SalesLayoutViewModel Layout { get; }

    /// <summary>Grid height of the product lane: Auto outside the visual grid mode, a share
    /// of the column inside it.</summary>
    public System.Windows.GridLength ProductRowHeight =>
        !IsVisualGridMode ? System.Windows.GridLength.Auto
        : new System.Windows.GridLength(Layout.Current.ProductAreaShare ?? 2.0, System.Windows.GridUnitType.Star);

    /// <summary>The cart row takes what the products row leaves of the column.</summary>
    public System.Windows.GridLength CartRowHeight =>
        new(1.0 - (IsVisualGridMode ? Layout.Current.ProductAreaShare ?? 0.0 : 0.0), System.Windows.GridUnitType.Star);

    /// <summary>
    /// Sample lines are added only to an empty cart. They are tracked in _sampleLines, so hiding
    /// them removes just those lines and leaves any real ones.
    /// </summary>
    private void ShowSampleLines(bool show)
    {
        if (show)
        {
            if (CartLines.Count > 0) return;
            var name = _loc["UI.Layout.SampleItem"];
            // Three lines: 2 × 45, 12 × 5 and 1 × 120, each at 15% tax, numbered 1 to 3 through
            // the localized name format.
            foreach (var (n, qty, price) in new[] { (1, 2m, 45m), (2, 12m, 5m), (3, 1m, 120m) })
            {
                var line = new CartLineViewModel
                {
                    ProductName = string.Format(name, n), UnitAbbreviation = "PCS",
                    Qty = qty, UnitPrice = price, TaxPct = 15m, PricesIncludeVat = PricesIncludeVat,
                };
                _sampleLines.Add(line);
                CartLines.Add(line);
            }
        }
        else
        {
            foreach (var line in _sampleLines) CartLines.Remove(line);
            _sampleLines.Clear();
        }
        // Totals are recalculated both when samples are shown and when they are hidden.
        RecalculateTotals();
    }

    // ---- Form Entry grid -------------------------------------------------------

    public decimal FormAmount
    {
        get
        {
            // Fields that do not parse count as 0. Example: qty 3, price 10, discount 5 gives
            // gross 30, discount 1.5 and amount 28.50. Math.Round rounds half-cent ties to even.
            decimal qty      = ParseOrZero(FormQtyText);
            decimal price    = ParseOrZero(FormPriceText);
            decimal discount = ParseOrZero(FormDiscountText);
            decimal gross    = qty * price;
            decimal disc     = gross * discount / 100m;
            return Math.Round(gross - disc, 2);
        }
    }

    public string FormProductInfo =>
        SelectedFormProduct is null ? string.Empty
        : $"Stock: {SelectedFormProduct.CurrentStock:N2} {SelectedFormProduct.UnitAbbreviation}   ·   " +
          $"Price: {SelectedFormProduct.SalePrice:N2}   ·   Avg cost: {SelectedFormProduct.CostPrice:N2}";

    /// <summary>
    /// decimal.TryParse here uses the current culture's number format.
    /// </summary>
    private static decimal ParseOrZero(string text) =>
        decimal.TryParse(text, out var v) ? v : 0m;

    /// <summary>
    /// Matches name, code or barcode, ignoring case; an empty query lists every loaded product.
    /// </summary>
    private void ApplyFormFilter(string text)
    {
        var query = text?.Trim() ?? string.Empty;
        var filtered = string.IsNullOrEmpty(query)
            ? _allFormEntryProducts
            : _allFormEntryProducts
                .Where(p => p.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                         || p.Code.Contains(query, StringComparison.OrdinalIgnoreCase)
                         || p.Barcode.Contains(query, StringComparison.OrdinalIgnoreCase))
                .ToList();

        FormEntryProducts.Clear();
        // Only the first 50 products are listed.
        foreach (var p in filtered.Take(50))
            FormEntryProducts.Add(p);

        // The drop-down opens only while something is typed and at least one product matches.
        IsFormDropDownOpen = !string.IsNullOrEmpty(query) && FormEntryProducts.Count > 0;
    }

    private async Task LoadFormEntryProductsAsync()
    {
        // Loads once. An empty result leaves the list empty, so the next call loads again.
        if (_allFormEntryProducts.Count > 0) return;
        try
        {
            var all = await _productApi.SearchAsync();
            // Only active products can be picked in form entry.
            _allFormEntryProducts = all
                .Where(p => p.IsActive)
                .Select(p => new FormEntryProductOption(p))
                .ToList();
            // Re-applies the text already typed, so the drop-down reflects the search as soon as
            // the items arrive.
            ApplyFormFilter(FormSearchText);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load the item list: {ex.Message}";
        }
    }

    /// <summary>
    /// Adding runs through RunExclusiveAsync, the same path the history and modify commands use.
    /// </summary>
    [RelayCommand]
    private Task AddFormEntry() => RunExclusiveAsync(AddFormEntryCoreAsync);
}
