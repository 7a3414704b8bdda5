using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Pure business rules behind the shop owner's unit & pack feature switches — kept free of
/// any database or UI types so they can be unit-tested directly.
///
/// <para>
/// Every switch defaults OFF (<see cref="AllOff"/>): a new shop sees plain per-unit
/// price and stock and nothing else. A pack/box/carton is just a conversion factor
/// stored on the product's <c>ProductUnit</c> table, so when <see cref="ProductUnitFeaturesDto.Packs"/>
/// is off the system ignores those extra rows entirely and products behave exactly as
/// they did before that table existed.
/// </para>
/// </summary>
public static class ProductUnitFeatureRules
{
    /// <summary>Key prefix used by every unit&amp;pack switch in the settings table.</summary>
    public const string KeyPrefix = "Units.";

    /// <summary>Setting key holding the name of the last preset the owner applied.</summary>
    public const string PresetKey = "Units.Preset";

    /// <summary>
    /// These strings are both display text and the match keys in Preset. The match is exact and
    /// case-sensitive, so any other spelling, a renamed stored name included, reaches the throw.
    /// PresetSimple yields AllOff with only the name set, so AnyOn is false for it.
    /// </summary>
    public const string PresetSimple    = "Simple shop";
    public const string PresetWholesale = "Wholesale / distribution";
    public const string PresetGrocery   = "Grocery & weight";
    public const string PresetPharmacy  = "Pharmacy";
    public const string PresetFashion   = "Fashion & variants";

    /// <summary>
    /// The switch combination a preset turns on.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown for a name that is not a defined preset.</exception>
    public static ProductUnitFeaturesDto Preset(string name) => name switch
    {
        // Pack, unit prices and mixed-pack stock: the whole unit engine.
        PresetWholesale => new(Packs: true, UnitPrices: true, MixedQty: true,
            BreakPack: true, PurchaseSchemes: true, SaleSchemes: true,
            Weighed: false, Variants: false, Preset: name),
        PresetGrocery => new(Packs: true, UnitPrices: false, MixedQty: true,
            BreakPack: false, PurchaseSchemes: false, SaleSchemes: false,
            Weighed: true, Variants: false, Preset: name),
        PresetPharmacy => new(Packs: true, UnitPrices: true, MixedQty: false,
            BreakPack: false, PurchaseSchemes: true, SaleSchemes: false,
            Weighed: false, Variants: false, Preset: name),
        PresetFashion => new(Packs: true, UnitPrices: false, MixedQty: false,
            BreakPack: false, PurchaseSchemes: false, SaleSchemes: false,
            Weighed: false, Variants: true, Preset: name),
        PresetSimple => AllOff with { Preset = name },
        _ => throw new InvalidOperationException($"Unknown preset '{name}'.")
    };

    /// <summary>
    /// Normalises dependencies so combinations that would be nonsensical simply cannot be
    /// saved: mixed-pack stock, break-pack and purchase schemes all exist only on top of
    /// packs. Applied on read and on save so internal code can trust the flags.
    /// </summary>
    public static ProductUnitFeaturesDto Normalize(ProductUnitFeaturesDto f)
    {
        // Packs is the root switch. With it off, UnitPrices, MixedQty, BreakPack, PurchaseSchemes
        // and Variants are forced off, while SaleSchemes and Weighed stay as stored.
        if (!f.Packs)
        {
            // The with-copy keeps Preset, so a normalised set still names its preset. Example:
            // Grocery with Packs turned off gives MixedQty false, Weighed true, Preset "Grocery &
            // weight".
            return f with
            {
                UnitPrices = false, MixedQty = false, BreakPack = false,
                PurchaseSchemes = false, Variants = false
            };
        }
        // With Packs on nothing is changed, and the dependent switches are not checked against
        // each other, so BreakPack on with MixedQty off passes through as is.
        return f;
    }

    /// <summary>Switch names in configuration-screen order — owned here, not by the UI, so the rules can be tested without a window.</summary>
    public static readonly string[] SwitchNames =
    {
        nameof(ProductUnitFeaturesDto.Packs), nameof(ProductUnitFeaturesDto.UnitPrices),
        nameof(ProductUnitFeaturesDto.MixedQty), nameof(ProductUnitFeaturesDto.BreakPack),
        nameof(ProductUnitFeaturesDto.PurchaseSchemes), nameof(ProductUnitFeaturesDto.SaleSchemes),
        nameof(ProductUnitFeaturesDto.Weighed), nameof(ProductUnitFeaturesDto.Variants)
    };

    /// <summary>Preset names offered by the configuration screen and the guided wizard.</summary>
    public static readonly string[] PresetNames =
        { PresetSimple, PresetWholesale, PresetGrocery, PresetPharmacy, PresetFashion };

    /// <summary>
    /// These workflows never see any of the unit engine: they always work in single whole
    /// units with no trace of the switches. Every other business type may use it.
    /// </summary>
    public static bool IsAllowedFor(string businessType) => businessType is not
        ("PetrolPump" or "FuelDistribution" or "MedicalClinic" or "Catering");

    /// <summary>
    /// What a given business type actually gets right now: the <see cref="AllOff"/> set
    /// (always a single whole unit) outside the allowed family, otherwise the stored
    /// switches with dependencies normalised.
    /// </summary>
    public static ProductUnitFeaturesDto Effective(ProductUnitFeaturesDto f, string businessType)
        => IsAllowedFor(businessType) ? Normalize(f) : AllOff;

    /// <summary>True when at least one switch is on — i.e. the engine is in operation, not merely configured.</summary>
    public static bool AnyOn(ProductUnitFeaturesDto f)
        => f.Packs || f.UnitPrices || f.MixedQty || f.BreakPack
           || f.PurchaseSchemes || f.SaleSchemes || f.Weighed || f.Variants;

    /// <summary>The OFF default — identical to a pre-feature installation.</summary>
    public static readonly ProductUnitFeaturesDto AllOff =
        new(false, false, false, false, false, false, false, false, Preset: null);
}
