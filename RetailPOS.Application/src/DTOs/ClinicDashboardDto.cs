/*
 * Record of clinic dashboard figures for one date range: visits, billing, lab, prescription and
 * token counts, amounts, ranked doctors and services, and attention items.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// LabAvgTurnaroundHours is the only nullable figure, so it may have no value while every other
/// count is set.
/// </summary>
public record ClinicDashboardDto(
    DateTime FromDate, DateTime ToDate,
    int Visits, int PatientsSeen, int FirstVisits, int CancelledVisits,
    decimal Billed, decimal OnPanelCredit, decimal PaidAtCounter,
    int LabOrders, int LabVerified, int LabPending, int? LabAvgTurnaroundHours,
    int PrescriptionsWritten, int PrescriptionsDispensed, int TokensWaiting,
    decimal UnpaidDoctorShare, decimal PanelOutstanding,
    IReadOnlyList<ClinicTopRowDto> TopDoctors, IReadOnlyList<ClinicTopRowDto> TopServices,
    IReadOnlyList<ClinicAttentionDto> Attention);
