namespace RetailPOS.Domain.Enums;

public enum SalesInvoiceStatus
{
    /// <summary>
    /// Draft is 0, so an unset sales invoice is never Completed.
    /// </summary>
    Draft = 0,
    Held = 1,
    Completed = 2,
    Cancelled = 3,
    // Other names the services use: a completed sale is posted, and voiding cancels it.
    Posted = Completed,
    Voided = Cancelled,
}
