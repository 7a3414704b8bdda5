namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

/// <summary>
/// One line in the "write a prescription" form. Quantity prescribed and dosage are entered
/// here at prescribe-time.
/// </summary>
public partial class PrescriptionLineEntryViewModel : ObservableObject
{
    [ObservableProperty] private string dosage = string.Empty;
    /// <summary>
    /// A new line starts at one unit.
    /// </summary>
    [ObservableProperty] private decimal quantityPrescribed = 1m;

    /// <summary>
    /// This stays null until a product is chosen.
    /// </summary>
    public ProductListItemDto? Product { get; set; }
}
