/*
 * Records supplier purchase invoices and keeps stock, product cost, batches, linked purchase
 * orders and the ledger in line with them. It can also void or replace them later. A create
 * validates the input and checks the accounting period. Then, inside a transaction it opens only
 * when none is already open, it saves the invoice, posts stock movements and weighted-average cost
 * updates, adds or fills batch records, writes a journal voucher and raises the linked order's
 * received quantities. A void runs the same path backwards, and a replace runs a void and then a
 * create in one transaction. The read methods project invoices into DTOs for display, history
 * lists and number previews.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Pricing;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class PurchaseInvoiceService : IPurchaseInvoiceService
{
    /// <summary>
    /// Every step uses this one context, so each SaveChangesAsync below runs inside whatever
    /// transaction the context currently has.
    /// </summary>
    private readonly RetailPosDbContext _db;
    private readonly IStockService _stockService;
    private readonly INumberingService _numberingService;

    public PurchaseInvoiceService(RetailPosDbContext db, IStockService stockService, INumberingService numberingService)
    {
        _db = db;
        _stockService = stockService;
        _numberingService = numberingService;
    }

    /// <summary>
    /// Returns a new transaction only when the context has none, and null when a caller already
    /// opened one. Each public method therefore commits only a transaction it started and leaves an
    /// outer one to the caller. If an exception skips CommitAsync, disposing the uncommitted
    /// transaction rolls back every save made since it began.
    /// </summary>
    private async Task<IDbContextTransaction?> BeginOwnTransactionAsync(CancellationToken ct)
        => _db.Database.CurrentTransaction is null
            ? await _db.Database.BeginTransactionAsync(ct)
            : null;

    private async Task<PurchaseInvoiceResultDto> CreateInvoiceCoreAsync(CreatePurchaseInvoiceDto dto, CancellationToken ct = default)
    {
        ValidateNewInvoice(dto);

        // A missing date means the invoice is dated with the local clock at save time.
        var invoiceDate = dto.InvoiceDate ?? DateTime.Now;

        // The period check runs before the transaction opens, so a closed period throws before
        // anything is written.
        await _db.EnsurePeriodOpenAsync(invoiceDate, ct);

        await using var tx = await BeginOwnTransactionAsync(ct);
        var invoice = await CreateCoreAsync(dto, invoiceDate, ct);
        if (tx is not null)
            await tx.CommitAsync(ct);

        // The invoice is reloaded through GetByIdAsync so the result carries supplier, product,
        // unit and batch names. The null-forgiving operator relies on the row that was just
        // committed being found.
        return (await GetByIdAsync(invoice.Id, ct))!;
    }

    public async Task<PurchaseInvoiceResultDto> CreateInvoiceAsync(CreatePurchaseInvoiceDto dto, CancellationToken ct = default)
    {
        // Check runs before the create and Record only after it returns, so a create that throws
        // is never recorded.
        DemoMode.Check("PurchaseInvoices", 1);
        var result = await CreateInvoiceCoreAsync(dto, ct);
        DemoMode.Record("PurchaseInvoices", 1);
        return result;
    }

    /// <summary>
    /// Validates the lines and charges of a new or replacement invoice before anything is saved.
    /// </summary>
    private static void ValidateNewInvoice(CreatePurchaseInvoiceDto dto)
    {
        // An empty invoice is rejected outright rather than saved with zero totals.
        if (dto.Lines.Count == 0)
            throw new InvalidOperationException("Cannot save a purchase with no line items.");

        // A zero or negative quantity, or a negative unit cost, rejects the whole invoice. A zero
        // cost is allowed, and discount and tax percentages are not range-checked here.
        var invalidLines = dto.Lines.Where(l => l.Qty <= 0 || l.UnitCost < 0).ToList();
        if (invalidLines.Count > 0)
            throw new InvalidOperationException(
                $"{invalidLines.Count} line(s) have an invalid quantity or cost — quantity must be greater than zero, and cost cannot be negative.");

        if (dto.OtherCharges < 0)
            throw new InvalidOperationException("Other charges cannot be negative — that would silently reduce what's owed to the supplier below the actual goods total.");
    }

    private async Task<PurchaseInvoice> CreateCoreAsync(CreatePurchaseInvoiceDto dto, DateTime invoiceDate, CancellationToken ct)
    {
        // When an enabled numbering format exists, the next number is taken from the numbering
        // service and consumed. Otherwise the month-based count in GenerateNextInvoiceNoAsync is
        // used.
        var numberingFormat = await _numberingService.GetFormatAsync("PurchaseInvoice", ct);
        var invoiceNo = numberingFormat?.IsEnabled == true
            ? await _numberingService.GenerateAndConsumeNextNumberAsync("PurchaseInvoice", ct)
            : await GenerateNextInvoiceNoAsync(ct);
        var invoice = new PurchaseInvoice
        {
            InvoiceNo = invoiceNo,
            InvoiceDate = invoiceDate,
            SupplierId = dto.SupplierId,
            WarehouseId = dto.WarehouseId,
            ReferenceNo = dto.ReferenceNo,
            OtherCharges = dto.OtherCharges,
            Notes = dto.Notes,
            TerminalId = dto.TerminalId,
            PaymentMode = dto.PaymentMode,
            IsB2B = dto.IsB2B,
            MoneyAccountId = dto.MoneyAccountId,
            PurchaseOrderId = dto.PurchaseOrderId
        };

        decimal subTotal = 0, taxAmount = 0;
        foreach (var line in dto.Lines)
        {
            // Worked example: qty 10 at cost 5 with 10% discount and 5% tax gives gross 50,
            // discount 5, taxable 45 and tax 2.25. The subtotal accumulates the post-discount,
            // pre-tax amount.
            var gross = line.Qty * line.UnitCost;
            var discount = gross * (line.DiscountPct / 100m);
            var taxable = gross - discount;
            var tax = taxable * (line.TaxPct / 100m);

            subTotal += taxable;
            taxAmount += tax;

            invoice.Lines.Add(new PurchaseInvoiceLine
            {
                ProductId = line.ProductId,
                UnitId = line.UnitId,
                Qty = line.Qty,
                UnitCost = line.UnitCost,
                DiscountPct = line.DiscountPct,
                TaxPct = line.TaxPct
            });
        }

        invoice.SubTotal = subTotal;
        invoice.TaxAmount = taxAmount;
        // Continuing the example with other charges of 3 gives a total of 45 + 2.25 + 3 = 50.25.
        invoice.TotalAmount = subTotal + taxAmount + dto.OtherCharges;

        if (invoice.PaymentMode == PaymentMode.Split)
        {
            // Each split part is stored with its entered amount, and a money account is kept only
            // for non-cash parts. PaidAmount comes from SplitPayment.Resolve against the total,
            // not from summing the parts here.
            var parts = SalesService.ToPaymentParts(dto.PaymentParts);
            var resolved = SplitPayment.Resolve(invoice.TotalAmount, parts);
            foreach (var p in parts)
                invoice.Payments.Add(new PurchaseInvoicePayment
                {
                    Mode = p.Mode,
                    Amount = p.Amount,
                    Reference = p.Reference,
                    MoneyAccountId = p.Mode != PaymentMode.Cash ? p.MoneyAccountId : null,
                });
            invoice.PaidAmount = resolved.Paid;
        }
        else
        {
            // Cap paid amount to total
            invoice.PaidAmount = Math.Min(dto.PaidAmount, invoice.TotalAmount);
        }
        // With a total of 50.25, paid 20 gives Partial and paid 0 gives Unpaid. An invoice whose
        // total and paid amount are both zero counts as Paid, because 0 >= 0.
        invoice.Status = invoice.PaidAmount >= invoice.TotalAmount ? PurchaseInvoiceStatus.Paid
                       : invoice.PaidAmount > 0 ? PurchaseInvoiceStatus.Partial
                       : PurchaseInvoiceStatus.Unpaid;

        _db.PurchaseInvoices.Add(invoice);
        // The invoice is saved first so its Id exists as the reference for stock movements. The
        // loop after it pairs each saved line with its input line by position with Zip, which
        // holds because the lines were added in dto.Lines order.
        await _db.SaveChangesAsync(ct);

        // Update stock and batches
        foreach (var (line, inputLine) in invoice.Lines.Zip(dto.Lines))
        {
            // Apply supplier discount to unit cost for stock valuation
            var netUnitCost = line.UnitCost * (1 - line.DiscountPct / 100m);

            // Update valuation before adding stock movement
            await _stockService.UpdateWeightedAverageCostAsync(
                line.ProductId, dto.WarehouseId, line.Qty, line.UnitId, netUnitCost, ct);

            // The batch id stays null unless a batch number is given and the product tracks
            // batches. In that case the movement below is recorded without a batch.
            int? productBatchId = null;
            if (!string.IsNullOrWhiteSpace(inputLine.BatchNo))
            {
                // The product is read untracked only for its TracksBatches flag, and a product
                // that is not found is treated as not tracking batches.
                var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == line.ProductId, ct);
                if (product?.TracksBatches == true)
                {
                    // Batches are matched by product and batch number together, so the same batch
                    // number on another product is a separate batch.
                    var batch = await _db.ProductBatches.FirstOrDefaultAsync(b => b.ProductId == line.ProductId && b.BatchNo == inputLine.BatchNo, ct);
                    if (batch is not null)
                    {
                        // Fill in any details the existing batch record is still missing.
                        // Never overwrite an existing value.
                        productBatchId = batch.Id;
                        if (!batch.ExpiryDate.HasValue)
                            batch.ExpiryDate = inputLine.ExpiryDate;
                        if (batch.Gtin is null)
                            batch.Gtin = inputLine.Gtin;
                        if (batch.SerialNumber is null)
                            batch.SerialNumber = inputLine.SerialNumber;
                    }
                    else
                    {
                        // A new batch records the undiscounted UnitCost as its cost at receipt,
                        // not the discounted cost used for valuation above.
                        var newBatch = new ProductBatch
                        {
                            ProductId = line.ProductId,
                            BatchNo = inputLine.BatchNo,
                            ExpiryDate = inputLine.ExpiryDate,
                            CostPriceAtReceipt = line.UnitCost,
                            Gtin = inputLine.Gtin,
                            SerialNumber = inputLine.SerialNumber,
                        };
                        _db.ProductBatches.Add(newBatch);
                        // This save runs immediately so the batch gets its generated Id. It also
                        // means a later line in the same invoice with the same batch number finds
                        // this row instead of creating a second one.
                        await _db.SaveChangesAsync(ct);
                        productBatchId = newBatch.Id;
                    }
                    // The link to the batch is written to the tracked invoice line and persisted
                    // by the save after the loop.
                    line.ProductBatchId = productBatchId;
                }
            }

            // Stock movement uses the original UnitCost (before discount)
            await _stockService.RecordMovementAsync(
                line.ProductId, productBatchId, dto.WarehouseId,
                line.Qty, line.UnitId, line.UnitCost,
                StockReferenceType.PurchaseInvoice, invoice.Id, invoice.InvoiceDate, ct);
        }
        // Flushes the batch links and any batch details filled in during the loop.
        await _db.SaveChangesAsync(ct);

        // The voucher is built from the totals already stored on the invoice, so it reflects the
        // amounts computed above.
        await PostPurchaseJournalEntryAsync(invoice, ct);

        // Only product and quantity are passed on, and direction +1 adds them to the order's
        // received quantities.
        if (dto.PurchaseOrderId is { } linkedPoId)
            await MarkPurchaseOrderReceivedAsync(linkedPoId, dto.Lines.Select(l => (l.ProductId, l.Qty)), direction: +1, ct);

        return invoice;
    }

    /// <summary>
    /// <paramref name="direction"/> is <c>+1</c> when a purchase invoice's stock is being
    /// added to the linked PO's received quantities (save), or <c>-1</c> when it's
    /// being backed out again (void/replace).
    /// Updates the PO lines' <see cref="PurchaseOrderLine.QtyReceived"/> and recalculates
    /// <see cref="PurchaseOrder.Status"/> (fully received, partially received or open).
    /// A <see cref="PurchaseOrderStatus.Closed"/> PO is left unchanged.
    /// </summary>
    private async Task MarkPurchaseOrderReceivedAsync(int purchaseOrderId, IEnumerable<(int ProductId, decimal Qty)> invoiceLines, int direction, CancellationToken ct)
    {
        // An unknown order id returns silently, so the invoice still saves.
        var po = await _db.PurchaseOrders.Include(o => o.Lines).FirstOrDefaultAsync(o => o.Id == purchaseOrderId, ct);
        if (po is null)
            return;
        if (po.Status == PurchaseOrderStatus.Closed)
            return;

        // Received quantities are clamped at zero on reversal. For example, received 4 minus a
        // voided 6 gives 0, not -2. Quantities are added as stored, with no unit conversion.
        foreach (var (productId, qty) in invoiceLines)
        {
            // Only the first order line for a product is updated, and invoice products that are
            // not on the order are ignored.
            var match = po.Lines.FirstOrDefault(l => l.ProductId == productId);
            if (match is not null)
                match.QtyReceived = Math.Max(0, match.QtyReceived + (direction * qty));
        }

        // With ordered 10 and 5 and received 10 and 0, the order is PartiallyReceived; with all
        // received at zero it is Open. An order with no lines counts as FullyReceived, because All
        // is true on an empty list.
        po.Status = po.Lines.All(l => l.QtyReceived >= l.QtyOrdered)
            ? PurchaseOrderStatus.FullyReceived
            : po.Lines.Any(l => l.QtyReceived > 0)
                ? PurchaseOrderStatus.PartiallyReceived
                : PurchaseOrderStatus.Open;

        await _db.SaveChangesAsync(ct);
    }

    private async Task PostPurchaseJournalEntryAsync(PurchaseInvoice invoice, CancellationToken ct)
    {
        var inventoryAccount = await _db.GetSystemAccountAsync("1200", ct);
        var cashAccount = await _db.GetSystemAccountAsync("1000", ct);
        await _db.GetSystemAccountAsync("1010", ct);
        var payableAccount = await _db.GetSystemAccountAsync("2000", ct);

        // Input VAT is clamped to between 0 and the total, so the inventory debit (the total less
        // VAT, which includes other charges) never goes negative. For example, a total of 50.25
        // with tax of 2.25 debits inventory 48 and input VAT 2.25.
        var inputVat = Math.Clamp(invoice.TaxAmount, 0, invoice.TotalAmount);
        var lines = new List<JournalEntryLine>
        {
            new()
            {
                AccountId = inventoryAccount.Id,
                DebitAmount = invoice.TotalAmount - inputVat,
                CreditAmount = 0
            }
        };
        // The VAT account is looked up only when there is VAT to post.
        if (inputVat > 0)
        {
            var vatInputAccount = await _db.GetSystemAccountAsync("1310", ct);
            lines.Add(new()
            {
                AccountId = vatInputAccount.Id,
                DebitAmount = inputVat,
                CreditAmount = 0,
            });
        }

        // In the split path, each part's stored amount is credited rather than the invoice's
        // PaidAmount.
        if (invoice.PaymentMode == PaymentMode.Split && invoice.Payments.Count > 0)
        {
            var cashPart = invoice.Payments.Where(p => p.Mode == PaymentMode.Cash).Sum(p => p.Amount);
            if (cashPart > 0)
                lines.Add(new() { AccountId = cashAccount.Id, DebitAmount = 0, CreditAmount = cashPart });

            // Non-cash split parts are aggregated per money account so each
            // account gets a single credit line.
            var fromBankByAccount = new Dictionary<int, decimal>();
            foreach (var part in invoice.Payments.Where(p => p.Mode != PaymentMode.Cash))
            {
                // Each non-cash part's mode and chosen money account are resolved to a ledger
                // account.
                var account = await _db.ResolveMoneyAccountAsync(part.Mode, part.MoneyAccountId, legacyBank: true, ct);
                // For example, two card parts of 10 and 15 on the same resolved account produce
                // one credit of 25.
                fromBankByAccount[account.Id] = fromBankByAccount.GetValueOrDefault(account.Id) + part.Amount;
            }
            foreach (var (accountId, amount) in fromBankByAccount.Where(b => b.Value > 0))
                lines.Add(new() { AccountId = accountId, DebitAmount = 0, CreditAmount = amount });
        }
        else if (invoice.PaidAmount > 0)
        {
            // Outside a split, the whole paid amount is credited to the cash account for cash
            // payments, or to the resolved money account for other modes.
            var creditAccount = invoice.PaymentMode == PaymentMode.Cash
                ? cashAccount
                : await _db.ResolveMoneyAccountAsync(invoice.PaymentMode, invoice.MoneyAccountId, legacyBank: true, ct);
            lines.Add(new()
            {
                AccountId = creditAccount.Id,
                DebitAmount = 0,
                CreditAmount = invoice.PaidAmount
            });
        }

        // The unpaid remainder goes to payables. With a total of 50.25 and 20 paid, payables are
        // credited 30.25, and the credits of 20 + 30.25 match the debits of 48 + 2.25.
        var unpaid = invoice.TotalAmount - invoice.PaidAmount;
        if (unpaid > 0)
        {
            lines.Add(new()
            {
                AccountId = payableAccount.Id,
                DebitAmount = 0,
                CreditAmount = unpaid
            });
        }

        // VoidCoreAsync finds this voucher by its ReferenceNo and skips numbers starting with
        // "JV-VOID-", so these formats must stay in line with that lookup.
        var voucher = new JournalEntry
        {
            VoucherNo = $"JV-{invoice.InvoiceNo}",
            VoucherType = VoucherType.Journal,
            EntryDate = invoice.InvoiceDate,
            Description = $"Purchase Invoice {invoice.InvoiceNo}",
            ReferenceNo = invoice.InvoiceNo,
            Lines = lines
        };

        _db.JournalEntries.Add(voucher);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<PurchaseInvoiceResultDto?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        // The invoice is loaded untracked with supplier, lines, line products, units, batches and
        // payments in one query for read-only projection.
        var invoice = await _db.PurchaseInvoices
            .AsNoTracking()
            .Include(i => i.Supplier)
            .Include(i => i.Lines).ThenInclude(l => l.Product)
            .Include(i => i.Lines).ThenInclude(l => l.Unit)
            .Include(i => i.Lines).ThenInclude(l => l.ProductBatch)
            .Include(i => i.Payments)
            .FirstOrDefaultAsync(i => i.Id == id, ct);
        // An unknown id yields null. The create and replace paths use the null-forgiving operator
        // on this result.
        if (invoice is null) return null;

        // VoidedByUserId has no navigation property — resolve it to a readable name separately.
        string? voidedByName = null;
        if (invoice.VoidedByUserId.HasValue)
        {
            var voider = await _db.Users.AsNoTracking()
                .FirstOrDefaultAsync(u => u.Id == invoice.VoidedByUserId.Value, ct);
            voidedByName = voider?.FullName;
        }

        // The balance is computed as total minus paid. Each line total applies the discount and
        // then the tax; for example, 10 × 5 × 0.9 × 1.05 = 47.25. Lines and payments are ordered
        // by Id so they come back in entry order, and a list with no payments is returned as null
        // rather than as an empty list.
        return new PurchaseInvoiceResultDto(
            invoice.Id,
            invoice.InvoiceNo,
            invoice.InvoiceDate,
            invoice.SupplierId,
            invoice.Supplier?.Name ?? string.Empty,
            invoice.SubTotal,
            invoice.TaxAmount,
            invoice.OtherCharges,
            invoice.TotalAmount,
            invoice.PaidAmount,
            invoice.TotalAmount - invoice.PaidAmount,
            invoice.Status.ToString(),
            invoice.Lines.OrderBy(l => l.Id).Select(l => new PurchaseInvoiceLineResultDto(
                l.ProductId,
                l.Product?.Name ?? string.Empty,
                l.Unit?.Abbreviation ?? string.Empty,
                l.Qty,
                l.UnitCost,
                l.DiscountPct,
                l.TaxPct,
                l.Qty * l.UnitCost * (1 - l.DiscountPct / 100m) * (1 + l.TaxPct / 100m),
                l.UnitId,
                l.ProductBatch?.BatchNo,
                l.ProductBatch?.ExpiryDate,
                l.ProductBatch?.Gtin,
                l.ProductBatch?.SerialNumber)).ToList(),
            invoice.VoidReason,
            voidedByName,
            invoice.VoidedAt,
            invoice.PaymentMode.ToString(),
            invoice.WarehouseId,
            invoice.ReferenceNo,
            invoice.Notes,
            invoice.PurchaseOrderId,
            invoice.Payments.Count == 0
                ? null
                : invoice.Payments.OrderBy(p => p.Id)
                    .Select(p => new PaymentPartDto(p.Mode.ToString(), p.Amount, p.Reference, p.MoneyAccountId))
                    .ToList(),
            invoice.IsB2B,
            invoice.MoneyAccountId
        );
    }

    public async Task<IReadOnlyList<PurchaseInvoiceListItemDto>> GetRecentAsync(int count, CancellationToken ct = default)
    {
        // Lists the newest invoices by invoice date, whatever their status, including voided ones.
        var recent = await _db.PurchaseInvoices
            .AsNoTracking()
            .Include(i => i.Supplier)
            .OrderByDescending(i => i.InvoiceDate)
            .Take(count)
            .Select(i => new PurchaseInvoiceListItemDto(
                i.Id,
                i.InvoiceNo,
                i.InvoiceDate,
                i.Supplier != null ? i.Supplier.Name : string.Empty,
                i.TotalAmount,
                i.PaidAmount,
                i.TotalAmount - i.PaidAmount,
                i.Status.ToString()))
            .ToListAsync(ct);

        return recent;
    }

    public async Task<string> GenerateNextInvoiceNoAsync(CancellationToken ct = default)
    {
        var now = DateTime.Now;
        // The prefix is "PI-", then the two-digit year and month from the local clock, then a
        // hyphen.
        var prefix = $"PI-{now:yyMM}-";

        // Any invoice whose number starts with this month's prefix is counted.
        var countInMonth = await _db.PurchaseInvoices
            .CountAsync(p => p.InvoiceNo.StartsWith(prefix), ct);
        var runningNo = countInMonth + 1;

        // D4 pads the running number to at least four digits, so the thirteenth invoice of the
        // month ends in 0013; past 9999 it grows to five digits.
        return $"{prefix}{runningNo:D4}";
    }

    public async Task<string> PreviewNextInvoiceNoAsync(CancellationToken ct = default)
    {
        // Makes the same choice as CreateCoreAsync, but only previews the number without consuming
        // it. A blank preview falls back to the month-based number.
        var format = await _numberingService.GetFormatAsync("PurchaseInvoice", ct);
        if (format?.IsEnabled == true)
        {
            var preview = await _numberingService.PreviewNextNumberAsync("PurchaseInvoice", ct);
            if (!string.IsNullOrWhiteSpace(preview))
                return preview;
        }
        return await GenerateNextInvoiceNoAsync(ct);
    }

    public async Task<IReadOnlyList<PurchaseHistoryItemDto>> SearchHistoryAsync(DateTime fromDate, DateTime toDate, string? searchText, CancellationToken ct = default)
    {
        // The date range filter is applied first, then the free-text match is narrowed onto that
        // query.
        var query = PurchaseInvoiceSearch.InDateRange(_db.PurchaseInvoices.AsNoTracking(), fromDate, toDate);
        query = PurchaseInvoiceSearch.Matching(_db, query, searchText);

        // Results are newest first, with Id as the tie-break, and capped at 500 rows.
        var rows = await query
            .OrderByDescending(i => i.InvoiceDate)
            .ThenByDescending(i => i.Id)
            .Take(500)
            .Select(i => new
            {
                Id = i.Id,
                InvoiceNo = i.InvoiceNo,
                InvoiceDate = i.InvoiceDate,
                SupplierName = i.Supplier != null ? i.Supplier.Name : string.Empty,
                ReferenceNo = i.ReferenceNo,
                ItemCount = i.Lines.Count,
                TotalAmount = i.TotalAmount,
                PaidAmount = i.PaidAmount,
                PaymentMode = i.PaymentMode,
                Status = i.Status,
            })
            .ToListAsync(ct);

        // With no rows, the return and period lookups are skipped.
        if (rows.Count == 0)
            return Array.Empty<PurchaseHistoryItemDto>();

        var ids = rows.Select(r => r.Id).ToList();
        // One query fetches the invoice ids that have returns among the listed rows; several
        // returns on one invoice collapse into the set.
        var withReturns = await _db.PurchaseReturns
            .AsNoTracking()
            .Where(r => ids.Contains(r.PurchaseInvoiceId))
            .Select(r => r.PurchaseInvoiceId)
            .ToListAsync(ct);
        var withReturnsSet = withReturns.ToHashSet();

        // Precompute which year/month periods are closed rather than hitting the
        // period table once per listed invoice.
        var closedPeriodsList = await _db.AccountingPeriods
            .AsNoTracking()
            .Where(p => p.IsClosed)
            .Select(p => new { p.Year, p.Month })
            .ToListAsync(ct);
        // Closed periods are held as (year, month) pairs and matched against each invoice date's
        // year and month.
        var closedPeriods = closedPeriodsList.Select(p => (p.Year, p.Month)).ToHashSet();

        // Each row carries the reason it can't be modified, computed by the same rule that
        // ReplaceInvoiceAsync enforces.
        return rows.Select(r => new PurchaseHistoryItemDto(
            r.Id,
            r.InvoiceNo,
            r.InvoiceDate,
            r.SupplierName,
            r.ReferenceNo,
            r.ItemCount,
            r.TotalAmount,
            r.PaidAmount,
            r.PaymentMode.ToString(),
            r.Status.ToString(),
            ModifyBlockReason(r.Status, withReturnsSet.Contains(r.Id), closedPeriods.Contains((r.InvoiceDate.Year, r.InvoiceDate.Month)), r.InvoiceDate)
        )).ToList();
    }

    /// <summary>Why a listed invoice can't be voided/modified right now, or <c>null</c> if it can.</summary>
    private static string? ModifyBlockReason(PurchaseInvoiceStatus status, bool hasReturns, bool periodClosed, DateTime invoiceDate)
    {
        // The checks run in this order and only the first reason is returned, so a voided invoice
        // with returns reports only that it is cancelled.
        if (status == PurchaseInvoiceStatus.Voided)
            return "This purchase is already cancelled.";
        if (hasReturns)
            return "This purchase has a return recorded against it - it can't be modified. Use Purchase Return for further corrections.";
        if (periodClosed)
            return $"{invoiceDate:MMMM yyyy} is closed for accounting entries - this purchase can't be modified.";
        return null;
    }

    /// <summary>
    /// Voids (cancels) an existing purchase invoice: reverses its stock with negative
    /// <see cref="StockMovement"/>s, backs out the weighted-average cost it applied
    /// (<see cref="ReverseWeightedAverageCostAsync"/>), updates a linked purchase order and
    /// posts a reversing journal entry dated today. The invoice itself is kept as history.
    /// Voiding is blocked once any purchase return has been recorded against the invoice,
    /// and today's accounting period must be open.
    /// </summary>
    public async Task<PurchaseInvoiceResultDto> VoidInvoiceAsync(int invoiceId, int voidedByUserId, string reason, CancellationToken ct = default)
    {
        // A blank reason is rejected before any database work.
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("A reason is required to void a purchase invoice — this becomes part of the permanent audit trail.");

        // The invoice is loaded tracked with its lines, because VoidCoreAsync updates it.
        var invoice = await _db.PurchaseInvoices
            .Include(i => i.Lines)
            .FirstOrDefaultAsync(i => i.Id == invoiceId, ct)
            ?? throw new InvalidOperationException("Invoice not found.");

        if (invoice.Status == PurchaseInvoiceStatus.Voided)
            throw new InvalidOperationException("This invoice is already voided.");

        if (await _db.PurchaseReturns.AnyAsync(r => r.PurchaseInvoiceId == invoiceId, ct))
            throw new InvalidOperationException("This invoice has one or more returns recorded against it and can't be voided — " +
                "the return(s) already reversed part of it. Void isn't available once any return exists for a purchase.");

        // The reversing entries are dated now, so today's period must be open.
        await _db.EnsurePeriodOpenAsync(DateTime.Now, ct);

        await using var tx = await BeginOwnTransactionAsync(ct);
        await VoidCoreAsync(invoice, voidedByUserId, reason, ct);
        if (tx is not null)
            await tx.CommitAsync(ct);

        return await GetByIdAsync(invoiceId, ct)
            ?? throw new InvalidOperationException("Void succeeded but the invoice could not be reloaded.");
    }

    private async Task VoidCoreAsync(PurchaseInvoice invoice, int voidedByUserId, string reason, CancellationToken ct)
    {
        // One timestamp is shared by the movements, the reversing voucher and VoidedAt.
        var voidedAt = DateTime.Now;

        foreach (var line in invoice.Lines)
        {
            var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == line.ProductId, ct);
            // Service products get neither a cost reversal nor a negative stock movement.
            if (product?.IsService == true)
                continue;

            // This must run before RecordMovementAsync below, since it reads current stock that
            // still includes this line.
            await ReverseWeightedAverageCostAsync(line, invoice.WarehouseId, ct);

            // The negative movement uses the same batch and undiscounted UnitCost that the create
            // recorded.
            await _stockService.RecordMovementAsync(
                line.ProductId, line.ProductBatchId, invoice.WarehouseId,
                -line.Qty, line.UnitId, line.UnitCost,
                StockReferenceType.PurchaseInvoiceVoid, invoice.Id, voidedAt, ct);
        }

        // Direction -1 takes the voided quantities back off the order's received quantities.
        if (invoice.PurchaseOrderId is { } linkedPoId)
            await MarkPurchaseOrderReceivedAsync(linkedPoId, invoice.Lines.Select(l => (l.ProductId, l.Qty)), direction: -1, ct);

        // The original voucher is found by invoice number, Journal type and a number that does not
        // start with the void prefix. If none is found, no reversing entry is posted but the
        // invoice is still voided.
        var originalVoucher = await _db.JournalEntries
            .Include(j => j.Lines)
            .FirstOrDefaultAsync(j => j.ReferenceNo == invoice.InvoiceNo
                && j.VoucherType == VoucherType.Journal
                && !j.VoucherNo.StartsWith("JV-VOID-"), ct);
        if (originalVoucher is not null)
        {
            // Each original line is mirrored with debit and credit swapped, so an inventory debit
            // of 48 becomes a credit of 48 on the same account.
            var reversingVoucher = new JournalEntry
            {
                VoucherNo = $"JV-VOID-{invoice.InvoiceNo}",
                VoucherType = VoucherType.Journal,
                EntryDate = voidedAt,
                Description = $"Void of Purchase Invoice {invoice.InvoiceNo} — {reason}",
                ReferenceNo = invoice.InvoiceNo,
                Lines = originalVoucher.Lines.Select(l => new JournalEntryLine
                {
                    AccountId = l.AccountId,
                    DebitAmount = l.CreditAmount,
                    CreditAmount = l.DebitAmount
                }).ToList()
            };
            _db.JournalEntries.Add(reversingVoucher);
        }

        // The invoice row is kept and only marked as voided, with the reason, user and time.
        invoice.Status = PurchaseInvoiceStatus.Voided;
        invoice.VoidReason = reason;
        invoice.VoidedByUserId = voidedByUserId;
        invoice.VoidedAt = voidedAt;

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Restores <see cref="Product.CostPrice"/> to what it was before this invoice's line was
    /// averaged in — the inverse of <see cref="StockService.UpdateWeightedAverageCostAsync"/>:
    /// <c>(onHand × currentCost − lineQty × lineCost) / (onHand − lineQty)</c>, using the
    /// on-hand quantity read before the void's own negative movement posts.
    /// Skipped if the product isn't found, nothing would remain on hand after removing the
    /// line's quantity, or the result would be negative.
    /// </summary>
    private async Task ReverseWeightedAverageCostAsync(PurchaseInvoiceLine line, int warehouseId, CancellationToken ct)
    {
        // The product is loaded tracked because its CostPrice is written back.
        var product = await _db.Products.FirstOrDefaultAsync(p => p.Id == line.ProductId, ct);
        if (product is null)
            return;

        var lineConversion = 1m;
        if (line.UnitId != product.BaseUnitId)
        {
            var lineUnit = await _db.Units.AsNoTracking().FirstOrDefaultAsync(u => u.Id == line.UnitId, ct);
            // A unit that is not found, or whose conversion rate is not positive, is treated as a
            // rate of 1.
            lineConversion = lineUnit is not null && lineUnit.ConversionRate > 0 ? lineUnit.ConversionRate : 1m;
        }
        // For example, 2 boxes of 12 at cost 60 with a 10% discount give qtyBase 24 and
        // costPerBase 54 / 12 = 4.5.
        var qtyBase = line.Qty * lineConversion;
        var costPerBase = (line.UnitCost * (1 - line.DiscountPct / 100m)) / lineConversion;

        // The returned stock is used as a quantity in base units alongside qtyBase.
        var oldQty = await _stockService.GetCurrentStockAsync(line.ProductId, warehouseId, ct);
        // With 124 on hand at cost 5, removedQty is 100 and the reversed cost is (620 − 108) / 100
        // = 5.12.
        var removedQty = oldQty - qtyBase;
        // When this line accounts for all or more than the stock on hand, CostPrice is left
        // unchanged.
        if (removedQty <= 0)
            return;

        var reversedCost = ((oldQty * product.CostPrice) - (qtyBase * costPerBase)) / removedQty;
        if (reversedCost < 0)
            return;

        // The result is rounded to six decimal places before saving.
        product.CostPrice = Math.Round(reversedCost, 6);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<PurchaseInvoiceResultDto> ReplaceInvoiceAsync(int originalInvoiceId, CreatePurchaseInvoiceDto replacement, int modifiedByUserId, string reason, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("A reason is required to modify a purchase invoice — it becomes part of the permanent audit trail.");

        // The replacement's lines and charges are validated before the original is even loaded.
        ValidateNewInvoice(replacement);

        var original = await _db.PurchaseInvoices
            .Include(i => i.Lines)
            .FirstOrDefaultAsync(i => i.Id == originalInvoiceId, ct)
            ?? throw new InvalidOperationException("Invoice not found.");

        // These are the same block rules shown in the history list. A month with no period row is
        // treated as open.
        var hasReturns = await _db.PurchaseReturns.AnyAsync(r => r.PurchaseInvoiceId == originalInvoiceId, ct);
        var closedPeriod = await _db.AccountingPeriods.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Year == original.InvoiceDate.Year && p.Month == original.InvoiceDate.Month, ct);
        var blockReason = ModifyBlockReason(original.Status, hasReturns, closedPeriod?.IsClosed ?? false, original.InvoiceDate);
        if (blockReason is not null)
            throw new InvalidOperationException(blockReason);

        // The corrected invoice keeps the original's date unless one is given. Both that
        // date's period and today's (the void posts today) must be open before any
        // void/create step runs.
        var invoiceDate = replacement.InvoiceDate ?? original.InvoiceDate;
        await _db.EnsurePeriodOpenAsync(invoiceDate, ct);
        await _db.EnsurePeriodOpenAsync(DateTime.Now, ct);

        // The trimmed reason is used in both the void reason and the final replacement note.
        var reasonText = reason.Trim();
        // A `with` copy of the record adjusts only Notes. For example, "late delivery" becomes
        // "late delivery (replaces <original number>)".
        var replacementWithNote = replacement with
        {
            Notes = string.IsNullOrWhiteSpace(replacement.Notes)
                ? $"Replaces {original.InvoiceNo}"
                : $"{replacement.Notes.Trim()} (replaces {original.InvoiceNo})"
        };

        // The void and the create share one transaction, so when this method owns it, a failing
        // create also rolls back the void.
        await using var tx = await BeginOwnTransactionAsync(ct);
        // The reversing voucher's description keeps this "Modified:" text. Only the invoice's
        // VoidReason is replaced below, once the new number is known.
        await VoidCoreAsync(original, modifiedByUserId, $"Modified: {reasonText}", ct);
        var newInvoice = await CreateCoreAsync(replacementWithNote, invoiceDate, ct);
        original.VoidReason = $"Modified - replaced by {newInvoice.InvoiceNo}: {reasonText}";
        // Persists the rewritten void reason that now names the new invoice.
        await _db.SaveChangesAsync(ct);
        if (tx is not null)
            await tx.CommitAsync(ct);

        // Returns the new invoice, not the voided original.
        return (await GetByIdAsync(newInvoice.Id, ct))!;
    }
}
