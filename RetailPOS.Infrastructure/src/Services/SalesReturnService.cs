/*
 * Reverses completed sales. Two lookups load a completed invoice and report, for each line, how
 * much has already been returned and its per-unit VAT-inclusive price. A search lists candidate
 * invoices with their return totals. The return flow validates the requested lines, prices them
 * with the same TaxInvoiceAllocator split the lookup uses, and saves the SalesReturn to obtain its
 * Id. Stock movements and the journal entry reference that Id, all inside one database
 * transaction. After the commit, a credit note submission is attempted.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Pricing;
using RetailPOS.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Linq.Expressions;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Sales returns: the back-office way to reverse a completed sale.
///   - LookupByInvoiceNoAsync / LookupByBarcodeAsync fetch a completed invoice
///     with its lines, flagged with what's still returnable on each.
///   - CreateReturnAsync posts the return: creates the SalesReturn, puts the returned goods back
///     into stock (recording batch stock + stock-ledger movements), and posts the reversing
///     journal entry (DR Sales/VAT, CR Cash/Bank/A-R; DR Inventory, CR COGS) — all in one transaction.
/// </summary>
public class SalesReturnService : ISalesReturnService
{
    private readonly RetailPosDbContext _db;
    private readonly IStockService _stockService;
    private readonly INumberingService _numberingService;
    /// <summary>
    /// Used only after the return's transaction has committed, to submit the credit note for the
    /// new return.
    /// </summary>
    private readonly RetailPOS.Application.Services.IZatcaIntegrationService _zatcaService;

    public SalesReturnService(RetailPosDbContext db, IStockService stockService, INumberingService numberingService, RetailPOS.Application.Services.IZatcaIntegrationService zatcaService)
    {
        _db = db;
        _stockService = stockService;
        _numberingService = numberingService;
        _zatcaService = zatcaService;
    }

    public async Task<OriginalInvoiceLookupDto?> LookupByInvoiceNoAsync(string invoiceNo, CancellationToken ct = default)
    {
        // Matches only Completed invoices by exact invoice number, so drafts and voided sales
        // return null rather than a lookup.
        var inv = await _db.SalesInvoices.AsNoTracking()
            .Include(i => i.Customer)
            .Include(i => i.Lines).ThenInclude(l => l.Product)
            .Include(i => i.Lines).ThenInclude(l => l.Unit)
            .FirstOrDefaultAsync(i => i.InvoiceNo == invoiceNo && i.Status == SalesInvoiceStatus.Completed, ct);
        return inv is null ? null : await MapToLookupDtoAsync(inv, ct);
    }

    /// <summary>
    /// Finds the most recent completed invoice that has a line for the product with the given barcode.
    /// </summary>
    public async Task<OriginalInvoiceLookupDto?> LookupByBarcodeAsync(string barcode, CancellationToken ct = default)
    {
        // Filters on Completed and on any line whose product barcode equals the input, then takes
        // the newest by InvoiceDate.
        var inv = await _db.SalesInvoices.AsNoTracking()
            .Include(i => i.Customer)
            .Include(i => i.Lines).ThenInclude(l => l.Product)
            .Include(i => i.Lines).ThenInclude(l => l.Unit)
            .Where(i => i.Status == SalesInvoiceStatus.Completed
                && i.Lines.Any(l => l.Product.Barcode == barcode))
            .OrderByDescending(i => i.InvoiceDate)
            .FirstOrDefaultAsync(ct);
        return inv is null ? null : await MapToLookupDtoAsync(inv, ct);
    }

    private async Task<OriginalInvoiceLookupDto> MapToLookupDtoAsync(SalesInvoice invoice, CancellationToken ct)
    {
        var lineDtos = new List<OriginalInvoiceLineDto>();
        // A missing settings row falls back to false, because the nullable projection yields null
        // and the ?? turns it into false.
        var pricesIncludeVat = await _db.ZatcaSettings.AsNoTracking().Select(z => (bool?)z.PricesIncludeVat).FirstOrDefaultAsync(ct) ?? false;
        // Lines with Qty ≤ 0 are left out of the allocation. The result is read back by position
        // in this Id-ordered list, so the same ordered list feeds both the allocator and the
        // FindIndex below.
        var alloc = invoice.Lines.Where(l => l.Qty > 0).OrderBy(l => l.Id).ToList();
        var allocation = TaxInvoiceAllocator.Allocate(
            alloc.Select(l => new TaxInvoiceAllocator.SaleLine(l.Qty, l.UnitPrice, l.DiscountPct, l.TaxPct)).ToList(),
            invoice.DiscountAmount, pricesIncludeVat);

        foreach (var line in invoice.Lines)
        {
            // Sums ReturnQty over every earlier return of this line, so the caller can show the
            // remaining returnable quantity as Qty minus this value.
            var alreadyReturnedQty = await _db.SalesReturnLines
                .Where(rl => rl.SalesInvoiceLineId == line.Id)
                .SumAsync(rl => rl.ReturnQty, ct);
            // An index of -1 means the line was excluded from the allocation (Qty ≤ 0), and its
            // per-unit price is reported as 0. For example, an allocated Gross of 115.00 on a
            // qty-2 line gives 57.50 per unit.
            var idx = alloc.FindIndex(l => l.Id == line.Id);
            lineDtos.Add(new OriginalInvoiceLineDto(
                line.Id,
                line.ProductId,
                line.Product?.Name ?? string.Empty,
                line.Unit?.Abbreviation ?? string.Empty,
                line.Qty,
                alreadyReturnedQty,
                line.UnitPrice,
                line.TaxPct,
                idx >= 0 && line.Qty != 0 ? allocation.Lines[idx].Gross / line.Qty : 0m)); // per-unit VAT-inclusive
        }

        // A null Customer is shown as "Walk-In Customer", the same text the return result uses.
        return new OriginalInvoiceLookupDto(
            invoice.Id,
            invoice.InvoiceNo,
            invoice.InvoiceDate,
            invoice.CustomerId,
            invoice.Customer?.Name ?? "Walk-In Customer",
            invoice.NetTotal,
            invoice.PaymentMode.ToString(),
            lineDtos);
    }

    /// <summary>
    /// Completed invoices in the date range, newest first, capped at 500. Every word typed has to
    /// match somewhere: the invoice number, the customer's name, code, phone or VAT number, a
    /// product's name, code or barcode, or the notes. A number typed on its own also matches
    /// sales with that net total, and three or more letters of a payment mode match that mode.
    /// The line and return totals come in two more queries keyed by the same page of ids, so
    /// nothing runs per row.
    /// </summary>
    public async Task<IReadOnlyList<ReturnableInvoiceDto>> SearchInvoicesAsync(
        DateTime fromDate, DateTime toDate, string? searchText, CancellationToken ct = default)
    {
        // The upper bound is the day after toDate, used with <, so every time on the last day is
        // included.
        var from = fromDate.Date;
        var to = toDate.Date.AddDays(1);

        var q = _db.SalesInvoices.AsNoTracking()
            .Where(i => i.Status == SalesInvoiceStatus.Completed && i.InvoiceDate >= from && i.InvoiceDate < to);

        var terms = (searchText ?? string.Empty).Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // Each pass adds another Where, so the terms are ANDed. The locals are declared inside the
        // loop, so each filter captures its own term's values rather than the last one.
        for (var t = 0; t < terms.Length; t++)
        {
            var term = terms[t];
            // [ and % and _ are LIKE's own alphabet: escaped so the search
            // still reads as the characters the cashier typed.
            var pattern = "%" + term.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%";
            if (_db.Database.IsSqlite()) pattern = "%" + term + "%"; // SQLite's LIKE has no [] classes, so the escapes would match literally
            var isAmount = decimal.TryParse(term, System.Globalization.NumberStyles.Number,
                               System.Globalization.CultureInfo.InvariantCulture, out var n) && n > 0 && n < 10000000;
            // For "250", amountLow is 250 and amountHigh is 251, matching totals from 250 up to
            // but excluding 251. "0" and negatives fail n > 0, so they never act as amounts.
            var amountLow = isAmount ? n : 0m;
            var amountHigh = isAmount ? (term.Contains('.') ? n + 0.005m : Math.Floor(n) + 1) : 0m;
            // For "12.5", the range becomes 12.495 up to but excluding 12.505.
            if (isAmount && term.Contains('.')) amountLow = n - 0.005m; // cover rounding slack under a typed decimal
            // The cast to nullable lets FirstOrDefault return null when nothing matches. For
            // example, "ban" would match Bank, but "ba" is too short to match any mode.
            var mode = Enum.GetValues<PaymentMode>().Cast<PaymentMode?>().FirstOrDefault(m =>
                term.Length >= 3 && m.ToString()!.StartsWith(term, StringComparison.OrdinalIgnoreCase));
            var isMode = mode is not null;
            var modeValue = mode ?? default;
            q = q.Where(i => EF.Functions.Like(i.InvoiceNo, pattern)
                || (i.Customer != null && EF.Functions.Like(i.Customer.Name, pattern))
                || (i.Customer != null && EF.Functions.Like(i.Customer.Code, pattern))
                || (i.Customer != null && i.Customer.Phone != null && EF.Functions.Like(i.Customer.Phone, pattern))
                || (i.Customer != null && i.Customer.VatNumber != null && EF.Functions.Like(i.Customer.VatNumber, pattern))
                || i.Lines.Any(l => l.Product != null && (EF.Functions.Like(l.Product.Name, pattern)
                    || EF.Functions.Like(l.Product.Code, pattern)
                    || EF.Functions.Like(l.Product.Barcode, pattern)))
                || (i.Notes != null && EF.Functions.Like(i.Notes, pattern))
                || (isAmount && i.NetTotal >= amountLow && i.NetTotal < amountHigh)
                || (isMode && (int)i.PaymentMode == (int)modeValue));
        }

        // Newest first, with Id breaking ties among equal dates, and the list is cut at 500 before
        // the two follow-up queries run.
        var hits = await q.OrderByDescending(i => i.InvoiceDate).ThenByDescending(i => i.Id).Take(500)
            .Select(i => new
            {
                i.Id, i.InvoiceNo, i.InvoiceDate, i.NetTotal, i.PaymentMode,
                CustomerName = i.Customer != null ? i.Customer.Name : "Walk-in Customer",
                CustomerPhone = i.Customer != null ? i.Customer.Phone : null,
            })
            .ToListAsync(ct);

        // Returning early means the two follow-up queries never run with an empty id list.
        if (hits.Count == 0) return Array.Empty<ReturnableInvoiceDto>();
        var ids = hits.Select(i => i.Id).ToList();

        // One query for every line of the page, grouped in memory by invoice. A lookup returns an
        // empty sequence for an id with no lines.
        var linesByInvoice = (await _db.SalesInvoiceLines.AsNoTracking()
                .Where(l => ids.Contains(l.SalesInvoiceId))
                .Select(l => new { l.SalesInvoiceId, l.Id, l.Qty, Name = l.Product != null ? l.Product.Name : "" })
                .ToListAsync(ct))
            .ToLookup(l => l.SalesInvoiceId);

        // Return lines are tied to an invoice through their SalesReturn header, and grouped so
        // that each invoice's returned qty and amount can be summed.
        var alreadyReturned = (await _db.SalesReturnLines.AsNoTracking()
                .Where(rl => rl.SalesReturn != null && ids.Contains(rl.SalesReturn.OriginalSalesInvoiceId))
                .Select(rl => new { rl.SalesReturn!.OriginalSalesInvoiceId, rl.ReturnQty, rl.Amount })
                .ToListAsync(ct))
            .ToLookup(r => r.OriginalSalesInvoiceId);

        return hits.Select(i =>
        {
            var lines = linesByInvoice[i.Id].OrderBy(l => l.Id).ToList();
            var names = lines.Select(l => l.Name).Where(n => n.Length > 0).Distinct().ToList();
            // Five distinct names A to E give the preview "A, B, C +2 more". Blank product names
            // are dropped before counting.
            var preview = string.Join(", ", names.Take(3)) + (names.Count > 3 ? $" +{names.Count - 3} more" : "");
            var returns = alreadyReturned[i.Id].ToList();
            return new ReturnableInvoiceDto(i.Id, i.InvoiceNo, i.InvoiceDate, i.CustomerName, i.CustomerPhone,
                i.NetTotal, i.PaymentMode.ToString(), lines.Count, preview, lines.Sum(l => l.Qty),
                returns.Sum(r => r.ReturnQty), Math.Round(returns.Sum(r => r.Amount), 2));
        }).ToList();
    }

    public async Task<SalesReturnResultDto> CreateReturnAsync(
        CreateSalesReturnDto dto,
        int processedByUserId,
        CancellationToken ct = default)
    {
        const string flowKey = "SalesReturns";
        // Check runs before the core flow and Record only after it returns, so a return that
        // throws is never recorded under this key.
        RetailPOS.Domain.Branding.DemoMode.Check(flowKey, 1);
        var result = await CreateReturnCoreAsync(dto, processedByUserId, ct);
        RetailPOS.Domain.Branding.DemoMode.Record(flowKey, 1);
        return result;
    }

    private async Task<SalesReturnResultDto> CreateReturnCoreAsync(
        CreateSalesReturnDto dto,
        int processedByUserId,
        CancellationToken ct = default)
    {
        // Rejects an empty request before any database work or transaction starts.
        if (dto.Lines.Count == 0) throw new InvalidOperationException("Select at least one item to return.");

        // Loaded with tracking, without AsNoTracking, and with Product included so line names are
        // available for messages. An unknown id throws KeyNotFoundException.
        var invoice = await _db.SalesInvoices
            .Include(i => i.Customer)
            .Include(i => i.Lines).ThenInclude(l => l.Product)
            .FirstOrDefaultAsync(i => i.Id == dto.OriginalSalesInvoiceId, ct)
            ?? throw new KeyNotFoundException("Original invoice not found.");

        if (invoice.Status != SalesInvoiceStatus.Completed)
            throw new InvalidOperationException($"Only a completed sale can be returned - this one is {invoice.Status}.");

        // Dispensed fuel can't go back into stock, so any line for a tank product
        // is refused here; a billing error is handled by voiding the invoice instead.
        var fuelProductIds = await _db.Tanks.AsNoTracking().IgnoreQueryFilters()
            .Select(t => t.ProductId).Distinct().ToListAsync(ct);
        // Lines with a zero or negative quantity are ignored here, so a request can list a fuel
        // line as long as it returns none of it.
        if (dto.Lines.Where(l => l.ReturnQty > 0).Any(l =>
            invoice.Lines.Any(il => il.Id == l.SalesInvoiceLineId && fuelProductIds.Contains(il.ProductId))))
            throw new InvalidOperationException("Fuel can't be returned - it's already been dispensed. If this was a billing error, void the invoice instead.");

        // This single timestamp becomes ReturnDate, ApprovedAt and the journal EntryDate, and it
        // is also the value passed to EnsurePeriodOpenAsync.
        var now = DateTime.Now;
        await _db.EnsurePeriodOpenAsync(now, ct);

        // Opened before numbering so the generated number, the header, the stock movements and the
        // journal all commit together. If anything throws before CommitAsync, disposal rolls the
        // transaction back.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        // Configured numbering series when enabled; otherwise the built-in RTN-yyMM-#### pattern.
        var returnNo = (await _numberingService.GetFormatAsync("SalesReturn", ct))?.IsEnabled == true
            ? await _numberingService.GenerateAndConsumeNextNumberAsync("SalesReturn", ct)
            : await GenerateNextReturnNoAsync(ct);

        // Created already approved by the processing user. Enum.Parse throws if the RefundMode
        // text names no RefundMode value.
        var salesReturn = new SalesReturn
        {
            MoneyAccountId = dto.MoneyAccountId,
            ReturnNo = returnNo,
            ReturnDate = now,
            OriginalSalesInvoiceId = invoice.Id,
            CustomerId = invoice.CustomerId,
            RefundMode = Enum.Parse<RefundMode>(dto.RefundMode),
            Notes = dto.Notes,
            ApprovalStatus = ApprovalStatus.Approved,
            ApprovedByUserId = processedByUserId,
            ApprovedAt = now
        };

        decimal refundTotal = 0m;
        decimal refundVat = 0m;
        var resultLines = new List<SalesReturnLineResultDto>();

        // Each returned line hands back that line's share of the VAT + the invoice's
        // order discount — the allocator keeps the returns of a whole sale adding back
        // to exactly what the customer paid, cent for cent.
        var pricesIncludeVat = await _db.ZatcaSettings.AsNoTracking().Select(z => (bool?)z.PricesIncludeVat).FirstOrDefaultAsync(ct) ?? false;
        // Built exactly as in the lookup (same filter, order, discount and VAT setting), so the
        // per-unit price shown at lookup is the price refunded here.
        var allocLines = invoice.Lines.Where(l => l.Qty > 0).OrderBy(l => l.Id).ToList();
        var allocation = TaxInvoiceAllocator.Allocate(
            allocLines.Select(l => new TaxInvoiceAllocator.SaleLine(l.Qty, l.UnitPrice, l.DiscountPct, l.TaxPct)).ToList(),
            invoice.DiscountAmount, pricesIncludeVat);

        foreach (var lineInput in dto.Lines)
        {
            // A line id from another invoice fails the whole return, even when its requested
            // quantity is zero.
            var originalLine = invoice.Lines.FirstOrDefault(l => l.Id == lineInput.SalesInvoiceLineId)
                ?? throw new InvalidOperationException($"Line {lineInput.SalesInvoiceLineId} does not belong to this invoice.");

            var alreadyReturnedQty = await _db.SalesReturnLines
                .Where(rl => rl.SalesInvoiceLineId == originalLine.Id)
                .SumAsync(rl => rl.ReturnQty, ct);

            // Zero and negative quantities skip pricing and adding a line, but the line was still
            // checked for ownership above.
            if (lineInput.ReturnQty <= 0) continue;
            // With Qty 5 and 3 already returned, a request for 3 throws because 6 exceeds 5, while
            // a request for 2 passes.
            if (alreadyReturnedQty + lineInput.ReturnQty > originalLine.Qty)
                throw new InvalidOperationException(
                    $"Cannot return {lineInput.ReturnQty} of \"{originalLine.Product?.Name}\" — only {originalLine.Qty - alreadyReturnedQty} remaining returnable (already returned: {alreadyReturnedQty}).");

            // This line's share of the discount + VAT on the way back (gross
            // row amount / qty = that line's per-unit slice of the invoice).
            var idx = allocLines.FindIndex(l => l.Id == originalLine.Id);
            var def = idx >= 0 ? allocation.Lines[idx] : default;
            // With allocated Gross 115.00 on qty 2, returning 1 gives perUnitBalance 57.50 and
            // lineTotal 57.50.
            var perUnitBalance = idx >= 0 && originalLine.Qty != 0 ? def.Gross / originalLine.Qty
                                                                   : originalLine.LineTotal / originalLine.Qty;
            var perUnitVat = idx >= 0 && originalLine.Qty != 0 ? def.Vat / originalLine.Qty : 0m;
            var lineTotal = Math.Round(perUnitBalance * lineInput.ReturnQty, 2, MidpointRounding.AwayFromZero);
            // VAT is rounded per line before summing, so refundVat is the total of the rounded
            // line VATs rather than a rounded grand total.
            refundVat += Math.Round(perUnitVat * lineInput.ReturnQty, 2, MidpointRounding.AwayFromZero);
            refundTotal += lineTotal;

            // Amount stores the VAT-inclusive refund for the line. The search later sums this
            // value as the invoice's returned amount.
            salesReturn.Lines.Add(new SalesReturnLine
            {
                SalesInvoiceLineId = originalLine.Id,
                ReturnQty = lineInput.ReturnQty,
                Reason = lineInput.Reason,
                Amount = lineTotal
            });

            resultLines.Add(new SalesReturnLineResultDto(
                originalLine.Product?.Name ?? string.Empty,
                lineInput.ReturnQty,
                lineTotal,
                lineInput.Reason));
        }

        salesReturn.RefundAmount = refundTotal;
        _db.SalesReturns.Add(salesReturn);
        // Saving here assigns salesReturn.Id, which the stock movements and the credit note
        // submission use as their reference.
        await _db.SaveChangesAsync(ct);

        // Put the returned goods back into stock, accumulating their cost.
        decimal costOfReturnedGoods = 0m;
        foreach (var lineInput in dto.Lines.Where(l => l.ReturnQty > 0))
        {
            // First cannot miss, because the first loop already threw for any line not on this
            // invoice.
            var originalLine = invoice.Lines.First(l => l.Id == lineInput.SalesInvoiceLineId);
            var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == originalLine.ProductId, ct);
            var unitCost = product?.CostPrice ?? 0m;
            // Cost is per base unit, so the returned qty is converted from the sale unit.
            var factor = product is null ? 1m : await _stockService.GetUnitConversionRateAsync(originalLine.UnitId, product.BaseUnitId, ct);
            // For example, 2 units at factor 12 with base cost 1.50 add 36.00. Service products
            // add no cost and no stock movement.
            if (product?.IsService != true) costOfReturnedGoods += lineInput.ReturnQty * factor * unitCost;

            if (product?.IsService != true)
            {
                await _stockService.RecordMovementAsync(
                    productId: originalLine.ProductId,
                    productBatchId: originalLine.ProductBatchId,
                    warehouseId: invoice.WarehouseId,
                    quantityInTransactionUnit: lineInput.ReturnQty,
                    transactionUnitId: originalLine.UnitId,
                    unitCostAtTransaction: unitCost,
                    referenceType: StockReferenceType.SaleReturn,
                    referenceId: salesReturn.Id,
                    transactionDate: salesReturn.ReturnDate,
                    ct);
            }
        }

        // Posted inside the same transaction, so a failed journal also undoes the return header
        // and the stock movements.
        await PostReturnJournalEntryAsync(salesReturn, invoice, costOfReturnedGoods, refundVat, ct);
        await transaction.CommitAsync(ct);

        // Submission runs after the commit. Any exception it throws is discarded, so the committed
        // return stands and the result is still returned.
        try { await _zatcaService.SubmitCreditNoteAsync(salesReturn.Id, ct); } catch { }

        return new SalesReturnResultDto(
            salesReturn.Id,
            salesReturn.ReturnNo,
            salesReturn.ReturnDate,
            invoice.Customer?.Name ?? "Walk-In Customer",
            salesReturn.RefundAmount,
            salesReturn.RefundMode.ToString(),
            resultLines);
    }

    /// <summary>Reversing journal entry for a sales return.</summary>
    private async Task PostReturnJournalEntryAsync(SalesReturn salesReturn, SalesInvoice originalInvoice, decimal costOfReturnedGoods, decimal refundVat, CancellationToken ct)
    {
        // All six system accounts are fetched up front, whether or not this entry ends up using
        // them.
        var cashAccount = await _db.GetSystemAccountAsync("1000", ct);
        var receivableAccount = await _db.GetSystemAccountAsync("1100", ct);
        var inventoryAccount = await _db.GetSystemAccountAsync("1200", ct);
        var vatPayableAccount = await _db.GetSystemAccountAsync("2110", ct);
        var salesRevenueAccount = await _db.GetSystemAccountAsync("4000", ct);
        var cogsAccount = await _db.GetSystemAccountAsync("5000", ct);

        // CreditNote credits receivables. Bank credits the resolved money account only when
        // MoneyAccountId is set. Every other case, including Bank without an account, credits
        // cash.
        var refundCreditAccount = salesReturn.RefundMode switch
        {
            RefundMode.CreditNote => receivableAccount,
            RefundMode.Bank when salesReturn.MoneyAccountId.HasValue => await _db.ResolveMoneyAccountAsync(PaymentMode.Bank, salesReturn.MoneyAccountId, false, ct),
            _ => cashAccount
        };

        // Mirror image of the sale: revenue is reversed net of the levy, and the levy comes back
        // out of VAT payable (so the credit note and this book entry agree).
        var vatOnReturn = Math.Clamp(refundVat, 0m, salesReturn.RefundAmount);
        // The clamp keeps VAT between 0 and the refund. With RefundAmount 115 and VAT 15, revenue
        // is debited 100 and VAT payable 15, against a 115 credit to the refund account, so the
        // entry balances.
        var revenueValue = salesReturn.RefundAmount - vatOnReturn;
        var lines = new List<JournalEntryLine>
        {
            new() { AccountId = salesRevenueAccount.Id, DebitAmount = revenueValue, CreditAmount = 0m },
            new() { AccountId = refundCreditAccount.Id, DebitAmount = 0m, CreditAmount = salesReturn.RefundAmount }
        };
        // A zero-VAT return omits the VAT line entirely instead of posting a zero amount.
        if (vatOnReturn > 0m)
            lines.Add(new JournalEntryLine { AccountId = vatPayableAccount.Id, DebitAmount = vatOnReturn, CreditAmount = 0m });
        
        // Rounded here because the caller accumulated unrounded qty × factor × cost values.
        costOfReturnedGoods = Math.Round(costOfReturnedGoods, 2, MidpointRounding.AwayFromZero);

        // Goods at zero cost, such as services or products with no cost price, add no inventory or
        // COGS lines.
        if (costOfReturnedGoods > 0m)
        {
            lines.Add(new JournalEntryLine { AccountId = inventoryAccount.Id, DebitAmount = costOfReturnedGoods, CreditAmount = 0m });
            lines.Add(new JournalEntryLine { AccountId = cogsAccount.Id, DebitAmount = 0m, CreditAmount = costOfReturnedGoods });
        }

        // The voucher number is derived from the return number, so each return yields one
        // identifiable voucher.
        var journalEntry = new JournalEntry
        {
            VoucherNo = $"JV-{salesReturn.ReturnNo}",
            VoucherType = VoucherType.Journal,
            EntryDate = salesReturn.ReturnDate,
            Description = $"Sales Return {salesReturn.ReturnNo} against Invoice {originalInvoice.InvoiceNo}",
            ReferenceNo = salesReturn.ReturnNo,
            Lines = lines
        };

        _db.JournalEntries.Add(journalEntry);
        // This SaveChanges runs on the open transaction started by the caller, which commits
        // afterwards.
        await _db.SaveChangesAsync(ct);
    }

    public async Task<string> GenerateNextReturnNoAsync(CancellationToken ct = default)
    {
        var now = DateTime.Now;
        // The prefix changes each month, so numbering restarts with every new yyMM.
        var prefix = $"RTN-{now:yyMM}-";

        // The count covers existing returns whose number starts with this month's prefix. For
        // example, three such returns make the next number end in 0004.
        var countInPeriod = await _db.SalesReturns
            .CountAsync(r => r.ReturnNo.StartsWith(prefix), ct);

        var next = countInPeriod + 1;
        // D4 is only a minimum width, so the 10000th return of a month prints five digits.
        return $"{prefix}{next:D4}";
    }
}
