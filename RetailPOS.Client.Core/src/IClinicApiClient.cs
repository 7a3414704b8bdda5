/*
 * Covers the clinic's masters and money flow. Doctors, patients and services are saved through
 * upsert DTOs, each save returning an int, and read back as lists. Visits are priced, created,
 * listed and cancelled. Doctor shares are read per day and settled over a date range. Doctor,
 * patient and service lists take an includeInactive switch that defaults to false, and date-ranged
 * queries take optional doctor or patient ids.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>Client surface of the clinic module: doctors, patients, panels, services, visits, doctor shares and settlements, and the dashboard.</summary>
public interface IClinicApiClient
{
    Task<List<ClinicDoctorDto>> GetDoctorsAsync(bool includeInactive = false, CancellationToken ct = default);
    Task<int> SaveDoctorAsync(UpsertClinicDoctorDto dto, CancellationToken ct = default);
    Task<List<ClinicPatientDto>> SearchPatientsAsync(string? text, int limit = 50, bool includeInactive = false, CancellationToken ct = default);
    Task<ClinicPatientDto?> GetPatientAsync(int id, CancellationToken ct = default);
    Task<int> SavePatientAsync(UpsertClinicPatientDto dto, CancellationToken ct = default);
    Task<List<ClinicOptionDto>> GetPanelsAsync(CancellationToken ct = default);
    Task<List<ClinicServiceDto>> GetServicesAsync(bool includeInactive = false, CancellationToken ct = default);
    Task<List<ClinicOptionDto>> GetTaxRatesAsync(CancellationToken ct = default);
    /// <summary>
    /// Unlike the doctor and patient saves, a service save, a visit cancellation and a doctor
    /// settlement pass the acting user's id as its own argument rather than inside a DTO.
    /// </summary>
    Task<int> SaveServiceAsync(UpsertClinicServiceDto dto, int userId, CancellationToken ct = default);
    /// <summary>
    /// Priced from the input lines and a discount amount alone; no patient or doctor is part of the
    /// call.
    /// </summary>
    Task<ClinicVisitPreviewDto> PreviewVisitAsync(IReadOnlyList<ClinicVisitLineInputDto> lines, decimal discountAmount, CancellationToken ct = default);
    Task<ClinicVisitDto> CreateVisitAsync(CreateClinicVisitDto dto, CancellationToken ct = default);
    Task<List<ClinicVisitDto>> GetVisitsAsync(DateTime fromDate, DateTime toDate, int? doctorId = null, int? patientId = null, CancellationToken ct = default);
    Task<ClinicVisitDto> CancelVisitAsync(int visitId, int userId, string reason, CancellationToken ct = default);
    Task<List<ClinicDoctorDailyRowDto>> GetDoctorDailyAsync(DateTime fromDate, DateTime toDate, int? doctorId = null, CancellationToken ct = default);
    /// <summary>
    /// The settlement result is nullable, so callers must handle a null; the payment mode is passed
    /// as a free string.
    /// </summary>
    Task<ClinicDoctorSettlementDto?> SettleDoctorAsync(int doctorId, DateTime fromDate, DateTime toDate, string paymentMode, int userId, string? notes = null, CancellationToken ct = default);
    Task<ClinicDashboardDto> GetDashboardAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    Task<List<ClinicDoctorSettlementDto>> GetSettlementsAsync(DateTime fromDate, DateTime toDate, int? doctorId = null, CancellationToken ct = default);
}
