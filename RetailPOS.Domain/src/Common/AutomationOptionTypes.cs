using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Common;

/// <summary>
/// Automation Center options are not all of one product: some belong only to
/// the editions whose workflows they drive.
///
/// Same tagging as the permission matrix - a key with no entry is shown for
/// every edition (an unknown key must stay visible, never silently hidden).
/// </summary>
public static class AutomationOptionTypes
{
    /// <summary>
    /// Edition names are matched against the business type, or the locked edition, without regard
    /// to case in Show, so "petrolpump" matches PetrolPump.
    /// </summary>
    public const string Retail = "Retail";
    public const string Restaurant = "Restaurant";
    public const string PetrolPump = "PetrolPump";
    public const string Pharmacy = "Pharmacy";
    public const string Distribution = "Distribution";
    public const string FuelDistribution = "FuelDistribution";
    public const string MedicalClinic = "MedicalClinic";
    public const string Catering = "Catering";

    /// <summary>Every edition - for an option that works the same everywhere.</summary>
    public static readonly IReadOnlyList<string> Shared = Array.Empty<string>();

    /// <summary>Keys reported by the automation worker.</summary>
    public const string MonthlyReport = "MonthlyReport";
    /// <summary>
    /// These must be spelled exactly as the worker reports them. A key that differs even in case is
    /// untagged and therefore shown for every edition.
    /// </summary>
    public const string NearExpiryAlert = "NearExpiryAlert";
    public const string NegativeStockSales = "NegativeStockSales";
    public const string ZatcaPhase2 = "ZatcaPhase2";
    public const string PumpDailyChecks = "PumpDailyChecks";

    // Stations & Pumps card fields and the per-shift readings prompt.
    public const string PumpOptions = "PumpOptions";
    /// <summary>
    /// A separate key from PumpDailyChecks, but tagged the same way: shown only where the edition
    /// is PetrolPump.
    /// </summary>
    public const string PumpChecks = "PumpChecks";
    /// <summary>
    /// Shown only on a Distribution install. On every other edition it is hidden.
    /// </summary>
    public const string AutoApproveBookedOrders = "AutoApproveBookedOrders";

    /// <summary>
    /// Keys use the default ordinal, case-sensitive comparer, so a key spelled in another case is
    /// not found, falls back to Shared and shows for every edition.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> Options =
        new Dictionary<string, IReadOnlyList<string>>
        {
            [MonthlyReport]         = Shared,
            [NearExpiryAlert]       = Shared,
            [NegativeStockSales]    = Shared,
            [ZatcaPhase2]           = Shared,
            [PumpDailyChecks]       = [PetrolPump],
            [PumpOptions]           = [PetrolPump],
            [PumpChecks]            = [PetrolPump],
            [AutoApproveBookedOrders] = [Distribution]
        };

    /// <summary>
    /// Edit & delete rule areas. The voucher area belongs to petrol pumps and the
    /// three fuel-project areas to fuel distribution; everything else is shared.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> EditRuleAreas =
        new Dictionary<string, IReadOnlyList<string>>
        {
            ["CustomerReceipts"]  = Shared,
            ["SupplierPayments"]  = Shared,
            ["Expenses"]          = Shared,
            ["CashVouchers"]      = [PetrolPump],
            ["MoneyTransfers"]    = Shared,
            ["SalaryPayments"]    = Shared,
            ["ManualJournals"]    = Shared,
            ["FuelLoadings"]      = [FuelDistribution],
            ["FuelDeliveries"]    = [FuelDistribution],
            ["FuelShortages"]     = [FuelDistribution],
        };

    /// <summary>
    /// Optional QuickStart create-form fields. The tanker and fuel-trip fields belong
    /// to fuel distribution; the master-data codes are shared.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> QuickStartFields =
        new Dictionary<string, IReadOnlyList<string>>
        {
            ["FuelTrip.Driver"]             = [FuelDistribution],
            ["Tanker.Registration"]         = [FuelDistribution],
            ["Tanker.Code"]                 = [FuelDistribution],
            ["Customer.Code"]               = Shared,
            ["Supplier.Code"]               = Shared,
            ["Employee.Code"]               = Shared,
            ["Product.Code"]                = Shared,
            ["Product.Category"]            = Shared,
            ["Product.SalesPurchaseUnits"]  = Shared,
            ["Category.Code"]               = Shared,
            ["Brand.Code"]                  = Shared,
        };

    /// <summary>Every edition the option belongs to. Unknown keys belong to none (always shown).</summary>
    public static IReadOnlyList<string> TypesOf(string option) =>
        Options.GetValueOrDefault(option, Shared);

    /// <summary>Every edition whose business operations an edit rule area covers. Unknown areas belong to none (always shown).</summary>
    public static IReadOnlyList<string> TypesOfEditRule(string areaCode) =>
        EditRuleAreas.GetValueOrDefault(areaCode, Shared);

    /// <summary>Every edition the QuickStart field belongs to. Unknown keys belong to none (always shown).</summary>
    public static IReadOnlyList<string> TypesOfQuickStartField(string fieldCode) =>
        QuickStartFields.GetValueOrDefault(fieldCode, Shared);

    /// <summary>True when the automation key is listed at all.</summary>
    public static bool IsTagged(string option) => Options.ContainsKey(option);

    /// <summary>True when the edit rule area is listed at all.</summary>
    public static bool IsEditRuleTagged(string areaCode) => EditRuleAreas.ContainsKey(areaCode);

    /// <summary>True when the QuickStart field is listed at all.</summary>
    public static bool IsQuickStartFieldTagged(string fieldCode) => QuickStartFields.ContainsKey(fieldCode);

    /// <summary>
    /// True when the option scope lists the business type of the running
    /// install - <paramref name="lockedEdition"/> wins when this is a release
    /// image, because edition builds still share one appsettings.json.
    /// </summary>
    public static bool Show(IReadOnlyList<string> types, string businessType, string? lockedEdition = null)
    {
        // A blank or whitespace lockedEdition falls back to businessType. Any other value replaces
        // it, even when the two differ.
        var type = string.IsNullOrWhiteSpace(lockedEdition) ? businessType : lockedEdition;
        // An empty list means every edition, and a blank type shows everything. For example,
        // ["PetrolPump"] with type "Retail" hides the option, and the same list with lockedEdition
        // "petrolpump" shows it.
        return types.Count == 0 || string.IsNullOrWhiteSpace(type)
            || types.Any(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True when the running install - or, for a release image, its edition - uses the automation option.</summary>
    public static bool ShowOption(string option, string businessType, string? lockedEdition = null) =>
        Show(TypesOf(option), businessType, lockedEdition);

    /// <summary>True when the running install - or, for a release image, its edition - uses the edit rule area.</summary>
    public static bool ShowEditRule(string areaCode, string businessType, string? lockedEdition = null) =>
        Show(TypesOfEditRule(areaCode), businessType, lockedEdition);

    /// <summary>True when the running install - or, for a release image, its edition - uses the QuickStart field.</summary>
    public static bool ShowQuickStartField(string fieldCode, string businessType, string? lockedEdition = null) =>
        Show(TypesOfQuickStartField(fieldCode), businessType, lockedEdition);
}
