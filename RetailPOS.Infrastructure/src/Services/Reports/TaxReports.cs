/*
 * Builds the tax report definitions as a lazily yielded sequence, where each definition pairs
 * filters and columns with an async row producer that receives a ReportContext. Producers either
 * take prepared facts from the context or run no-tracking database queries, then group, total and
 * order the results in memory. The ZATCA and FBR status reports share ZatcaRows and FbrRows. These
 * load submission records and attach invoice number and date through InvoiceHeads. InvoiceHeads
 * queries invoices in chunks and, unless only pending rows are wanted, keeps only invoices inside
 * the From..To period.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>
/// The tax/compliance reports. ZATCA views are limited to Country=SaudiArabia, FBR views to Country=Pakistan; the others apply everywhere.
/// </summary>
internal static class TaxReports
{
    /// <summary>
    /// G is the group argument passed to every Def in this class; View is the permission for the
    /// general tax reports, while the ZATCA, FBR and product-code reports pass other modules.
    /// </summary>
    private const string G = "Tax";
    private const PermissionModule View = PermissionModule.Reports;

    public static IEnumerable<ReportDefinition> All()
    {
        // Sale lines are grouped by exact tax percentage, and taxable is LineTotal minus LineTax,
        // so LineTotal is treated as tax-inclusive: a 115 line carrying 15 tax adds 100 taxable,
        // 15 tax and 115 gross to its rate row, with rates listed ascending.
        yield return R.Def("tax.outputByRate", G, View)
            .F(ReportFilterKind.DateRange, ReportFilterKind.Branch)
            .Cols(C.Pct("TaxRate"), C.Int("Lines"), C.Money("Taxable"), C.Money("Tax"), C.Money("Gross"))
            .Rows(async ctx => (await ctx.SaleLineFactsAsync()).GroupBy(l => l.TaxPct).OrderBy(g => g.Key)
                .Select(g => ReportContext.Row(g.Key, g.Count(), g.Sum(l => l.LineTotal - l.LineTax), g.Sum(l => l.LineTax), g.Sum(l => l.LineTotal))));

        // Unlike the sales side, purchase Value is pre-tax, so gross is built as Value plus Tax: a
        // 200 line with 30 tax reports 200 taxable and 230 gross.
        yield return R.Def("tax.inputByRate", G, View)
            .F(ReportFilterKind.DateRange, ReportFilterKind.Supplier)
            .Cols(C.Pct("TaxRate"), C.Int("Lines"), C.Money("Taxable"), C.Money("Tax"), C.Money("Gross"))
            .Rows(async ctx => (await ctx.PurchaseLineFactsAsync()).GroupBy(l => l.TaxPct).OrderBy(g => g.Key)
                .Select(g => ReportContext.Row(g.Key, g.Count(), g.Sum(l => l.Value), g.Sum(l => l.Tax), g.Sum(l => l.Value + l.Tax))));

        // Net tax payable per month is output tax on sales minus input tax on purchases, and goes
        // negative when purchases carry more tax.
        yield return R.Def("tax.monthly", G, View)
            .F(ReportFilterKind.DateRange)
            .Cols(C.Text("Month"), C.Money("Sales"), C.Money("OutputTax"), C.Money("Purchases"), C.Money("InputTax"), C.Money("NetTaxPayable"))
            .Rows(async ctx =>
            {
                // Sale facts are keyed by MonthKey with per-month revenue and tax totals.
                var sales = (await ctx.SaleFactsAsync()).GroupBy(s => ReportContext.MonthKey(s.Date)).ToDictionary(g => g.Key, g => (Total: g.Sum(s => s.Revenue), Tax: g.Sum(s => s.Tax)));
                // Purchases are projected to three columns before materialising, so the month
                // grouping below runs in memory.
                var purchases = await ctx.Purchases()
                    .Select(p => new { p.InvoiceDate, p.TotalAmount, p.TaxAmount }).ToListAsync(ctx.Ct);
                // Purchase totals include tax, so the purchases figure is TotalAmount minus
                // TaxAmount: a 230 invoice with 30 tax gives 200 purchases and 30 input tax.
                var prch = purchases.GroupBy(p => ReportContext.MonthKey(p.InvoiceDate)).ToDictionary(g => g.Key, g => (Total: g.Sum(p => p.TotalAmount - p.TaxAmount), Tax: g.Sum(p => p.TaxAmount)));
                // The union of both key sets keeps months that have only sales or only purchases.
                return sales.Keys.Union(prch.Keys).OrderBy(k => k).Select(k =>
                {
                    // GetValueOrDefault yields a zeroed tuple for a missing month, so a month with
                    // 50 output tax and no purchases reports 50 net payable.
                    var s = sales.GetValueOrDefault(k);
                    var p = prch.GetValueOrDefault(k);
                    return ReportContext.Row(k, s.Total, s.Tax, p.Total, p.Tax, s.Tax - p.Tax);
                });
            });

        yield return R.Def("tax.salesRegister", G, View)
            .F(ReportFilterKind.DateRange, ReportFilterKind.Customer)
            .Cols(C.Text("InvoiceNo"), C.Date("Date"), C.Text("Customer"), C.Text("TaxNo"), C.Money("Taxable"), C.Money("Tax"), C.Money("Net"))
            .Rows(async ctx =>
            {
                // Every customer is loaded, not only those appearing in the period's sales.
                var customers = await ctx.Db.Customers.AsNoTracking().Select(c => new { c.Id, c.VatNumber, c.CnicOrTaxNo }).ToListAsync(ctx.Ct);
                // VatNumber wins whenever it is non-null, even if empty; CnicOrTaxNo is used only
                // when it is null.
                var taxNos = customers.ToDictionary(c => c.Id, c => c.VatNumber ?? c.CnicOrTaxNo);
                // Sales whose customer is not in the map get a null TaxNo rather than failing.
                return (await ctx.SaleFactsAsync())
                    .Select(s => ReportContext.Row(s.InvoiceNo, s.Date, s.Customer, taxNos.GetValueOrDefault(s.CustomerId), s.Revenue, s.Tax, s.Net));
            });

        // Only lines whose rate is exactly zero are kept, one row per line with no aggregation.
        yield return R.Def("tax.zeroRatedSales", G, View)
            .F(ReportFilterKind.DateRange)
            .Cols(C.Text("InvoiceNo"), C.Date("Date"), C.Text("Customer"), C.Text("Product"), C.Qty("Qty"), C.Money("Amount"))
            .Rows(async ctx => (await ctx.SaleLineFactsAsync()).Where(l => l.TaxPct == 0)
                .Select(l => ReportContext.Row(l.InvoiceNo, l.Date, l.Customer, l.Product, l.Qty, l.LineTotal)));

        yield return R.Def("tax.b2bB2c", G, View).Country("SaudiArabia")
            .F(ReportFilterKind.DateRange)
            .Cols(C.Code("InvoiceKind"), C.Int("Invoices"), C.Money("Taxable"), C.Money("Tax"), C.Money("Net"))
            .Rows(async ctx =>
            {
                // A customer counts as VAT-registered only with a non-null, non-empty VatNumber.
                var vat = await ctx.Db.Customers.AsNoTracking().Where(c => c.VatNumber != null && c.VatNumber != "").Select(c => c.Id).ToListAsync(ctx.Ct);
                var vatCustomer = vat.ToHashSet();
                // The ?? binds before ?:, so an explicit IsB2B flag on the sale decides, and only
                // when it is null does the customer's VAT registration choose B2B; ordering by key
                // lists B2B before B2C.
                return (await ctx.SaleFactsAsync()).GroupBy(s => s.IsB2B ?? vatCustomer.Contains(s.CustomerId) ? "B2B" : "B2C").OrderBy(g => g.Key)
                    .Select(g => ReportContext.Row(g.Key, g.Count(), g.Sum(s => s.Revenue), g.Sum(s => s.Tax), g.Sum(s => s.Net)));
            });

        // SubmittedAt is converted with ToLocalTime while the invoice date is shown as stored.
        yield return R.Def("tax.zatcaStatus", G, PermissionModule.ZatcaLogs).Country("SaudiArabia")
            .F(ReportFilterKind.DateRange)
            .Cols(C.Text("InvoiceNo"), C.Time("DateTime"), C.Code("DocumentType"), C.Code("Status"), C.Int("Icv", false), C.Time("SubmittedAt"), C.Int("Retries", false), C.Text("Error"))
            .Rows(async ctx => (await ZatcaRows(ctx)).Select(z => ReportContext.Row(z.InvoiceNo, z.Date, z.DocumentType, z.Status.ToString(), z.Icv, z.SubmittedAt?.ToLocalTime(), z.RetryCount, z.ErrorMessage)));

        // There is no date filter here; pendingOnly makes ZatcaRows skip the period check, so old
        // unsubmitted invoices still appear.
        yield return R.Def("tax.zatcaPending", G, PermissionModule.ZatcaLogs).Country("SaudiArabia")
            .Cols(C.Text("InvoiceNo"), C.Time("DateTime"), C.Code("DocumentType"), C.Code("Status"), C.Int("Retries", false), C.Text("Error"))
            .Rows(async ctx => (await ZatcaRows(ctx, pendingOnly: true)).Select(z => ReportContext.Row(z.InvoiceNo, z.Date, z.DocumentType, z.Status.ToString(), z.RetryCount, z.ErrorMessage)));

        // Rows are grouped by the invoice's calendar day; only the three named statuses are
        // counted separately, so any other status value shows in Invoices alone.
        yield return R.Def("tax.zatcaDaily", G, PermissionModule.ZatcaLogs).Country("SaudiArabia")
            .F(ReportFilterKind.DateRange)
            .Cols(C.Date("Date"), C.Int("Invoices"), C.Int("Submitted"), C.Int("Pending"), C.Int("Failed"))
            .Rows(async ctx => (await ZatcaRows(ctx)).GroupBy(z => z.Date.Date).OrderBy(g => g.Key)
                .Select(g => ReportContext.Row(g.Key, g.Count(), g.Count(z => z.Status == ZatcaSubmissionStatus.Submitted), g.Count(z => z.Status == ZatcaSubmissionStatus.Pending), g.Count(z => z.Status == ZatcaSubmissionStatus.Failed))));

        yield return R.Def("tax.zatcaCreditNotes", G, PermissionModule.ZatcaLogs).Country("SaudiArabia")
            .F(ReportFilterKind.DateRange)
            .Cols(C.Text("ReturnNo"), C.Date("Date"), C.Code("DocumentType"), C.Code("Status"), C.Int("Retries", false), C.Text("Error"), C.Money("Amount"))
            .Rows(async ctx =>
            {
                // The return period is half-open: From inclusive, To exclusive.
                var q = ctx.Db.SalesReturns.AsNoTracking().Where(r => r.ReturnDate >= ctx.From && r.ReturnDate < ctx.To);
                var ids = await q.Select(r => new { r.Id, r.ReturnNo, r.ReturnDate, r.RefundAmount }).ToListAsync(ctx.Ct);
                var idList = ids.Select(r => r.Id).ToList();
                // All credit-note submissions are loaded and then matched in memory against the
                // period's return ids; ToDictionary throws if two submissions share a
                // SalesReturnId.
                var subs = (await ctx.Db.ZatcaCreditNoteSubmissions.AsNoTracking().Select(z => new { z.SalesReturnId, z.DocumentType, z.Status, z.RetryCount, z.ErrorMessage }).ToListAsync(ctx.Ct))
                    .Where(z => idList.Contains(z.SalesReturnId)).ToDictionary(z => z.SalesReturnId);
                // Returns without a submission are dropped, so the report lists only submitted or
                // attempted credit notes.
                return ids.Where(r => subs.ContainsKey(r.Id)).OrderBy(r => r.ReturnDate).Select(r =>
                {
                    var s = subs[r.Id];
                    return ReportContext.Row(r.ReturnNo, r.ReturnDate, s.DocumentType, s.Status.ToString(), s.RetryCount, s.ErrorMessage, r.RefundAmount);
                });
            });

        // Only taxed purchases not flagged B2B are kept, so IsB2B is false or null, and these show
        // as B2C and NotStated respectively.
        yield return R.Def("tax.purchaseInvoiceType", G, View).Country("SaudiArabia")
            .F(ReportFilterKind.DateRange, ReportFilterKind.Supplier)
            .Cols(C.Text("InvoiceNo"), C.Date("Date"), C.Text("Supplier"), C.Text("TaxNo"), C.Code("InvoiceKind"), C.Money("Tax"), C.Money("Total"))
            .Rows(async ctx => (await ctx.Purchases().Where(p => p.TaxAmount > 0 && p.IsB2B != true).Select(p => new { p.InvoiceNo, p.InvoiceDate, Supplier = p.Supplier.Name, p.Supplier.NtnNumber, p.IsB2B, p.TaxAmount, p.TotalAmount }).ToListAsync(ctx.Ct))
                .OrderBy(p => p.InvoiceDate).Select(p => ReportContext.Row(p.InvoiceNo, p.InvoiceDate, p.Supplier, p.NtnNumber, p.IsB2B == false ? "B2C" : "NotStated", p.TaxAmount, p.TotalAmount)));

        // ----- FBR (Pakistan)
        yield return R.Def("tax.fbrStatus", G, PermissionModule.FbrLogs).Country("Pakistan")
            .F(ReportFilterKind.DateRange)
            .Cols(C.Text("InvoiceNo"), C.Time("DateTime"), C.Code("Status"), C.Text("FbrInvoiceNo"), C.Time("SubmittedAt"), C.Int("Retries", false), C.Text("Error"))
            .Rows(async ctx => (await FbrRows(ctx)).Select(f => ReportContext.Row(f.InvoiceNo, f.Date, f.Status.ToString(), f.FbrInvoiceNumber, f.SubmittedAt?.ToLocalTime(), f.RetryCount, f.ErrorMessage)));

        // Like the ZATCA pending report, this report has no date filter and shows every
        // unsubmitted invoice regardless of age.
        yield return R.Def("tax.fbrPending", G, PermissionModule.FbrLogs).Country("Pakistan")
            .Cols(C.Text("InvoiceNo"), C.Time("DateTime"), C.Code("Status"), C.Int("Retries", false), C.Text("Error"))
            .Rows(async ctx => (await FbrRows(ctx, pendingOnly: true)).Select(f => ReportContext.Row(f.InvoiceNo, f.Date, f.Status.ToString(), f.RetryCount, f.ErrorMessage)));

        // The per-day counts follow the same rule as the ZATCA daily report, so statuses other
        // than the three named ones appear only in Invoices.
        yield return R.Def("tax.fbrDaily", G, PermissionModule.FbrLogs).Country("Pakistan")
            .F(ReportFilterKind.DateRange)
            .Cols(C.Date("Date"), C.Int("Invoices"), C.Int("Submitted"), C.Int("Pending"), C.Int("Failed"))
            .Rows(async ctx => (await FbrRows(ctx)).GroupBy(f => f.Date.Date).OrderBy(g => g.Key)
                .Select(g => ReportContext.Row(g.Key, g.Count(), g.Count(f => f.Status == FbrSubmissionStatus.Submitted), g.Count(f => f.Status == FbrSubmissionStatus.Pending), g.Count(f => f.Status == FbrSubmissionStatus.Failed))));

        yield return R.Def("tax.fbrProductCodes", G, PermissionModule.Products).Country("Pakistan")
            .F(ReportFilterKind.Category)
            .Cols(C.Text("Code"), C.Text("Product"), C.Text("HsCode"), C.Text("SaleType"), C.Text("UomCode"), C.Code("Problem"))
            .Rows(async ctx =>
            {
                // Only active products are checked, optionally narrowed to one category.
                var q = ctx.Db.Products.AsNoTracking().Where(p => p.IsActive);
                if (ctx.P.CategoryId is { } cat) q = q.Where(p => p.CategoryId == cat);
                // A product is listed if any of the three FBR codes is blank; Problem is NoHsCode
                // when the HS code is blank, otherwise MissingFbrCode, so a product with an HS
                // code but no UOM code shows MissingFbrCode.
                return (await q.Select(p => new { p.Code, p.Name, p.FbrHsCode, p.FbrSaleTypeCode, p.FbrUomCode }).ToListAsync(ctx.Ct))
                    .Where(p => string.IsNullOrWhiteSpace(p.FbrHsCode) || string.IsNullOrWhiteSpace(p.FbrSaleTypeCode) || string.IsNullOrWhiteSpace(p.FbrUomCode))
                    .OrderBy(p => p.Name)
                    .Select(p => ReportContext.Row(p.Code, p.Name, p.FbrHsCode, p.FbrSaleTypeCode, p.FbrUomCode, string.IsNullOrWhiteSpace(p.FbrHsCode) ? "NoHsCode" : "MissingFbrCode"));
            });
    }

    /// <summary>One row of the ZATCA submission reports.</summary>
    private sealed record ZatcaRow(string InvoiceNo, DateTime Date, string DocumentType, ZatcaSubmissionStatus Status, int? Icv, DateTime? SubmittedAt, int RetryCount, string? ErrorMessage);

    /// <summary>ZATCA submissions joined with their invoice's number and date. Normally limited to invoices in the period; pending-only keeps
    /// every not-yet-submitted one regardless of date.</summary>
    private static async Task<List<ZatcaRow>> ZatcaRows(ReportContext ctx, bool pendingOnly = false)
    {
        var q = ctx.Db.ZatcaInvoiceSubmissions.AsNoTracking().AsQueryable();
        // Pending here means any status other than Submitted, so failed submissions are included.
        if (pendingOnly) q = q.Where(z => z.Status != ZatcaSubmissionStatus.Submitted);
        // Submissions are loaded without a date limit; the period is applied on the invoice side
        // through InvoiceHeads.
        var subs = await q.Select(z => new { z.SalesInvoiceId, z.DocumentType, z.Status, z.Icv, z.SubmittedAt, z.RetryCount, z.ErrorMessage }).ToListAsync(ctx.Ct);
        var invoices = await InvoiceHeads(ctx, subs.Select(s => s.SalesInvoiceId), inPeriod: !pendingOnly);
        // Submissions whose invoice is missing from the map, including those outside the period,
        // are dropped; several submissions for one invoice each give a row.
        return subs.Where(s => invoices.ContainsKey(s.SalesInvoiceId))
            .Select(s => new ZatcaRow(invoices[s.SalesInvoiceId].No, invoices[s.SalesInvoiceId].Date, s.DocumentType, s.Status, s.Icv, s.SubmittedAt, s.RetryCount, s.ErrorMessage))
            .OrderBy(r => r.Date).ToList();
    }

    /// <summary>FBR submissions joined with their invoice's number and date. Mirrors ZatcaRows but keyed on FBR status.</summary>
    private static async Task<List<FbrRow>> FbrRows(ReportContext ctx, bool pendingOnly = false)
    {
        var q = ctx.Db.FbrInvoiceSubmissions.AsNoTracking().AsQueryable();
        if (pendingOnly) q = q.Where(f => f.Status != FbrSubmissionStatus.Submitted);
        // The steps mirror ZatcaRows: optional non-Submitted filter, unbounded load, then join on
        // invoice heads with the period check skipped when pendingOnly.
        var subs = await q.Select(f => new { f.SalesInvoiceId, f.Status, f.FbrInvoiceNumber, f.SubmittedAt, f.RetryCount, f.ErrorMessage }).ToListAsync(ctx.Ct);
        var invoices = await InvoiceHeads(ctx, subs.Select(s => s.SalesInvoiceId), inPeriod: !pendingOnly);
        return subs.Where(s => invoices.ContainsKey(s.SalesInvoiceId))
            .Select(f => new FbrRow(invoices[f.SalesInvoiceId].No, invoices[f.SalesInvoiceId].Date, f.Status, f.FbrInvoiceNumber, f.SubmittedAt, f.RetryCount, f.ErrorMessage))
            .OrderBy(r => r.Date).ToList();
    }

    /// <summary>
    /// FbrRow carries the FBR-assigned invoice number in place of ZATCA's document type and Icv.
    /// </summary>
    private sealed record FbrRow(string InvoiceNo, DateTime Date, FbrSubmissionStatus Status, string? FbrInvoiceNumber, DateTime? SubmittedAt, int RetryCount, string? ErrorMessage);

    /// <summary>Invoice number and date by id, queried in chunks, optionally restricted to the report period.</summary>
    private static async Task<Dictionary<int, (string No, DateTime Date)>> InvoiceHeads(ReportContext ctx, IEnumerable<int> ids, bool inPeriod)
    {
        // The result maps invoice id to number and date; an empty id sequence runs no query and
        // returns an empty map.
        var result = new Dictionary<int, (string, DateTime)>();
        // Distinct means an invoice with several submissions is queried once; chunks of 500 bound
        // each Contains list, so 1,200 ids run three queries of 500, 500 and 200.
        foreach (var chunk in ids.Distinct().Chunk(500))
        {
            var idSet = chunk.ToList();
            var q = ctx.Db.SalesInvoices.AsNoTracking().Where(s => idSet.Contains(s.Id));
            // The period check uses the same half-open From..To range as the other reports.
            if (inPeriod) q = q.Where(s => s.InvoiceDate >= ctx.From && s.InvoiceDate < ctx.To);
            // Chunks hold distinct ids, so the indexer assignment never overwrites an entry from
            // an earlier chunk.
            foreach (var s in await q.Select(s => new { s.Id, s.InvoiceNo, s.InvoiceDate }).ToListAsync(ctx.Ct)) result[s.Id] = (s.InvoiceNo, s.InvoiceDate);
        }
        return result;
    }
}
