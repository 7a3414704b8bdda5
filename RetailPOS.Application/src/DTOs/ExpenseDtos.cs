/*
 * Immutable records for expense categories, expense rows shown in lists, and the fields supplied
 * when saving an expense; list rows carry names as text where the saving record carries
 * CategoryId.
 */
using System;

namespace RetailPOS.Application.DTOs;

public record ExpenseCategoryDto(int Id, string Name);

public record ExpenseListItemDto(
    int Id,
    DateTime ExpenseDate,
    string ExpenseType,
    string CategoryName,
    string PaidTo,
    decimal Amount,
    string PaymentMode);

/// <summary>
/// TerminalId and MoneyAccountId default to null, so callers may leave them out.
/// </summary>
public record UpsertExpenseDto(
    DateTime ExpenseDate,
    string ExpenseType,
    int CategoryId,
    string PaidTo,
    string Description,
    decimal Amount,
    string PaymentMode,
    int? TerminalId = null,
    int? MoneyAccountId = null);
