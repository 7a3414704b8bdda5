using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Day-sheet save/template service. One sheet per business trading day, identified by the
/// (OpenedAt, ClosedAt) trading-day boundary pair.
/// </summary>
public interface IDaySheetService
{
    /// <summary>Builds a day-sheet template from one trading day's invoices between <paramref name="openedAt"/> and <paramref name="closedAt"/>.</summary>
    Task<DaySheetTemplateDto> GetTemplateAsync(DateTime openedAt, DateTime closedAt, CancellationToken ct = default);

    /// <summary>Saves a day sheet.</summary>
    Task<DaySheetResultDto> SaveAsync(DaySheetDto sheet, CancellationToken ct = default);
}
