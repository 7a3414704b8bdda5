using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// The user-visible nouns for the fields/screens a <see cref="BusinessType"/> actually uses -
/// e.g. "Supplier" vs "Vendor" vs "Principal", or "Create Purchase Invoice" vs "Create Purchase
/// Bill".
///
/// Deliberately a plain class rather than anything persisted: terminology is purely a function of
/// the currently selected <see cref="BusinessType"/>, so there's nothing worth storing in
/// SystemSettings for it.
/// </summary>
public class BusinessTerminology
{
    /// <summary>
    /// Returns a new instance per call; types not listed, including Retail, get the default labels
    /// from the property initialisers.
    /// </summary>
    public static BusinessTerminology For(BusinessType type) => type switch
    {
        BusinessType.Restaurant => new BusinessTerminology
        {
            PurchaseModuleNavLabel = "Kitchen Purchases",
            PurchaseScreenTitle = "Kitchen Purchases",
            PurchaseScreenSubtitle = "Record ingredient and supply deliveries from your vendors.",
            SupplierLabel = "Vendor",
            SupplierLabelPlural = "Vendors",
            PurchaseDocumentLabel = "Create Purchase Bill",
        },
        BusinessType.Pharmacy => new BusinessTerminology
        {
            PurchaseModuleNavLabel = "Stock Purchases",
            PurchaseScreenTitle = "Stock Purchases",
            PurchaseScreenSubtitle = "Record medicine deliveries from your distributors.",
            SupplierLabel = "Distributor",
            SupplierLabelPlural = "Distributors",
            PurchaseDocumentLabel = "Create Purchase Invoice",
        },
        BusinessType.Distribution => new BusinessTerminology
        {
            PurchaseModuleNavLabel = "Stock Purchases",
            PurchaseScreenTitle = "Stock Purchases",
            PurchaseScreenSubtitle = "Record stock received from principals/manufacturers.",
            SupplierLabel = "Principal",
            SupplierLabelPlural = "Principals",
            PurchaseDocumentLabel = "Create Purchase Invoice",
        },
        BusinessType.FuelDistribution => new BusinessTerminology
        {
            PurchaseModuleNavLabel = "Depot Purchases",
            PurchaseScreenTitle = "Depot Purchases",
            PurchaseScreenSubtitle = "Fuel bought at a depot - load tankers from Fuel Distribution > Load Tanker.",
            SupplierLabel = "Depot",
            SupplierLabelPlural = "Depots",
            PurchaseDocumentLabel = "Create Purchase Invoice",
        },
        _ => new BusinessTerminology(),
    };

    /// <summary>
    /// These defaults are the generic wording; each case above overrides all six, so none falls
    /// back to them.
    /// </summary>
    public string PurchaseModuleNavLabel { get; init; } = "Purchase";
    public string PurchaseScreenTitle { get; init; } = "Purchase Management";
    public string PurchaseScreenSubtitle { get; init; } = "Record stock purchases and manage inventory receiving.";
    public string SupplierLabel { get; init; } = "Supplier";
    public string SupplierLabelPlural { get; init; } = "Suppliers";
    public string PurchaseDocumentLabel { get; init; } = "Create Purchase Invoice";
}
