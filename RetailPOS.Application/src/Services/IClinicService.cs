using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Clinic / OPD / doctor appointments. A visit is ONE transaction:
/// it debits the patient account (service/consultation charge), credits the doctor
/// account (commission), raises a managed STOCK-EXEMPT product invoice settled at
/// the normal currency/till path, then updates queue/history/settlement. The spend
/// and paid legs are separate account movements with separate statements.
/// </summary>
public interface IClinicService
{
    // ----- doctors -----
    /// <summary>Doctors with lifetime payable/paid/due aggregates.</summary>
    Task<IReadOnlyList<ClinicDoctorDto>> GetDoctorsAsync(bool includeInactive = false, CancellationToken ct = default);
    /// <summary>Saves a doctor; PayRefId is immutable after resource creation and the
    /// account name keeps the "Dr." prefix.</summary>
    Task<int> SaveDoctorAsync(UpsertClinicDoctorDto dto, CancellationToken ct = default);

    // ----- patients -----
    /// <summary>Token-ranked search (name, mobile, MRN, NIC, UHID, old MRN). Pass
    /// <paramref name="includeInactive"/> true to include inactive patients
    /// (re-appointment lookups).</summary>
    Task<IReadOnlyList<ClinicPatientDto>> SearchPatientsAsync(string? text, int take = 50, bool includeInactive = false,
                                                            CancellationToken ct = default);
    Task<ClinicPatientDto?> GetPatientAsync(int id, CancellationToken ct = default);
    /// <summary>Upserts patient + chart. UHID/MRN assignment honours the settings
    /// modes and NEVER reuses an archived or merged code.</summary>
    Task<int> SavePatientAsync(UpsertClinicPatientDto dto, CancellationToken ct = default);

    // ----- catalog -----
    /// <summary>Insurance/panel clinical categories for the visit picker.</summary>
    Task<IReadOnlyList<ClinicOptionDto>> GetPanelsAsync(CancellationToken ct = default);

    /// <summary>
    /// Services feed the visit lines; each one is sold through a stock-exempt product invoice.
    /// </summary>
    Task<IReadOnlyList<ClinicServiceDto>> GetServicesAsync(bool includeInactive = false, CancellationToken ct = default);
    /// <summary>
    /// Tax rates for service setup. PreviewVisitAsync applies the bill-level discount before tax,
    /// so lines of 1000 with a 100 discount at 10% give 900 + 90 = 990.
    /// </summary>
    Task<IReadOnlyList<ClinicOptionDto>> GetTaxRatesAsync(CancellationToken ct = default);
    /// <summary>Creates/renames a medical service. The product invoice is NEVER stock
    /// bearing.</summary>
    Task<int> SaveServiceAsync(UpsertClinicServiceDto dto, int userId, CancellationToken ct = default);

    // ----- visits -----
    /// <summary>Tax-correct preview of a line set (bill-level discount before tax).</summary>
    Task<ClinicVisitPreviewDto> PreviewVisitAsync(
        IReadOnlyList<ClinicVisitLineInputDto> lines, decimal discountAmount, CancellationToken ct = default);

    /// <summary>One-transaction visit commit: patient debit, doctor credit, managed
    /// product invoice, invoice account movement, chart, prescription, session stamps.</summary>
    Task<ClinicVisitDto> CreateVisitAsync(CreateClinicVisitDto dto, CancellationToken ct = default);

    /// <summary>
    /// doctorId and patientId narrow the date window independently; either may be left null.
    /// </summary>
    Task<IReadOnlyList<ClinicVisitDto>> GetVisitsAsync(DateTime fromDate, DateTime toDate,
                                                       int? doctorId = null, int? patientId = null,
                                                       CancellationToken ct = default);

    /// <summary>
    /// Cancels a visit committed by CreateVisitAsync, which wrote the patient debit, doctor credit
    /// and invoice in one transaction; reason may be null.
    /// </summary>
    Task<ClinicVisitDto> CancelVisitAsync(int visitId, int userId, string? reason, CancellationToken ct = default);

    // ----- accounting -----
    /// <summary>Per-doctor daily commission. 'Paid' on a visit means its COMMISSION
    /// is settled — not the patient's bill.</summary>
    Task<IReadOnlyList<ClinicDoctorDailyRowDto>> GetDoctorDailyAsync(DateTime fromDate, DateTime toDate,
                                                                     int? doctorId = null, CancellationToken ct = default);

    /// <summary>Consultant settlement: settles every visit in the date window that still
    /// has commission owing for the doctor.</summary>
    Task<ClinicDoctorSettlementDto> SettleDoctorAsync(int doctorId, DateTime fromDate, DateTime toDate,
                                                      string paymentMode, int userId, string? notes = null,
                                                      CancellationToken ct = default);

    /// <summary>Upcoming appointments, open queue and today's paid visits.</summary>
    Task<ClinicDashboardDto> GetDashboardAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>History of the commission settlements written by
    /// SettleDoctorAsync.</summary>
    Task<IReadOnlyList<ClinicDoctorSettlementDto>> GetSettlementsAsync(DateTime fromDate, DateTime toDate,
                                                                       int? doctorId = null, CancellationToken ct = default);
}
