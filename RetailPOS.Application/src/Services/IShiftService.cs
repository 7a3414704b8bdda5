using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Till shifts; each terminal holds at most one OPEN shift at a time.
/// </summary>
public interface IShiftService
{
    /// <summary>
    /// Opens a till shift. Throws <c>DomainException</c> if the terminal already has an
    /// OPEN shift — there's no multi-till business rule, so each terminal holds one
    /// shift at a time.
    /// </summary>
    Task<int> OpenShiftAsync(OpenShiftRequest request, CancellationToken ct = default);

    /// <summary>
    /// Computes a shift's running summary by aggregating already-posted POS transactions
    /// over its opened→now window — mirroring DayEndService's "no hard window" approach.
    /// </summary>
    Task<ShiftSummaryDto> GetShiftSummaryAsync(int shiftSessionId, CancellationToken ct = default);

    /// <summary>
    /// Closes an OPEN shift, computing the expected drawer cash and the overshort
    /// variance from the shift's own opening cash and running summary.
    /// </summary>
    Task CloseShiftAsync(CloseShiftRequest request, CancellationToken ct = default);

    /// <summary>
    /// The terminal's currently OPEN shift, or null. Used by the POS works-screen to decide
    /// whether to show the "no shift open" banner (and to block a sale until one is opened)
    /// without a second round-trip after calling <c>ResolveOrRegisterTerminalAsync</c>.
    /// </summary>
    Task<int?> GetOpenShiftIdForTerminalAsync(int terminalId, CancellationToken ct = default);

    /// <summary>
    /// Closed shifts, newest first, optionally filtered by OpenedAt date range — Cash
    /// Management's shift-history list.
    /// </summary>
    Task<IReadOnlyList<ShiftHistoryItemDto>> GetShiftHistoryAsync(DateTime? fromDate = null, DateTime? toDate = null, CancellationToken ct = default);

    /// <summary>
    /// Per-attendant accountability rows driven by every invoice's own AttendantId in the
    /// range — totals sales/returns/net regardless
    /// of who the currently-open shift belongs to.
    /// </summary>
    Task<IReadOnlyList<AttendantAccountabilityRowDto>> GetAttendantAccountabilityAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);
}
