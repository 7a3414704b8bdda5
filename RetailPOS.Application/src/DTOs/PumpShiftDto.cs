/*
 * Immutable per-shift summary of readings, liters sold, credit slips and settlement totals.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// ClosedAt is null while the shift has no close time.
/// </summary>
public record PumpShiftDto(
    int Id,
    DateTime OpenedAt,
    DateTime? ClosedAt,
    string UserName,
    bool IsOpen,
    string State,
    int Readings,
    int UnsettledReadings,
    decimal LitersSold,
    int CreditSlips,
    int UnsettledSlips,
    decimal CreditAmount,
    int SettlementInvoices,
    decimal SettledAmount);
