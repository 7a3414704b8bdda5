namespace RetailPOS.Domain.Enums;

public enum PurchaseInvoiceStatus
{
    /// <summary>
    /// Unpaid is 0, the default for an unset purchase invoice status.
    /// </summary>
    Unpaid = 0,
    Partial = 1,
    Paid = 2,
    Cancelled = 3,
    Rejected = 4,
    // The name the purchase services use when an invoice is voided.
    Voided = Cancelled,
}

public enum PurchaseOrderStatus
{
    Draft = 0,
    Sent = 1,
    PartiallyReceived = 2,
    Received = 3,
    Cancelled = 4,
    /// <summary>Closed by hand; receipts and voids no longer change it.</summary>
    Closed = 5,
    // Other names the purchase services use.
    Open = Sent,
    FullyReceived = Received,
}

public enum PurchaseRefundMode
{
    CreditNote = 0,
    Cash = 1,
    Bank = 2
}
