/*
 * Bundles six strings into one record compared by value, not reference.
 */
namespace RetailPOS.Client.Core.Services;

public record ReceiptMessageValues(
    string BusinessName,
    string SenderLabel,
    string InvoiceNo,
    string Date,
    string Amount,
    string CustomerName);
