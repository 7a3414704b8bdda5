using System;
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// Per-litre discount row for a fleet customer, for one fuel or for all fuels.
/// </summary>
public record FleetRateDto(
    int Id,
    int CustomerId,
    string CustomerName,
    int? ProductId,
    string? ProductName,
    decimal DiscountPerLiter,
    bool IsActive,
    int? CreditVehicleId = null,
    decimal? FixedPricePerLiter = null);

/// <summary>Save a fleet discount row.</summary>
public record SaveFleetRateDto(
    int? Id,
    int CustomerId,
    int? ProductId,
    decimal DiscountPerLiter,
    bool IsActive = true,
    int? CreditVehicleId = null,
    decimal? FixedPricePerLiter = null);

/// <summary>
/// One fleet customer's account position.
/// </summary>
public record FleetAccountDto(
    int CustomerId,
    string CustomerName,
    string? Phone,
    int Vehicles,
    decimal CreditLimit,
    decimal Balance,
    decimal OverdueAmount,
    DateTime? LastPaymentDate,
    int OverdueDays);

/// <summary>
/// Outcome of a fleet-reminder run — how many accounts were reminded and how many skipped.
/// </summary>
public record FleetReminderResultDto(
    int Sent,
    int Skipped,
    IReadOnlyList<string> Problems);

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
/// <summary>
/// One line of an attendant's own cash record, with its running balance.
/// </summary>
public record AttendantCashEntryDto(
    int Id,
    DateTime EntryDate,
    string Kind,
    int? ShiftSessionId,
    decimal Amount,
    decimal RunningBalance,
    string? VoucherNo,
    string? Notes);
#endif
