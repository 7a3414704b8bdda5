/*
 * Stores, edits and looks up sales quotations through the Entity Framework context, and works out
 * their totals from the submitted lines. Create and Update both run Validate, then Apply, which
 * copies the header fields, rebuilds the lines and derives the totals before one SaveChangesAsync.
 * Both then re-read the row through GetByIdAsync, so callers get customer and product names and
 * the invoice number filled in. Status controls the later calls: only Open quotations can be
 * edited, Converted ones cannot be cancelled, and MarkConvertedAsync records the invoice link.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Pricing;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Quotation (plain sales quote) service - a priceable document only: creating or editing one
/// NEVER touches stock (no GRNs, no SaveSaleFullAsync) and NEVER touches the daily cash float.
/// A quotation becomes a real sale only by going through the normal POS screen again with its data
/// prefilled - that is the conversion flow owned by ViewModels, not this service. The only link
/// between the two sides is SalesInvoiceId/SalesInvoiceNo stamped onto the quotation afterwards.
/// The quotation number uses the independent "Quotation" numbering series
/// (INumberingService.GenerateAndConsumeNextNumberAsync) with the QT-&lt;yy&gt;&lt;mm&gt;-NNNN shape matching
/// every other per-month document in this app.
/// </summary>
public class QuotationService : IQuotationService
{
    /// <summary>
    /// Series key passed to every numbering-service call here, so preview and create read the same
    /// series.
    /// </summary>
    private const string NumberingType = "Quotation";

    private readonly RetailPosDbContext _db;
    private readonly INumberingService _numbering;

    public QuotationService(RetailPosDbContext db, INumberingService numbering)
    {
        _db = db;
        _numbering = numbering;
    }

    /// <inheritdoc />
    public async Task<string> PreviewNextNoAsync(CancellationToken ct = default)
        => await _numbering.PreviewNextNumberAsync(NumberingType, ct) ?? await NextFallbackNoAsync(ct);

    /// <summary>
    /// Fallback for a brand-new database whose "Quotation" series was never seeded: derive the next
    /// number from whatever QT-&lt;yy&gt;&lt;mm&gt;-* rows already exist. IgnoreQueryFilters is used to keep
    /// numbers unique across the whole table.
    /// </summary>
    private async Task<string> NextFallbackNoAsync(CancellationToken ct)
    {
        var prefix = "QT-" + DateTime.Now.ToString("yyMM") + "-";
        var nos = await _db.Quotations.IgnoreQueryFilters()
            .Where(q => q.QuotationNo.StartsWith(prefix))
            .Select(q => q.QuotationNo)
            .ToListAsync(ct);
        // Takes the text after the prefix as the sequence. For example, existing QT-<yy><mm>-0007
        // and QT-<yy><mm>-0012 give 12, and the next number ends in 0013. A suffix that is not an
        // integer counts as 0, and a month with no rows yields 0001. D4 only pads, so a sequence
        // past 9999 prints five digits.
        var maxSeq = nos.Select(n => int.TryParse(n[prefix.Length..], out var s) ? s : 0).DefaultIfEmpty(0).Max();
        return prefix + (maxSeq + 1).ToString("D4");
    }

    /// <inheritdoc />
    public async Task<QuotationResultDto> CreateAsync(SaveQuotationDto dto, CancellationToken ct = default)
    {
        Validate(dto);
        // A missing format or a disabled one both lead to the month-scan fallback instead of
        // consuming a number from the series.
        var format = await _numbering.GetFormatAsync(NumberingType, ct);
        var q = new Quotation
        {
            QuotationNo = format is { IsEnabled: true }
                ? await _numbering.GenerateAndConsumeNextNumberAsync(NumberingType, ct)
                : await NextFallbackNoAsync(ct),
            QuotationDate = DateTime.Now
        };
        Apply(q, dto);
        _db.Quotations.Add(q);
        await _db.SaveChangesAsync(ct);
        // Re-reads the saved row so the result carries joined names. It cannot be null here
        // because the row was just inserted with this context.
        return (await GetByIdAsync(q.Id, ct))!;
    }

    /// <inheritdoc />
    public async Task<QuotationResultDto> UpdateAsync(int id, SaveQuotationDto dto, CancellationToken ct = default)
    {
        Validate(dto);
        // Lines are included so that the existing line rows are tracked and can be deleted below.
        var q = await _db.Quotations.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct)
                ?? throw new InvalidOperationException("That quotation no longer exists.");
        if (q.Status != QuotationStatus.Open)
            throw new InvalidOperationException("This quotation has already become a sale or was cancelled - save it as a new quotation instead.");
        // Removing the old rows and clearing the collection before Apply means the quotation ends
        // up with exactly the submitted lines. Without the clear, Apply would append to the old
        // ones.
        _db.QuotationLines.RemoveRange(q.Lines);
        q.Lines.Clear();
        Apply(q, dto);
        await _db.SaveChangesAsync(ct);
        return (await GetByIdAsync(q.Id, ct))!;
    }

    private static void Validate(SaveQuotationDto dto)
    {
        if (dto.Lines.Count == 0) throw new InvalidOperationException("Add at least one item to the quotation.");
        // Checks each line on its own. Percentages are allowed from 0 to 100 inclusive, and a zero
        // unit price passes.
        if (dto.Lines.Any(l => l.Qty <= 0 || l.UnitPrice < 0 || l.DiscountPct is < 0 or > 100 || l.TaxPct is < 0 or > 100))
            throw new InvalidOperationException("Every item needs a quantity above zero, a price that is not negative, and discount/tax between 0 and 100%.");
        // Only the sign of the header discount is checked here. Apply caps its size.
        if (dto.DiscountAmount < 0) throw new InvalidOperationException("The discount cannot be negative.");
    }

    private static void Apply(Quotation q, SaveQuotationDto dto)
    {
        q.CustomerId = dto.CustomerId;
        q.WarehouseId = dto.WarehouseId;
        q.ValidUntil = dto.ValidUntil?.Date;
        // Blank or whitespace-only notes are stored as null, and other notes are trimmed.
        q.Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim();
        q.PricesIncludeVat = dto.PricesIncludeVat;
        q.IsB2B = dto.IsB2B;

        // Line taxable and tax amounts are summed unrounded. Only the header totals below are
        // rounded, to two places.
        decimal taxable = 0, taxTotal = 0;
        foreach (var l in dto.Lines)
        {
            var calc = VatLineCalculator.Compute(l.Qty, l.UnitPrice, l.DiscountPct, l.TaxPct, dto.PricesIncludeVat);
            taxable += calc.TaxableAmount;
            taxTotal += calc.TaxAmount;
            q.Lines.Add(new QuotationLine
            {
                ProductId = l.ProductId,
                UnitId = l.UnitId,
                Qty = l.Qty,
                UnitPrice = l.UnitPrice,
                DiscountPct = l.DiscountPct,
                TaxPct = l.TaxPct,
                LineTotal = calc.LineTotal
            });
        }
        q.SubTotal = Math.Round(taxable, 2, MidpointRounding.AwayFromZero);
        q.TaxAmount = Math.Round(taxTotal, 2, MidpointRounding.AwayFromZero);
        // The discount cannot exceed the gross. For example, SubTotal 100.00 plus TaxAmount 15.00
        // with a requested discount of 200 stores 115.00, and NetTotal becomes 0.
        q.DiscountAmount = Math.Min(dto.DiscountAmount, q.SubTotal + q.TaxAmount);
        // The requested precision is clamped to 0 to 4 places. With 0, a net of 99.50 rounds away
        // from zero to 100.
        var decimals = Math.Clamp(dto.RoundingDecimals, 0, 4);
        q.NetTotal = Math.Round(q.SubTotal + q.TaxAmount - q.DiscountAmount, decimals, MidpointRounding.AwayFromZero);
    }

    /// <inheritdoc />
    public async Task<QuotationResultDto?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        // Read-only load with the customer and each line's product and unit, used for display
        // results.
        var q = await _db.Quotations.AsNoTracking()
            .Include(x => x.Customer)
            .Include(x => x.Lines).ThenInclude(l => l.Product)
            .Include(x => x.Lines).ThenInclude(l => l.Unit)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (q is null) return null;
        // The quotation holds only the invoice id, so the invoice number comes from a separate
        // query. It is null when there is no link or the invoice row is not found.
        var invoiceNo = q.SalesInvoiceId is { } invId
            ? await _db.SalesInvoices.AsNoTracking().Where(s => s.Id == invId).Select(s => s.InvoiceNo).FirstOrDefaultAsync(ct)
            : null;
        return new QuotationResultDto(
            q.Id, q.QuotationNo, q.QuotationDate, q.ValidUntil, q.CustomerId, q.Customer?.Name ?? "",
            q.WarehouseId, q.Notes, q.SubTotal, q.DiscountAmount, q.TaxAmount, q.NetTotal,
            q.PricesIncludeVat, q.IsB2B, q.Status.ToString(), q.SalesInvoiceId, invoiceNo,
            q.Lines.OrderBy(l => l.Id).Select(l => new QuotationLineResultDto(
                l.ProductId, l.Product?.Name ?? "", l.Product?.Barcode, l.UnitId, l.Unit?.Abbreviation ?? "",
                l.Qty, l.UnitPrice, l.DiscountPct, l.TaxPct, l.LineTotal)).ToList());
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<QuotationListItemDto>> SearchAsync(DateTime fromDate, DateTime toDate,
        string? text, CancellationToken ct = default)
    {
        // Making the end exclusive at midnight of the day after toDate includes the whole of that
        // day.
        var from = fromDate.Date; var to = toDate.Date.AddDays(1);
        // Load the candidate set for the date range (capped at 1000 rows), then do the final
        // word-by-word filtering in-memory.
        var quotations = await _db.Quotations.AsNoTracking()
            .Include(x => x.Customer)
            .Include(x => x.Lines).ThenInclude(l => l.Product)
            .Where(q => q.QuotationDate >= from && q.QuotationDate < to)
            .OrderByDescending(q => q.QuotationDate)
            .Take(1000)
            .ToListAsync(ct);

        // One small extra query for the converted-invoice numbers (a quotation only stores the
        // SalesInvoiceId FK) instead of making every quotation pull its whole linked invoice.
        var invoiceIds = quotations.Where(q => q.SalesInvoiceId.HasValue).Select(q => q.SalesInvoiceId!.Value).Distinct().ToList();
        var invoiceNos = invoiceIds.Count == 0
            ? new Dictionary<int, string>()
            : await _db.SalesInvoices.AsNoTracking()
                .Where(s => invoiceIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.InvoiceNo, ct);

        // Each word must appear in at least one field: number, customer name or phone, or any
        // line's product name or barcode. Empty or null text gives no words, so every loaded
        // quotation matches.
        var words = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return quotations
            .Where(q => words.All(w => (q.QuotationNo?.Contains(w, StringComparison.OrdinalIgnoreCase) ?? false)
                || (q.Customer?.Name?.Contains(w, StringComparison.OrdinalIgnoreCase) ?? false)
                || (q.Customer?.Phone?.Contains(w, StringComparison.OrdinalIgnoreCase) ?? false)
                || q.Lines.Any(l => (l.Product?.Name?.Contains(w, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (l.Product?.Barcode?.Contains(w, StringComparison.OrdinalIgnoreCase) ?? false))))
            .Select(q => new QuotationListItemDto(q.Id, q.QuotationNo, q.QuotationDate, q.ValidUntil,
                q.Customer?.Name ?? "", q.Lines.Count, q.NetTotal, q.Status.ToString(),
                q.SalesInvoiceId is { } sid ? invoiceNos.GetValueOrDefault(sid) : null))
            .ToList();
    }

    /// <inheritdoc />
    public async Task CancelAsync(int id, CancellationToken ct = default)
    {
        var q = await _db.Quotations.FirstOrDefaultAsync(x => x.Id == id, ct)
                ?? throw new InvalidOperationException("That quotation no longer exists.");
        // Open and already-cancelled quotations can both be cancelled. Only a converted one is
        // refused.
        if (q.Status == QuotationStatus.Converted)
            throw new InvalidOperationException("This quotation has already become a sale and cannot be cancelled.");
        q.Status = QuotationStatus.Cancelled;
        await _db.SaveChangesAsync(ct);
    }

    /// <inheritdoc />
    public async Task MarkConvertedAsync(int id, int salesInvoiceId, CancellationToken ct = default)
    {
        var q = await _db.Quotations.FirstOrDefaultAsync(x => x.Id == id, ct)
                ?? throw new InvalidOperationException("That quotation no longer exists.");
        // Sets the status and the invoice id without checking the current status. After this call,
        // UpdateAsync and CancelAsync both reject the quotation.
        q.Status = QuotationStatus.Converted;
        q.SalesInvoiceId = salesInvoiceId;
        await _db.SaveChangesAsync(ct);
    }
}
