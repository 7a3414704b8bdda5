using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Client contract for amending a finished walk-in sale; the list call feeds the picker and the
/// take-back call performs the void.
/// </summary>
public interface IInvoiceAmendApiClient
{
    /// <summary>Every invoice of the current walk-in shift — the amend screen picks one and
    /// reads its status (taken back / already replaced) to know what the button should do.</summary>
    Task<IReadOnlyList<ShiftInvoiceDto>> GetShiftInvoicesAsync(int terminalId, CancellationToken ct = default);
    /// <summary>Take an invoice back for modification — voids the original and returns the
    /// cart. Blocked while any guard fails (customer receipt / payment spent / stock / shift).</summary>
    Task<AmendResultDto> TakeBackForModifyAsync(int invoiceId, int terminalId, int userId, string reason, CancellationToken ct = default);
}
