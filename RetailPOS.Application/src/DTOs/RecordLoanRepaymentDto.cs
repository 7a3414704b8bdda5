/*
 * Carries one repayment's date and amount; it names no loan itself.
 */
namespace RetailPOS.Application.DTOs;

public record RecordLoanRepaymentDto(
    DateTime RepaymentDate,
    decimal Amount);
