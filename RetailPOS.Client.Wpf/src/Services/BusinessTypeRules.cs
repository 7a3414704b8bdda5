/*
 * Decides which business types the app may offer and which one is in effect, and hides permission
 * modules that belong to types not offered. Offered and Effective both treat an edition string
 * that parses as a BusinessType as a lock to that single type, and a licensed list then narrows
 * what is left. ModuleApplies maps a module to its owning type through OwnerOf and checks that
 * type against Offered.
 */
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.Services;

public static class BusinessTypeRules
{
    public static IReadOnlyList<BusinessType> Offered(
        bool isArabian,
        string edition,
        BusinessType? current = null,
        IReadOnlyCollection<BusinessType>? licensed = null)
    {
        // With an unlocked edition and isArabian set, PetrolPump and FuelDistribution are dropped
        // unless one of them is the current type; && binds tighter than ||, so the current type
        // stays in. A locked edition ignores isArabian.
        var options = Enum.TryParse(edition, out BusinessType fixedType)
            ? new List<BusinessType> { fixedType }
            : Enum.GetValues<BusinessType>()
                .Where(t => !isArabian || (t != BusinessType.PetrolPump
                                           && t != BusinessType.FuelDistribution
                                           || t == current))
                .ToList();

        if (licensed is null)
            return options;

        var filtered = options
            .Where(t => licensed.Contains(t) || t == current)
            .ToList();

        // If licensing would leave nothing, the unfiltered list is returned instead of an empty
        // one. Example: isArabian true, current Retail, licensed {PetrolPump}: PetrolPump was
        // already dropped, so filtered is {Retail}.
        return filtered.Count > 0 ? filtered : options;
    }

    public static BusinessType Effective(string edition, string? saved, IReadOnlyCollection<BusinessType>? licensed = null)
    {
        if (Enum.TryParse(edition, out BusinessType fixedType))
            return fixedType;

        if (Enum.TryParse(saved, out BusinessType remembered)
            && (licensed is null || licensed.Contains(remembered)))
            return remembered;

        if (licensed is { Count: > 0 })
            return licensed.Contains(BusinessType.Retail) ? BusinessType.Retail : licensed.First();

        // Reached only when licensed is null or empty. A saved name that parses gets this far only
        // with an empty licensed list, because a null list would have returned it above; in every
        // other case the result is Retail.
        return Enum.TryParse(saved, out BusinessType restored) ? restored : BusinessType.Retail;
    }

    /// <summary>
    /// The range arms compare enum values, so they rely on the declaration order of
    /// PermissionModule: a member declared between two bounds joins that owner. Modules with no arm
    /// have no owning type.
    /// </summary>
    private static BusinessType? OwnerOf(PermissionModule module) => module switch
    {
        PermissionModule.PetrolPump => BusinessType.PetrolPump,
        >= PermissionModule.FuelTerminal and <= PermissionModule.FuelDistributionTerminals
            => BusinessType.FuelDistribution,
        >= PermissionModule.ProcedureRelationships and <= PermissionModule.ClinicSettlement
            => BusinessType.MedicalClinic,
        >= PermissionModule.MealPlans and <= PermissionModule.EventMargin
            => BusinessType.Catering,
        PermissionModule.PharmacyServices => BusinessType.Pharmacy,
        PermissionModule.Depots => BusinessType.Distribution,
        _ => null
    };

    public static bool ModuleApplies(PermissionModule module,
        bool isArabian,
        string edition,
        BusinessType? current = null,
        IReadOnlyCollection<BusinessType>? licensed = null)
    {
        var owner = OwnerOf(module);
        // A module with no owning type always applies; otherwise it applies only while its owner
        // is among the offered types, after licensing.
        return owner is null || Offered(isArabian, edition, current, licensed).Contains(owner.Value);
    }
}
