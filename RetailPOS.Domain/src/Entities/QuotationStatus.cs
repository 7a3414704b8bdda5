/*
 * Quotation statuses: Open, Converted or Cancelled, valued 0 to 2.
 */
#nullable enable


namespace RetailPOS.Domain.Entities
{
    public enum QuotationStatus
    {
        Open = 0,
        Converted = 1,
        Cancelled = 2,
    }
}
