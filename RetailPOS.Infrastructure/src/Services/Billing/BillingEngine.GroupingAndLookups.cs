using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Billing;

internal sealed partial class BillingEngine
{
    /// <summary>An open invoice and what is still owed on it.</summary>
    private sealed record DueX(DateTime InvoiceDate, decimal Due);

    // ───────────────────────────────── grouping ─────────────────────────────────

    /// <summary>Group a flat list of detail rows by the definition's blueprint levels, recursively.
    /// Adds a label row per band and optional per-level subtotals, into its section.</summary>
    private void GroupRowsRecursive(
        BillingDefinition def,
        IEnumerable<Item> items,
        List<BillGroupBy> levels,
        int depth,
        string path,
        BillSectionDto section,
        List<(BillColumnDefDto col, BillColumnOutDto outMeta)> cols,
        ref int rowNo,
        Formats fmt,
        Words w)
    {
        // Once every level is used up, the detail rows are written in the definition's sort order.
        // rowNo keeps counting across all bands, so numbering runs on through the whole section.
        if (depth == levels.Count)
        {
            foreach (var it in Sort(items, def))
                section.Rows.Add(Detail(cols, it, ++rowNo, fmt));
            return;
        }

        var band = levels[depth];
        var bySet = items
            .GroupBy(i => GroupOf(band, i, fmt, w))
            .OrderBy(g => g.Key.Item1, Comparer<IComparable>.Default)
            .ToList();

        var first = true;
        foreach (var g in bySet)
        {
            section.Rows.Add(new BillRowDto
            {
                Type = BillRowType.Group,
                Label = g.Key.Item2,
                PageBreakBefore = depth == 0 && def.NewPagePerGroup && !first && section.Rows.Count > 0,
            });
            first = false;

            var set = g.ToList();
            // The label passed down as path is only this band's own label, not the joined chain of
            // parent labels.
            GroupRowsRecursive(def, set, levels, depth + 1, g.Key.Item2, section, cols, ref rowNo, fmt, w);

            // The subtotal goes after the nested rows of the band and covers every item in the
            // band across all deeper levels. With two levels, an inner subtotal comes before each
            // outer one.
            if (def.Subtotals)
                section.Rows.Add(TotalRow(cols, set, BillRowType.Subtotal,
                    w.Primary(BillingCatalog.Words["Subtotal"]) + ": " + g.Key.Item2, fmt));
        }
    }

    // ───────────────────────────────── summary ─────────────────────────────────

    /// <summary>Add one labelled money line to the document's summary, in both languages.</summary>
    private static void AddSummaryLine(BillDocumentDto bill, Words w, Formats fmt, string key, decimal value, bool less = false)
    {
        var (en, al) = w.Pick(null, null, BillingCatalog.Words[key]);
        // The minus sign is only added to a non-zero amount, so a zero deduction never prints as
        // "- 0".
        bill.SummaryLines.Add(new BillFactDto(en, al, (less && value != decimal.Zero ? "- " : "") + fmt.Money(value)));
    }

    // ───────────────────────────────── batched lookups ─────────────────────────────────

    /// <summary>Posted invoices of the given customers dated before <paramref name="end"/> that still have an amount due.</summary>
    private Task<List<DueX>> LoadDueChunkAsync(List<int> chunk, DateTime end) =>
        _db.SalesInvoices.AsNoTracking()
            .Where(x => chunk.Contains(x.CustomerId)
                        && x.Status == SalesInvoiceStatus.Completed
                        && x.InvoiceDate < end
                        && x.NetTotal - (x.AmountPaid - x.ChangeGiven) > 0m)
            .Select(x => new DueX(x.InvoiceDate, x.NetTotal - (x.AmountPaid - x.ChangeGiven)))
            .ToListAsync(_ct);

    /// <summary>Payments received from the given customers within the window.</summary>
    private Task<List<ReceiptX>> LoadReceiptsChunkAsync(List<int> chunk, DateTime from, DateTime toExcl) =>
        _db.CustomerPayments.AsNoTracking()
            .Where(p => chunk.Contains(p.CustomerId) && p.PaymentDate >= from && p.PaymentDate < toExcl)
            .Select(p => new ReceiptX(p.CustomerId, p.ReceiptNo, p.PaymentDate, p.PaymentMode.ToString(), p.Reference, p.Amount))
            .ToListAsync(_ct);

    /// <summary>Approved returns of the given customers within the window that were refunded to their account.</summary>
    private Task<List<ReturnX>> LoadReturnsChunkAsync(List<int> chunk, DateTime from, DateTime toExcl) =>
        _db.SalesReturns.AsNoTracking()
            .Where(r => chunk.Contains(r.CustomerId)
                        && r.RefundMode == RefundMode.CustomerCredit
                        && r.ApprovalStatus == ApprovalStatus.Approved
                        && r.ReturnDate >= from && r.ReturnDate < toExcl)
            .Select(r => new ReturnX(
                r.CustomerId,
                r.ReturnNo,
                r.ReturnDate,
                r.OriginalSalesInvoice != null ? r.OriginalSalesInvoice.InvoiceNo : null,
                r.RefundAmount))
            .ToListAsync(_ct);

    /// <summary>The printable details of the given customers.</summary>
    private Task<List<PartyX>> LoadPartiesChunkAsync(List<int> chunk) =>
        _db.Customers.AsNoTracking()
            .Where(c => chunk.Contains(c.Id))
            .Select(c => new PartyX(
                c.Id,
                c.Code,
                c.Name,
                c.Phone,
                c.Email,
                c.Address,
                c.City,
                c.VatNumber ?? c.CnicOrTaxNo,
                c.Crn,
                c.BuildingNumber,
                c.District,
                c.PostalCode,
                c.AdditionalNumber,
                c.OpeningBalance,
                c.CreditLimit,
                c.ParentCustomerId,
                c.CustomerGroupId,
                c.Route != null ? c.Route.Name : null))
            .ToListAsync(_ct);
}
