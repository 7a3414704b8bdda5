using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>An expense that is raised again on the same day every month.</summary>
public class RecurringExpenseTemplate : BaseEntity
{
    public string ExpenseType { get; set; } = string.Empty;
    public int CategoryId { get; set; }
    public ExpenseCategory? Category { get; set; }
    public string? PaidTo { get; set; }
    public string? Description { get; set; }
    public decimal Amount { get; set; }
    public PaymentMode PaymentMode { get; set; }
    public int DayOfMonth { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>"yyyy-MM" of the month whose expense was last raised from this template.</summary>
    public string? LastGeneratedYearMonth { get; set; }
}
