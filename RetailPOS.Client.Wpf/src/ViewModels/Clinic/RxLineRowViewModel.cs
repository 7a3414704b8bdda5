/*
 * Holds one prescription line's editable text fields as observable properties, with its stock or
 * free-text kind fixed at construction by whether a medicine is passed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Clinic;

/// <summary>One editable line in the prescription — either a linked stock medicine or free text.</summary>
public partial class RxLineRowViewModel : ObservableObject
{
    public RxLineRowViewModel(MedicineOptionDto? medicine, string name)
    {
        Medicine = medicine;
        // Writing the backing field skips the generated setter, so no change notification fires
        // here.
        medicineName = name;
    }

    public MedicineOptionDto? Medicine { get; }
    /// <summary>
    /// Both flags derive from the get-only Medicine, so they never change or notify.
    /// </summary>
    public bool IsStock => Medicine is not null;
    public bool IsFreeText => Medicine is null;

    [ObservableProperty] private string medicineName;
    [ObservableProperty] private string dosage = string.Empty;
    [ObservableProperty] private string frequency = string.Empty;
    [ObservableProperty] private string days = string.Empty;
    [ObservableProperty] private string instructions = string.Empty;
    /// <summary>
    /// Quantity stays text, defaulting to "1", and is not parsed here.
    /// </summary>
    [ObservableProperty] private string quantity = "1";
}
