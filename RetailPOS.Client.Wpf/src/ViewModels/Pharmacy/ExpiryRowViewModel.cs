using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

/// <summary>
/// A checkbox row for the expiry screen — wraps an <see cref="ExpiryBatchDto"/> with the select
/// flag and the (editable) quantity the action will apply.
/// </summary>
public partial class ExpiryRowViewModel : ObservableObject
{
    public ExpiryRowViewModel(ExpiryBatchDto dto)
    {
        Dto = dto;
        // Quantity starts at the whole batch. Edits change only this row, never Dto.
        Quantity = dto.QuantityBaseUnit;
    }

    /// <summary>
    /// Urgency reads DaysLeft: -1 is Expired, 0 and 30 are Urgent, and 31 is Soon.
    /// </summary>
    public ExpiryBatchDto Dto { get; }

    [ObservableProperty] private bool isSelected;
    [ObservableProperty] private decimal quantity;

    /// <summary>Expired when past its date, urgent inside 30 days, otherwise soon.</summary>
    public string Urgency => Dto.DaysLeft < 0 ? "Expired" : Dto.DaysLeft <= 30 ? "Urgent" : "Soon";
}
