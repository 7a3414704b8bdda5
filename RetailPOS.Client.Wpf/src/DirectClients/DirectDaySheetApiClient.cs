using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// DAYCLOSE C1 — serverless (Direct) implementation of <see cref="IDaySheetApiClient"/>.
/// Delegates straight to the in-process <see cref="IDaySheetService"/>.
/// </summary>
public class DirectDaySheetApiClient : IDaySheetApiClient
{
    private readonly IDaySheetService _service;

    public DirectDaySheetApiClient(IDaySheetService service) => _service = service;

    /// <summary>
    /// openedAt and closedAt pass through unchanged; the adapter does not check that closedAt
    /// follows openedAt.
    /// </summary>
    public Task<DaySheetTemplateDto> GetTemplateAsync(DateTime openedAt, DateTime closedAt, CancellationToken ct = default)
        => _service.GetTemplateAsync(openedAt, closedAt, ct);

    public Task<DaySheetResultDto> SaveAsync(DaySheetDto sheet, CancellationToken ct = default)
        => _service.SaveAsync(sheet, ct);
}
