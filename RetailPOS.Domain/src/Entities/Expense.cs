using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

public class Expense : BaseEntity
{
    public DateTime ExpenseDate { get; set; }
    public string ExpenseType { get; set; } = string.Empty;
    public int CategoryId { get; set; }
    public ExpenseCategory? Category { get; set; }
    public string PaidTo { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public PaymentMode PaymentMode { get; set; }
    public int? MoneyAccountId { get; set; }
    public int? TerminalId { get; set; }

    // Repeat settings: the rule is "Weekly", "Monthly" or "Yearly"; the next due date is null
    // when the expense does not repeat.
    public bool IsRecurring { get; set; }
    public string? RecurrenceRule { get; set; }
    public DateTime? NextDueDate { get; set; }
}
