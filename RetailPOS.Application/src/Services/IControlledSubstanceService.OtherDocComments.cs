using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Controlled-substance dispensing register, plus the pharmacist duty-shift record.
/// </summary>
public interface IControlledSubstanceService
{
    /// <summary>
    /// Logs the controlled items of a saved sales invoice to the dispensing register.
    /// </summary>
    Task LogDispenseIfControlledAsync(int salesInvoiceId, CancellationToken ct = default);

    Task<IReadOnlyList<ControlledSubstanceDispenseLogDto>> SearchDispenseLogAsync(
        DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>Pharmacist adds a note against a dispensing-register line.</summary>
    Task AnnotateDispenseLogAsync(int dispenseLogId, AnnotateDispenseLogDto dto, CancellationToken ct = default);

    /// <summary>Exports the register for a date range as a PDF.</summary>
    Task<byte[]> GenerateRegisterPdfAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>
    /// Returns the new shift's id.
    /// </summary>
    Task<int> StartDutyAsync(StartPharmacistDutyDto dto, CancellationToken ct = default);
    /// <summary>
    /// Closes the shift with this id.
    /// </summary>
    Task EndDutyAsync(int dutyShiftId, CancellationToken ct = default);
    /// <summary>
    /// Null when no pharmacist is on duty.
    /// </summary>
    Task<PharmacistDutyShiftDto?> GetActiveDutyAsync(CancellationToken ct = default);
    Task<IReadOnlyList<PharmacistDutyShiftDto>> GetDutyHistoryAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>
    /// Reads a scanned GS1 barcode and resolves it to the matching product.
    /// </summary>
    Task<ScanGs1BarcodeResultDto> ScanBarcodeAsync(string rawScan, CancellationToken ct = default);
}
