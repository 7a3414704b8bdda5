/*
 * Immutable transfer between two accounts, each given by id and name, with an optional void
 * reason.
 */
namespace RetailPOS.Application.DTOs;

public record MoneyTransferDto(
    int Id, string TransferNo, string Kind,
    DateTime Date, int FromAccountId, string FromAccountName,
    int ToAccountId, string ToAccountName,
    decimal Amount, string? Reference, string? Notes,
    bool IsVoided, string? VoidReason);
