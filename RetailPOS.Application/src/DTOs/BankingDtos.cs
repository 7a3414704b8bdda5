/*
 * Immutable records carry card settlement totals and cheque details, and the cheque record derives
 * whether it is due from its status and due date.
 */
namespace RetailPOS.Application.DTOs;

public record CardSettlementDto(
    int Id,
    DateTime SettledOn,
    string AccountName,
    int Takings,
    decimal Gross,
    decimal Credited,
    decimal Fee,
    string? VoucherNo,
    string? Notes);

/// <summary>
/// IsDue compares only the date part, so a Pending cheque due today counts as due, and any status
/// other than Pending or Deposited never does.
/// </summary>
public record ChequeDto(
    int Id,
    string Direction,
    string PartyName,
    string? ChequeNo,
    string? BankName,
    DateTime DueDate,
    decimal Amount,
    string Status,
    DateTime? StatusDate,
    string? Notes,
    string? BounceVoucherNo,
    DateTime PaymentDate,
    string ReceiptNo)
{
    /// <summary>Due and not yet resolved.</summary>
    public bool IsDue => Status is "Pending" or "Deposited" && DueDate.Date <= DateTime.Today;
}
