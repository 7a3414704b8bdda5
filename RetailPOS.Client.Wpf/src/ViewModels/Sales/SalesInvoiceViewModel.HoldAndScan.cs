/*
 * Builds and fills sales cart lines and parks unfinished sales. Enrichment pulls unit choices,
 * mixed stock text, weighed settings and bonus data for one line from the unit API. Holding sends
 * the cart as an invoice flagged to be held, then clears it. Scanning tries a unit barcode, then a
 * product barcode, then a substring search. Hold and scan report problems through StatusMessage,
 * while enrichment swallows failures so the line keeps its current values.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Units;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

public partial class SalesInvoiceViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The unit is chosen in this order: preferUnitId, then the default sales unit, then the line's
    /// current unit. For example, with a null preferUnitId, a default unit of 3 and a line on unit
    /// 1, the wanted unit is 3.
    /// </summary>
    private async Task EnrichUnitsCoreAsync(CartLineViewModel line, int? preferUnitId, bool keepPriceOfSameUnit = false)
    {
        // Does nothing unless both services exist and at least one unit feature is on.
        if (_unitApi is null || _unitContext is null || !_unitContext.AnyOn) return;
        // Any exception from these API calls or from the bonus refresh is caught and ignored.
        try
        {
            if (_unitContext.Packs)
            {
                var choices = await _unitApi.GetUnitChoicesAsync(line.ProductId, PriceLevel);
                if (choices.Count > 0)
                {
                    var options = choices.Select(c => new PharmacyUnitOptionDto(c.UnitId, c.Abbreviation, c.Factor, c.Price, false, null)).ToList();
                    var wanted = preferUnitId
                               ?? choices.FirstOrDefault(c => c.IsDefaultSalesUnit)?.UnitId
                               ?? line.UnitId;
                    // Pack levels exist only when there are two or more choices. A single choice
                    // gives null, which also keeps ShowMixed false below.
                    line.PackLevels = choices.Count > 1
                        ? choices.Select(c => new PackLevel(c.Abbreviation, c.Factor)).ToList()
                        : null;
                    line.UnitOptions = options;
                    // If the wanted unit is not offered, it falls back to the line's own unit. If
                    // neither is found, the conversion rate, abbreviation and price stay
                    // unchanged.
                    var opt = options.FirstOrDefault(o => o.UnitId == wanted) ?? options.FirstOrDefault(o => o.UnitId == line.UnitId);
                    if (opt is not null)
                    {
                        line.ConversionRate = opt.ConversionRate;
                        line.UnitAbbreviation = opt.Abbreviation;
                        // A different unit is applied through SelectedUnitOption. For the same
                        // unit, only the price is refreshed, and it is skipped when the caller
                        // asks to keep the current price.
                        if (opt.UnitId != line.UnitId)
                        {
                            line.SelectedUnitOption = opt;
                        }
                        else if (!keepPriceOfSameUnit)
                        {
                            line.UnitPrice = opt.SalePrice;
                        }
                    }

                    line.ShowMixed = _unitContext.MixedQty && line.PackLevels is not null;
                    line.RefreshQtyText();
                }
            }
            if (_unitContext.MixedQty)
            {
                // Sends warehouse id 0 when no warehouse is selected.
                var mix = await _unitApi.GetMixedStockAsync(line.ProductId, SelectedWarehouse?.Id ?? 0);
                line.StockText = mix.Text;
            }
            // Once a line is marked weighed, later calls skip this lookup.
            if (_unitContext.Weighed && !line.IsWeighed)
            {
                var wp = await _unitApi.GetWeighedAsync(line.ProductId);
                line.IsWeighed = wp.SoldByWeight;
                line.TarePerContainer = wp.TareWeight;
            }
            await RefreshBonusCoreAsync(line);
        }
        catch { }
    }
    /// <summary>
    /// The guards run in order: quotation mode and view-only mode return silently. Missing
    /// permission, no open shift, an empty cart and no customer each set a message and bump
    /// ShakeSignal.
    /// </summary>
    private async Task HoldSaleCoreAsync()
    {
        if (IsQuotationMode)
        {
            return; // Hold-order endpoints are sales-only.
        }

        if (BlockedWhileViewing()) return;

        if (!_permissions.CanAdd(PermissionModule.POS))
        {
            StatusMessage = "You don't have permission to process sales.";
            ShakeSignal++;
            return;
        }

        if (OpenShiftId is null)
        {
            StatusMessage = "No shift is open on this terminal. Open a shift before holding a sale.";
            ShakeSignal++;
            return;
        }

        if (CartLines.Count == 0)
        {
            StatusMessage = "Cart is empty - nothing to hold.";
            ShakeSignal++;
            return;
        }

        // Falls back to the first loaded customer when none is selected.
        int? customerId = SelectedCustomer?.Id ?? CustomerOptions.FirstOrDefault()?.Id;
        if (customerId is null)
        {
            StatusMessage = "No customer available - use Reload to refresh the customer list before holding a sale.";
            ShakeSignal++;
            return;
        }

        IsBusy = true;
        try
        {
            // Missing values fall back to warehouse 1 and salesperson 1. Nothing is paid, and
            // HoldInsteadOfComplete asks the server to park the invoice.
            var dto = new CreateSalesInvoiceDto(
                CustomerId: customerId.Value,
                WarehouseId: SelectedWarehouse?.Id ?? 1,
                ShiftSessionId: OpenShiftId.Value,
                SalesPersonUserId: _session.UserId ?? 1,
                PriceType: PriceLevel,
                DiscountAmount: OverallDiscountAmount,
                PaymentMode: PaymentMode,
                AmountPaid: decimal.Zero,
                Notes: Notes,
                Lines: CartLines.Select(l => new SalesInvoiceLineInputDto(l.ProductId, l.ProductBatchId, l.Qty, l.UnitId, l.UnitPrice, l.DiscountPct, l.TaxPct, false, l.BonusQty, l.BonusUnitId, l.SalesSchemeId, l.TareQty)).ToList(),
                HoldInsteadOfComplete: true);

            await _salesApi.CreateInvoiceAsync(dto);
            StatusMessage = "Order held. Resume it later from Hold Orders.";
            // The cart is reset only after the server call succeeds, so a failed hold leaves the
            // cart intact.
            StartNewInvoice();
            // Both refreshes are started without being awaited.
            RunExclusiveAsync(RefreshHeldOrderCountAsync);
            RunExclusiveAsync(RefreshNextInvoiceNoAsync);
        }
        catch (Exception ex)
        {
            // Uses the innermost message from up to two levels of wrapping.
            var friendlyText = ex.InnerException?.InnerException?.Message ?? ex.InnerException?.Message ?? ex.Message;
            StatusMessage = "Could not hold this order: " + friendlyText;
            ShakeSignal++;
        }
        finally
        {
            IsBusy = false;
        }
    }
    /// <summary>
    /// The lookups run in order and stop at the first hit: unit barcode (only when packs are
    /// enabled), then exact product barcode, then substring search.
    /// </summary>
    [RelayCommand]
    private async Task AddScannedProductAsync()
    {
        var code = ScanInput.Trim();
        if (string.IsNullOrEmpty(code))
        {
            return;
        }

        try
        {
            if (_unitApi is not null && _unitContext is { Packs: true })
            {
                var unitHit = await _unitApi.FindByUnitBarcodeAsync(code);
                if (unitHit is not null)
                {
                    var unitProduct = await _productApi.GetByIdAsync(unitHit.ProductId);
                    if (unitProduct is not null)
                    {
                        // Passes the scanned unit through so the line opens in that pack unit
                        // instead of the product's sales unit.
                        await AddProductToCartAsync(
                            unitProduct.Id,
                            unitProduct.Name,
                            unitProduct.Barcode,
                            unitProduct.SalesUnitId,
                            unitProduct.AvailableUnits?.FirstOrDefault(u => u.Id == unitProduct.SalesUnitId)?.Abbreviation ?? "Pcs",
                            unitProduct.SalePrice,
                            unitProduct.TaxRatePercent,
                            preferUnitId: unitHit.UnitId);
                        ScanInput = string.Empty;
                        ShowSearchResults = false;
                        return;
                    }
                }
            }

            var exactMatch = await _productApi.GetByBarcodeAsync(code);
            if (exactMatch is not null)
            {
                await AddProductToCartAsync(
                    exactMatch.Id,
                    exactMatch.Name,
                    exactMatch.Barcode,
                    exactMatch.SalesUnitId,
                    exactMatch.AvailableUnits?.FirstOrDefault(u => u.Id == exactMatch.SalesUnitId)?.Abbreviation ?? "Pcs",
                    exactMatch.SalePrice,
                    exactMatch.TaxRatePercent);
                ScanInput = string.Empty;
                ShowSearchResults = false;
                return;
            }

            // No exact barcode hit: fall through to the live substring search
            // and surface matches so the cashier can pick one.
            var results = await _productApi.SearchAsync(code, maxResults: 200);
            // Replaces the previous results. ScanInput is kept here so the cashier can refine the
            // query.
            SearchResults.Clear();
            foreach (var result in results)
            {
                SearchResults.Add(result);
            }

            ShowSearchResults = SearchResults.Count > 0;
            if (SearchResults.Count == 0)
            {
                StatusMessage = $"No product found for \"{code}\".";
            }
        }
        catch (Exception ex)
        {
            // Shows only the outer exception message and leaves ScanInput and the earlier results
            // as they were.
            StatusMessage = "Search failed: " + ex.Message;
        }
    }
}
