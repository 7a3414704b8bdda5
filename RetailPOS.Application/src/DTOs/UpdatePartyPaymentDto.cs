namespace RetailPOS.Application.DTOs;

/// <summary>Edit an existing party-ledger payment's amount/mode/reference/date/slip.</summary>
public record UpdatePartyPaymentDto(
    decimal  Amount,
    string   PaymentMode,
    string?  Reference,
    DateTime PaymentDate,
    string?  SlipNo,
    string?  Notes,
    int?     MoneyAccountId);
