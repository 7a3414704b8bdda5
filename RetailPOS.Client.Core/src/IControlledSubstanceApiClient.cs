using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// API contract for controlled substance (narcotics register) management.
/// </summary>
public interface IControlledSubstanceApiClient
{
    // --- Narcotics register ---

    Task<List<ControlledSubstanceDispenseLogDto>> SearchDispenseLogAsync(
        DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>Pharmacist counter-signs / annotates a logged outflow.</summary>
    Task AnnotateDispenseLogAsync(int dispenseLogId, AnnotateDispenseLogDto dto, CancellationToken ct = default);

    // --- Pharmacist on-duty log ---

    Task<int> StartDutyAsync(StartPharmacistDutyDto dto, CancellationToken ct = default);

    /// <summary>
    /// Closes the shift whose id StartDutyAsync returned.
    /// </summary>
    Task EndDutyAsync(int dutyShiftId, CancellationToken ct = default);

    /// <summary>
    /// Null when no pharmacist is on duty now.
    /// </summary>
    Task<PharmacistDutyShiftDto?> GetActiveDutyAsync(CancellationToken ct = default);

    /// <summary>
    /// Both dates are required, so the history lookup always has bounds.
    /// </summary>
    Task<List<PharmacistDutyShiftDto>> GetDutyHistoryAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    // --- GS1 DataBar scanning ---

    Task<ScanGs1BarcodeResultDto> ScanBarcodeAsync(string rawScan, CancellationToken ct = default);

    /// <summary>Register export — raw PDF bytes for save/print.</summary>
    Task<byte[]> GenerateRegisterPdfAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);
}
