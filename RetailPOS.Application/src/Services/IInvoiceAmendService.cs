using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Take Back / Modify (hold): visibly reverses a bill on the till and moves it
/// onto repricing lines with its original credit locked (mode B — the header
/// discount row still turns on, it prices only tendering lines).
/// </summary>
public interface IInvoiceAmendService
{
    /// Finalize-mode bills of the open register shift, newest first.
    Task<IReadOnlyList<ShiftInvoiceDto>> GetShiftInvoicesAsync(int terminalId, CancellationToken ct = default);

    /// Holds the bill under its original number, on its original station and terminal.
    Task<AmendResultDto> TakeBackForModifyAsync(int invoiceId, int terminalId, int userId, string reason, CancellationToken ct = default);
}
