/*
 * Defines the records that carry receipt lines, totals, payment splits and kitchen-order lines to
 * a printer, plus an IReceiptPrinter that renders a receipt as fixed-width text in a file instead
 * of printing. The constructor creates the output folder once. Each print then writes one file
 * named after the invoice number, so reprinting an invoice overwrites its earlier file. Opening
 * the drawer does nothing, and the printer always reports itself as available.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RetailPOS.Client.Core.Services;

/// <summary>
/// LineTotal is carried as supplied. Nothing here recomputes it from Qty and UnitPrice.
/// </summary>
public record ReceiptLine(string ItemName, decimal Qty, decimal UnitPrice, decimal LineTotal, string? BatchNo = null, System.DateTime? ExpiryDate = null, int? SalesInvoiceLineId = null);

public record ReceiptData(
    string InvoiceNo, System.DateTime InvoiceDate, string CustomerName,
    IReadOnlyList<ReceiptLine> Lines,
    decimal SubTotal, decimal Discount, decimal Tax, decimal NetTotal,
    decimal AmountPaid, decimal Change, string PaymentMode,
    int? SalesInvoiceId = null,
    IReadOnlyList<ReceiptPaymentPart>? PaymentParts = null,
    string? TitleEn = null, string? TitleAr = null);

public record ReceiptPaymentPart(string Mode, decimal Amount);

public record KotLine(string ProductName, decimal Qty, string? SpecialInstructions);

/// <summary>
/// Development stub. Writes a plain-text receipt file under the app's base directory
/// so we can verify print payloads without a printer connected.
/// </summary>
public class FileStubReceiptPrinter : IReceiptPrinter
{
    private readonly string _stubDir;

    public FileStubReceiptPrinter()
    {
        _stubDir = System.IO.Path.Combine(System.AppContext.BaseDirectory, "stub-receipts");
        // CreateDirectory succeeds when the folder already exists, so constructing several
        // instances is harmless.
        System.IO.Directory.CreateDirectory(_stubDir);
    }

    public async Task PrintReceiptAsync(ReceiptData receipt, CancellationToken ct = default)
    {
        // InvoiceNo is used unchanged as the file name, so it must contain only characters valid
        // in a path.
        var path = System.IO.Path.Combine(_stubDir, $"{receipt.InvoiceNo}.txt");
        var lines = new List<string>
        {
            "==== QuadeLia (STUB PRINTER - NOT REAL HARDWARE OUTPUT) ====",
            $"Invoice: {receipt.InvoiceNo}    Date: {receipt.InvoiceDate:dd MMM yyyy HH:mm}",
            $"Customer: {receipt.CustomerName}",
            new string('-', 40),
        };
        foreach (var l in receipt.Lines)
            lines.Add($"{l.ItemName,-20} {l.Qty,5} x {l.UnitPrice,8:N2} = {l.LineTotal,10:N2}");
        lines.Add(new string('-', 40));
        lines.Add($"Sub Total: {receipt.SubTotal,10:N2}");
        lines.Add($"Discount:  {receipt.Discount,10:N2}");
        lines.Add($"Tax:       {receipt.Tax,10:N2}");
        lines.Add($"NET TOTAL: {receipt.NetTotal,10:N2}");
        // Only the single PaymentMode is written; the PaymentParts split does not appear in this
        // output.
        lines.Add($"Paid ({receipt.PaymentMode}): {receipt.AmountPaid,10:N2}");
        lines.Add($"Change:    {receipt.Change,10:N2}");
        await System.IO.File.WriteAllLinesAsync(path, lines, ct);
    }

    public Task OpenCashDrawerAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task<bool> IsPrinterAvailableAsync(CancellationToken ct = default) => Task.FromResult(true);
}
