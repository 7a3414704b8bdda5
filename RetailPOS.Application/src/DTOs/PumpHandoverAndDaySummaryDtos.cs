namespace RetailPOS.Application.DTOs;

/// <summary>
/// One segment of a shift across a handover boundary.
/// </summary>
public record HandoverSegmentDto(
    int? HandoverId,
    string AttendantName,
    DateTime From,
    DateTime? To,
    decimal Liters,
    decimal Value,
    decimal? CashHandedOver,
    string? Notes);

/// <summary>
/// Row of the per-day summary: shift counts, sales, cash variance and
/// whether the day was approved.
/// </summary>
public record PumpDaySummaryDto(
    DateTime Day,
    int Shifts,
    int OpenShifts,
    int UnsettledShifts,
    decimal LitersSold,
    decimal SalesAmount,
    decimal CashVariance,
    bool IsApproved,
    string? ApprovedBy,
    DateTime? ApprovedAt,
    string? Notes);
