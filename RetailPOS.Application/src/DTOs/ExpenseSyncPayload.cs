namespace RetailPOS.Application.DTOs;

/// <summary>
/// Sync payload for an Expense entity.
/// </summary>
public record ExpenseSyncPayload(
    DateTime ExpenseDate,
    string ExpenseType,
    string? CategoryName,
    string PaidTo,
    decimal Amount,
    string PaymentMode,
    string? Notes,
    int CategoryId = 0
);
