/*
 * Holds one employee's salary slip for a month: the pay figures, the attendance day counts, the
 * status and the payment details.
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>One employee's salary slip for one month.</summary>
public class SalaryPayment : BaseEntity
{
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }
    /// <summary>
    /// The period is two integers rather than a date; for example, PeriodMonth 3 is March.
    /// </summary>
    public int PeriodYear { get; set; }
    public int PeriodMonth { get; set; }
    public decimal BasicSalary { get; set; }
    public decimal Allowances { get; set; }
    public decimal Deductions { get; set; }
    /// <summary>
    /// Stored as its own field; nothing in this class derives it from the basic salary, allowances
    /// and deductions.
    /// </summary>
    public decimal NetSalary { get; set; }
    public int DaysPresent { get; set; }
    public int DaysAbsent { get; set; }
    public int DaysLeave { get; set; }
    public SalaryPaymentStatus Status { get; set; }
    public string? Notes { get; set; }
    public int? LinkedLoanId { get; set; }
    public DateTime? PaidDate { get; set; }
    public string? PaymentMode { get; set; }
    public int? MoneyAccountId { get; set; }
    public int? TerminalId { get; set; }
}
