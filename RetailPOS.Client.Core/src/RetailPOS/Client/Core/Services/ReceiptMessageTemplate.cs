/*
 * Fills a receipt message template by replacing fixed brace placeholders with values from a
 * ReceiptMessageValues, and supplies a default multi-line template for when no custom one is set.
 */
namespace RetailPOS.Client.Core.Services;

/// <summary>
/// {BusinessName}/{InvoiceNo}/{Date}/{Amount}/{CustomerName} substituted at send time.
/// {SenderLabel} is substituted the same way.
/// </summary>
public static class ReceiptMessageTemplate
{
    public const string DefaultTemplate =
        "{BusinessName}\nInvoice: {InvoiceNo}\nDate: {Date}\nAmount: {Amount}\nThank you for your purchase!";

    /// <summary>
    /// Each Replace covers every occurrence and matches case-sensitively, and unknown placeholders
    /// stay as literal text. Because the calls run in order, a value inserted earlier that itself
    /// contains a later placeholder (say a business name holding {Date}) is substituted too.
    /// </summary>
    public static string Apply(string template, ReceiptMessageValues values) =>
        template
            .Replace("{BusinessName}", values.BusinessName)
            .Replace("{SenderLabel}", values.SenderLabel)
            .Replace("{InvoiceNo}", values.InvoiceNo)
            .Replace("{Date}", values.Date)
            .Replace("{Amount}", values.Amount)
            .Replace("{CustomerName}", values.CustomerName);
}
