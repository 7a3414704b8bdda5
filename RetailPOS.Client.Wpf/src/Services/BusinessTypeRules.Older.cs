using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// The single place that answers "which business types apply here?" for both consumers that ask
/// it: the first-run setup picker and the sidebar module visibility.
///
/// <see cref="ModuleApplies"/> derives a module's relevance from the type that owns it rather
/// than a parallel list that could drift.
/// </summary>
public static class BusinessTypeRules
{
    /// <summary>Which types appear in the setup picker and as sidebar "Module Types" rows,
    /// in display order.</summary>
    public static IReadOnlyList<BusinessType> Offered(bool isArabian, string edition, BusinessType? current = null)
    {
        // An edition string that parses as a BusinessType locks the list to that single type,
        // ignoring isArabian and current.
        if (Enum.TryParse<BusinessType>(edition, out var locked))
            return new[] { locked };

        // Arabian builds hide PetrolPump and FuelDistribution unless that type is already current,
        // so an existing install keeps its own type; display order follows enum declaration.
        return Enum.GetValues<BusinessType>()
            .Where(t =>
                (!isArabian || (t is not (BusinessType.PetrolPump or BusinessType.FuelDistribution))) ||
                t == current)
            .ToList();
    }

    /// <summary>Which type the app should treat itself as right now. An edition lock always
    /// wins over whatever was saved; otherwise the saved-settings value is used, falling back
    /// to <see cref="BusinessType.Retail"/>.</summary>
    public static BusinessType Effective(string edition, string saved) =>
        Enum.TryParse<BusinessType>(edition, out var lockedType) ? lockedType
        : Enum.TryParse<BusinessType>(saved, out var savedType) ? savedType
        : BusinessType.Retail;

    /// <summary>The one non-obvious mapping: which specialized type owns this module, or null
    /// for modules every type keeps (Sales, Products, Customers, etc.).</summary>
    private static BusinessType? OwnerOf(PermissionModule module) => module switch
    {
        PermissionModule.PetrolPump => BusinessType.PetrolPump,
        PermissionModule.MedicalStore => BusinessType.Pharmacy,
        PermissionModule.Distribution => BusinessType.Distribution,
        PermissionModule.FuelDistribution or PermissionModule.LoadTanker or PermissionModule.FuelSales or PermissionModule.TankerInvoice
            or PermissionModule.TankerLedger
            => BusinessType.FuelDistribution,
        _ => null,
    };

    /// <summary>Whether a sidebar module applies in the given context. A module owned by a type
    /// that isn't offered here is never shown regardless of permissions.</summary>
    public static bool ModuleApplies(PermissionModule module, bool isArabian, string edition, BusinessType? current = null) =>
        OwnerOf(module) is not { } owner || Offered(isArabian, edition, current).Contains(owner);
}
