/*
 * Gathers the restaurant orders, fuel credit slips and credit shift readings linked to a chunk of
 * sales invoice ids, each returned as flat tuples keyed by invoice id, and writes ledger rows for
 * one account with a running balance. The loaders read through the shared `_db` context without
 * change tracking and honour the shared `_ct` token. `WriteAccount` receives the section,
 * definition, columns, words and formats in a `LedgerCtx` passed by reference.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services.Billing;

internal sealed partial class BillingEngine
{
    internal sealed partial record PartyX(int Id, string Code, string Name, string? Phone, string? Email,
        string? Address, string? City, string? Vat, string? Crn, string? Building,
        string? District, string? Postal, string? Additional, decimal OpeningBalance,
        decimal CreditLimit, int? ParentId, int? GroupId, string? Route);

    // SQL Server caps a statement at 2100 parameters, so invoice ids are looked up in chunks.
    private async Task<List<(int Id, string OrderNo, string? Table, RestaurantOrderType OrderType, int GuestCount)>> LoadRestaurantOrdersAsync(List<int> chunk)
    {
        // Anonymous types are projected first and turned into tuples only after `ToListAsync`,
        // because C# expression trees cannot contain tuple literals.
        var rows = await _db.RestaurantOrders.AsNoTracking()
            .Where(x => x.SalesInvoiceId != null && chunk.Contains(x.SalesInvoiceId.Value))
            .Select(x => new { Id = x.SalesInvoiceId!.Value, x.OrderNo, Table = x.Table != null ? x.Table.Name : null, x.OrderType, x.GuestCount })
            .ToListAsync(_ct);
        return rows.Select(r => (r.Id, r.OrderNo, r.Table, r.OrderType, r.GuestCount)).ToList();
    }

    private async Task<List<(int Id, DateTime SlipDate, string SlipNo, string Plate, int ProductId, decimal LitersSold, decimal UnitPrice, decimal Amount)>> LoadCreditSlipsAsync(List<int> chunk)
    {
        // Each slip becomes its own tuple, so one invoice id can appear several times in the
        // result.
        var rows = await _db.NozzleCreditSales.AsNoTracking()
            .Where(x => x.SalesInvoiceId != null && chunk.Contains(x.SalesInvoiceId.Value))
            .Select(x => new { Id = x.SalesInvoiceId!.Value, x.SlipDate, x.SlipNo, Plate = x.CreditVehicle!.PlateNumber, x.ProductId, x.LitersSold, x.UnitPrice, x.Amount })
            .ToListAsync(_ct);
        return rows.Select(r => (r.Id, r.SlipDate, r.SlipNo, r.Plate, r.ProductId, r.LitersSold, r.UnitPrice, r.Amount)).ToList();
    }

    private async Task<List<(int Id, DateTime Date, string Plate, int ProductId, decimal Litres, decimal UnitPriceAtReading)>> LoadCreditReadingsAsync(List<int> chunk)
    {
        // Only readings with both a credit vehicle and a closing value are taken. Litres is
        // closing minus opening, so 1200.5 to 1250.0 gives 49.5. The date is when the shift
        // session opened, not when the reading was taken.
        var rows = await _db.NozzleShiftReadings.AsNoTracking()
            .Where(x => x.SalesInvoiceId != null && x.CreditVehicleId != null && x.ClosingReading != null && chunk.Contains(x.SalesInvoiceId.Value))
            .Select(x => new
            {
                Id = x.SalesInvoiceId!.Value,
                Date = x.ShiftSession!.OpenedAt,
                Plate = x.CreditVehicle!.PlateNumber,
                ProductId = x.Nozzle!.Tank!.ProductId,
                Litres = x.ClosingReading!.Value - x.OpeningReading,
                x.UnitPriceAtReading,
            })
            .ToListAsync(_ct);
        return rows.Select(r => (r.Id, r.Date, r.Plate, r.ProductId, r.Litres, r.UnitPriceAtReading)).ToList();
    }

    /// <summary>What one ledger section's rows are written with.</summary>
    private record struct LedgerCtx(BillSectionDto section, BillingDefinition def,
        List<(BillColumnDefDto Def, BillColumnOutDto Out)> cols, Words lang, Formats fmt);

    /// <summary>
    /// The context is passed by `ref`, so the struct is not copied on each lookup.
    /// </summary>
    private static string Word(string key, ref LedgerCtx ctx) => ctx.lang.Primary(BillingCatalog.Words[key]);

    /// <summary>
    /// Writes one account's rows: an optional sub-heading, an optional opening
    /// balance, the movements, and a subtotal or total carrying the closing figure.
    /// </summary>
    private static void WriteAccount(IEnumerable<Item> set, decimal opening, string? heading, ref LedgerCtx ctx)
    {
        if (heading != null)
        {
            // The page break applies only once the section already has rows, so a section's first
            // group never opens on a blank page.
            ctx.section.Rows.Add(new BillRowDto
            {
                Type = BillRowType.Group,
                Label = heading,
                PageBreakBefore = ctx.def.NewPagePerGroup && ctx.section.Rows.Count > 0,
            });
        }

        // The running balance starts from the opening figure even when the brought-forward row is
        // hidden.
        decimal balance = opening;

        if (ctx.def.ShowOpeningBalance)
        {
            // The brought-forward row sets only Description and Balance, so the other cells are
            // left empty.
            var obs = new Item();
            obs["Description"] = Word("BroughtForward", ref ctx);
            obs["Balance"] = opening;
            ctx.section.Rows.Add(Detail(ctx.cols, obs, 0, ctx.fmt));
        }

        // Invoices before payments on the same day, then by number.
        var ordered = set
            .OrderBy(e => e.Date)
            .ThenBy(e => e["Debit"] == null ? 1 : 0)
            .ThenBy(e => e.DocNo, StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var e in ordered)
        {
            // A missing Debit or Credit counts as zero. For example, opening 100, then a debit of
            // 50 gives 150, then a credit of 30 gives 120. The item itself is changed to hold its
            // balance.
            balance += (Number(e["Debit"]) ?? 0) - (Number(e["Credit"]) ?? 0);
            e["Balance"] = balance;
            ctx.section.Rows.Add(Detail(ctx.cols, e, 0, ctx.fmt));
        }

        // With a heading, the label reads "Subtotal: " plus the heading. Without one, the row is a
        // plain total.
        var sub = TotalRow(ctx.cols, ordered, heading == null ? BillRowType.Total : BillRowType.Subtotal,
            heading == null ? Word("Total", ref ctx) : Word("Subtotal", ref ctx) + ": " + heading, ctx.fmt);
        // The Balance cell of the total is replaced by the closing balance, since adding up
        // running balances would mean nothing. If there is no Balance column, the row stays as
        // `TotalRow` built it.
        int pos = ctx.cols.FindIndex((c) => c.Item1.Key == "Balance");
        if (pos >= 0) { sub.Text[pos] = ctx.fmt.Cell(balance, BillColumnKind.Money); sub.Numbers[pos] = balance; }
        ctx.section.Rows.Add(sub);
    }
}
