/*
 * Creates prescriptions, reads them by id, searches them by patient name and date range, and
 * records dispensing one line at a time.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IPrescriptionApiClient
{
    Task<int> CreateAsync(CreatePrescriptionDto dto, CancellationToken ct = default);
    Task<PrescriptionResultDto?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<List<PrescriptionResultDto>> SearchAsync(string? patientName, DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    /// <summary>
    /// The sales invoice id is nullable, so a line can be marked dispensed without linking an
    /// invoice.
    /// </summary>
    Task MarkLineDispensedAsync(DispensePrescriptionLineDto dto, int? salesInvoiceId, CancellationToken ct = default);
}
