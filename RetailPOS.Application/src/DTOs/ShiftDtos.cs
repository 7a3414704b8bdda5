/*
 * Immutable records for shift cash movements. The create input takes ids, and its account, slip,
 * notes and time default to null; the read record carries names instead.
 */
namespace RetailPOS.Application.DTOs;

// ===============================================================
// Shift cash movement DTOs
// ===============================================================

public record CreateShiftCashMovementDto(
    int ShiftSessionId,
    string Kind,
    decimal Amount,
    int UserId,
    int? MoneyAccountId = null,
    string? SlipNo = null,
    string? Notes = null,
    DateTime? MovedAt = null);

/// <summary>
/// MovedAt is non-nullable here though optional on create, so every instance holds a concrete time.
/// </summary>
public record ShiftCashMovementDto(
    int Id,
    int ShiftSessionId,
    string Kind,
    decimal Amount,
    string? BankAccountName,
    string? SlipNo,
    string? Notes,
    DateTime MovedAt,
    string UserName);
