/*
 * Holds employee loans and their repayments. Each repayment row points at its loan through
 * EmployeeLoanId and records whether it came through payroll.
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>A loan / advance to an employee, recovered in monthly installments.</summary>
public class EmployeeLoan : BaseEntity
{
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }
    public decimal LoanAmount { get; set; }
    public DateTime LoanDate { get; set; }
    /// <summary>
    /// Stored as its own figure; nothing here derives it from LoanAmount.
    /// </summary>
    public decimal MonthlyInstallment { get; set; }
    /// <summary>
    /// A stored value next to LoanAmount, not calculated in this class.
    /// </summary>
    public decimal RemainingBalance { get; set; }
    public LoanStatus Status { get; set; }
    public string? Notes { get; set; }
}

public class EmployeeLoanRepayment : BaseEntity
{
    public int EmployeeLoanId { get; set; }
    public decimal Amount { get; set; }
    public DateTime RepaymentDate { get; set; }
    public bool ViaPayroll { get; set; }
}
