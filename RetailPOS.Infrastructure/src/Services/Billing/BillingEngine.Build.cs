using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.Billing;

internal sealed partial class BillingEngine
{
    public async Task<BillDocumentDto> BuildAsync(BillRequestDto req, string? billNo)
    {
        var def = req.Definition ?? new BillingDefinition();

        // Both ends are cut to midnight, so the period always covers whole days whatever time of
        // day was passed in.
        var from = req.From.Date;
        var to = req.To.Date;
        if (to < from) throw new InvalidOperationException("The period ends before it starts.");
        // A span of 1100 days is just over three years; a longer one is refused before any query
        // runs.
        if ((to - from).TotalDays > 1100) throw new InvalidOperationException("A bill can cover at most three years.");
        var toExcl = to.AddDays(1);                         // exclusive upper bound, time-independent

        var (parties, exactly, billedTo, group) = await ResolvePartiesAsync(req.Party);
        var customerIds = parties.Select(p => p.Id).ToList();
        // ToDictionary throws if the same party Id appears twice in the scope.
        var byId = parties.ToDictionary(p => p.Id);

        var openingPer = await BalancesBeforeAsync(parties, from);

        var docs = await LoadDocumentsAsync(customerIds, byId, from, toExcl);
        // The filter check runs on the loaded sales before line-less sales are dropped on the next
        // line.
        var filtered = ApplyFilters(docs, def);
        docs = docs.Where(d => d.Lines.Count > 0).ToList();   // a sale with no lines has no balance effect

        // Only receipts whose SaleAmount is zero are loaded here; the rest never enter the
        // receipts total.
        var receipts = (await ChunkedAsync(customerIds, ids => LoadReceiptsChunkAsync(ids, from, toExcl))).OrderBy(r => r.Date).ThenBy(r => r.No).ToList();
        var returns = (await ChunkedAsync(customerIds, ids => LoadReturnsChunkAsync(ids, from, toExcl))).OrderBy(r => r.Date).ThenBy(r => r.No).ToList();
#if LEGACY_DUPLICATE // another data model (receipt and return tables of another schema)
        var receipts = (await ChunkedAsync(customerIds, ids => Data.Set<CustomerReceipt>()
            .AsNoTracking()
            .Where(r => r.SaleAmount == 0 && ids.Contains(r.CustomerId) && r.TransactionDate >= from && r.TransactionDate < toExcl)
            .Select(r => new ReceiptX(r.ReceiptNo, r.TransactionDate, r.EntryType.ToString(), r.CustomerId, r.Amount))
            .ToListAsync())).OrderBy(r => r.Date).ThenBy(r => r.No).ToList();

        var returns = (await ChunkedAsync(customerIds, ids => Data.Set<SaleReturn>()
            .AsNoTracking()
            .Where(r => ids.Contains(r.CustomerId) && r.ReturnDate >= from && r.ReturnDate < toExcl)
            .Select(r => new ReturnX(r.ReturnNo, r.ReturnDate, r.CustomerId, r.RefundMethod.ToString(), r.TotalAmount))
            .ToListAsync())).OrderBy(r => r.Date).ThenBy(r => r.No).ToList();
#endif

        // ---------------------------------------------------------------- Summary

        var s = new BillSummaryDto
        {
            OpeningBalance = R(openingPer.Values.Sum()),
            Charges = R(docs.Sum(d => d.Total)),
            PaidAtSale = R(docs.Sum(d => d.PaidShare)),
            Receipts = R(receipts.Sum(r => r.Amount)),
            Returns = R(returns.Sum(r => r.Amount)),
            Vat = R(docs.Sum(d => d.Vat)),
            Quantity = docs.Sum(d => d.Qty),
            Documents = docs.Count,
        };
        // Taxable comes from the already-rounded charges and VAT, so it always agrees with the two
        // figures printed beside it.
        s.Taxable = s.Charges - s.Vat;
        // For example, opening 100, charges 500, paid at sale 200, receipts 150 and returns 50
        // give a closing balance of 200.
        s.ClosingBalance = s.OpeningBalance + s.Charges - s.PaidAtSale - s.Receipts - s.Returns;
        // PeriodCharges leaves out the opening balance and receipts. With the same numbers, 500 -
        // 200 - 50 gives 250 due instead of 200.
        s.AmountDue = def.AmountDue == BillAmountDue.PeriodCharges
            ? s.Charges - s.PaidAtSale - s.Returns
            : s.ClosingBalance;

        var billDate = (req.BillDate ?? DateTime.Today).Date;

        // ---------------------------------------------------------------- the document

        var bill = new BillDocumentDto
        {
            BillNo = billNo ?? string.Empty,
            BillDate = billDate,
            DueDate = billDate.AddDays(Math.Clamp(def.DueDays, 0, 3650)),
            PeriodFrom = from, PeriodTo = to,
            Scope = req.Party.Scope,
            CustomerId = req.Party.Scope == BillScope.Group ? null : req.Party.CustomerId,
            GroupId = req.Party.Scope == BillScope.Group ? req.Party.GroupId : null,
            BilledTo = billedTo,
            CustomerIds = customerIds,
            Shop = def.ShowLogo ? req.Shop : req.Shop with { Logo = null },
            Page = def.Page,
            Summary = s,                                    // the structured summary always rides along
        };

        foreach (var (field, on) in new (string, bool)[]
        {
            ("Address", def.ShowShopAddress), ("Phone", def.ShowShopPhone), ("Email", def.ShowShopEmail),
            ("Vat", def.ShowShopVat), ("Cr", def.ShowShopCr),
        })
            if (on) bill.ShopFields.Add(field);

        var w = new Words(def.Page.Language);
        // A bilingual bill is laid out right to left, the same as an Arabic one.
        bill.RightToLeft = def.Page.Language is BillLanguage.Arabic or BillLanguage.EnglishArabic;
        // In bilingual mode each word also gets an Arabic twin under its key plus "2".
        foreach (var (key, text) in BillingCatalog.Words) { bill.Words[key] = w.Primary(text); if (w.Bilingual) bill.Words[key + "2"] = text.Ar; }

        if (filtered) bill.Warnings.Add("The design's filters leave some sales out - the totals and closing balance are for the sales shown, not the whole account.");
        if (docs.Count == 0 && receipts.Count == 0 && returns.Count == 0) bill.Warnings.Add("Nothing to bill in this period.");

        var fmt = new Formats(def.Page.DateFormat, req.Shop.CurrencySymbol);
        // Facts reads from the bill, so it runs only after the title words, shop fields and
        // warnings are set.
        var facts = Facts(bill, def, exactly ?? (parties.Count == 1 ? parties[0] : null), group, parties, fmt);

        (bill.Title, bill.Title2) = w.Pick(def.Title, def.TitleAr, BillingCatalog.Words["Title"]);

        (bill.PartyHeading, bill.PartyHeading2) = w.Pick(null, null, BillingCatalog.Words["BillTo"]);

        // For a group with no exact party, this is null and party values come from the group and
        // its parties.
        var party = exactly ?? (req.Party.Scope == BillScope.Customer ? parties.FirstOrDefault() : null);
        foreach (var key in def.PartyFields)
        {
            var field = BillingCatalog.PartyFields.FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));
            // Keys not in the catalog are skipped without notice, and so are empty values below.
            if (field is null) continue;
            var value = await PartyValueAsync(field.Key, billedTo, parties, w, group, party, fmt);
            if (string.IsNullOrWhiteSpace(value)) continue;
            var (en, ar) = w.Pick(null, null, field.Text);
            bill.PartyFacts.Add(new BillFactDto(en, ar, value));
        }
        foreach (var key in def.BillFields)
        {
            var field = BillingCatalog.BillFields.FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));
            if (field is null) continue;
            var value = BillValue(field.Key, bill, def, fmt, w);
            if (string.IsNullOrWhiteSpace(value)) continue;
            var (en, ar) = w.Pick(null, null, field.Text);
            bill.BillFacts.Add(new BillFactDto(en, ar, value));
        }
        bill.HeaderFacts = FactLines(def.HeaderFacts, facts, w);
        bill.HeaderNote = Fill(def.HeaderNote, facts);

        var consolidated = parties.Count > 1;
        if (def.Layout == BillLayout.Ledger)
            bill.Sections.Add(LedgerSection(def, docs, receipts, returns, openingPer, parties, consolidated, req.BusinessType, w, fmt));
        else
        {
            bill.Sections.Add(ChargesSection(def, docs, consolidated, req.Party.Scope, req.BusinessType, w, fmt));
            if (def.ShowReceipts && receipts.Count > 0) bill.Sections.Add(ReceiptsSection(receipts, byId, consolidated, w, fmt));
            if (def.ShowReturns && returns.Count > 0) bill.Sections.Add(ReturnsSection(returns, byId, consolidated, w, fmt));
        }

        // ---------------------------------------------------------------- recaps

        var lines = docs.SelectMany(d => d.Lines).ToList();
        // When rows are already per product, a product recap would repeat them.
        if (def.ShowProductSummary && def.Rows != BillRowLevel.Products && lines.Count > 0)
            bill.Sections.Add(ProductSection(lines, w, fmt));
        // A sub-account recap appears only when more than one party is billed and rows are not
        // already per sub-account.
        if (def.ShowSubAccountSummary && consolidated && def.Rows != BillRowLevel.SubAccounts)
            bill.Sections.Add(SubAccountSection(parties, docs, receipts, returns, openingPer, w, fmt));
        if (def.ShowVatSummary && lines.Count > 0) bill.Sections.Add(VatSection(lines, w, fmt));
        // Aging is measured against the closing balance at the end of the period, not at the bill
        // date.
        if (def.ShowAging) bill.Sections.Add(await AgingSectionAsync(customerIds, parties, s.ClosingBalance, to, w, fmt));

        // ---------------------------------------------------------------- balances, words, terms

        if (def.ShowBalanceSummary)
        {
            if (def.ShowOpeningBalance) Bal("Opening", s.OpeningBalance);
            Bal("ChargesPeriod", s.Charges);
            if (s.PaidAtSale != 0) Bal("PaidAtSale", s.PaidAtSale, reduce: true);
            if (s.Receipts != 0) Bal("ReceiptsPeriod", s.Receipts, reduce: true);
            if (s.Returns != 0) Bal("ReturnsPeriod", s.Returns, reduce: true);
            Bal("Closing", s.ClosingBalance);
            // Amount due gets its own line when it differs from the closing balance, or when the
            // opening balance is hidden and the closing figure would not show how it was reached.
            if (s.AmountDue != s.ClosingBalance || !def.ShowOpeningBalance) Bal("AmountDue", s.AmountDue);
        }

        // A zero or credit amount due is never written in words.
        if (def.ShowAmountInWords && s.AmountDue > 0)
        {
            var en = AmountInWords.English(s.AmountDue, req.Shop.CurrencyCode);
            var ar = AmountInWords.Arabic(s.AmountDue, req.Shop.CurrencyCode);
            // Arabic-only bills use the Arabic text. Otherwise English comes first, and bilingual
            // bills add Arabic as the second line.
            bill.AmountInWords = def.Page.Language == BillLanguage.Arabic ? ar : en;
            if (w.Bilingual) bill.AmountInWords2 = ar;
        }

        bill.FooterFacts = FactLines(def.FooterFacts, facts, w);
        bill.FooterNote = Fill(def.FooterNote, facts);
        bill.PaymentTerms = Fill(def.PaymentTerms, facts);
        bill.BankDetails = Fill(def.BankDetails, facts);
        bill.ThankYou = Fill(def.ThankYou, facts);
        // Blank signatures are removed before the limit of four is applied, so they never take up
        // a slot.
        bill.Signatures = def.Signatures.Where(s => !string.IsNullOrWhiteSpace(s)).Take(4).Select(Pair).ToList();
        return bill;

        // One balance line of the summary; reduce marks an amount taken off.
        void Bal(string key, decimal value, bool reduce = false) => AddSummaryLine(bill, w, fmt, key, value, reduce);
        // A signature line with its placeholders filled.
        string Pair(string text) => Fill(text, facts) ?? text;
    }
}
