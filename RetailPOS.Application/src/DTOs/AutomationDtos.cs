/*
 * Positional records for recurring expense templates, expenses due from them, automation run
 * summaries and backup results.
 */
namespace RetailPOS.Application.DTOs;

public record RecurringExpenseTemplateDto(int Id, string ExpenseType, int CategoryId, string? CategoryName,
    string? PaidTo, string? Description, decimal Amount, string? PaymentMode, int DayOfMonth, bool IsActive,
    string? LastGeneratedYearMonth);

/// <summary>
/// Unlike the read record above, it carries no Id, CategoryName or LastGeneratedYearMonth.
/// </summary>
public record UpsertRecurringExpenseTemplateDto(string ExpenseType, int CategoryId, string? PaidTo,
    string? Description, decimal Amount, string? PaymentMode, int DayOfMonth, bool IsActive);

public record DueRecurringExpenseDto(int TemplateId, string ExpenseType, string? CategoryName, string? PaidTo,
    decimal Amount, string? PaymentMode, int DayOfMonth);

/// <summary>
/// Record equality compares Details by list reference, not by contents.
/// </summary>
public record AutomationRunResultDto(string Summary, List<string> Details);

public record BackupResultDto(string FilePath, DateTime CompletedAt, long FileSizeBytes);
