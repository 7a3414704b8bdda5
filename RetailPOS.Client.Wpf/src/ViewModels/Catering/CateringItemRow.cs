/*
 * Wraps one issue DTO for the grid: read-only columns read through to the DTO, while the editable
 * quantities are copied from it once and kept on the row.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Catering;

/// <summary>One menu item's row in the issue/return grid.</summary>
public partial class CateringItemRow : ObservableObject
{
    public CateringItemRow(CateringItemIssueDto dto)
    {
        Dto = dto;
        planned = dto.Planned;
        // Until a return date is recorded, Returned defaults to Issued, so an untouched row
        // assumes everything came back; for example, 10 issued with no return date shows 10.
        returned = dto.ReturnedAt.HasValue ? dto.Returned : dto.Issued;
        broken = dto.Broken;
        missing = dto.Missing;
        chargeToClient = dto.ChargeToClient;
    }
    public CateringItemIssueDto Dto { get; }

    public string ItemName => Dto.ItemName;
    public string Category => Dto.Category;
    public decimal Issued => Dto.Issued;
    public decimal Available => Dto.Available;
    public decimal Outstanding => Dto.Outstanding;

    /// <summary>
    /// Changing Planned also raises a change for IsShortOnDay, so the highlight refreshes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsShortOnDay))]
    private decimal planned;
    [ObservableProperty] private decimal returned;
    [ObservableProperty] private decimal broken;
    [ObservableProperty] private decimal missing;
    [ObservableProperty] private bool chargeToClient;

    /// <summary>Highlights when the client wants more than what's actually on hand.</summary>
    public bool IsShortOnDay => Planned > Dto.Available;
}
