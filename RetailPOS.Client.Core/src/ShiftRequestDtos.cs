/*
 * Request bodies to open a shift with opening cash and to close it with counted cash.
 */
namespace RetailPOS.Client.Core.ApiClient;

public record OpenShiftRequestDto(
    int TerminalId,
    int UserId,
    decimal OpeningCash);

public record CloseShiftRequestDto(
    int ShiftSessionId,
    decimal ClosingCashCounted,
    DateTime? ClosedAt = null);
