/*
 * Implements the controlled-substance client interface by delegating dispense-log search and
 * annotation, pharmacist duty shifts, barcode scanning and register PDF generation to an injected
 * service. Calls pass through with the same arguments and cancellation token. The two history
 * searches are awaited and copied into Lists; every other call returns the service's task as it
 * is.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// Serverless implementation of IControlledSubstanceApiClient.
/// </summary>
public class DirectControlledSubstanceApiClient : IControlledSubstanceApiClient
{
    /// <summary>
    /// Assigned once in the constructor and used by every method.
    /// </summary>
    private readonly IControlledSubstanceService _service;

    public DirectControlledSubstanceApiClient(IControlledSubstanceService service)
    {
        _service = service;
    }

    public async Task<List<ControlledSubstanceDispenseLogDto>> SearchDispenseLogAsync(
        DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => (await _service.SearchDispenseLogAsync(fromDate, toDate, ct)).ToList();

    /// <summary>
    /// The returned Task has no result, so a caller learns of failure only through an exception
    /// from the service.
    /// </summary>
    public Task AnnotateDispenseLogAsync(int dispenseLogId, AnnotateDispenseLogDto dto, CancellationToken ct = default)
        => _service.AnnotateDispenseLogAsync(dispenseLogId, dto, ct);

    public Task<int> StartDutyAsync(StartPharmacistDutyDto dto, CancellationToken ct = default)
        => _service.StartDutyAsync(dto, ct);

    /// <summary>
    /// The shift is named by the id that StartDutyAsync returned; this class does not track which
    /// shift is open.
    /// </summary>
    public Task EndDutyAsync(int dutyShiftId, CancellationToken ct = default)
        => _service.EndDutyAsync(dutyShiftId, ct);

    /// <summary>
    /// A null result is passed through unchanged, letting the caller tell when no duty shift is
    /// active.
    /// </summary>
    public Task<PharmacistDutyShiftDto?> GetActiveDutyAsync(CancellationToken ct = default)
        => _service.GetActiveDutyAsync(ct);

    public async Task<List<PharmacistDutyShiftDto>> GetDutyHistoryAsync(
        DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => (await _service.GetDutyHistoryAsync(fromDate, toDate, ct)).ToList();

    public Task<ScanGs1BarcodeResultDto> ScanBarcodeAsync(string rawScan, CancellationToken ct = default)
        => _service.ScanBarcodeAsync(rawScan, ct);

    /// <summary>
    /// The PDF bytes come back exactly as the service produced them; this class writes no file.
    /// </summary>
    public Task<byte[]> GenerateRegisterPdfAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => _service.GenerateRegisterPdfAsync(fromDate, toDate, ct);
}
