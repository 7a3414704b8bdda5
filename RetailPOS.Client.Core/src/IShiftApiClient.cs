/*
 * Client calls for cash shifts: open a shift and get back its id, read that shift's summary, close
 * it, and report shift history and attendant accountability over a date range.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IShiftApiClient
{
    Task<int> OpenShiftAsync(OpenShiftRequestDto request, CancellationToken ct = default);
    Task<ShiftSummaryDto> GetShiftSummaryAsync(int shiftSessionId, CancellationToken ct = default);
    Task CloseShiftAsync(CloseShiftRequestDto request, CancellationToken ct = default);
    /// <summary>
    /// The result is int?, so a terminal with no open shift can come back as null, and callers must
    /// check for it.
    /// </summary>
    Task<int?> GetOpenShiftIdForTerminalAsync(int terminalId, CancellationToken ct = default);
    Task<List<ShiftHistoryItemDto>> GetShiftHistoryAsync(DateTime? fromDate = null, DateTime? toDate = null, CancellationToken ct = default);
    Task<List<AttendantAccountabilityRowDto>> GetAttendantAccountabilityAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);
}
