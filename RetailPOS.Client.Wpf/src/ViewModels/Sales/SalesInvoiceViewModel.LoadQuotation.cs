using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Wpf.Services;
using System.Windows;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

public partial class SalesInvoiceViewModel : ObservableObject, IDisposable
{
    // ── Load quotation into cart ──────────────────────────────────────
    /// <summary>
    /// Loads a quotation into a new sales cart: its customer, warehouse and lines
    /// (with the quoted prices, quantities and discounts). Lines whose product no
    /// longer exists are left out. The sale is linked to the quotation only while
    /// the quotation is still open.
    /// </summary>
    public async Task LoadQuotationAsync(QuotationResultDto quotation)
    {
        // Clears the cart first so that no lines from an earlier sale mix in with the quotation.
        StartNewInvoice();

        // A customer or warehouse that is no longer in the options list leaves the default
        // selection from StartNewInvoice in place.
        var customer = CustomerOptions.FirstOrDefault(c => c.Id == quotation.CustomerId);
        if (customer is not null)
            SelectedCustomer = customer;

        var warehouse = WarehouseOptions.FirstOrDefault(w => w.Id == quotation.WarehouseId);
        if (warehouse is not null)
            SelectedWarehouse = warehouse;

        var skipped = 0;
        foreach (var line in quotation.Lines)
        {
            var product = await _productApi.GetByIdAsync(line.ProductId);
            if (product is null)
            {
                skipped++;
                continue;
            }

            await AddProductToCartAsync(
                product.Id, product.Name, product.Barcode,
                line.UnitId, line.UnitAbbreviation, line.UnitPrice, line.TaxPct);

            // Takes the newest line for this product, which is the one just added; if the cart
            // merges repeat products into one line, a later quotation line overwrites the earlier
            // line's quantity and discount.
            var added = CartLines.LastOrDefault(c => c.ProductId == product.Id);
            if (added is not null)
            {
                added.Qty = line.Qty;
                added.DiscountPct = line.DiscountPct;
            }
        }

        OverallDiscountAmount = quotation.DiscountAmount;
        Notes = quotation.Notes;
        // Runs once after all lines and the overall discount are set, so the totals reflect the
        // final values.
        RecalculateTotals();

        // Only an open quotation is linked to the sale; any other status leaves the sale unlinked.
        _sourceQuotationId = quotation.Status == "Open" ? quotation.Id : null;

        StatusMessage = skipped == 0
            ? $"Quotation {quotation.QuotationNo} loaded - check the items and take the payment."
            : $"Quotation {quotation.QuotationNo} loaded - {skipped} item(s) no longer exist and were left out.";
    }
}
