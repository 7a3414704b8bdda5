using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

/// <summary>One claim, with a selection checkbox for the batch export.</summary>
public sealed partial class ClaimRowViewModel : ObservableObject
{
    public ClaimRowViewModel(InsuranceClaimDto dto) => Dto = dto;

    public InsuranceClaimDto Dto { get; }

    /// <summary>
    /// Raises change notifications, so ticking the checkbox can be observed for the export.
    /// </summary>
    [ObservableProperty] private bool isSelected;
}
