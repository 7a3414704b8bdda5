using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Purchase Return against the original purchase invoice. Every returned quantity is
/// bounded by what is still returnable for that product on the invoice, and the return,
/// its stock movements and its journal entry commit or roll back as one unit, after the
/// accounting period check.
///
/// Two sign conventions here are easy to get backwards, so they're spelled out:
///   * <b>The value conversion</b> - a purchase return moves stock <i>out</i> and cash/payable
///     <i>in</i>: Dr the refund account (Cash, Bank, or Accounts Payable), Cr Inventory. The
///     mirror image of a purchase invoice, which is Dr Inventory / Cr Accounts Payable.
///   * <b>The quantity conversion</b> - stock going out is recorded as the <b>negation</b> of a
///     positive return quantity (`RecordMovementAsync(... , quantity: -returnQty, ...)`). The
///     persisted <c>PurchaseReturnLine.ReturnQty</c> stays positive (it's a count of units),
///     but the movement is what the stock ledger sums, and that one has to be negative for an
///     outbound move.
///
/// A purchase return is approved and takes effect immediately.
/// </summary>
public class PurchaseReturnService : IPurchaseReturnService
{
    private readonly RetailPosDbContext _db;
    private readonly IStockService _stockService;
    private readonly INumberingService _numberingService;

    private const int ReturnReasonMaxLength = 200;

    public PurchaseReturnService(
        RetailPosDbContext db,
        IStockService stockService,
        INumberingService numberingService)
    {
        _db = db;
        _stockService = stockService;
        _numberingService = numberingService;
    }

    private IQueryable<PurchaseInvoice> InvoicesWithLines() =>
        _db.PurchaseInvoices
            .AsNoTracking()
            .Include(i => i.Supplier)
            .Include(i => i.Lines)
                .ThenInclude(l => l.Product)
            .Include(i => i.Lines)
                .ThenInclude(l => l.Unit)
            .Include(i => i.Lines)
                .ThenInclude(l => l.ProductBatch);

    /// <summary>Exact invoice-number match first, otherwise the latest invoice whose
    /// reference number matches, so the supplier's invoice number or the system's bill
    /// number both resolve.</summary>
    public async Task<OriginalPurchaseInvoiceLookupDto?> LookupByInvoiceNoAsync(
        string invoiceNo, CancellationToken ct = default)
    {
        var query = invoiceNo.Trim();

        // Looked up by invoice number first; the reference number is tried only when that finds
        // nothing. Voided invoices are excluded in both cases, since their stock has already been
        // reversed.
        var invoice = await InvoicesWithLines()
            .FirstOrDefaultAsync(i => i.InvoiceNo == query && i.Status != PurchaseInvoiceStatus.Voided, ct)
            ?? await InvoicesWithLines()
                .Where(i => i.ReferenceNo == query && i.Status != PurchaseInvoiceStatus.Voided)
                .OrderByDescending(i => i.InvoiceDate)
                .ThenByDescending(i => i.Id)
                .FirstOrDefaultAsync(ct);

        return invoice is null ? null : await MapToLookupDtoAsync(invoice, ct);
    }

    public async Task<OriginalPurchaseInvoiceLookupDto?> LookupByBarcodeAsync(
        string barcode, CancellationToken ct = default)
    {
        var query = barcode.Trim();
        // A blank barcode would otherwise be compared against products with an empty barcode.
        if (query.Length == 0)
        {
            return null;
        }

        // Of all non-voided invoices carrying the barcode, the newest is taken, breaking ties on
        // date by the highest Id.
        var invoice = await InvoicesWithLines()
            .Where(i => i.Status != PurchaseInvoiceStatus.Voided
                && i.Lines.Any(l => l.Product.Barcode == query))
            .OrderByDescending(i => i.InvoiceDate)
            .ThenByDescending(i => i.Id)
            .FirstOrDefaultAsync(ct);

        return invoice is null ? null : await MapToLookupDtoAsync(invoice, ct);
    }

    /// <summary>
    /// Maps an original invoice to its return picker. The quantity already returned per
    /// product is spread over that product's invoice lines in line order, each line taking
    /// at most its own quantity, so a product that appears on several lines never shows
    /// more returned on a line than was bought on it.
    /// </summary>
    private async Task<OriginalPurchaseInvoiceLookupDto> MapToLookupDtoAsync(
        PurchaseInvoice invoice, CancellationToken ct)
    {
        // Every PurchaseReturnLine returned against this invoice - one query for the
        // whole invoice, not one per displayed line.
        var returnedRows = await _db.PurchaseReturnLines
            .AsNoTracking()
            .Where(rl => rl.PurchaseReturn.PurchaseInvoiceId == invoice.Id)
            .Select(rl => new { rl.ProductId, rl.ReturnQty })
            .ToListAsync(ct);
        // Returned quantity is summed per product, because return lines record a product, not an
        // invoice line.
        var returnedByProduct = returnedRows
            .GroupBy(r => r.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.ReturnQty));

        var lines = new List<OriginalPurchaseInvoiceLineDto>();

        foreach (var l in invoice.Lines.OrderBy(l => l.Id)) // stable order - earlier lines take the returned quantity first
        {
            var remainingReturned = returnedByProduct.GetValueOrDefault(l.ProductId);
            // A line never takes more than its own bought quantity; what is left over moves on to
            // the next line of the same product. Example: 7 returned, lines of 5 and 4 show 5 and
            // 2.
            var alreadyReturnedQty = Math.Min(remainingReturned, l.Qty);
            // Writing back the remainder is what hands the excess to the product's next line in Id
            // order.
            returnedByProduct[l.ProductId] = remainingReturned - alreadyReturnedQty;

            lines.Add(new OriginalPurchaseInvoiceLineDto(
                PurchaseInvoiceLineId: l.Id,
                ProductId: l.ProductId,
                ProductName: l.Product?.Name ?? string.Empty,
                UnitAbbreviation: l.Unit?.Abbreviation ?? string.Empty,
                PurchasedQty: l.Qty,
                AlreadyReturnedQty: alreadyReturnedQty,
                UnitCost: l.UnitCost,
                BatchNo: l.ProductBatch?.BatchNo,
                ExpiryDate: l.ProductBatch?.ExpiryDate,
                DiscountPct: l.DiscountPct,
                TaxPct: l.TaxPct,
                RefundRate: PurchaseReturnService.RefundRate(l)));
        }

        return new OriginalPurchaseInvoiceLookupDto(
            PurchaseInvoiceId: invoice.Id,
            InvoiceNo: invoice.InvoiceNo,
            InvoiceDate: invoice.InvoiceDate,
            SupplierId: invoice.SupplierId,
            SupplierName: invoice.Supplier?.Name ?? string.Empty,
            TotalAmount: invoice.TotalAmount,
            Lines: lines,
            PaymentMode: invoice.PaymentMode.ToString(),
            ReferenceNo: invoice.ReferenceNo,
            PaidAmount: invoice.PaidAmount);
    }

    /// <summary>The per-unit refund rate for a purchase invoice line - net of its
    /// per-line discount and inclusive of tax, rounded to four decimals.</summary>
    internal static decimal RefundRate(PurchaseInvoiceLine line) =>
        Math.Round(
            line.UnitCost * (1 - line.DiscountPct / 100m) * (1 + line.TaxPct / 100m),
            4,
            MidpointRounding.AwayFromZero);

    public async Task<IReadOnlyList<ReturnablePurchaseInvoiceDto>> SearchInvoicesAsync(
        DateTime fromDate, DateTime toDate, string searchText, CancellationToken ct = default)
    {
        var query = PurchaseInvoiceSearch.InDateRange(
            _db.PurchaseInvoices.AsNoTracking()
                .Where(i => i.Status != PurchaseInvoiceStatus.Voided),
            fromDate, toDate);
        query = PurchaseInvoiceSearch.Matching(_db, query, searchText);

        // Newest first, so the cap at 500 drops the oldest matches.
        var invoices = query
            .OrderByDescending(i => i.InvoiceDate)
            .ThenByDescending(i => i.Id)
            .Take(500);   // bounds the picker's own list

        // Three queries total, not one per invoice row.
        var rows = await invoices.Select(i => new
            {
                i.Id,
                i.InvoiceNo,
                i.InvoiceDate,
                SupplierName = i.Supplier != null ? i.Supplier.Name : string.Empty,
                SupplierPhone = i.Supplier != null ? i.Supplier.Phone : null,
                i.ReferenceNo,
                i.TotalAmount,
                i.PaymentMode
            })
            .ToListAsync(ct);

        if (rows.Count == 0)
        {
            return Array.Empty<ReturnablePurchaseInvoiceDto>();
        }

        var ids = rows.Select(i => i.Id).ToList();

        var allLines = await _db.PurchaseInvoiceLines
            .AsNoTracking()
            .Where(l => ids.Contains(l.PurchaseInvoiceId))
            .Select(l => new
            {
                l.PurchaseInvoiceId,
                l.Id,
                l.Qty,
                Name = l.Product != null ? l.Product.Name : string.Empty
            })
            .ToListAsync(ct);

        // Return lines are loaded for all listed invoices in one query and grouped in memory by
        // invoice.
        var allReturns = await _db.PurchaseReturnLines.AsNoTracking()
            .Where(rl => rl.PurchaseReturn != null && ids.Contains(rl.PurchaseReturn.PurchaseInvoiceId))
            .Select(rl => new
            {
                rl.PurchaseReturn!.PurchaseInvoiceId,
                rl.ReturnQty,
                rl.Rate
            })
            .ToListAsync(ct);

        var linesByInvoice = allLines.ToLookup(l => l.PurchaseInvoiceId);
        var returnsByInvoice = allReturns.ToLookup(r => r.PurchaseInvoiceId);

        // Materialized above, so the ItemsPreview projection runs in plain memory.
        return rows.Select(i =>
        {
            var lines = linesByInvoice[i.Id].OrderBy(l => l.Id).ToList();
            var returns = returnsByInvoice[i.Id].ToList();
            return new ReturnablePurchaseInvoiceDto(
                i.Id,
                i.InvoiceNo,
                i.InvoiceDate,
                i.SupplierName,
                i.SupplierPhone,
                i.ReferenceNo,
                i.TotalAmount,
                i.PaymentMode.ToString(),
                lines.Count,
                PurchaseInvoiceSearch.ItemsPreview(lines.Select(l => l.Name)),
                lines.Sum(l => l.Qty),
                returns.Sum(r => r.ReturnQty),
                // summed over every returned line, then rounded to the cent
                Math.Round(returns.Sum(r => r.ReturnQty * r.Rate), 2));
        }).ToList();
    }

    public async Task<IReadOnlyList<PurchaseReturnSummaryDto>> GetReturnsForInvoiceAsync(
        int purchaseInvoiceId, CancellationToken ct = default)
    {
        // Newest return first.
        var rows = await _db.PurchaseReturns
            .AsNoTracking()
            .Where(r => r.PurchaseInvoiceId == purchaseInvoiceId)
            .OrderByDescending(r => r.ReturnDate)
            .ThenByDescending(r => r.Id)
            .Select(r => new
            {
                r.Id,
                r.ReturnNo,
                r.ReturnDate,
                r.RefundAmount,
                r.RefundMode,
                r.ReturnReason
            })
            .ToListAsync(ct);

        return rows.Select(r => new PurchaseReturnSummaryDto(
            Id: r.Id,
            ReturnNo: r.ReturnNo,
            ReturnDate: r.ReturnDate,
            RefundAmount: r.RefundAmount,
            RefundMode: r.RefundMode.ToString(),
            ReturnReason: r.ReturnReason)).ToList();
    }

    public async Task<PurchaseReturnDocumentDto?> GetReturnDocumentAsync(
        int purchaseReturnId, CancellationToken ct = default)
    {
        var r = await _db.PurchaseReturns
            .AsNoTracking()
            .Include(x => x.Supplier)
            .Include(x => x.PurchaseInvoice)
            .Include(x => x.Lines).ThenInclude(l => l.Product).ThenInclude(p => p.BaseUnit)
            .FirstOrDefaultAsync(x => x.Id == purchaseReturnId, ct);
        if (r is null) { return null; }

        var originalLines = await _db.PurchaseInvoiceLines.AsNoTracking()
            .Where(l => l.PurchaseInvoiceId == r.PurchaseInvoiceId)
            .Select(l => new { l.ProductId, Unit = l.Unit != null ? l.Unit.Abbreviation : "" })
            .ToListAsync(ct);
        // A product that appears on several invoice lines takes the unit of its first line as
        // loaded.
        var units = originalLines
            .GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => g.First().Unit);

        // batch numbers of the returned lines, shown on the return's own document
        var batchIds = r.Lines.Where(l => l.ProductBatchId.HasValue)
            .Select(l => l.ProductBatchId!.Value).Distinct().ToList();
        var batches = await _db.ProductBatches.AsNoTracking()
            .Where(b => batchIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => b.BatchNo, ct);

        var lines = r.Lines.OrderBy(l => l.Id).Select(l =>
        {
            return new PurchaseReturnDocumentLineDto(
                ProductId: l.ProductId,
                ProductName: l.Product?.Name ?? "",
                Unit: units.GetValueOrDefault(l.ProductId)
                    ?? l.Product?.BaseUnit?.Abbreviation ?? "",
                Qty: l.ReturnQty,
                Rate: l.Rate,
                Amount: Math.Round(l.ReturnQty * l.Rate, 2),
                BatchNo: l.ProductBatchId.HasValue ? batches.GetValueOrDefault(l.ProductBatchId.Value) : null);
        }).ToList();

        return new PurchaseReturnDocumentDto(
            Id: r.Id,
            ReturnNo: r.ReturnNo,
            ReturnDate: r.ReturnDate,
            SupplierId: r.SupplierId,
            SupplierName: r.Supplier?.Name ?? "",
            OriginalInvoiceNo: r.PurchaseInvoice?.InvoiceNo ?? "",
            OriginalInvoiceDate: r.PurchaseInvoice?.InvoiceDate ?? r.ReturnDate,
            SupplierReferenceNo: r.PurchaseInvoice?.ReferenceNo,
            RefundMode: r.RefundMode.ToString(),
            RefundAmount: r.RefundAmount,
            ReturnReason: r.ReturnReason,
            Remarks: r.Remarks,
            Lines: lines);
    }

    // The public, demo-metered entry point. The quota is recorded only after the
    // return has committed.
    public async Task<PurchaseReturnResultDto> CreateReturnAsync(
        CreatePurchaseReturnDto dto, int processedByUserId, CancellationToken ct = default)
    {
        // The quota is checked before any work and recorded only if the return completes; a throw
        // from the core call skips Record, so a failed return uses up no quota.
        DemoMode.Check("PurchaseReturns", 1);
        var result = await CreateReturnCoreAsync(dto, processedByUserId, ct);
        DemoMode.Record("PurchaseReturns", 1);
        return result;
    }

    private async Task<PurchaseReturnResultDto> CreateReturnCoreAsync(
        CreatePurchaseReturnDto dto, int processedByUserId, CancellationToken ct = default)
    {
        if (dto.Lines.Count == 0)
        {
            throw new InvalidOperationException("Select at least one item to return.");
        }

        if (!Enum.TryParse<PurchaseRefundMode>(dto.RefundMode, out var refundMode))
        {
            throw new InvalidOperationException($"Unknown refund mode \"{dto.RefundMode}\".");
        }

        // Every line is checked against the same original invoice.
        var invoice = await _db.PurchaseInvoices
                .Include(i => i.Supplier)
                .Include(i => i.Lines).ThenInclude(l => l.Product)
                .Include(i => i.Lines).ThenInclude(l => l.ProductBatch)
                .FirstOrDefaultAsync(i => i.Id == dto.PurchaseInvoiceId, ct)
            ?? throw new KeyNotFoundException("Original purchase invoice not found.");

        if (invoice.Status == PurchaseInvoiceStatus.Voided)
        {
            throw new InvalidOperationException(
                "This purchase invoice was voided - its stock has already gone back out, " +
                "so nothing on it can be returned.");
        }

        // Nothing mutates below until this check passes - a closed-period rejection
        // must leave the database exactly as it was before the call.
        await _db.EnsurePeriodOpenAsync(DateTime.Now, ct);

        // Everything from here through the commit runs inside one database transaction:
        // the return, its stock movements and its journal entry land together or not at all.
        await using var txn = await _db.Database.BeginTransactionAsync(ct);

        var fmt = await _numberingService.GetFormatAsync("PurchaseReturn", ct);
        // A configured and enabled numbering format takes precedence; otherwise the built-in
        // monthly counter is used. Both run inside the transaction.
        var returnNo = fmt?.IsEnabled == true
            ? await _numberingService.GenerateAndConsumeNextNumberAsync("PurchaseReturn", ct)
            : await GenerateNextReturnNoAsync(ct);

        var purchaseReturn = new PurchaseReturn
        {
            MoneyAccountId = dto.MoneyAccountId,
            ReturnNo = returnNo,
            ReturnDate = DateTime.Now,
            PurchaseInvoiceId = invoice.Id,
            SupplierId = invoice.SupplierId,
            WarehouseId = invoice.WarehouseId,
            Remarks = dto.Remarks,
            RefundMode = refundMode,
            RefundDate = DateTime.Now,
            ApprovalStatus = ApprovalStatus.Approved,
            ApprovedByUserId = processedByUserId,
            ApprovedAt = DateTime.Now
        };

        // "Quantity already returned" per product for THIS invoice, summed across
        // every return ever written against it.
        var alreadyReturnedRows = await _db.PurchaseReturnLines
            .Where(rl => rl.PurchaseReturn.PurchaseInvoiceId == invoice.Id)
            .Select(rl => new { rl.ProductId, rl.ReturnQty })
            .ToListAsync(ct);
        var alreadyReturned = alreadyReturnedRows
            .GroupBy(r => r.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.ReturnQty));

        // Quantity requested per product within this return, so two lines of the same
        // product can't together exceed what's left.
        var requestedByProduct = new Dictionary<int, decimal>();
        var grandRefund = 0m;
        var summaryLines = new List<PurchaseReturnLineResultDto>();
        var lineReasons = new List<(string Reason, string ItemName)>();
        var returnedLines = new List<(PurchaseInvoiceLine OriginalLine, decimal ReturnQty)>();

        foreach (var lineInput in dto.Lines)
        {
            var originalLine = invoice.Lines.FirstOrDefault(l => l.Id == lineInput.PurchaseInvoiceLineId)
                ?? throw new InvalidOperationException(
                    $"Line {lineInput.PurchaseInvoiceLineId} does not belong to this invoice.");

            // Zero or negative quantities are skipped rather than rejected, but only after the
            // line id has been checked to belong to the invoice, so an unknown id still fails even
            // with a zero quantity.
            if (lineInput.ReturnQty <= 0)
            {
                continue;
            }

            var purchasedQty = invoice.Lines
                .Where(l => l.ProductId == originalLine.ProductId)
                .Sum(l => l.Qty);
            var returnedBefore = alreadyReturned.GetValueOrDefault(originalLine.ProductId);
            var requestedSoFar = requestedByProduct.GetValueOrDefault(originalLine.ProductId) + lineInput.ReturnQty;
            // Per product, not per line: the bought quantity is summed over every invoice line of
            // that product, and the check adds what earlier returns took and what earlier lines of
            // this request asked for. Example: bought 10 on line A and 5 on line B, 8 returned
            // before; asking 4 on A and 4 on B passes the first line (8 + 4 = 12 ≤ 15) and fails
            // the second (8 + 8 = 16 > 15), with 3 reported as remaining.
            if (returnedBefore + requestedSoFar > purchasedQty)
            {
                throw new InvalidOperationException(
                    $"Cannot return {lineInput.ReturnQty} of \"{originalLine.Product?.Name}\" - " +
                    $"only {purchasedQty - returnedBefore - (requestedSoFar - lineInput.ReturnQty)} remaining returnable.");
            }

            // Stored only after the check passes, so a later line of the same product is measured
            // against this line's quantity too.
            requestedByProduct[originalLine.ProductId] = requestedSoFar;

            var refundRate = RefundRate(originalLine);
            // Each line is rounded to cents before summing, so the stored refund equals the sum of
            // the line amounts on the printed document. Example: 3 × 33.3333 = 99.9999 becomes
            // 100.00.
            var lineRefundAmount = Math.Round(lineInput.ReturnQty * refundRate, 2, MidpointRounding.AwayFromZero);
            grandRefund += lineRefundAmount;

            purchaseReturn.Lines.Add(new PurchaseReturnLine
            {
                ProductId = originalLine.ProductId,
                ProductBatchId = originalLine.ProductBatchId,
                ReturnQty = lineInput.ReturnQty,
                Rate = refundRate
            });

            var reason = string.IsNullOrWhiteSpace(lineInput.Reason)
                ? dto.ReturnReason
                : lineInput.Reason.Trim();
            lineReasons.Add((reason, originalLine.Product?.Name ?? ""));
            returnedLines.Add((originalLine, lineInput.ReturnQty));
            summaryLines.Add(new PurchaseReturnLineResultDto(
                originalLine.Product != null ? originalLine.Product.Name : string.Empty,
                lineInput.ReturnQty,
                refundRate,
                lineRefundAmount,
                originalLine.ProductBatch?.BatchNo,
                reason));
        }

        // Lines were sent but every one had a zero or negative quantity; without this, a return
        // with no lines and a zero refund would be saved.
        if (returnedLines.Count == 0)
        {
            throw new InvalidOperationException("Enter a return quantity for at least one item.");
        }

        purchaseReturn.ReturnReason = ComposeReturnReason(dto.ReturnReason, lineReasons);
        purchaseReturn.RefundAmount = grandRefund;

        _db.PurchaseReturns.Add(purchaseReturn);
        // This save assigns purchaseReturn.Id, which the stock movements below need as their
        // reference id.
        await _db.SaveChangesAsync(ct);

        foreach (var (originalLine, returnQty) in returnedLines)
        {
            // quantity negated - see this class's own doc.
            await _stockService.RecordMovementAsync(
                productId: originalLine.ProductId,
                productBatchId: originalLine.ProductBatchId,
                warehouseId: invoice.WarehouseId,
                quantityInTransactionUnit: -returnQty,
                transactionUnitId: originalLine.UnitId,
                unitCostAtTransaction: originalLine.UnitCost,
                referenceType: StockReferenceType.PurchaseReturn,
                referenceId: purchaseReturn.Id,
                transactionDate: purchaseReturn.ReturnDate,
                ct: ct);
        }

        // The journal entry uses the RefundAmount already set on the return, so the debit and the
        // credit are always equal to each other and to the stored refund.
        await PostReturnJournalEntryAsync(purchaseReturn, invoice, ct);

        // Committed only here, once the return, its stock movements, and its journal
        // entry have all succeeded; any throw rolls all three back.
        await txn.CommitAsync(ct);

        return new PurchaseReturnResultDto(
            Id: purchaseReturn.Id,
            ReturnNo: purchaseReturn.ReturnNo,
            ReturnDate: purchaseReturn.ReturnDate,
            SupplierName: invoice.Supplier?.Name ?? string.Empty,
            RefundAmount: purchaseReturn.RefundAmount,
            RefundMode: purchaseReturn.RefundMode.ToString(),
            Lines: summaryLines);
    }

    /// <summary>
    /// Composes the stored return reason. Lines without a reason of their own fall back
    /// to the header reason, or "Return" when that is blank too. One distinct reason is
    /// stored as-is; several are written as
    /// <c>"ReasonA: ItemA, ItemB; ReasonB: ItemC"</c>. The result is cut to the column's
    /// maximum length with a trailing "...".
    /// </summary>
    internal static string ComposeReturnReason(
        string? headerReason, IReadOnlyList<(string Reason, string ItemName)> lineReasons)
    {
        var fallback = string.IsNullOrWhiteSpace(headerReason) ? "Return" : headerReason.Trim();
        var pieces = lineReasons
            .Select(r => new
            {
                Reason = string.IsNullOrWhiteSpace(r.Reason) ? fallback : r.Reason.Trim(),
                r.ItemName
            })
            .ToList();

        // Grouped by reason (case-insensitive); within each reason group, every distinct
        // item name is listed.
        var grouped = pieces
            .GroupBy(p => p.Reason, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Zero groups happens only when no line reasons were passed at all.
        var legacy = grouped.Count switch
        {
            0 => fallback,
            1 => grouped[0].Key,
            _ => string.Join("; ", grouped.Select(g => $"{g.Key}: {string.Join(", ", g.Select(x => x.ItemName).Distinct())}"))
        };

        // Truncate, never fail the return over this.
        if (legacy.Length > ReturnReasonMaxLength)
        {
            // Keeps the result at exactly the column limit: 197 characters plus "...".
            return legacy[..(ReturnReasonMaxLength - 3)] + "...";
        }

        return legacy;
    }

    private async Task PostReturnJournalEntryAsync(
        PurchaseReturn purchaseReturn, PurchaseInvoice originalInvoice, CancellationToken ct)
    {
        var inventoryAccount = await _db.GetSystemAccountAsync("1200", ct);
        var payableAccount = await _db.GetSystemAccountAsync("2000", ct);
        var cashAccount = await _db.GetSystemAccountAsync("1000", ct);

        // Cash and Bank refunds debit the receiving money account; every other mode
        // debits Accounts Payable.
        var refundAccount = purchaseReturn.RefundMode switch
        {
            PurchaseRefundMode.Cash => cashAccount,
            PurchaseRefundMode.Bank => await _db.ResolveMoneyAccountAsync(
                PaymentMode.Bank, purchaseReturn.MoneyAccountId, true, ct),
            _ => payableAccount,
        };

        _db.JournalEntries.Add(new JournalEntry
        {
            VoucherNo = $"JV-{purchaseReturn.ReturnNo}",
            VoucherType = VoucherType.PurchaseReturn,
            EntryDate = purchaseReturn.ReturnDate,
            Description = $"Purchase Return {purchaseReturn.ReturnNo} against Invoice {originalInvoice.InvoiceNo}",
            ReferenceNo = purchaseReturn.ReturnNo,
            Lines = new List<JournalEntryLine>
            {
                new()
                {
                    // Debit the refund account and credit Inventory (1200), the mirror of a
                    // purchase invoice.
                    AccountId = refundAccount.Id,
                    DebitAmount = purchaseReturn.RefundAmount,
                    CreditAmount = 0
                },
                new()
                {
                    AccountId = inventoryAccount.Id,
                    DebitAmount = 0,
                    CreditAmount = purchaseReturn.RefundAmount
                }
            }
        });

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Generates the next sequential purchase-return number for the current month,
    /// in the form <c>PRN-yyMM-0001</c>.
    /// </summary>
    public async Task<string> GenerateNextReturnNoAsync(CancellationToken ct = default)
    {
        var now = DateTime.Now;
        var prefix = $"PRN-{now:yyMM}-";

        // The sequence comes from counting this month's numbers with the prefix. Example: 12
        // existing returns in that month give PRN-yyMM-0013.
        var count = await _db.PurchaseReturns.CountAsync(r => r.ReturnNo.StartsWith(prefix), ct);
        return $"{prefix}{(count + 1):D4}";
    }
}
