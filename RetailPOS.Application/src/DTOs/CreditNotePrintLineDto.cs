namespace RetailPOS.Application.DTOs;

/// <summary>
/// Flat line item for the credit note debit voucher, built from CreditNoteLines.
/// Reason is the free-text saleable / returnable / sample-for-packing label.
/// </summary>
public record CreditNotePrintLineDto(
    int ProductId,
    string ProductName,
    string Unit,
    decimal Qty,
    decimal TaxPct,
    decimal Amount,
    string? Reason　// free-text: Saleable / Returnable / Sample for Packing / Damage
);
