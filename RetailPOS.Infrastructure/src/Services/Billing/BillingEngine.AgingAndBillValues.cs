/*
 * Builds a bill's aging section and the display strings that fill its templates. The aging section
 * spreads the closing balance over due invoices, newest first, into four age buckets. Facts and
 * BillValue turn a bill into text in the bill's language and formats. Fill replaces {Key}
 * placeholders in templates with those facts, and FactLines applies it to each configured label
 * and value. Shared helpers round money and run id-list queries in batches.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services.Billing;

internal sealed partial class BillingEngine
{
    // ───── one query per source of truth ─────

    private async Task<BillSectionDto> AgingSectionAsync(List<int> ids, List<PartyX> parties, decimal closing,
        DateTime asOf, Words w, Formats fmt)
    {
        // The five columns are the four age buckets and then the total, in the same order as the
        // values passed to AddRow below.
        List<(string, BillText, BillColumnKind, double, bool)> cols =
        [
            ("Current", Word("AgeCurrent"), BillColumnKind.Money, 1, true), ("Age31", Word("Age31"), BillColumnKind.Money, 1, true),
            ("Age61", Word("Age61"), BillColumnKind.Money, 1, true), ("Age90", Word("Age90"), BillColumnKind.Money, 1, true),
            ("Total", Word("AmountDue"), BillColumnKind.Money, 1.2, true),
        ];
        BillSectionDto s = Fixed("aging", "Aging", w, cols.ToArray());
        decimal[] buckets = new decimal[4];
        // left is the part of the closing balance not yet placed in a bucket. A zero or negative
        // closing skips the walk and leaves every bucket at zero, while the total still shows
        // closing.
        decimal left = closing;
        if (left > 0)
        {
            DateTime end = asOf.AddDays(1);
            // Newest invoices take the balance first, so older invoices only get what remains. For
            // example, with closing 500, a 10-day-old invoice due 300 and a 45-day-old one due 400
            // give Current 300 and Age31 200.
            foreach (var e in (await ChunkedAsync(ids, c => LoadDueChunkAsync(c, end))).OrderByDescending(x => x.InvoiceDate))
            {
                if (left <= 0) break;
                decimal due = Math.Min(left, e.Due);
                // Only the dates are compared, so time of day never moves an invoice into another
                // bucket.
                double days = (asOf.Date - e.InvoiceDate.Date).TotalDays;
                // 0–30 days goes to Current, 31–60 to Age31, 61–90 to Age61 and over 90 to Age90.
                // A future-dated invoice has negative days and lands in Current.
                buckets[days <= 30 ? 0 : days <= 60 ? 1 : days <= 90 ? 2 : 3] += due;
                left -= due;
            }
            // Whatever the walk over the invoices did not place still carries a balance.
            if (left > 0) buckets[3] += left;
        }
        AddRow(s, fmt, buckets[0], buckets[1], buckets[2], buckets[3], closing);
        return s;
    }

    // ───── bill values and facts ─────

    private static string? BillValue(string key, BillDocumentDto bill, BillingDefinition def, Formats fmt, Words w)
        => key switch
        {
            "BillNo" => string.IsNullOrWhiteSpace(bill.BillNo) ? "-" : bill.BillNo,
            "Period" => fmt.Date(bill.PeriodFrom) + " - " + fmt.Date(bill.PeriodTo),
            "BillDate" => fmt.Date(bill.BillDate),
            "Currency" => bill.Shop.CurrencyCode,
            "Month" => w.MonthName(bill.PeriodTo),
            "Terms" => $"{def.DueDays} {w.Primary(BillingCatalog.Words["Days"])}",
            "Documents" => bill.Summary.Documents.ToString(CultureInfo.InvariantCulture),
            "AmountDue" => fmt.Money(bill.Summary.AmountDue),
            "DueDate" => fmt.Date(bill.DueDate),
            _ => null,
        };

    /// <summary>
    /// Missing party data yields empty strings, and HeadAccount is only filled for head-account
    /// bills. AmountInWords stays empty unless something is due.
    /// </summary>
    internal static Dictionary<string, string> Facts(BillDocumentDto bill, BillingDefinition def, PartyX? p,
        BillGroupDto group, List<PartyX> parties, Formats fmt)
    {
        BillSummaryDto sum = bill.Summary;
        var w = new Words(def.Page.Language);
        bool arabic = def.Page.Language == BillLanguage.Arabic;
        // Keys match case-insensitively, so a template's {duedate} finds DueDate.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["BillNo"] = bill.BillNo,
            ["BillDate"] = fmt.Date(bill.BillDate),
            ["DueDate"] = fmt.Date(bill.DueDate),
            ["DueDays"] = def.DueDays.ToString(CultureInfo.InvariantCulture),
            ["PeriodFrom"] = fmt.Date(bill.PeriodFrom),
            ["PeriodTo"] = fmt.Date(bill.PeriodTo),
            ["Month"] = w.MonthName(bill.PeriodTo),
            ["CustomerName"] = bill.BilledTo,
            ["CustomerCode"] = p?.Code ?? "",
            ["CustomerPhone"] = p?.Phone ?? "",
            ["CustomerVat"] = p?.Vat ?? "",
            ["HeadAccount"] = bill.Scope == BillScope.HeadAccount ? bill.BilledTo : "",
            ["Opening"] = fmt.Money(sum.OpeningBalance),
            ["Charges"] = fmt.Money(sum.Charges),
            ["Receipts"] = fmt.Money(sum.Receipts),
            ["Returns"] = fmt.Money(sum.Returns),
            ["Closing"] = fmt.Money(sum.ClosingBalance),
            ["AmountDue"] = fmt.Money(sum.AmountDue),
            ["AmountInWords"] = sum.AmountDue > 0
                ? arabic
                    ? AmountInWords.Arabic(sum.AmountDue, bill.Shop.CurrencyCode)
                    : AmountInWords.English(sum.AmountDue, bill.Shop.CurrencyCode)
                : "",
            ["TotalQty"] = fmt.Qty(sum.Quantity),
            ["Documents"] = sum.Documents.ToString(CultureInfo.InvariantCulture),
            ["ShopName"] = arabic && !string.IsNullOrWhiteSpace(bill.Shop.NameAr) ? bill.Shop.NameAr : bill.Shop.NameEn,
            ["ShopPhone"] = bill.Shop.Phone,
            ["ShopVat"] = bill.Shop.Vat,
            ["Currency"] = bill.Shop.CurrencyCode,
            ["Today"] = fmt.Date(DateTime.Today),
        };
    }

    /// <summary>
    /// A blank template gives null. Unknown placeholders stay as written: "Due {DueDate} {Foo}"
    /// becomes the formatted date followed by the literal {Foo}. The result is trimmed.
    /// </summary>
    internal static string? Fill(string? template, IReadOnlyDictionary<string, string> facts)
    {
        if (string.IsNullOrWhiteSpace(template)) return null;
        return Regex.Replace(template, @"\{(\w+)\}",
            m => facts.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value).Trim();
    }

    /// <summary>
    /// Lines with both label and value blank are dropped. The Arabic label is used when the
    /// language is Arabic and one is set. The second label exists only on bilingual bills, and null
    /// fills become empty strings.
    /// </summary>
    private static List<BillFactDto> FactLines(IEnumerable<BillFactLine> lines, IReadOnlyDictionary<string, string> facts, Words w)
        => lines
            .Where(l => !string.IsNullOrWhiteSpace(l.Label) || !string.IsNullOrWhiteSpace(l.Value))
            .Select(l => new BillFactDto(
                Fill(w.Language == BillLanguage.Arabic && !string.IsNullOrWhiteSpace(l.LabelAr) ? l.LabelAr : l.Label, facts) ?? "",
                w.Bilingual ? Fill(l.LabelAr, facts) : null,
                Fill(l.Value, facts) ?? ""))
            .ToList();

    // ───── the report paper ─────

    private static readonly Dictionary<BillRowLevel, string[]> DefaultColumns = new()
    {
        [BillRowLevel.Lines] = ["Date", "DocumentNo", "Product", "Qty", "Rate", "Total"],
        [BillRowLevel.Documents] = ["Date", "DocumentNo", "Items", "Total", "PaidAtSale", "OnAccount"],
        [BillRowLevel.Days] = ["Date", "Documents", "Qty", "Total", "OnAccount"],
        [BillRowLevel.Products] = ["Product", "Unit", "Qty", "Rate", "Total"],
        [BillRowLevel.SubAccounts] = ["SubAccountCode", "SubAccount", "Documents", "Total", "OnAccount"],
    };

    private static readonly string[] DefaultLedgerColumns = ["Date", "DocumentNo", "Description", "Debit", "Credit", "Balance"];

    /// <summary>
    /// Rounds to two places with halves away from zero: 2.345 gives 2.35 and -2.345 gives -2.35.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    private static async Task<List<T>> ChunkedAsync<T>(IReadOnlyCollection<int> ids,
        Func<List<int>, Task<List<T>>> query)
    {
        var all = new List<T>();
        // Duplicate ids are removed first, so each id is queried once. Batches of at most 500 run
        // one after another, and results are appended in batch order. An empty id list runs no
        // query and returns an empty list.
        foreach (var chunk in ids.Distinct().Chunk(500)) all.AddRange(await query(chunk.ToList()));
        return all;
    }
}
