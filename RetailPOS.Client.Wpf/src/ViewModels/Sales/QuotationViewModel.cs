using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Layout;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shell;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

/// <summary>
/// THE QUOTATION SCREEN — a sales invoice whose "save" stores a quotation
/// instead of completing a sale, shown with its own quotation layout.
///
/// The quote <i>is</i> a sales invoice beneath the surface — same customer,
/// same lines, same totals — so this screen inherits the whole basket machine
/// and only changes what "save" means. One payload, not a parallel dialect.
/// </summary>
public sealed partial class QuotationViewModel : SalesInvoiceViewModel
{
    private readonly IQuotationApiClient _quotations;

    /// <summary>The quote being edited, <c>(Id, QuotationNo)</c>,
    /// or <see langword="null"/> when the next save will CREATE one rather
    /// than update it.</summary>
    private (int Id, string Number)? _editing;

    [ObservableProperty] private string? editingQuotationBanner;

    public QuotationViewModel(
        IProductApiClient productApi,
        ICustomerApiClient customerApi,
        ISalesApiClient salesApi,
        ISmsApiClient smsApi,
        IWhatsAppApiClient whatsAppApi,
        IReceiptPrinter receiptPrinter,
        UserSessionService session,
        IShiftApiClient shiftApi,
        IStockTransferApiClient warehouseApi,
        IPrescriptionApiClient prescriptionApi,
        PermissionContext permissions,
        ICategoryApiClient categoryApi,
        ISystemSettingsApiClient settingsApi,
        IReportApiClient reportApi,
        IShellNavigationService nav,
        BusinessModeContext businessMode,
        Services.LocalizationService loc,
        INumberingApiClient numberingApi,
        IZatcaApiClient zatcaApi,
        IA4InvoicePrintService a4Print,
        IQuotationApiClient quotationApi,
        QuotationLayoutViewModel? layout = null)
        // It owns no basket of its own — it IS the sales invoice,
        // constructed against the quotation's own layout.
        : base(productApi, customerApi, salesApi, smsApi, whatsAppApi,
               receiptPrinter, session, shiftApi, warehouseApi,
               prescriptionApi, permissions, categoryApi, settingsApi,
               reportApi, nav, businessMode, loc,
               numberingApi, zatcaApi, a4Print,
               layout ?? new SalesLayoutViewModel(
                   null, session.TerminalId, false,
                   ScreenLayoutProfile.Quotation),
               quotationApi: quotationApi)
    {
        _quotations = quotationApi;
    }

    /// <summary>Lets the places that branch on sales-vs-quotation ask,
    /// instead of reading the localized banner text. Only the save semantics
    /// differ, in <see cref="SaveQuotationCoreAsync"/>.</summary>
    public override bool IsQuotationMode => true;

    private void SetEditing((int id, string number)? editing)
    {
        _editing = editing;
        EditingQuotationBanner = editing is { } q
            ? string.Format(_loc["UI.Quotation.EditingBanner"], q.number)
            : null;
        // IsEditingQuotation is raised by name, because that property is not declared in this
        // class.
        OnPropertyChanged("IsEditingQuotation");
    }

    protected override void OnStartedNew()
    {
        // Every reset sets the validity to 15 days from today, even on the path that returns early
        // below.
        QuotationValidUntil = DateTime.Today.AddDays(15);

        // Reset → new blank quotation. The `_editing` slot returns to
        // "create", so the next save does not overwrite the quote that was
        // last being edited.
        if (_editing is null) return;
        SetEditing(null);
        NextInvoiceNo = null;
        // The next number is queued and not awaited, because this override is synchronous.
        RunExclusiveAsync(RefreshNextInvoiceNoAsync);
    }

    /// <summary>
    /// Saves the current basket as a quotation. Creates, or — when an open
    /// quote is loaded — updates that same quote in place.
    /// </summary>
    protected override async Task SaveQuotationCoreAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.Quotation))
        {
            StatusMessage = "You don't have permission to make quotations.";
            ShakeSignal++;
            return;
        }
        if (SelectedCustomer is null) { StatusMessage = "Select a customer for the quotation."; ShakeSignal++; return; }
        if (CartLines.Count == 0) { StatusMessage = "Add at least one item to the quotation."; ShakeSignal++; return; }

        IsBusy = true;
        try
        {
            // When no warehouse is selected, warehouse id 1 is sent.
            var dto = new SaveQuotationDto(
                SelectedCustomer.Id,
                SelectedWarehouse?.Id ?? 1,
                QuotationValidUntil,
                Notes,
                OverallDiscountAmount,
                PricesIncludeVat,
                // Exact two-decimal amounts whenever prices include VAT or
                // the shop charges exact halalas.
                PricesIncludeVat || _chargesExactHalalas
                    ? 2
                    : 0,
                ShowB2BSwitch ? IsB2B : null,
                CartLines.Select(l => new QuotationLineInputDto(
                    l.ProductId, l.UnitId, l.Qty, l.UnitPrice,
                    l.DiscountPct, l.TaxPct)).ToList());

            QuotationResultDto result;
            if (_editing is { } editing)
            {
                // Updates the loaded quote in place.
                result = await _quotations.UpdateAsync(editing.Id, dto);
            }
            else
            {
                result = await _quotations.CreateAsync(dto);
            }

            LastCompletedInvoiceId = result.Id;

            var symbol = CurrencyDisplay.Symbol;
            // _editing is still set at this point, so the message can tell an update from a new
            // quote. It is cleared just below.
            var savedMessage = _editing is not null
                ? $"Quotation {result.QuotationNo} updated - {symbol} {result.NetTotal:N2}. Print A4 to give it to the customer."
                : $"Quotation {result.QuotationNo} saved - {symbol} {result.NetTotal:N2}. Print A4 to give it to the customer.";

            // Reset the screen whatever the printing then says — a quote that
            // saved but failed to print is NOT still "open for editing", and
            // re-saving it would overwrite the copy the customer may already
            // hold with quietly different numbers.
            _editing = null;
            // Starting a new invoice runs OnStartedNew, which only clears the editing slot while
            // it is still set, so _editing is cleared by hand first. That leaves OnStartedNew to
            // reset just the valid-until date.
            StartNewInvoice();
            SetEditing(null);
            // This is awaited here rather than queued through RunExclusiveAsync, so the next
            // number is already shown before the saved message and any print attempt.
            await RefreshNextInvoiceNoAsync();
            StatusMessage = savedMessage;

            // A printer fault must not leave the screen claiming the quote
            // failed.
            if (PrintOnPayA4)
            {
                // The save has already succeeded and the screen has been reset. A print failure is
                // only added to the message and never falls through to the outer "could not save"
                // handler.
                try { await _a4Print.ShowQuotationAsync(result.Id); }
                catch (Exception ex) { StatusMessage += $" (printing failed: {ex.Message})"; }
            }
        }
        catch (Exception ex)
        {
            // A wrapped exception shows its inner message, which is usually the server's reason
            // rather than a generic transport error.
            StatusMessage = $"Could not save the quotation: {ex.InnerException?.Message ?? ex.Message}";
            ShakeSignal++;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Opens the saved quotations: a cashier can reopen one to edit its
    /// items, or convert it straight into a sale.
    /// </summary>
    protected override async Task ShowQuotationsCoreAsync()
    {
        // This guard compares only the line count. A screen with just a customer or notes filled
        // in can still be replaced.
        if (CartLines.Count > 0)
        {
            // Opening a saved quotation refills the screen — it would replace
            // an unsaved one. Save or clear first rather than silently
            // dropping typed lines.
            StatusMessage = "Save or clear the current quotation before opening the saved ones.";
            ShakeSignal++;
            return;
        }

        var window = new Views.Sales.QuotationListWindow(_quotations,
            id => _a4Print.ShowQuotationAsync(id))
        {
            Owner = System.Windows.Application.Current?.MainWindow,
        };
        // A cancelled dialog or a confirmation with nothing selected does nothing.
        if (window.ShowDialog() != true || window.Selected is not { } selected)
            return;

        // Reload before acting on it: between opening the list and picking
        // a quote it can already be gone or no longer open.
        QuotationResultDto? full;
        try { full = await _quotations.GetByIdAsync(selected.Id); }
        catch (Exception ex)
        {
            StatusMessage = "Could not open the quotation: " + ex.Message;
            return;
        }
        if (full is null)
        {
            StatusMessage = "That quotation no longer exists.";
            return;
        }

        if (window.ConvertToSale)
        {
            // This is checked against the freshly reloaded copy and not the list row, so a quote
            // closed in the meantime cannot be converted.
            if (full.Status != "Open")
            {
                StatusMessage = "Only an open quotation can become a sale.";
                return;
            }
            // A fresh sheet so the quote's customer and basket land in a
            // plain sales invoice.
            var sale = _nav.CreateInNewScope<SalesInvoiceViewModel>();
            _nav.ShowViewModel(sale, _loc["Nav.SalesInvoice"]);
            await sale.LoadQuotationAsync(full);
        }
        else
        {
            await OpenForEditingAsync(full);
        }
    }

    /// <summary>
    /// Loads a saved quotation back into this screen. An open quote is edited
    /// in place; any other is loaded as the start of a new one.
    /// </summary>
    private async Task OpenForEditingAsync(QuotationResultDto q)
    {
        // This is cleared before StartNewInvoice so that OnStartedNew returns early and does not
        // queue a number refresh that would overwrite the QuotationNo set below.
        _editing = null;
        StartNewInvoice();

        var customer = CustomerOptions.FirstOrDefault(c => c.Id == q.CustomerId);
        if (customer is not null) SelectedCustomer = customer;

        var warehouse = WarehouseOptions.FirstOrDefault(w => w.Id == q.WarehouseId);
        if (warehouse is not null) SelectedWarehouse = warehouse;

        var missing = 0;
        foreach (var line in q.Lines)
        {
            // Go through the product lookup, so a line whose product no
            // longer exists is dropped honestly instead of becoming a
            // ghost row.
            var product = await _productApi.GetByIdAsync(line.ProductId);
            // Missing products are only counted. The count is reported only for an open quote, and
            // a non-open quote's message leaves it out.
            if (product is null) { missing++; continue; }

            await AddProductToCartAsync(product.Id, product.Name,
                product.Barcode, line.UnitId, line.UnitAbbreviation,
                line.UnitPrice, line.TaxPct);

            // The line is found by product after it is added, because AddProductToCartAsync takes
            // no quantity or discount. If the same product appears twice, LastOrDefault picks the
            // row just added or merged.
            var added = CartLines.LastOrDefault(c => c.ProductId == product.Id);
            if (added is not null)
            {
                added.Qty = line.Qty;
                added.DiscountPct = line.DiscountPct;
            }
        }

        OverallDiscountAmount = q.DiscountAmount;
        Notes = q.Notes;
        QuotationValidUntil = q.ValidUntil;
        if (q.IsB2B is { } b2b) IsB2B = b2b;
        RecalculateTotals();

        // The quote's id and number are shown for a non-open quote too. That branch then queues a
        // refresh that replaces the number with the next free one.
        LastCompletedInvoiceId = q.Id;
        NextInvoiceNo = q.QuotationNo;

        // Status is compared as the literal "Open". Any other status, whatever its case, loads as
        // a new quote.
        if (q.Status == "Open")
        {
            SetEditing((q.Id, q.QuotationNo));
            StatusMessage = missing == 0
                ? null
                : $"{missing} item(s) no longer exist and were left out.";
        }
        else
        {
            // A non-open quote loads for reference and is saved as a new one.
            SetEditing(null);
            RunExclusiveAsync(RefreshNextInvoiceNoAsync);
            StatusMessage = $"{q.QuotationNo} is {q.Status.ToLowerInvariant()} - its items are loaded as a new quotation.";
        }
    }
}
