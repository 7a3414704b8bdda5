/*
 * Composes plain-text SMS bodies for four customer events (a sale bill, a payment receipt, a
 * balance reminder and an order confirmation) from values the caller passes in. Amounts are whole
 * rupees in N0 format under the current culture, so 1234.56 rounds to 1,235 where a comma groups
 * thousands. The store name is appended as a trailing "- name" signature only when it is not
 * blank.
 */
namespace RetailPOS.Application.Services;

/// <summary>
/// Builds the body text of each customer SMS. English wording.
/// </summary>
public static class SmsMessageComposer
{
    public static string SalesBill(
        string storeName,
        string customerName,
        string invoiceNo,
        DateTime date,
        int itemCount,
        decimal netTotal,
        decimal discountAmount,
        decimal taxAmount)
    {
        // The sentences are collected in order and joined with single spaces at the end.
        var parts = new List<string>
        {
            $"Dear {customerName}, thank you for your purchase.",
            $"Bill #{invoiceNo}, {date:dd-MMM-yyyy}, {itemCount} item(s).",
        };
        // A zero or negative discount or tax line is left out of the message entirely.
        if (discountAmount > 0) parts.Add($"Discount: Rs.{discountAmount:N0}.");
        if (taxAmount > 0) parts.Add($"Tax: Rs.{taxAmount:N0}.");
        parts.Add($"Total: Rs.{netTotal:N0}.");
        if (!string.IsNullOrWhiteSpace(storeName)) parts.Add($"- {storeName}");
        return string.Join(" ", parts);
    }

    public static string PaymentReceipt(
        string storeName,
        string customerName,
        decimal amountPaid,
        DateTime date,
        decimal newBalance)
    {
        // A zero or negative balance, including an overpaid account, reads as fully settled.
        var balanceLine = newBalance > 0
            ? $"Remaining balance: Rs.{newBalance:N0}."
            : "Your account is fully settled.";
        var body = $"Dear {customerName}, we received your payment of Rs.{amountPaid:N0} on {date:dd-MMM-yyyy}. {balanceLine}";
        return string.IsNullOrWhiteSpace(storeName) ? body : $"{body} - {storeName}";
    }

    public static string DueBalanceReminder(
        string storeName,
        string customerName,
        decimal outstandingBalance)
    {
        var body = $"Dear {customerName}, your outstanding balance is Rs.{outstandingBalance:N0}. Please arrange payment at your earliest convenience.";
        return string.IsNullOrWhiteSpace(storeName) ? body : $"{body} - {storeName}";
    }

    public static string OrderConfirmed(
        string storeName,
        string customerName,
        string invoiceNo,
        int itemCount,
        decimal totalAmount)
    {
        var body = $"Dear {customerName}, your order has been confirmed. Order #{invoiceNo}, {itemCount} item(s), Rs.{totalAmount:N0}. It will be delivered soon.";
        return string.IsNullOrWhiteSpace(storeName) ? body : $"{body} - {storeName}";
    }
}
