/*
 * These partial hooks run when the view model's observable properties change, following the
 * CommunityToolkit.Mvvm generated-property pattern. Most of them raise PropertyChanged for
 * computed display properties that depend on the changed value. Some clamp invalid input by
 * assigning the property again, which runs the same hook with the corrected value. Others start
 * async loads through RunExclusiveAsync. Changes to the VAT mode or the overall discount also
 * recompute the cart totals.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Wpf.Services;
using System;
using System.Linq;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

public partial class SalesInvoiceViewModel : ObservableObject, IDisposable
{
    // ------------------------------------------------------------------ grid pane setup

    partial void OnSelectedGridCategoryChanged(CategoryDto? value)
    {
        // Reset to the first page before loading, so a page number from the previous category is
        // not applied to the new one.
        GridPage = 1;
        RunExclusiveAsync(LoadGridProductsAsync);
    }

    // ------------------------------------------------------------------ VAT mode

    /// <summary>Whole-cart VAT-mode switch. Flips every line view's
    /// gross/net math, then recalculates totals.</summary>
    partial void OnPricesIncludeVatChanged(bool value)
    {
        // Each line's flag is updated before totals are recalculated, so the totals read
        // consistent gross or net figures.
        foreach (var line in CartLines) line.PricesIncludeVat = value;
        RecalculateTotals();
    }

    partial void OnSelectedFormProductChanged(FormEntryProductOption? value)
    {
        OnPropertyChanged(nameof(FormProductInfo));
        if (value is not null)
        {
            // The "0.##" format drops trailing zeros, so 12.50 shows as "12.5" and 12.00 shows as
            // "12".
            FormPriceText = value.SalePrice.ToString("0.##");
        }
        OnPropertyChanged(nameof(FormAmount));
    }

    partial void OnFormSearchTextChanged(string? value)
    {
        // The filter is skipped when the text equals the selected product's name, which is the
        // case when the box shows the chosen product rather than a typed query.
        if (SelectedFormProduct is not null && value == SelectedFormProduct.Name) return;
        ApplyFormFilter(value);
    }

    partial void OnFormQtyTextChanged(string? value) => OnPropertyChanged(nameof(FormAmount));
    partial void OnFormPriceTextChanged(string? value) => OnPropertyChanged(nameof(FormAmount));
    partial void OnFormDiscountTextChanged(string? value) => OnPropertyChanged(nameof(FormAmount));

    partial void OnSelectedCustomerChanged(CustomerListItemDto? value)
    {
        ResetCustomerSearch();
        CustomerPhoneForReceipt = value?.Phone;
        RunExclusiveAsync(() => LoadCustomerBalanceAsync(value?.Id));
        // Load the customer's VAT number only when the B2B switch is in scope.
        if (ShowB2BSwitch) RunExclusiveAsync(() => LoadCustomerVatAsync(value?.Id));
    }

    partial void OnCustomerBalanceChanged(decimal value) => OnPropertyChanged(nameof(CustomerBalanceText));
    partial void OnOverallDiscountAmountChanged(decimal value)
    {
        // The zero assignment runs this hook again, and that call recalculates, so returning here
        // avoids a second recalculation.
        if (value < 0)
        {
            OverallDiscountAmount = 0;
            return;
        }
        RecalculateTotals();
    }

    partial void OnIsDiscountModePercentChanged(bool value) => OnPropertyChanged(nameof(DiscountModeButtonText));

    partial void OnDiscountPercentInputChanged(decimal value)
    {
        // For example, 150 becomes 100 and this hook runs again. With a SubTotal of 80, the
        // discount amount then becomes 80.00.
        if (value < 0) { DiscountPercentInput = 0; return; }
        if (value > 100) { DiscountPercentInput = 100; return; }
        if (IsDiscountModePercent)
            OverallDiscountAmount = Math.Round(SubTotal * value / 100m, 2);
    }

    partial void OnPaymentModeChanged(string value)
    {
        BankChoice.SetMode(value);
        OnPropertyChanged(nameof(IsSplitPayment));
        // Existing split parts are kept while the mode stays "Split".
        if (value == "Split") return;
        _splitParts = null;                        // Cashier picked single-method payment — drop any prior split
        SplitSummary = null;
    }

    partial void OnCashReceivedChanged(decimal value) => OnPropertyChanged(nameof(ChangeDue));
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CompleteSaleButtonText));

    partial void OnPriceLevelChanged(string? value)
    {
        // Repricing happens only when a unit API exists and the unit context has UnitPrices
        // enabled.
        if (_unitApi is null || _unitContext is not { UnitPrices: true })
            return;

        RunExclusiveAsync(async () =>
        {
            // Re-enrich all lines so each shows the correct price for the new level.
            foreach (var line in CartLines.ToList())
                await EnrichUnitsAsync(line, line.UnitId, keepPriceOfSameUnit: false);
        });
    }
}
