/*
 * Supplies the wording used on the purchase screens and in navigation for each business type, and
 * holds the app-wide current business type. BusinessTerminology carries six label strings whose
 * initializers are the generic wording, and the For factory overrides them per type.
 * BusinessModeContext stores the selected type and raises CurrentTypeChanged when it changes. It
 * works out its Terminology and pharmacy-field flags from that type on every read, so a listener
 * only needs to read its properties again after the event.
 */
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// One set of labels for a business type; the initializers below are the wording used when For has
/// no arm for the type.
/// </summary>
public class BusinessTerminology
{
    public string PurchaseModuleNavLabel { get; init; } = "Purchase";
    public string PurchaseScreenTitle { get; init; } = "Purchase Management";
    public string PurchaseScreenSubtitle { get; init; } = "Record stock purchases and manage inventory receiving.";
    public string SupplierLabel { get; init; } = "Supplier";
    public string SupplierLabelPlural { get; init; } = "Suppliers";
    public string PurchaseDocumentLabel { get; init; } = "Create Purchase Invoice";

    /// <summary>
    /// Builds a fresh instance on every call. Restaurant, Pharmacy, Distribution, FuelDistribution,
    /// Catering and MedicalClinic each set all six labels. Every other type, Retail included, falls
    /// to the discard arm and gets the initializer defaults, so a new type needs its own arm here
    /// to get its own wording.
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
            PurchaseDocumentLabel = "Create Purchase Bill"
        },
        BusinessType.Pharmacy => new BusinessTerminology
        {
            PurchaseModuleNavLabel = "Stock Purchases",
            PurchaseScreenTitle = "Stock Purchases",
            PurchaseScreenSubtitle = "Record medicine deliveries from your distributors.",
            SupplierLabel = "Distributor",
            SupplierLabelPlural = "Distributors",
            PurchaseDocumentLabel = "Create Purchase Invoice"
        },
        BusinessType.Distribution => new BusinessTerminology
        {
            PurchaseModuleNavLabel = "Stock Purchases",
            PurchaseScreenTitle = "Stock Purchases",
            PurchaseScreenSubtitle = "Record stock received from principals/manufacturers.",
            SupplierLabel = "Principal",
            SupplierLabelPlural = "Principals",
            PurchaseDocumentLabel = "Create Purchase Invoice"
        },
        BusinessType.FuelDistribution => new BusinessTerminology
        {
            PurchaseModuleNavLabel = "Depot Purchases",
            PurchaseScreenTitle = "Depot Purchases",
            PurchaseScreenSubtitle = "Fuel bought at a depot - load tankers from Fuel Distribution > Load Tanker.",
            SupplierLabel = "Depot",
            SupplierLabelPlural = "Depots",
            PurchaseDocumentLabel = "Create Purchase Invoice"
        },
        BusinessType.Catering => new BusinessTerminology
        {
            PurchaseModuleNavLabel = "Kitchen Purchases",
            PurchaseScreenTitle = "Kitchen Purchases",
            PurchaseScreenSubtitle = "Record rice, meat, oil, spices and other ingredients bought for your events.",
            SupplierLabel = "Supplier",
            SupplierLabelPlural = "Suppliers",
            PurchaseDocumentLabel = "Create Purchase Invoice"
        },
        BusinessType.MedicalClinic => new BusinessTerminology
        {
            PurchaseModuleNavLabel = "Medical Supplies",
            PurchaseScreenTitle = "Medical Supplies",
            PurchaseScreenSubtitle = "Record medicines, reagents and consumables received from your suppliers.",
            SupplierLabel = "Supplier",
            SupplierLabelPlural = "Suppliers",
            PurchaseDocumentLabel = "Create Purchase Invoice"
        },
        _ => new BusinessTerminology()
    };
}

public class BusinessModeContext
{
    private BusinessType _currentType = BusinessType.Retail;

    public BusinessType CurrentType
    {
        get => _currentType;
        set
        {
            // The equality check stops the event from firing when the same type is assigned again,
            // so handlers run only on a real change and only after the new value is stored.
            if (_currentType == value) return;
            _currentType = value;
            CurrentTypeChanged?.Invoke(this, value);
        }
    }

    public event EventHandler<BusinessType>? CurrentTypeChanged;

    /// <summary>
    /// Recomputed from CurrentType on each access, so a copy kept by a caller goes stale after
    /// CurrentTypeChanged; read it again instead.
    /// </summary>
    public BusinessTerminology Terminology => BusinessTerminology.For(CurrentType);

    /// <summary>
    /// True only when the type is Pharmacy and MedicalFieldRules also allows the fields for it; a
    /// Pharmacy type for which Show returns false gives false here.
    /// </summary>
    public bool IsPharmacy => ShowPharmacyFields && CurrentType == BusinessType.Pharmacy;

    public bool ShowPharmacyFields => ShowPharmacyFieldsFor(CurrentType);

    /// <summary>
    /// Passes the enum name as a string together with the locked brand edition, so the answer
    /// depends on both and not on the type alone.
    /// </summary>
    public static bool ShowPharmacyFieldsFor(BusinessType type) =>
        RetailPOS.Domain.Common.MedicalFieldRules.Show(type.ToString(), RetailPOS.Domain.Branding.BusinessEdition.Locked);

    /// <summary>
    /// Same shape as the licensed argument of BusinessTypeRules.Offered and Effective, where null
    /// means no licence filtering and a list narrows the choices.
    /// </summary>
    public IReadOnlyList<BusinessType>? LicensedTypes { get; set; }
}
