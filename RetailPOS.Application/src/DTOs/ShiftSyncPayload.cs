/*
 * Records carrying a shift's opening cash float or closing counted cash, with attendant and notes.
 */
namespace RetailPOS.Application.DTOs;

public record ShiftOpenSyncPayload(DateTime OpenedAt, string AttendantName, decimal OpeningCashFloat, string? Notes);
public record ShiftCloseSyncPayload(DateTime ClosedAt, string AttendantName, decimal ClosingCashCounted, string? Notes);
