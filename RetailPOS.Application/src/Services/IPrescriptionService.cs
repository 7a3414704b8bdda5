using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Prescription register. Never reduces stock or
/// blocks dispensing on its own: the dispensing step inside Sales Invoice is
/// deferred with `SalesInvoicesPage.xaml.cs`'s Refactor plan.
/// </summary>
public interface IPrescriptionService
{
    /// <summary>
    /// Returns the new prescription's int id.
    /// </summary>
    Task<int> CreateAsync(CreatePrescriptionDto dto, CancellationToken ct = default);
    /// <summary>
    /// Reads one prescription back by the id CreateAsync returned.
    /// </summary>
    Task<PrescriptionResultDto> GetByIdAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Search is by patient name within a date range; the date range is always required.
    /// </summary>
    Task<IReadOnlyList<PrescriptionResultDto>> SearchAsync(string patientName, DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// Marks one prescription line Dispensed and links the sales invoice it was
    /// dispensed on (Dispensing Log -> sales invoice link). When
    /// <paramref name="salesInvoiceId"/> is null, the line's existing link is
    /// left unchanged.
    /// </summary>
    Task MarkLineDispensedAsync(DispensePrescriptionLineDto dto, int? salesInvoiceId, CancellationToken ct = default);
}
