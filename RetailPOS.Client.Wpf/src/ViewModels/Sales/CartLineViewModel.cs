using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Pricing;
using RetailPOS.Domain.Units;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

/// <summary>
/// One cart line in POS. UI edits Qty / UnitPrice / DiscountPct / TaxPct; LineTotal is computed
/// via VatLineCalculator (supports inclusive VAT where TaxPct is "the share of UnitPrice that is VAT").
/// </summary>
public partial class CartLineViewModel : ObservableObject
{
    [ObservableProperty]
    private int unitId;

    [ObservableProperty]
    private string unitAbbreviation = string.Empty;

    /// <summary>Audit: which batch was sold (null until checkout). Pharmacy FIFO / expiry.</summary>
    [ObservableProperty]
    private int? productBatchId;

    [ObservableProperty]
    private string? batchLabel;

    [ObservableProperty]
    private string? rackLocation;

    [ObservableProperty]
    private IReadOnlyList<PharmacyUnitOptionDto>? unitOptions;

    [ObservableProperty]
    private PharmacyUnitOptionDto? selectedUnitOption;

    /// <summary>
    /// A single option counts as none, so the unit picker is hidden.
    /// </summary>
    public bool HasUnitOptions => UnitOptions is { Count: > 1 };
    public bool HasNoUnitOptions => !HasUnitOptions;

    /// <summary>Pack ladder (smallest→biggest) for BUY entry; shared across this product's lines.</summary>
    public IReadOnlyList<PackLevel>? PackLevels { get; set; }

    /// <summary>Force the parts strip to re-render (e.g. after Clear in the strip).</summary>
    public void RefreshQtyText() => OnPropertyChanged(nameof(QtyText));

    private bool _settingUnit;

    /// <summary>Sector conversion rate (e.g. 12 on boxes). Qty = 1 box × rate = 12 individual units.</summary>
    public decimal ConversionRate { get; set; } = 1;

    /// <summary>Weighed / volume-measured product (read via a weighing scale).</summary>
    [ObservableProperty]
    private bool isWeighed;

    /// <summary>Recommended container tare (kg) from the product; operator may override.</summary>
    [ObservableProperty]
    private decimal tarePerContainer;

    /// <summary>Gross read from the scale (kg); Net = Gross − Tare. Typing gross drives Qty.</summary>
    [ObservableProperty]
    private decimal gross;

    /// <summary>Container tare used for this reading (defaults to <see cref="TarePerContainer"/>).</summary>
    [ObservableProperty]
    private decimal tareQty;

    [ObservableProperty]
    private decimal bonusQty;

    [ObservableProperty]
    private int? bonusUnitId;

    [ObservableProperty]
    private int? salesSchemeId;

    [ObservableProperty]
    private string? bonusText;

    [ObservableProperty]
    private string? stockText;

    /// <summary>
    /// Computed on every read; the edit handlers raise its change notification.
    /// </summary>
    public decimal LineTotal => VatLineCalculator.Compute(
        Qty, UnitPrice, DiscountPct, TaxPct, PricesIncludeVat).LineTotal;

    /// <summary>Pharmacy: "10 × 5" = 10 strips × 5 tabs = 50. Plain Qty when no pack ladder.</summary>
    public string QtyText
    {
        get
        {
            // Format gets the base-unit count, e.g. Qty 2 at rate 12 gives 24.
            if (PackLevels is not null)
                return PackMath.Format(Qty * ConversionRate, PackLevels, baseDecimals: 3);
            // Up to four decimals with trailing zeros dropped, e.g. 1.5000 shows "1.5".
            return Qty.ToString("0.####");
        }
        set
        {
            if (PackLevels is null) return;
            var unit = new PackLevel(UnitAbbreviation,
                ConversionRate <= 0 ? 1m : ConversionRate);
            if (!PackMath.TryParseParts(value, PackLevels, unit,
                    out var parts, out _)
                || parts.Any(p => p.Qty <= 0))
            {
                // Rejected text is dropped; the binding re-reads QtyText and shows the current Qty
                // again.
                OnPropertyChanged(nameof(QtyText)); // rebuild invalid input
                return;
            }
            var first = parts[0];
            var u = UnitOptions?.FirstOrDefault(o =>
                string.Equals(o.Abbreviation, first.Level.Abbreviation, StringComparison.OrdinalIgnoreCase));
            // Switch the unit before setting Qty, because switching replaces ConversionRate and
            // UnitPrice, and Qty belongs to the new unit.
            if (u is not null && u.UnitId != UnitId) SelectedUnitOption = u;
            Qty = first.Qty;
            // Only the first part stays on this line; the rest go to the cart as separate parts.
            if (parts.Count > 1) ExtraPartsEntered?.Invoke(
                this, parts.Skip(1).ToList());
            OnPropertyChanged(nameof(QtyText)); // re-render normalized
        }
    }

    /// <summary>Extra pack levels entered in the parts strip (e.g. the 5 in "10 × 5").
    /// The cart resolves each to a sibling unit's line.</summary>
    public event EventHandler<IReadOnlyList<(PackLevel Unit, decimal Qty)>>?
        ExtraPartsEntered;

    public bool HasBonus => BonusQty > 0;

    public bool HasStockText => !string.IsNullOrEmpty(StockText);

    [ObservableProperty]
    private bool showMixed;

    public int ProductId { get; init; }
    public string ProductName { get; init; } = string.Empty;

    /// <summary>Product barcode(s).</summary>
    public string Barcode { get; init; } = string.Empty;

    /// <summary>Cart VAT display mode (inclusive = share-of-price; exclusive = % of the pre-tax amount).</summary>
    public bool PricesIncludeVat { get; set; }

    // --- Observable editable fields ---

    [ObservableProperty]
    private decimal qty = 1;

    partial void OnQtyChanged(decimal value)
    {
        // Resetting to 1 runs this handler again, which raises the notifications, so return here.
        if (value <= 0)
        {
            Qty = 1;
            return;
        }

        OnPropertyChanged(nameof(LineTotal));
        OnPropertyChanged(nameof(QtyText));
    }

    /// <summary>
    /// Gross drives Qty (net = gross − tare) — weighed products only; keeps
    /// LineTotal pricing per-kg exactly like typed Qty. Negative nets clamp at
    /// the floor 0.001 (can't sell zero/negative weight).
    /// </summary>
    partial void OnGrossChanged(decimal value)
    {
        // Non-weighed lines and empty readings clear the tare and leave Qty unchanged.
        if (!IsWeighed || value <= 0)
        {
            TareQty = 0;
            return;
        }
        TareQty = TarePerContainer;
        // The 0.001 floor keeps OnQtyChanged from resetting a tiny or negative net to 1.
        Qty = Math.Max(0.001m, PackMath.NetWeight(value, TarePerContainer, 1m));
    }

    [ObservableProperty]
    private decimal unitPrice;

    partial void OnUnitPriceChanged(decimal value)
    {
        if (value < 0)
        {
            UnitPrice = 0;
            return;
        }
        OnPropertyChanged(nameof(LineTotal));
    }

    [ObservableProperty]
    private decimal discountPct;

    partial void OnDiscountPctChanged(decimal value)
    {
        if (value < 0)
        {
            DiscountPct = 0;
            return;
        }
        // Clamped values re-enter the handler, which raises LineTotal once.
        if (value > 100)
        {
            DiscountPct = 100;
            return;
        }
        OnPropertyChanged(nameof(LineTotal));
    }

    [ObservableProperty]
    private decimal taxPct;

    partial void OnTaxPctChanged(decimal value)
    {
        if (value < 0)
        {
            TaxPct = 0;
            return;
        }
        if (value > 100)
        {
            TaxPct = 100;
            return;
        }
        OnPropertyChanged(nameof(LineTotal));
    }

    partial void OnUnitOptionsChanged(IReadOnlyList<PharmacyUnitOptionDto>? value)
    {
        OnPropertyChanged(nameof(HasUnitOptions));
        OnPropertyChanged(nameof(HasNoUnitOptions));
        // Flag the selection as a sync so matching the current UnitId does not reprice the line.
        _settingUnit = true;
        SelectedUnitOption = value?.FirstOrDefault(u => u.UnitId == UnitId);
        _settingUnit = false;
    }

    partial void OnSelectedUnitOptionChanged(PharmacyUnitOptionDto? value)
    {
        // Skip while OnUnitOptionsChanged syncs the selection, and when the unit is unchanged, so
        // the price and rate already on the line are not overwritten.
        if (_settingUnit || value is null || value.UnitId == UnitId) return;
        UnitId = value.UnitId;
        UnitAbbreviation = value.Abbreviation;
        ConversionRate = value.ConversionRate;
        // Any real unit switch replaces a manually edited price with that unit's sale price.
        UnitPrice = value.SalePrice;
    }

    partial void OnBonusQtyChanged(decimal value) => OnPropertyChanged(nameof(HasBonus));

    partial void OnStockTextChanged(string? value) => OnPropertyChanged(nameof(HasStockText));
}
