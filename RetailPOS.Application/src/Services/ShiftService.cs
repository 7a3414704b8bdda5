using RetailPOS.Application.DTOs;
using RetailPOS.Domain;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Application.Services;

/// <summary>Explicit input record; desktop passes its BusinessDateResolver date for ClosedAt.</summary>
public record OpenShiftRequest(int TerminalId, int UserId, decimal OpeningCash);
/// <summary>
/// ClosedAt may be left out, and then it is null. OpenShiftRequest carries no time field at all.
/// </summary>
public record CloseShiftRequest(int ShiftSessionId, decimal ClosingCashCounted,
                                DateTime? ClosedAt = null);

/// <summary>SMS gateway configuration as stored in settings and consumed by the client.</summary>
public record SmsSettingsDto(
    bool IsEnabled,
    string? GatewayIpAddress,
    int GatewayPort,
    string? Username,
    string? Password,
    string? SenderLabel);

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
/// <summary>
/// Placeholder IStockService registered until RetailPOS.Infrastructure ships the real
/// StockService. Every method throws — no intermediate scaffold behavior.
/// </summary>
public class NotImplementedStockService : IStockService
{
    /// <summary>
    /// This method is not async, so the exception is thrown at the call itself rather than carried
    /// in a returned Task. It fires for every argument set, an already cancelled token included.
    /// </summary>
    public Task RecordMovementAsync(
        int productId,
        int? productBatchId,
        int warehouseId,
        decimal quantityInTransactionUnit,
        int transactionUnitId,
        decimal unitCostAtTransaction,
        StockReferenceType referenceType,
        int referenceId,
        DateTime transactionDate,
        CancellationToken ct = default) => throw new NotImplementedException(
        "Implement in RetailPOS.Infrastructure.Services.StockService — see TODO in Phase 1 module checklist.");
}
#endif
