namespace RetailPOS.Application.DTOs;

// Compact invoice summary for the shift side menu — no lines, no credit note detail.
public record ShiftInvoiceDto(
    int      Id,
    string   InvoiceNo,
    DateTime InvoiceDate,
    string   CustomerName,
    int      ItemCount,
    decimal  NetTotal,
    string?  PaymentMode,
    string   Status,
    string?  TaxLock,
    string?  BlockReason    // non-null when CanModify is false
)
{
    // True only when no block reason is set.
    public bool CanModify => BlockReason is null;
}

// What Amend returns to the UI.
public record AmendResultDto(
    string               Mode,
    string?              CreditNoteNo,
    SalesInvoiceResultDto Original
);
