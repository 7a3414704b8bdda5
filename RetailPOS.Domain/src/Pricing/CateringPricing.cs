using System;
using System.Collections.Generic;
using System.Linq;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Domain.Pricing;

/// <summary>Pure maths for catering functions.</summary>
public static class CateringPricing
{
    /// <summary>Serving units that are cooked in whole numbers rather than halves.</summary>
    public static readonly IReadOnlyList<string> WholeServingUnits = new[] { "Deg", "Tray", "Pieces", "Plates", "Dozen", "Thaal", "Bowls", "Jugs" };

    /// <summary>
    /// A confirmed count replaces the expected one even when it is lower. A negative count becomes
    /// 0.
    /// </summary>
    public static int Guarantee(int expected, int? confirmed) => Math.Max(0, confirmed ?? expected);

    /// <summary>
    /// A null actual count, or one at or below the guarantee, gives no overflow. The guarantee is
    /// still billed.
    /// </summary>
    public static int ExtraGuests(int expected, int? confirmed, int? actual) =>
        Math.Max(0, (actual ?? 0) - Guarantee(expected, confirmed));

    /// <summary>Billed guests — guarantee plus any overflow.</summary>
    public static int BillableGuests(int expected, int? confirmed, int? actual) =>
        Guarantee(expected, confirmed) + ExtraGuests(expected, confirmed, actual);

    /// <summary>Menu units for the current head count.</summary>
    public static int Units(CateringPricingUnit unit, int personsPerUnit, int guests) => unit switch
    {
        CateringPricingUnit.PerHead => Math.Max(0, guests),
        CateringPricingUnit.Fixed => guests > 0 ? 1 : 0,   // one set for the booking
        _ => guests <= 0 ? 0 : (int)Math.Ceiling(guests / (decimal)Math.Max(1, personsPerUnit)),
    };

    /// <summary>Default rate for one extra guest — per person under Per Head, nothing under Fixed, the serving-vessel price split by persons per vessel otherwise.</summary>
    public static decimal DefaultExtraGuestRate(CateringPricingUnit unit, int personsPerUnit, decimal unitPrice) => unit switch
    {
        CateringPricingUnit.PerHead => unitPrice,
        CateringPricingUnit.Fixed => 0m,
        _ => Math.Round(unitPrice / Math.Max(1, personsPerUnit), 2, MidpointRounding.AwayFromZero),
    };

    public sealed record Input(
        int ExpectedGuests, int? ConfirmedGuests, int? ActualGuests,
        CateringPricingUnit Unit, int PersonsPerUnit, decimal UnitPrice, decimal ExtraGuestRate,
        IReadOnlyList<decimal> ExtraDishPricesPerHead, decimal OtherCharges, decimal Discount);

    public sealed record Result(
        int Guarantee, int ExtraGuests, int BillableGuests, int MenuUnits,
        decimal MenuAmount, decimal ExtraGuestsAmount, decimal ExtraDishesAmount, decimal OtherCharges,
        decimal Discount, decimal Total);

    /// <summary>The one quote formula — base menu + extra guests + extra dishes + other charges, less discount.</summary>
    public static Result Price(Input i)
    {
        var guarantee = Guarantee(i.ExpectedGuests, i.ConfirmedGuests);
        var extraGuests = ExtraGuests(i.ExpectedGuests, i.ConfirmedGuests, i.ActualGuests);
        var billable = guarantee + extraGuests;

        // Menu units count only the guarantee. Overflow guests are billed through the extra-guest
        // rate, so they are not charged twice.
        var units = Units(i.Unit, i.PersonsPerUnit, guarantee);
        var menuAmount = R(units * i.UnitPrice);
        var extraGuestsAmount = R(extraGuests * i.ExtraGuestRate);
        // Extra dishes are charged per head on every billable guest, overflow included.
        var extraDishes = R(i.ExtraDishPricesPerHead.Sum() * billable);
        var subtotal = menuAmount + extraGuestsAmount + extraDishes + i.OtherCharges;
        // The discount is clamped to 0..subtotal, or to 0 when the subtotal is negative, so a
        // positive subtotal never ends below zero.
        var discount = Math.Min(Math.Max(0m, i.Discount), Math.Max(0m, subtotal));

        return new Result(guarantee, extraGuests, billable, units, menuAmount,
            extraGuestsAmount, extraDishes, i.OtherCharges, discount, subtotal - discount);
    }

    /// <summary>Quotation quantity for one dish line — the recipe is yield-batched for the dish's own guests, so it scales linearly, rounded to the nearest thousandth.</summary>
    public static decimal Scale(decimal recipeQuantity, int recipeForGuests, decimal guests) =>
        guests <= 0 || recipeQuantity <= 0
            ? 0
            : Math.Round(recipeQuantity * guests / Math.Max(1, recipeForGuests), 3, MidpointRounding.AwayFromZero);

    /// <summary>Tax and total for an amount that is either net of tax or, when prices include tax, inclusive of it.</summary>
    public static (decimal Tax, decimal Total) WithTax(decimal amount, decimal taxPct, bool pricesIncludeTax)
    {
        // A negative amount returns no tax and a total of 0.
        if (amount <= 0 || taxPct <= 0) return (0m, Math.Max(0m, amount));
        // Tax is taken as the remainder after removing it from the gross, so tax plus net always
        // equals the amount. For example, 118 at 18% gives a net of 100 and a tax of 18.
        if (pricesIncludeTax) return (amount - R(amount / (1m + taxPct / 100m)), amount);

        var tax = R(amount * taxPct / 100m);
        return (tax, amount + tax);
    }

    /// <summary>Quantity a dish needs for the guest count (base column is per 100 guests), rounded up to what a kitchen actually cooks — whole numbers for the whole serving units, halves for anything else.</summary>
    public static decimal DishQuantity(decimal quantityPer100Guests, int guests, string? servingUnit)
    {
        if (quantityPer100Guests <= 0 || guests <= 0) return 0m;

        // For example, 2.5 per 100 at 130 guests gives 3.25. That rounds up to 3.5 in halves, or
        // to 4 for a whole serving unit.
        var raw = quantityPer100Guests * guests / 100m;
        return servingUnit is not null && WholeServingUnits.Contains(servingUnit, StringComparer.OrdinalIgnoreCase)
            ? Math.Ceiling(raw)
            : Math.Ceiling(raw * 2m) / 2m;
    }

    /// <summary>Default start hour and length in hours for a meal slot.</summary>
    public static (int Start, int Hours) SlotHours(CateringSlot slot) => slot switch
    {
        CateringSlot.Breakfast => (8, 3),
        CateringSlot.Lunch => (13, 3),
        CateringSlot.HiTea => (16, 3),
        CateringSlot.Dinner => (20, 4),
        _ => (12, 4),
    };

    /// <summary>
    /// Intervals are half-open, so a booking ending exactly when another starts does not overlap
    /// it.
    /// </summary>
    public static bool Overlaps(DateTime aStart, DateTime aEnd, DateTime bStart, DateTime bEnd) =>
        aStart < bEnd && bStart < aEnd;

    /// <summary>
    /// Money is rounded to cents with midpoints away from zero, so 2.345 becomes 2.35.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
