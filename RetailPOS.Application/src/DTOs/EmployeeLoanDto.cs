/*
 * Output shape of a loan, adding the employee's name, remaining balance and status text.
 */
namespace RetailPOS.Application.DTOs;

public record EmployeeLoanDto(
    int Id,
    int EmployeeId,
    string EmployeeName,
    decimal LoanAmount,
    DateTime LoanDate,
    decimal MonthlyInstallment,
    decimal RemainingBalance,
    string Status,
    string? Notes);
