using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Prescription record service.
/// </summary>
public interface IPrescriptionService
{
    /// <summary>Creates a prescription record and its line items. Returns the new PrescriptionId.</summary>
    Task<int> CreateAsync(CreatePrescriptionDto dto, CancellationToken ct = default);

    /// <summary>Returns a prescription with its line list.</summary>
    Task<PrescriptionResultDto> GetByIdAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Searches prescriptions within a date range, optionally filtered by patient name.
    /// </summary>
    Task<IReadOnlyList<PrescriptionResultDto>> SearchAsync(string patientName, DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>
    /// Marks a prescription line as dispensed, optionally against a sale invoice.
    /// </summary>
    Task MarkLineDispensedAsync(DispensePrescriptionLineDto dto, int? salesInvoiceId, CancellationToken ct = default);
}
