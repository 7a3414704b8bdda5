/*
 * Converts the client's shift request DTOs into the application layer's request types before
 * calling the shift service in process. Reads and reports pass through unchanged, and history and
 * accountability lists are copied into new Lists.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="IShiftApiClient"/> used by the
/// standalone desktop build — maps the shared request DTOs onto the application
/// layer's <see cref="IShiftService"/> so shift control works fully offline.
/// </summary>
public class DirectShiftApiClient : IShiftApiClient
{
    private readonly IShiftService _service;

    public DirectShiftApiClient(IShiftService service)
    {
        _service = service;
    }

    /// <summary>
    /// Fields are passed to the OpenShiftRequest constructor by position, so they must stay in the
    /// order terminal, user, opening cash. A reordering that keeps the types compatible would still
    /// compile but would put values in the wrong fields.
    /// </summary>
    public Task<int> OpenShiftAsync(OpenShiftRequestDto request, CancellationToken ct = default)
        => _service.OpenShiftAsync(new OpenShiftRequest(request.TerminalId, request.UserId, request.OpeningCash), ct);

    /// <summary>
    /// The same positional mapping applies to closing: session id, then counted cash, then the
    /// close time taken from the request.
    /// </summary>
    public Task CloseShiftAsync(CloseShiftRequestDto request, CancellationToken ct = default)
        => _service.CloseShiftAsync(new CloseShiftRequest(request.ShiftSessionId, request.ClosingCashCounted, request.ClosedAt), ct);

    public Task<int?> GetOpenShiftIdForTerminalAsync(int terminalId, CancellationToken ct = default)
        => _service.GetOpenShiftIdForTerminalAsync(terminalId, ct);

    public Task<ShiftSummaryDto> GetShiftSummaryAsync(int shiftSessionId, CancellationToken ct = default)
        => _service.GetShiftSummaryAsync(shiftSessionId, ct);

    public async Task<List<ShiftHistoryItemDto>> GetShiftHistoryAsync(DateTime? fromDate = null, DateTime? toDate = null,
        CancellationToken ct = default)
        => (await _service.GetShiftHistoryAsync(fromDate, toDate, ct)).ToList();

    public async Task<List<AttendantAccountabilityRowDto>> GetAttendantAccountabilityAsync(DateTime fromDate,
        DateTime toDate, CancellationToken ct = default)
        => (await _service.GetAttendantAccountabilityAsync(fromDate, toDate, ct)).ToList();
}
