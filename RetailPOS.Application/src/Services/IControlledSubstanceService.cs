using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// C.9.8 schedule log + pharmacist signin. <see cref="LogDispenseIfControlledAsync"/> is the
/// write-side hook called from SalesInvoiceService.CreateAsync inside its existing transaction.
/// The read-side methods (search, annotate, register PDF, signin) are called from the UI.
/// </summary>
public interface IControlledSubstanceService
{
    /// <summary>
    /// Called from SalesInvoiceService.CreateAsync for every sale line, inside that method's open
    /// transaction. <para/>
    /// No-op when the line's product isn't scheduled; otherwise appends a dispense-log row.
    /// </summary>
    Task LogDispenseIfControlledAsync(int salesInvoiceId, CancellationToken ct = default);

    /// <summary>
    /// Reads the rows the dispense hook appended. Pass the same from/to pair as
    /// GenerateRegisterPdfAsync so the screen and the printed register cover the same rows.
    /// </summary>
    Task<IReadOnlyList<ControlledSubstanceDispenseLogDto>> SearchDispenseLogAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    /// <summary>
    /// Annotates an existing log row by its id.
    /// </summary>
    Task AnnotateDispenseLogAsync(int dispenseLogId, AnnotateDispenseLogDto dto, CancellationToken ct = default);

    /// <summary>
    /// Renders the controlled-substance dispense register (PDF) for the given date range.
    /// </summary>
    Task<byte[]> GenerateRegisterPdfAsync(
        DateTime fromDate,
        DateTime toDate,
        CancellationToken ct = default);

    /// <summary>
    /// Opens a pharmacist duty shift and returns its id, which EndDutyAsync later takes.
    /// </summary>
    Task<int> StartDutyAsync(StartPharmacistDutyDto dto, CancellationToken ct = default);
    Task EndDutyAsync(int dutyShiftId, CancellationToken ct = default);
    /// <summary>
    /// Null when no shift is open, so callers must handle the case where no pharmacist is on duty.
    /// </summary>
    Task<PharmacistDutyShiftDto?> GetActiveDutyAsync(CancellationToken ct = default);
    Task<IReadOnlyList<PharmacistDutyShiftDto>> GetDutyHistoryAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>
    /// Resolves a raw barcode scan against an indexed GS1 code on an active product. Keeps the core
    /// POS sale barcode flow untouched — this is an explicit lookup, not a hook into the existing
    /// lookup paths.
    /// </summary>
    Task<ScanGs1BarcodeResultDto> ScanBarcodeAsync(string rawScan, CancellationToken ct = default);
}
