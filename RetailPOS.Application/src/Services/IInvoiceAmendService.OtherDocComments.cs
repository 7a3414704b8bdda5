using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Pull-back/amend service for closed shift invoices.
/// </summary>
public interface IInvoiceAmendService
{
    /// <summary>List the closed invoices for a terminal's shift.</summary>
    Task<IReadOnlyList<ShiftInvoiceDto>> GetShiftInvoicesAsync(int terminalId, CancellationToken ct = default);

    /// <summary>
    /// Pull a closed invoice back into an editable draft for amendment.
    /// Caller must then open it in the POS editor and call Save to re-post.
    /// </summary>
    Task<AmendResultDto> TakeBackForModifyAsync(int invoiceId, int terminalId, int userId, string reason, CancellationToken ct = default);
}
