/*
 * Implements IControlledSubstanceApiClient by calling an IControlledSubstanceService in the same
 * process instead of going over a network API. Each member forwards its arguments and cancellation
 * token unchanged. The only added work is in the two list-returning methods, which await the
 * service and copy its sequence into a List to match the interface's return type.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>Phase 23: direct in-process binding for <see cref="IControlledSubstanceApiClient"/> (controlled-substance compliance).</summary>
public class DirectControlledSubstanceApiClient : IControlledSubstanceApiClient
{
    /// <summary>
    /// Set once in the constructor and never replaced, so every call goes to this one service
    /// instance.
    /// </summary>
    private readonly IControlledSubstanceService _service;

    public DirectControlledSubstanceApiClient(IControlledSubstanceService service) => _service = service;

    /// <summary>
    /// Awaits the service, then ToList builds a new List from the returned sequence, so the caller
    /// gets a list it can modify without changing the service's sequence.
    /// </summary>
    public async Task<List<ControlledSubstanceDispenseLogDto>> SearchDispenseLogAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => (await _service.SearchDispenseLogAsync(fromDate, toDate, ct)).ToList();

    public Task AnnotateDispenseLogAsync(int dispenseLogId, AnnotateDispenseLogDto dto, CancellationToken ct = default)
        => _service.AnnotateDispenseLogAsync(dispenseLogId, dto, ct);

    public Task<int> StartDutyAsync(StartPharmacistDutyDto dto, CancellationToken ct = default) => _service.StartDutyAsync(dto, ct);
    public Task EndDutyAsync(int dutyShiftId, CancellationToken ct = default) => _service.EndDutyAsync(dutyShiftId, ct);
    /// <summary>
    /// A null result from the service is returned as is, so callers must handle null.
    /// </summary>
    public Task<PharmacistDutyShiftDto?> GetActiveDutyAsync(CancellationToken ct = default) => _service.GetActiveDutyAsync(ct);

    public async Task<List<PharmacistDutyShiftDto>> GetDutyHistoryAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => (await _service.GetDutyHistoryAsync(fromDate, toDate, ct)).ToList();

    public Task<ScanGs1BarcodeResultDto> ScanBarcodeAsync(string rawScan, CancellationToken ct = default) => _service.ScanBarcodeAsync(rawScan, ct);

    /// <summary>Phase 33: direct binding for the controlled-substance register PDF.</summary>
    public Task<byte[]> GenerateRegisterPdfAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => _service.GenerateRegisterPdfAsync(fromDate, toDate, ct);
}
