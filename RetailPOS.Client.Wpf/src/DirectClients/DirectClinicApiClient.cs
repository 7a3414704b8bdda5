/*
 * Implements the clinic client interface by forwarding every call to an injected clinic service in
 * the same process, so no HTTP layer sits between the UI and the clinic logic. Arguments and the
 * cancellation token pass through unchanged. Methods whose interface returns a List await the
 * service's sequence and copy it with ToList. The rest return the service's task directly. There
 * is no try/catch, so any exception from the service reaches the caller as thrown.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// CLINIC — serverless implementation of IClinicApiClient.
/// </summary>
public class DirectClinicApiClient : IClinicApiClient
{
    /// <summary>
    /// Set once by the constructor and read by every method; the class keeps no other state.
    /// </summary>
    private readonly IClinicService _service;
    public DirectClinicApiClient(IClinicService service) { _service = service; }

    /// <summary>
    /// ToList builds a new List from the awaited sequence, so a caller that edits the list does not
    /// change the collection the service returned.
    /// </summary>
    public async Task<List<ClinicDoctorDto>> GetDoctorsAsync(bool includeInactive = false, CancellationToken ct = default)
        => (await _service.GetDoctorsAsync(includeInactive, ct)).ToList();

    /// <summary>
    /// The returned int comes straight from the service; this class does not check whether the DTO
    /// describes a new or an existing doctor.
    /// </summary>
    public Task<int> SaveDoctorAsync(UpsertClinicDoctorDto dto, CancellationToken ct = default)
        => _service.SaveDoctorAsync(dto, ct);

    /// <summary>
    /// The default take of 50 is passed on unchanged; how a null or empty search text is matched is
    /// left to the service.
    /// </summary>
    public async Task<List<ClinicPatientDto>> SearchPatientsAsync(string? text, int take = 50,
        bool includeInactive = false, CancellationToken ct = default)
        => (await _service.SearchPatientsAsync(text, take, includeInactive, ct)).ToList();

    /// <summary>
    /// A null result for an unknown id is returned to the caller unchanged, as the nullable return
    /// type allows.
    /// </summary>
    public Task<ClinicPatientDto?> GetPatientAsync(int id, CancellationToken ct = default)
        => _service.GetPatientAsync(id, ct);

    public Task<int> SavePatientAsync(UpsertClinicPatientDto dto, CancellationToken ct = default)
        => _service.SavePatientAsync(dto, ct);

    public async Task<List<ClinicOptionDto>> GetPanelsAsync(CancellationToken ct = default)
        => (await _service.GetPanelsAsync(ct)).ToList();

    public async Task<List<ClinicServiceDto>> GetServicesAsync(bool includeInactive = false, CancellationToken ct = default)
        => (await _service.GetServicesAsync(includeInactive, ct)).ToList();

    public async Task<List<ClinicOptionDto>> GetTaxRatesAsync(CancellationToken ct = default)
        => (await _service.GetTaxRatesAsync(ct)).ToList();

    /// <summary>
    /// The userId is passed through as given; unlike the customer and delivery clients, this class
    /// does not fill any value in from the user session.
    /// </summary>
    public Task<int> SaveServiceAsync(UpsertClinicServiceDto dto, int userId, CancellationToken ct = default)
        => _service.SaveServiceAsync(dto, userId, ct);

    /// <summary>
    /// The preview is built from the raw lines and discount amount rather than from a visit id, so
    /// no visit has to exist before it is called.
    /// </summary>
    public Task<ClinicVisitPreviewDto> PreviewVisitAsync(IReadOnlyList<ClinicVisitLineInputDto> lines, decimal discountAmount,
        CancellationToken ct = default)
        => _service.PreviewVisitAsync(lines, discountAmount, ct);

    public Task<ClinicVisitDto> CreateVisitAsync(CreateClinicVisitDto dto, CancellationToken ct = default)
        => _service.CreateVisitAsync(dto, ct);

    /// <summary>
    /// doctorId and patientId default to null and are forwarded as null; any filtering on them
    /// happens in the service.
    /// </summary>
    public async Task<List<ClinicVisitDto>> GetVisitsAsync(DateTime fromDate, DateTime toDate,
        int? doctorId = null, int? patientId = null, CancellationToken ct = default)
        => (await _service.GetVisitsAsync(fromDate, toDate, doctorId, patientId, ct)).ToList();

    public Task<ClinicVisitDto> CancelVisitAsync(int visitId, int userId, string reason, CancellationToken ct = default)
        => _service.CancelVisitAsync(visitId, userId, reason, ct);

    public async Task<List<ClinicDoctorDailyRowDto>> GetDoctorDailyAsync(DateTime fromDate, DateTime toDate,
        int? doctorId = null, CancellationToken ct = default)
        => (await _service.GetDoctorDailyAsync(fromDate, toDate, doctorId, ct)).ToList();

    /// <summary>
    /// A null settlement from the service is returned as null; the caller must handle that case.
    /// </summary>
    public Task<ClinicDoctorSettlementDto?> SettleDoctorAsync(int doctorId, DateTime fromDate, DateTime toDate,
        string paymentMode, int userId, string? notes = null, CancellationToken ct = default)
        => _service.SettleDoctorAsync(doctorId, fromDate, toDate, paymentMode, userId, notes, ct);

    public Task<ClinicDashboardDto> GetDashboardAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => _service.GetDashboardAsync(fromDate, toDate, ct);

    public async Task<List<ClinicDoctorSettlementDto>> GetSettlementsAsync(DateTime fromDate, DateTime toDate,
        int? doctorId = null, CancellationToken ct = default)
        => (await _service.GetSettlementsAsync(fromDate, toDate, doctorId, ct)).ToList();
}
