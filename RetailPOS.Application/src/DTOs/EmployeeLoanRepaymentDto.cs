/*
 * Immutable record for one loan repayment: date, amount and ViaPayroll flag.
 */
using RetailPOS.Domain.Entities;
using System;
namespace RetailPOS.Application.DTOs;

public record EmployeeLoanRepaymentDto(
    int Id,
    DateTime RepaymentDate,
    decimal Amount,
    bool ViaPayroll);
