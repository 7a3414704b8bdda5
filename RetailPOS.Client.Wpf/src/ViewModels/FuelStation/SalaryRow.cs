using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>Selectable, display-only wrapper over <see cref="SalaryLineDto"/> for the payroll lines grid.</summary>
public partial class SalaryRow : ObservableObject
{
    public SalaryRow(SalaryLineDto d) => Dto = d;
    public SalaryLineDto Dto { get; }
    /// <summary>
    /// Only the selection changes here; the wrapped line is never edited.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}
