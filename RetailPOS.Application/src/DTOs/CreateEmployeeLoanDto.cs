/*
 * Carries the input for creating a loan against an employee.
 */
namespace RetailPOS.Application.DTOs;

public record CreateEmployeeLoanDto(
    int EmployeeId,
    decimal LoanAmount,
    DateTime LoanDate,
    decimal MonthlyInstallment,
    string? Notes);
