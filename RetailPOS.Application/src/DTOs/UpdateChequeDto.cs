namespace RetailPOS.Application.DTOs;

/// <summary>Editable identity fields of a cheque — correcting a number, bank or
/// due date.</summary>
public record UpdateChequeDto(
    int Id,
    string? ChequeNo,
    string? BankName,
    DateTime DueDate,
    string? Notes);
