using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Interfaces;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>
/// Reports for the "vertical" business types: Restaurant, Retail/Pharmacy, Petrol Pump, Distribution, Fuel Distribution and
/// Production. Restaurant analytics cover order-type mix, per-waiter cover &amp; average check, table usage, hourly sales and
/// cancelled orders.
/// </summary>
internal static partial class BusinessTypeReports
{
    public static IEnumerable<ReportDefinition> All() =>
        Restaurant().Concat(PetrolPump()).Concat(Pharmacy()).Concat(Distribution()).Concat(FuelDistribution()).Concat(FuelStatementSections()).Concat(Production());

    private static IQueryable<RestaurantOrder> Orders(ReportContext ctx, bool settledOnly = true)
    {
        // The date range is half-open, counting OpenedAt from From up to but not including To, so
        // back-to-back ranges never count an order twice.
        var q = ctx.Db.RestaurantOrders.AsNoTracking().Where(o => o.OpenedAt >= ctx.From && o.OpenedAt < ctx.To);
        // By default only settled orders are counted, so open and cancelled orders never reach the
        // sales totals.
        return settledOnly ? q.Where(o => o.Status == RestaurantOrderStatus.Settled) : q;
    }

#if OTHER_DATA_MODEL // Guests, WaiterNameAtOrder, RunningTotal, SaleDiscounts, SaleReturns; BusinessTypeReports.OrderFacts builds the facts on this model
    private static async Task<List<OrderFact>> OrderFactsAsync(ReportContext ctx, bool settledOnly = true)
    {
        // ValueNet subtracts the order's discounts from RunningTotal, and Returns sums linked sale
        // returns. Both use a nullable Sum with ?? 0m so an order with no discount or return rows
        // gives zero instead of failing. For example, a total of 1200 with discounts of 100 and 50
        // gives a net of 1050.
        return await Orders(ctx, settledOnly).Select(o => new OrderFact(o.Id, o.OrderNo, o.OpenedAt, o.SettledAt, o.OrderType,
                o.Guests, o.WaiterNameAtOrder, o.RestaurantTableId, o.RestaurantTable!.Name, o.RestaurantTable.SectionName, o.RunningTotal,
                o.RunningTotal - (ctx.Db.SaleDiscounts.Where(d => d.RestaurantOrderId == o.Id).Sum(d => (decimal?)d.Amount) ?? 0m),
                ctx.Db.SaleReturns.Where(rt => rt.RestaurantOrderId == o.Id).Sum(rt => (decimal?)rt.Grand) ?? 0m, o.Notes))
            .ToListAsync();
    }
#endif

    /// <summary>
    /// This is one flattened row per restaurant order. Table is read through a null-forgiving
    /// navigation, so orders without a table carry a null TableId, and the table report filters
    /// those out.
    /// </summary>
#if LEGACY_DUPLICATE // another version of OrderFact; BusinessTypeReports.DistributionFuelProduction.cs holds the one its builder fills
    private sealed record OrderFact(int Id, string OrderNo, DateTime OpenedAt, DateTime? SettledAt, RestaurantOrderType Type, int Guests,
        string? Waiter, int? TableId, string Table, string? Section, decimal Value, decimal ValueNet, decimal Returns, string? Notes);
#endif

    // ---------------------------------------------------------------------------------------------------------------
    // Restaurant — order types, waiter performance (the cover + per-guest averages owners ask for), table usage, hourly, cancels
    // ---------------------------------------------------------------------------------------------------------------
    private static IEnumerable<ReportDefinition> Restaurant()
    {
        yield return R.Def("rst.orderTypes", "Restaurant", PermissionModule.Restaurant).For("Restaurant").F(ReportFilterKind.Date)
            .Cols(C.Code("OrderType"), C.Int("Orders"), C.Int("Guests"), C.Money("Value"), C.Money("AvgOrder", false), C.Pct("Share"))
            .Rows(async ctx =>
            {
                var o = await OrderFactsAsync(ctx);
                // The grand total is taken once over all types so each group's Share is its
                // fraction of every settled order in the range.
                var total = o.Sum(x => x.Value);
                return o.GroupBy(x => x.Type).OrderBy(g => g.Key)
                    .Select(g => ReportContext.Row(g.Key.ToString(), g.Count(), g.Sum(x => x.Guests), g.Sum(x => x.Value), ReportContext.Div(g.Sum(x => x.Value), g.Count()), ReportContext.Pct(g.Sum(x => x.Value), total)));
            });

        yield return R.Def("rst.waiters", "Restaurant", PermissionModule.Restaurant).For("Restaurant").F(ReportFilterKind.Date)
            .Cols(C.Text("Waiter"), C.Int("Orders"), C.Int("Guests"), C.Money("Value"), C.Money("PerGuest", false), C.Money("AvgOrder", false))
#if OTHER_DATA_MODEL // the waiter's name on the order (another version of OrderFact); ByWaiter reads this model
            .Rows(async ctx =>
            {
                var o = await OrderFactsAsync(ctx);
                return o.GroupBy(x => x.Waiter).OrderByDescending(g => g.Sum(x => x.Value))
                    .Select(g => ReportContext.Row(g.Key ?? "—", g.Count(), g.Sum(x => x.Guests), g.Sum(x => x.Value),
                        ReportContext.Div(g.Sum(x => x.Value), g.Sum(x => x.Guests)), ReportContext.Div(g.Sum(x => x.Value), g.Count())));
            });
#else
            .Rows(ByWaiter);
#endif

        yield return R.Def("rst.tables", "Restaurant", PermissionModule.Restaurant).For("Restaurant").F(ReportFilterKind.Date)
            .Cols(C.Text("Table"), C.Text("Section"), C.Int("Orders"), C.Int("Guests"), C.Money("Value"), C.Int("AvgMinutes", false))
            .Rows(async ctx =>
            {
                var o = await OrderFactsAsync(ctx);
                return o.Where(x => x.TableId != null).GroupBy(x => x.TableId).Select(g =>
                {
                    // Average minutes only uses orders that have a SettledAt. When none have
                    // settled, the column is left null rather than showing zero.
                    var done = g.Where(x => x.SettledAt != null).ToList();
                    return ReportContext.Row(g.First().Table, g.First().Section, g.Count(), g.Sum(x => x.Guests), g.Sum(x => x.Value),
                        done.Count == 0 ? (int?)null : (int)done.Average(x => (x.SettledAt!.Value - x.OpenedAt).TotalMinutes));
                }).OrderByDescending(r => (decimal)r[4]!);
            });

        yield return R.Def("rst.hourly", "Restaurant", PermissionModule.Restaurant).For("Restaurant").F(ReportFilterKind.Date)
            .Cols(C.Text("Hour"), C.Int("Orders"), C.Int("Guests"), C.Money("Value"))
            .Rows(async ctx =>
            {
                var o = await OrderFactsAsync(ctx);
                // Hours are bucketed by OpenedAt, so an order opened at 13:58 and settled at 14:20
                // lands in "13:00 - 13:59". Buckets with no orders produce no row.
                return o.GroupBy(x => x.OpenedAt.Hour).OrderBy(g => g.Key)
                    .Select(g => ReportContext.Row($"{g.Key:00}:00 - {g.Key:00}:59", g.Count(), g.Sum(x => x.Guests), g.Sum(x => x.Value)));
            });

        yield return R.Def("rst.cancelled", "Restaurant", PermissionModule.Restaurant).For("Restaurant").F(ReportFilterKind.Date)
            .Cols(C.Text("OrderNo"), C.Time("OpenedAt"), C.Code("OrderType"), C.Text("Table"), C.Text("Waiter"), C.Money("Value"), C.Text("Notes"))
#if OTHER_DATA_MODEL // the order notes on the fact and "cancel" in them (another version of OrderFact); OrderNotes reads this model
            .Rows(async ctx =>
            {
                var o = await OrderFactsAsync(ctx, settledOnly: false);
                // An order counts as cancelled only if it never settled, carries a value above
                // zero, and has "cancel" in its notes, in any case. Unsettled orders without that
                // note are treated as still open and left out.
                return o.Where(x => x.SettledAt == null && x.Value > 0 && x.Notes != null && x.Notes.Contains("cancel", StringComparison.OrdinalIgnoreCase))
                    .Select(x => ReportContext.Row(x.OrderNo, x.OpenedAt, x.Type, x.Table, x.Waiter, x.Value, x.Notes));
            });
#else
            .Rows(OrderNotes);
#endif
    }

    // ---------------------------------------------------------------------------------------------------------------
    // Petrol pump — nozzle reading statement (opening → closing per pump/nozzle, the litre-litre control), litres by product,
    // dip readings per tank, tank receipts, credit slips, nozzle tests, price history and tank stock
    // ---------------------------------------------------------------------------------------------------------------
    private static IEnumerable<ReportDefinition> PetrolPump()
    {
        yield return R.Def("pp.nozzleReadings", "PetrolPump", PermissionModule.PetrolPump).For("PetrolPump").F(ReportFilterKind.Date)
            .Cols(C.Time("OpenedAt"), C.Int("Shift", false), C.Text("Pump"), C.Text("Nozzle"), C.Text("Product"), C.Qty("OpeningReading", false), C.Qty("ClosingReading", false),
                C.Qty("Litres"), C.Money("Rate", false), C.Money("Amount"))
#if OTHER_DATA_MODEL // another data model (PetrolPumpReadings); MeterReadingsAsync reads this model
            .Rows(async ctx =>
            {
                var (from, to) = (ctx.From, ctx.To);
                return await ctx.Db.PetrolPumpReadings.AsNoTracking().Where(r => r.OpenedAt >= from && r.OpenedAt < to)
                    .Select(r => new object[] { r.OpenedAt, r.ShiftId, r.Pump!.Name, r.Nozzle!.Name, r.Product!.Name, r.OpeningReading, r.ClosingReading,
                        r.Litres, r.Rate, r.Amount })
                    .OrderBy(r => r[0]).ThenBy(r => r[2]).ThenBy(r => r[3]).ToListAsync();
            });
#else
            .Rows(MeterReadingsAsync);
#endif

        yield return R.Def("pp.litresByProduct", "PetrolPump", PermissionModule.PetrolPump).For("PetrolPump").F(ReportFilterKind.Date)
            .Cols(C.Date("Date"), C.Text("Product"), C.Qty("Litres"), C.Money("Amount"))
#if OTHER_DATA_MODEL // another data model (PetrolPumpReadings); DailyMovementAsync reads this model
            .Rows(async ctx =>
            {
                var (from, to) = (ctx.From, ctx.To);
                var rows = await ctx.Db.PetrolPumpReadings.AsNoTracking().Where(r => r.OpenedAt >= from && r.OpenedAt < to)
                    .Select(r => new { r.OpenedAt.Date, r.Product!.Name, r.Litres, r.Amount }).ToListAsync();
                return rows.GroupBy(r => new { r.Date, r.Name }).OrderBy(g => g.Key.Date).ThenBy(g => g.Key.Name)
                    .Select(g => ReportContext.Row(g.Key.Date, g.Key.Name, g.Sum(x => x.Litres), g.Sum(x => x.Amount)));
            });
#else
            .Rows(DailyMovementAsync);
#endif

        yield return R.Def("pp.dips", "PetrolPump", PermissionModule.PetrolPump).For("PetrolPump").F(ReportFilterKind.Date)
            .Cols(C.Time("DateTime"), C.Text("Tank"), C.Text("Product"), C.Qty("DipMm", false), C.Qty("DipLitres", false), C.Qty("WaterMm", false), C.Text("Notes"))
#if OTHER_DATA_MODEL // another data model (PetrolPumpDipReadings); TankDipRegister reads this model
            .Rows(async ctx =>
            {
                var (from, to) = (ctx.From, ctx.To);
                return await ctx.Db.PetrolPumpDipReadings.AsNoTracking().Where(d => d.RecordedAt >= from && d.RecordedAt < to)
                    .Select(d => new object[] { d.RecordedAt, d.Tank!.Name, d.Tank.Product!.Name, d.DipMm, d.DipLitres, d.WaterMm, d.Notes })
                    .OrderBy(r => r[0]).ToListAsync();
            });
#else
            .Rows(TankDipRegister);
#endif

        yield return R.Def("pp.tankReceipts", "PetrolPump", PermissionModule.PetrolPump).For("PetrolPump").F(ReportFilterKind.Date, ReportFilterKind.Supplier)
            .Cols(C.Date("Date"), C.Text("Tank"), C.Text("Supplier"), C.Qty("StatedLitres"), C.Qty("DipBefore", false), C.Qty("DipAfter", false),
                C.Qty("ReceivedLitres"), C.Qty("ShortExcess"))
            .Rows(TankReceiptRowsAsync);

        yield return R.Def("pp.creditSlips", "PetrolPump", PermissionModule.PetrolPump).For("PetrolPump").F(ReportFilterKind.Date, ReportFilterKind.Customer)
            .Cols(C.Date("Date"), C.Text("SlipNo"), C.Text("Customer"), C.Text("Vehicle"), C.Text("Product"), C.Qty("Litres"), C.Money("Rate", false), C.Money("Amount"))
            .Rows(CreditSlipRowsAsync);

        yield return R.Def("pp.creditByVehicle", "PetrolPump", PermissionModule.PetrolPump).For("PetrolPump").F(ReportFilterKind.Date, ReportFilterKind.Customer)
            .Cols(C.Text("Customer"), C.Text("Vehicle"), C.Int("Slips"), C.Qty("Litres"), C.Money("Amount"))
            .Rows(CreditByVehicleRowsAsync);

        yield return R.Def("pp.nozzleTests", "PetrolPump", PermissionModule.PetrolPump).For("PetrolPump").F(ReportFilterKind.Date)
            .Cols(C.Date("Date"), C.Text("Pump"), C.Text("Nozzle"), C.Text("Tester"), C.Qty("TestLitres", false), C.Qty("Dispensed", false),
                C.Qty("VarianceLitres", false), C.Pct("VariancePct"), C.Code("Result"))
            .Rows(NozzleTestRowsAsync);

        // This report has no date filter and lists the full price history.
        yield return R.Def("pp.priceHistory", "PetrolPump", PermissionModule.PetrolPump).For("PetrolPump")
            .Cols(C.Time("EffectiveFrom"), C.Text("Product"), C.Money("Rate", false), C.Money("Change", false))
            .Rows(PriceHistoryRowsAsync);

        // This report has no date filter, since it shows current tank stock.
        yield return R.Def("pp.tankStock", "PetrolPump", PermissionModule.PetrolPump).For("PetrolPump")
            .Cols(C.Text("Tanks"), C.Text("Product"), C.Qty("Capacity"), C.Qty("BookStock"), C.Pct("FullPct"), C.Qty("Ullage"), C.Qty("LastDip", false), C.Time("LastDipAt"))
            .Rows(TankStockRowsAsync);
    }

    // ---------------------------------------------------------------------------------------------------------------
    // Pharmacy — drug register (the prescription-drug movement log, control-substance gated), prescriptions, schedule/generic
    // /manufacturer mix, cold-chain stock, pharmacist hours
    // ---------------------------------------------------------------------------------------------------------------
    private static IEnumerable<ReportDefinition> Pharmacy()
    {
        yield return R.Def("ph.controlled", "Pharmacy", PermissionModule.Pharmacy).For("Pharmacy").F(ReportFilterKind.Date, ReportFilterKind.ControlledSubstance)
            .Cols(C.Time("DateTime"), C.Text("Product"), C.Qty("Qty"), C.Text("InvoiceNo"), C.Text("Patient"), C.Text("PatientCnic"),
                C.Text("Doctor"), C.Text("DoctorLicense"), C.Text("Pharmacist"))
#if OTHER_DATA_MODEL // another data model (ProductMovements, ProductType.Drug, ControlledSubstanceProductId); GetControlledSubstanceDispensingAsync reads this model
            .Rows(async ctx =>
            {
                var (from, to, nullableProductId) = (ctx.From, ctx.To, ctx.ControlledSubstanceProductId);
                // With a product picked in the filter, only that product's movements are listed.
                // Otherwise every drug flagged as a prescription drug or in schedule X is
                // included. Non-drug products never appear in either case.
                return await ctx.Db.ProductMovements.AsNoTracking().Where(m => m.DateTime >= from && m.DateTime < to && m.Product!.Type == ProductType.Drug
                        && (nullableProductId != null ? m.ProductId == nullableProductId : m.Product.IsPrescriptionDrug || m.Product.DrugSchedule == DrugSchedule.X))
                    .Select(m => new object[] { m.DateTime, m.Product!.Name, m.Quantity, m.Reference, m.PatientName, m.PatientCnic,
                        m.PrescriberName, m.PrescriberLicense, m.CreatedBy!.FullName })
                    .OrderBy(r => r[0]).ToListAsync();
            });
#else
            .Rows(GetControlledSubstanceDispensingAsync);
#endif

        yield return R.Def("ph.prescriptions", "Pharmacy", PermissionModule.Pharmacy).For("Pharmacy").F(ReportFilterKind.Date)
            .Cols(C.Date("Date"), C.Text("Patient"), C.Text("Doctor"), C.Int("Items"), C.Qty("Prescribed"), C.Qty("Dispensed"), C.Code("Status"))
#if OTHER_DATA_MODEL // another data model (Prescription.Date, Items); PrescriptionRegisterAsync reads this model
            .Rows(async ctx =>
            {
                var (from, to) = (ctx.From, ctx.To);
                return await ctx.Db.Prescriptions.AsNoTracking().Where(p => p.Date >= from && p.Date < to)
                    .Select(p => new object[] { p.Date, p.PatientName, p.DoctorName, p.Items.Count,
                        p.Items.Sum(i => i.Qty), p.Items.Sum(i => i.DispensedQty), p.Status })
                    .OrderBy(r => r[0]).ToListAsync();
            });
#else
            .Rows(PrescriptionRegisterAsync);
#endif

        yield return R.Def("ph.bySchedule", "Pharmacy", PermissionModule.Pharmacy).For("Pharmacy").F(ReportFilterKind.Date)
            .Cols(C.Code("Schedule"), C.Int("Products"), C.Qty("Qty"), C.Money("Sales"), C.Pct("Share"))
            .Rows(async ctx => Share(await ctx.SaleLineFactsAsync(), l => l.Schedule.ToString()));

        yield return R.Def("ph.byGeneric", "Pharmacy", PermissionModule.Pharmacy).For("Pharmacy").F(ReportFilterKind.Date)
            .Cols(C.Text("Generic"), C.Int("Products"), C.Qty("Qty"), C.Money("Sales"), C.Pct("Share"))
            .Rows(async ctx => Share(await ctx.SaleLineFactsAsync(), l => string.IsNullOrWhiteSpace(l.Generic) ? "-" : l.Generic!.Trim()));

        yield return R.Def("ph.byManufacturer", "Pharmacy", PermissionModule.Pharmacy).For("Pharmacy").F(ReportFilterKind.Date)
            .Cols(C.Text("Manufacturer"), C.Int("Products"), C.Qty("Qty"), C.Money("Sales"), C.Pct("Share"))
            .Rows(async ctx => Share(await ctx.SaleLineFactsAsync(), l => string.IsNullOrWhiteSpace(l.Manufacturer) ? "-" : l.Manufacturer!.Trim()));

        yield return R.Def("ph.coldChain", "Pharmacy", PermissionModule.Pharmacy).For("Pharmacy").F(ReportFilterKind.ColdChain)
            .Cols(C.Text("Product"), C.Text("Generic"), C.Text("Manufacturer"), C.Qty("Qty"), C.Money("CostValue"))
            .Rows(async ctx =>
            {
                var stock = await ctx.StockOnHandAsync();
                // A product missing from the stock map counts as zero and is skipped. This means
                // the stock[p.Id] lookups that follow only run for ids already present.
                return (await ctx.ProductsAsync()).Where(p => p.ColdChain && stock.GetValueOrDefault(p.Id) > 0)
                    .Select(p => ReportContext.Row(p.Name, p.Generic, p.Manufacturer, stock[p.Id], stock[p.Id] * p.Cost));
            });

        yield return R.Def("ph.pharmacistShifts", "Pharmacy", PermissionModule.Pharmacy).For("Pharmacy").F(ReportFilterKind.Date)
            .Cols(C.Text("Pharmacist"), C.Text("License"), C.Time("StartedAt"), C.Time("EndedAt"), C.Qty("Hours"))
#if OTHER_DATA_MODEL // another data model (CashierShifts, DrugLicenseNumber, LicensePrefix); PharmacistActivationsAsync reads this model
            .Rows(async ctx =>
            {
                var (from, to) = (ctx.From, ctx.To);
                // Only shifts whose user has a drug license number are counted, which is what
                // marks them as pharmacist shifts.
                var s = await ctx.Db.CashierShifts.AsNoTracking().Include(c => c.User)
                    .Where(c => c.StartedAt >= from && c.StartedAt < to && c.User!.DrugLicenseNumber != null)
                    .Select(c => new { Pharm = c.User!.Username, c.User.DrugLicenseNumber, c.StartedAt, c.EndedAt })
                    .OrderBy(x => x.StartedAt).ToListAsync();
                // Shifts still open are counted up to now, and every shift is cut off at the
                // report end, so a shift running past To only counts hours inside the range. Rows
                // whose clipped end falls before their start are dropped rather than shown with
                // negative hours.
                return s.Select(x => new { Pharm = x.Pharm!, License = LicensePrefix.Match(x.DrugLicenseNumber!).Value.NonEmpty()!, x.StartedAt,
                        EndedAt = Min(x.EndedAt ?? Now, to) }).Where(x => x.EndedAt >= x.StartedAt)
                    .Select(x => new object[] { x.Pharm, x.License, x.StartedAt, x.EndedAt, Math.Round((decimal)(x.EndedAt - x.StartedAt).TotalHours, 2) });
            });
#else
            .Rows(PharmacistActivationsAsync);
#endif
    }
}
