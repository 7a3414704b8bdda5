/*
 * Holds the product unit feature switches saved in settings and exposes those that apply under the
 * current business mode. Saved keeps the stored set after normalization, and Features recombines
 * it with the business mode's current type on every read, so each flag property follows mode
 * changes without a reload. Changed fires both when Set replaces the saved set and when the
 * business type changes, telling listeners to read the flags again.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;

namespace RetailPOS.Client.Wpf.Services;

public class ProductUnitContext
{
    /// <summary>
    /// Stays all off until Set or LoadAsync runs.
    /// </summary>
    public ProductUnitFeaturesDto Saved { get; private set; } =
        ProductUnitFeatureRules.AllOff;

    private readonly BusinessModeContext _business;

    public ProductUnitContext(BusinessModeContext business)
    {
        _business = business;
        _business.CurrentTypeChanged +=
            (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    public ProductUnitFeaturesDto Features =>
        ProductUnitFeatureRules.Effective(Saved, _business.CurrentType.ToString());

    public bool Packs => Features.Packs;
    public bool UnitPrices => Features.UnitPrices;
    public bool MixedQty => Features.MixedQty;
    public bool BreakPack => Features.BreakPack;
    public bool PurchaseSchemes => Features.PurchaseSchemes;
    public bool SaleSchemes => Features.SaleSchemes;
    public bool Weighed => Features.Weighed;
    public bool Variants => Features.Variants;

    public bool AnyOn => ProductUnitFeatureRules.AnyOn(Features);

    public bool NotForThisBusiness =>
        !ProductUnitFeatureRules.IsAllowedFor(_business.CurrentType.ToString());

    public event EventHandler? Changed;

    public void Set(ProductUnitFeaturesDto saved)
    {
        Saved = ProductUnitFeatureRules.Normalize(saved);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task LoadAsync(Func<string, Task<string?>> getSetting)
    {
        // Each flag is the setting "Units.<name>"; only a value equal to "True" ignoring case
        // turns it on, and a missing or other value leaves it off.
        async Task<bool> Read(string name) =>
            string.Equals(await getSetting("Units." + name), "True",
                StringComparison.OrdinalIgnoreCase);

        // Settings are read one after another in argument order, and Units.Preset is passed on as
        // read; the ! only quiets the nullable warning, so a missing preset still arrives as null.
        Set(new ProductUnitFeaturesDto(
            await Read(nameof(ProductUnitFeaturesDto.Packs)),
            await Read(nameof(ProductUnitFeaturesDto.UnitPrices)),
            await Read(nameof(ProductUnitFeaturesDto.MixedQty)),
            await Read(nameof(ProductUnitFeaturesDto.BreakPack)),
            await Read(nameof(ProductUnitFeaturesDto.PurchaseSchemes)),
            await Read(nameof(ProductUnitFeaturesDto.SaleSchemes)),
            await Read(nameof(ProductUnitFeaturesDto.Weighed)),
            await Read(nameof(ProductUnitFeaturesDto.Variants)),
            (await getSetting("Units.Preset"))!));
    }
}
