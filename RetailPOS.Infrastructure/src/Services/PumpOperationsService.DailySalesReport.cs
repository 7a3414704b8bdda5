/*
 * Builds the daily sales report for one calendar day, optionally limited to one station warehouse.
 * It first loads the shifts opened that day, and their ids then select the nozzle readings,
 * invoices and cash movements. Tanks are filtered by warehouse instead, while nozzle tests and
 * expenses are picked by date alone. Sections are added in a fixed order: nozzles, products, other
 * sales, collections, credit, cash, tanks, shifts. The product section reads the nozzle rows by
 * column position, so those two layouts must change together.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

// Сводный дневной отчёт станции («Daily Sales Report»).
public partial class PumpOperationsService : IPumpOperationsService
{
    // DSR собирается по сменам, открытым в этот день; строки колонок упорядочены
    // (Pump → Nozzle). `stationWarehouseId` ограничивает выборку складом станции.
    public async Task<DailySalesReportDto> GetDailySalesReportAsync(DateTime date, CancellationToken ct = default, int? stationWarehouseId = null)
    {
        // Dropping the time gives a half-open range from midnight to the next midnight. For
        // example, 14:30 becomes 00:00 to 00:00 the next day, and a shift opened at 23:50 belongs
        // to this day even if it closes after midnight.
        var dayStart = date.Date;
        var dayEnd = dayStart.AddDays(1);

        // User is included only for the attendant name in the shifts section. Ordering by opening
        // time sets the row order there.
        var shifts = await _db.ShiftSessions.AsNoTracking().Include(s => s.User)
            .Where(s => s.OpenedAt >= dayStart && s.OpenedAt < dayEnd
                && (stationWarehouseId == null || s.Terminal!.StationWarehouseId == stationWarehouseId))
            .OrderBy(s => s.OpenedAt)
            .ToListAsync(ct);
        // If no shift opened that day, this list is empty and every shift-based section comes out
        // with no rows.
        var shiftIds = shifts.Select(s => s.Id).ToList();
        var sections = new List<DsrSectionDto>();

        // 1) Рапорт дежурных — показания пистолетов за смены дня, по строке на пистолет.
        var readings = await _db.NozzleShiftReadings.AsNoTracking()
            .Include(r => r.Nozzle)!.ThenInclude(n => n!.Pump)
            .Include(r => r.Nozzle).ThenInclude(n => n!.Tank).ThenInclude(t => t!.Product)
            .Where(r => shiftIds.Contains(r.ShiftSessionId) && r.ClosingReading != null)
            .OrderBy(r => r.Id).ToListAsync(ct);
        // Test volumes are summed per nozzle over the whole day, not per shift. They feed only the
        // TestLiters column; SoldLiters subtracts each reading's own TestLiters instead.
        var tests = await _db.NozzleTests.AsNoTracking()
            .Where(t => t.TestDate >= dayStart && t.TestDate < dayEnd)
            .GroupBy(t => t.NozzleId)
            .Select(g => new { NozzleId = g.Key, Liters = g.Sum(t => t.DispensedVolume) })
            .ToDictionaryAsync(x => x.NozzleId, x => x.Liters, ct);
        // Readings are ordered by Id, so within a nozzle group First is the lowest-Id reading
        // (opening meter) and Last the highest (closing meter and Rate). Sold liters and amount
        // are summed per reading, each at its own price. Example: 1000→1200 with 5 test liters at
        // rate 2, then 1200→1350 at rate 3, gives 195+150 = 345 liters and 390+450 = 840.
        var nozzleRows = readings.GroupBy(r => r.NozzleId).Select(g =>
            {
                var first = g.First();
                var last = g.Last();
                return new object[] {
                    first.Nozzle!.Pump!.Name, first.Nozzle.NozzleNumber, first.Nozzle.Tank!.Product!.Name,
                    first.OpeningReading, last.ClosingReading!.Value,
                    tests.GetValueOrDefault(g.Key), g.Sum(r => (r.ClosingReading ?? r.OpeningReading) - r.OpeningReading - r.TestLiters), last.UnitPriceAtReading,
                    g.Sum(r => ((r.ClosingReading ?? r.OpeningReading) - r.OpeningReading - r.TestLiters) * r.UnitPriceAtReading)
                };
            }).OrderBy(r => r[0] as string).ThenBy(r => r[1] as string).ToList();
        // Column order must match the row arrays: index 2 is Product, 6 SoldLiters and 8 Amount,
        // which the product rollup below casts to decimal.
        sections.Add(new DsrSectionDto("Nozzles", Table("dsr.nozzles", new[] {
            Col("Pump", ReportColumnKind.Text), Col("Nozzle", ReportColumnKind.Text),
            Col("Product", ReportColumnKind.Text), Col("Opening", ReportColumnKind.Quantity),
            Col("Closing", ReportColumnKind.Quantity), Col("TestLiters", ReportColumnKind.Quantity, total: true),
            Col("SoldLiters", ReportColumnKind.Quantity, total: true), Col("Rate", ReportColumnKind.Money),
            Col("Amount", ReportColumnKind.Money, total: true) },
            nozzleRows)));

        // Итоги по видам топлива — те же строки колонок, свёрнутые по продукту.
        var byProduct = nozzleRows
            .GroupBy(r => r[2] as string ?? string.Empty).Select(g => new object[] {
                g.Key, g.Sum(r => (decimal)r[6]), g.Sum(r => (decimal)r[8])
            }).OrderBy(r => r[0] as string).ToList();
        // Null product names fall under an empty-string key; rows are sorted by product name.
        sections.Add(new DsrSectionDto("Products", Table("dsr.products", new[] {
            Col("Product", ReportColumnKind.Text), Col("SoldLiters", ReportColumnKind.Quantity, total: true),
            Col("Amount", ReportColumnKind.Money, total: true) }, byProduct)));

        // 2) Бакалея — все не-фьюэл строки проведённых счетов за смены дня.
        var invoices = await _db.SalesInvoices.AsNoTracking().Include(i => i.Payments).Include(i => i.Customer)
            .Where(i => shiftIds.Contains(i.ShiftSessionId) && i.Status == SalesInvoiceStatus.Posted)
            .ToListAsync(ct);
        // Every product assigned to any tank, active or not and in any warehouse, counts as fuel
        // and is left out of other sales.
        var fuelProductIds = await _db.Tanks.AsNoTracking().Select(t => t.ProductId).Distinct()
            .ToListAsync(ct);
        var invoiceIds = invoices.Select(i => i.Id).ToList();
        // Only lines of posted invoices from the day's shifts are read, projected to name,
        // quantity and line total.
        var other = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => invoiceIds.Contains(l.SalesInvoiceId) && !fuelProductIds.Contains(l.ProductId))
            .Select(l => new { l.Product!.Name, l.Qty, l.LineTotal })
            .ToListAsync(ct);
        // Lines are grouped by product name, so different products with the same name merge. The
        // amount is rounded after summing, quantity is not, and rows run from the largest amount
        // down.
        var otherRows = other.GroupBy(l => l.Name)
            .Select(g => new object[] { g.Key, g.Sum(l => l.Qty), Math.Round(g.Sum(l => l.LineTotal), 2) })
            .OrderByDescending(r => (decimal)r[2]).ToList();
        sections.Add(new DsrSectionDto("OtherSales", Table("dsr.other", new[] {
            Col("Item", ReportColumnKind.Text), Col("Qty", ReportColumnKind.Quantity, total: true),
            Col("Amount", ReportColumnKind.Money, total: true) }, otherRows)));

        // 3) Оплаты по счетам — Multi разворачивается по отдельным платежам.
        var byMode = new Dictionary<string, decimal>();
        // A mode seen for the first time starts from zero.
        void Add(string mode, decimal amt) => byMode[mode] = (byMode.GetValueOrDefault(mode) + amt);
        // Outstanding balances, keyed by customer name, with the invoice count and amount due.
        var credit = new Dictionary<string, (int n, decimal sum)>();
        foreach (var inv in invoices)
        {
            decimal collected;
            // A split invoice with payment rows books each payment under its own mode. Example:
            // net 100, card 60, cash 50, change 10 gives Card 60 and Cash 40; collected is 110, so
            // nothing is due.
            if (inv.PaymentMode == PaymentMode.Split && inv.Payments.Count > 0)
            {
                foreach (var p in inv.Payments) Add(p.Mode.ToString(), p.Amount);
                collected = inv.Payments.Sum(p => p.Amount);
                Add("Cash", -inv.ChangeGiven); // сдача выдаётся наличными
            }
            else if (inv.PaymentMode is PaymentMode.Credit or PaymentMode.Split)
            {
                // Credit invoices, and split invoices without payment rows, count only the cash
                // actually kept. Example: net 500, paid 200, no change gives Cash 200 and 300 due.
                collected = inv.AmountPaid - inv.ChangeGiven;
                Add("Cash", collected);
            }
            else
            {
                // Any other mode is treated as fully paid, so nothing is due.
                collected = inv.NetTotal;
                Add(inv.PaymentMode.ToString(), inv.NetTotal);
            }
            var due = inv.NetTotal - collected;
            // Remainders of 0.004 or less are ignored, so rounding residue does not create credit
            // entries.
            if (due > 0.004m)
            {
                Add("Credit", due);
                // Invoices without a customer are pooled under "?".
                var name = inv.Customer?.Name ?? "?";
                var c = credit.GetValueOrDefault(name);
                credit[name] = (c.n + 1, c.sum + due);
            }
        }
        // Fixes the display order of the collection rows; modes not listed get key 99 and sort
        // after all listed ones.
        var order = new[] { "Cash", "Card", "Bank", "Wallet", "UpiQr", "Cheque", "Credit" };
        sections.Add(new DsrSectionDto("Collections", Table("dsr.collections", new[] {
            Col("PaidBy", ReportColumnKind.Text), Col("Amount", ReportColumnKind.Money, total: true) },
            byMode.OrderBy(kv => Array.IndexOf(order, kv.Key) is var i && i >= 0 ? i : 99)
                .Select(kv => new object[] { kv.Key, Math.Round(kv.Value, 2) }).ToList())));
        // Customers are sorted by amount due, largest first.
        var creditRows = credit.OrderByDescending(kv => kv.Value.sum)
            .Select(kv => new object[] { kv.Key, (decimal)kv.Value.n, Math.Round(kv.Value.sum, 2) }).ToList();
        sections.Add(new DsrSectionDto("Credit", Table("dsr.credit", new[] {
            Col("Customer", ReportColumnKind.Text), Col("Invoices", ReportColumnKind.Integer),
            Col("Amount", ReportColumnKind.Money, total: true) }, creditRows)));

        // 4) Наличная касса — поток за день и сверка пересчёта.
        var movements = await _db.ShiftCashMovements.AsNoTracking()
            .Where(m => shiftIds.Contains(m.ShiftSessionId)).ToListAsync(ct);
        // Only cash expenses dated that day are counted. The nullable sum makes an empty set give
        // 0 instead of throwing.
        var expenses = await _db.Expenses.AsNoTracking()
            .Where(e => e.ExpenseDate >= dayStart && e.ExpenseDate < dayEnd && e.PaymentMode == PaymentMode.Cash)
            .SumAsync(e => (decimal?)e.Amount, ct) ?? 0;
        // Only shifts with both expected and counted cash enter the reconciliation rows. For them
        // CashVariance must also be set, since its Value is read unchecked.
        var closed = shifts.Where(s => s.ClosingCashExpected.HasValue && s.ClosingCashCounted.HasValue).ToList();
        // The opening float sums every shift of the day, including ones still open.
        var cashRows = new List<object[]>
        {
            new object[] { "OpeningFloat", shifts.Sum(s => s.OpeningCash) },
            new object[] { "CashExpenses", expenses },
            new object[] { "SafeDrops", movements.Where(m => m.Kind == ShiftCashMovementKind.SafeDrop).Sum(m => m.Amount) },
            new object[] { "BankDeposits", movements.Where(m => m.Kind == ShiftCashMovementKind.BankDeposit).Sum(m => m.Amount) },
            new object[] { "ExpectedCash", closed.Sum(s => s.ClosingCashExpected!.Value) },
            new object[] { "CountedCash", closed.Sum(s => s.ClosingCashCounted!.Value) },
            new object[] { "CashDifference", closed.Sum(s => s.CashVariance!.Value) }
        };
        // Built directly, with no column marked for totals, because these rows are separate
        // figures rather than parts of one sum.
        sections.Add(new DsrSectionDto("Cash", new ReportResultDto("dsr.cash",
            new ReportColumnDto[] { Col("Item", ReportColumnKind.Text), Col("Amount", ReportColumnKind.Money) },
            cashRows, new object[2], false)));

        // 5) Танки — закрытие по объёму.
        var tanks = await _db.Tanks.AsNoTracking().Include(t => t.Product)
            .Where(t => t.IsActive && (stationWarehouseId == null || t.WarehouseId == stationWarehouseId))
            .OrderBy(t => t.Code).ToListAsync(ct);
        var tankIds = tanks.Select(t => t.Id).ToList();
        // Ordering by date and then Id makes the first and last dip well defined even when two
        // share a timestamp.
        var dips = await _db.TankDipReadings.AsNoTracking()
            .Where(d => tankIds.Contains(d.TankId) && d.DipDate >= dayStart && d.DipDate < dayEnd)
            .OrderBy(d => d.DipDate).ThenBy(d => d.Id).ToListAsync(ct);
        // Receipts use the supplier-stated liters, summed per tank for the day.
        var received = await _db.TankReceipts.AsNoTracking()
            .Where(r => tankIds.Contains(r.TankId) && r.ReceiptDate >= dayStart && r.ReceiptDate < dayEnd)
            .GroupBy(r => r.TankId).Select(g => new { g.Key, Liters = g.Sum(r => r.SupplierStatedQuantityLiters) })
            .ToDictionaryAsync(x => x.Key, x => x.Liters, ct);
        var tankRows = new List<object[]>();
        // Tanks are ordered by Code, so the first tank of each (product, warehouse) pair gets the
        // book figure. Book stock is the ledger sum of all entries before the end of the day,
        // which is the closing balance.
        var seenTankProducts = new HashSet<(int productId, int warehouseId)>();
        foreach (var t in tanks)
        {
            // Dips are filtered in memory from the day's list for each tank.
            var td = dips.Where(d => d.TankId == t.Id).ToList();
            // Остаток по журналу ведётся на пару (продукт, склад): резервуары с одним видом
            // топлива на одном складе делят его, поэтому он выводится только в первой строке пары.
            decimal? book = null;
            if (seenTankProducts.Add((t.ProductId, t.WarehouseId)))
                book = await _db.StockLedgerEntries.AsNoTracking()
                    .Where(e => e.ProductId == t.ProductId && e.WarehouseId == t.WarehouseId
                        && e.TransactionDate < dayEnd)
                    .SumAsync(e => (decimal?)e.QuantityChangeBaseUnit, ct) ?? 0;
            // A tank with no receipt shows the default value from GetValueOrDefault; the water
            // level comes from the last dip.
            tankRows.Add(new object[] {
                t.Name, t.Product?.Name,
                td.FirstOrDefault()?.DipValueLiters, // открытие — первый замер дня; null = нет
                received.GetValueOrDefault(t.Id),
                td.LastOrDefault()?.DipValueLiters, // закрытие — последний замер
                book, td.LastOrDefault()?.WaterLevelMm
            });
        }
        sections.Add(new DsrSectionDto("Tanks", Table("dsr.tanks", new[] {
            Col("Tank", ReportColumnKind.Text), Col("Product", ReportColumnKind.Text),
            Col("OpeningDip", ReportColumnKind.Quantity), Col("Received", ReportColumnKind.Quantity, total: true),
            Col("ClosingDip", ReportColumnKind.Quantity), Col("BookStock", ReportColumnKind.Quantity),
            Col("WaterMm", ReportColumnKind.Quantity) }, tankRows)));

        // 6) Смены дня.
        var shiftRows = shifts.Select(s => new object[] {
            (decimal)s.Id, s.User?.FullName, s.OpenedAt, s.ClosedAt, s.OpeningCash,
            s.ClosingCashExpected, s.ClosingCashCounted, s.CashVariance
        }).ToList();
        // Only CashDifference is totalled. Open shifts show null for the close and cash columns.
        sections.Add(new DsrSectionDto("Shifts", Table("dsr.shifts", new[] {
            Col("Shift", ReportColumnKind.Integer), Col("Attendant", ReportColumnKind.Text),
            Col("Opened", ReportColumnKind.DateTime), Col("Closed", ReportColumnKind.DateTime),
            Col("OpeningFloat", ReportColumnKind.Money), Col("ExpectedCash", ReportColumnKind.Money),
            Col("CountedCash", ReportColumnKind.Money), Col("CashDifference", ReportColumnKind.Money, total: true) },
            shiftRows)));

        // The report date is the normalised midnight, not the time passed in.
        return new DailySalesReportDto(dayStart, sections);
    }
}
