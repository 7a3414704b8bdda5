using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>Client surface of the fuel station's day sheet.</summary>
public interface IDaySheetApiClient
{
    Task<DaySheetTemplateDto> GetTemplateAsync(DateTime openedAt, DateTime closedAt, CancellationToken ct = default);
    Task<DaySheetResultDto> SaveAsync(DaySheetDto sheet, CancellationToken ct = default);
}
