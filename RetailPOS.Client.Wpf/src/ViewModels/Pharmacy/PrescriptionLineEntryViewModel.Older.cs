using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

/// <summary>
/// Phase 15 - one line being added to a prescription during dispensing.
/// Combines a product picker (populated from the tenant's pharmacy item
/// list) with a dosage + quantity-prescribed capture.
/// </summary>
public partial class PrescriptionLineEntryViewModel : ObservableObject
{
    /// <summary>Selected product (must come from the tenant's product catalogue).</summary>
    public ProductListItemDto? Product { get; set; }

    /// <summary>Prescribed dose e.g. "5ml TDS" or "1 tablet BD" - optional but standard.</summary>
    [ObservableProperty]
    private string dosage = string.Empty;

    /// <summary>How many units the doctor prescribed for this line.</summary>
    [ObservableProperty]
    private decimal quantityPrescribed = 1;
}
