using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

internal static partial class BusinessTypeReports
{
    // ----------------------- shared transforms -----------------------

    private static IEnumerable<object[]> Share(List<ReportContext.SaleLineFact> lines, Func<ReportContext.SaleLineFact, string> key)
    {
        // The total covers every line, so the Share column of all groups adds up to 100% of
        // revenue in the input.
        var total = lines.Sum(l => l.Revenue);
        return lines.GroupBy(key)
            .Select(g => new { Key = g.Key, P = g.Select(l => l.ProductId).Distinct().Count(), Q = g.Sum(l => l.Qty), S = g.Sum(l => l.Revenue) })
            .OrderByDescending(x => x.S).Select(x => ReportContext.Row(x.Key, x.P, x.Q, x.S, ReportContext.Pct(x.S, total)));
    }

    // =====================================================================
    // ============================ DISTRIBUTION ===========================
    // =====================================================================
    private static IEnumerable<ReportDefinition> Distribution()
    {
        yield return R.Def("dst.bookedOrders", "Distribution", PermissionModule.Distribution)
            .For("Distribution").F(ReportFilterKind.Period, ReportFilterKind.Driver)
            .Cols(C.Time("DateTime"), C.Text("OrderBooker"), C.Text("Outlet"), C.Text("Route"), C.Int("Items"), C.Money("Value"), C.Code("Status"), C.Text("RejectionReason"))
#if OTHER_DATA_MODEL // another data model (OrderBookings, ctx.Query, NameUsersAsync); Dist_Order_Booking reads this model
            .Rows(async ctx =>
            {
                var rows = await ctx.Db.OrderBookings.AsNoTracking()
                    .Where(o => o.BookedAt >= ctx.Query.From && o.BookedAt <= ctx.Query.To)
                    .Where(o => ctx.Query.OrderBookerId == null || o.OrderBookerUserId == ctx.Query.OrderBookerId || o.ApprovedByUserId == ctx.Query.OrderBookerId)
                    .ToListAsync(ctx.Ct);
                // Both the booker and the approver are named, because the filter above matches a
                // user in either role.
                await ctx.NameUsersAsync(rows.SelectMany(r => new[] { r.OrderBookerUserId, r.ApprovedByUserId }));
                // The OrderBooker column shows only the booker, even when the row matched through
                // ApprovedByUserId.
                return rows.OrderByDescending(o => o.BookedAt).Select(o => ReportContext.Row(o.BookedAt, ctx.User(o.OrderBookerUserId), o.CustomerName, o.Route, o.Lines.Count, o.Total, o.Status.ToString(), o.RejectionReason));
            });
#else
            .Rows(Dist_Order_Booking);
#endif

        yield return R.Def("dst.deliveries", "Distribution", PermissionModule.Distribution).For("Distribution")
            .F(ReportFilterKind.Period, ReportFilterKind.Driver).Cols(C.Text("InvoiceNo"), C.Text("Driver"), C.Text("Customer"), C.Time("AssignedAt"), C.Time("CompletedAt"), C.Code("Status"), C.Money("Due"), C.Money("Collected"), C.Text("Notes"))
#if OTHER_DATA_MODEL // another data model (DeliveryOrders, ctx.Query, NameUsersAsync); DeliveryOrders reads this model
            .Rows(async ctx =>
            {
                var rows = await ctx.Db.DeliveryOrders.AsNoTracking()
                    .Where(d => (d.AssignedAt ?? d.CompletedAt ?? d.CreatedAt) >= ctx.Query.From && (d.AssignedAt ?? d.CompletedAt ?? d.CreatedAt) <= ctx.Query.To)
                    .Where(d => ctx.Query.DriverId == null || d.DriverUserId == ctx.Query.DriverId)
                    .ToListAsync(ctx.Ct);
                // Driver ids of zero or below are not looked up, so only real driver ids go to
                // NameUsersAsync.
                await ctx.NameUsersAsync(rows.Where(r => r.DriverUserId > 0).Select(r => r.DriverUserId));
                // Rows are sorted by CreatedAt, not by the fallback date used in the filter. When
                // the invoice is not loaded, the sale invoice id is shown as "#id".
                return rows.OrderByDescending(d => d.CreatedAt).Select(d => ReportContext.Row(d.Invoice?.InvoiceNumber ?? $"#{d.SaleInvoiceId}", ctx.User(d.DriverUserId), d.CustomerName, d.AssignedAt, d.CompletedAt, d.Status, d.CodAmount, d.CollectedAmount, d.Notes));
            });
#else
            .Rows(DeliveryOrders);
#endif

        yield return R.Def("dst.driverCollections", "Distribution", PermissionModule.Distribution)
            .For("Distribution").F(ReportFilterKind.Period)
            .Cols(C.Text("Driver"), C.Int("Deliveries"), C.Int("Delivered"), C.Int("Failed"), C.Money("Due"), C.Money("Collected"), C.Money("Uncollected"))
#if OTHER_DATA_MODEL // another data model (DeliveryOrders, DeliveryOrderStatus, NameUsersAsync); DriverPerformance reads this model
            .Rows(async ctx =>
            {
                // This report dates deliveries by AssignedAt, then CreatedAt, and ignores
                // CompletedAt, unlike dst.deliveries.
                var rows = await ctx.Db.DeliveryOrders.AsNoTracking()
                    .Where(d => (d.AssignedAt ?? d.CreatedAt) >= ctx.Query.From && (d.AssignedAt ?? d.CreatedAt) <= ctx.Query.To).ToListAsync(ctx.Ct);
                await ctx.NameUsersAsync(rows.Where(r => r.DriverUserId > 0).Select(r => r.DriverUserId));
                // Failed counts both Failed and Cancelled. Uncollected is Due minus Collected
                // without clamping. For example, Due 500 and Collected 650 give -150.
                return rows.GroupBy(d => d.DriverUserId).Select(g => new
                {
                    D = ctx.User(g.Key), N = g.Count(), Del = g.Count(d => d.Status == DeliveryOrderStatus.Delivered), F = g.Count(d => d.Status is DeliveryOrderStatus.Failed or DeliveryOrderStatus.Cancelled),
                    Due = g.Sum(d => d.CodAmount), Col = g.Sum(d => d.CollectedAmount)
                }).OrderByDescending(x => x.Col).Select(x => ReportContext.Row(x.D, x.N, x.Del, x.F, x.Due, x.Col, x.Due - x.Col));
            });
#else
            .Rows(DriverPerformance);
#endif

        yield return R.Def("dst.channelSales", "Distribution", PermissionModule.Distribution)
            .For("Distribution").F(ReportFilterKind.Period)
            .Cols(C.Text("Channel"), C.Int("Outlets"), C.Int("Invoices"), C.Money("Net"), C.Pct("Share"))
#if OTHER_DATA_MODEL // another data model (SaleInvoices, SaleInvoiceStatus, LookupAsync); the rows below read this model
            .Rows(async ctx =>
            {
                // Invoices with no customer are left out, so the channel totals cover only
                // invoices sold to customers.
                var facts = await ctx.Db.SaleInvoices.AsNoTracking()
                    .Where(i => i.CreatedAt >= ctx.Query.From && i.CreatedAt <= ctx.Query.To && i.Status != SaleInvoiceStatus.Cancelled && i.CustomerId != null)
                    .Select(i => new { i.NetTotal, Channel = i.Customer!.OutletChannel })
                    .ToListAsync(ctx.Ct);
                // Channel codes are shown by their lookup label, and the raw code is used when no
                // label exists.
                var ch = await ctx.LookupAsync("channel");
                // Outlets counts every non-deleted customer in the channel, not only those who
                // bought in the period. A channel that has outlets but no invoices gets no row.
                var outlets = await ctx.Db.Customers.AsNoTracking().Where(c => !c.IsDeleted && c.OutletChannel != null).GroupBy(c => c.OutletChannel!).Select(g => new { g.Key, N = g.Count() }).ToListAsync(ctx.Ct);
                // Share is the channel's net total over the net total of all included invoices.
                var total = facts.Sum(f => f.NetTotal);
                return facts.GroupBy(f => f.Channel!).Select(g => new { g.Key, Inv = g.Count(), Net = g.Sum(f => f.NetTotal) })
                    .OrderByDescending(x => x.Net).Select(x => ReportContext.Row(ch.GetValueOrDefault(x.Key, x.Key), outlets.FirstOrDefault(o => o.Key == x.Key)?.N ?? 0, x.Inv, x.Net, ReportContext.Pct(x.Net, total)));
            });
#else
            .Rows(async ctx =>
            {
                // Completed sales of the period by their customer's outlet channel ("-" for none);
                // Outlets counts every customer in the channel, Share is of all the period's sales.
                var facts = await ctx.Sales().Select(i => new { i.NetTotal, Channel = i.Customer!.OutletChannel }).ToListAsync(ctx.Ct);
                var outlets = (await ctx.Db.Customers.AsNoTracking().Select(c => c.OutletChannel).ToListAsync(ctx.Ct))
                    .GroupBy(c => string.IsNullOrWhiteSpace(c) ? "-" : c).ToDictionary(g => g.Key, g => g.Count());
                var total = facts.Sum(f => f.NetTotal);
                return facts.GroupBy(f => string.IsNullOrWhiteSpace(f.Channel) ? "-" : f.Channel).Select(g => new { g.Key, Inv = g.Count(), Net = g.Sum(f => f.NetTotal) })
                    .OrderByDescending(x => x.Net).Select(x => ReportContext.Row(x.Key, outlets.GetValueOrDefault(x.Key), x.Inv, x.Net, ReportContext.Pct(x.Net, total)));
            });
#endif

        yield return R.Def("dst.outletsNotOrdering", "Distribution", PermissionModule.Distribution)
            .For("Distribution").F(ReportFilterKind.Days)
            .DefaultDays(14)
            .Cols(C.Text("Route"), C.Text("Outlet"), C.Text("Phone"), C.Date("LastOrder"), C.Int("DaysSince", total: false))
#if OTHER_DATA_MODEL // another data model (OrderBookings by customer name and route, ctx.Query); the rows below read this model
            .Rows(async ctx =>
            {
                // The cutoff is a UTC date. For example, with Days = 14 on the 20th the cutoff is
                // the 6th, and orders booked on the 6th still count as recent.
                var cutoff = DateTime.UtcNow.Date.AddDays(-ctx.Query.Days);
                // The last booking is taken per customer name and route over all time, not limited
                // to the query period.
                var last = await ctx.Db.OrderBookings.AsNoTracking()
                    .GroupBy(o => new { o.CustomerName, o.Route }).Select(g => new { g.Key.CustomerName, g.Key.Route, Last = g.Max(o => o.BookedAt) }).ToListAsync(ctx.Ct);
                // Activity is matched by customer name only. A name with a recent booking on any
                // route counts as active.
                var active = last.Where(a => a.Last >= cutoff).Select(a => a.CustomerName).ToHashSet();
                var outlets = await ctx.Db.Customers.AsNoTracking().Where(c => !c.IsDeleted).Select(c => new { c.Name, Mobile = c.Phone }).ToListAsync(ctx.Ct);
                var stale = outlets.Where(o => !active.Contains(o.Name)).ToList();
                // The route and last date come from the latest booking under the outlet's name.
                // When the outlet has never booked, those fields are empty and DaysSince is null.
                return stale.Select(o => new { o, when = last.Where(a => a.CustomerName == o.Name).MaxBy(a => a.Last) })
                    .OrderBy(x => x.o.Name).Select(x => ReportContext.Row(x.when?.Route, x.o.Name, x.o.Mobile, x.when?.Last, x.when == null ? (int?)null : (int)(DateTime.UtcNow.Date - x.when.Last.Date).TotalDays));
            });
#else
            .Rows(async ctx =>
            {
                // Customers with no booked order on or after the cutoff (UTC date less Days), with
                // their route, the date of their last booking over all time and the days since it.
                var cutoff = DateTime.UtcNow.Date.AddDays(-ctx.P.Days);
                var last = (await ctx.Db.BookedOrders.AsNoTracking().Select(o => new { o.CustomerId, o.BookedAt }).ToListAsync(ctx.Ct))
                    .GroupBy(o => o.CustomerId).ToDictionary(g => g.Key, g => g.Max(o => o.BookedAt));
                var outlets = await ctx.Db.Customers.AsNoTracking()
                    .Select(c => new { c.Id, c.Name, Mobile = c.Phone, Route = c.Route != null ? c.Route.Name : null }).ToListAsync(ctx.Ct);
                return outlets.Select(o => new { o, when = last.TryGetValue(o.Id, out var l) ? l : (DateTime?)null })
                    .Where(x => x.when == null || x.when < cutoff)
                    .OrderBy(x => x.o.Name).Select(x => ReportContext.Row(x.o.Route, x.o.Name, x.o.Mobile, x.when, x.when == null ? (int?)null : (int)(DateTime.UtcNow.Date - x.when.Value.Date).TotalDays));
            });
#endif
    }

    // =====================================================================
    // ========================== FUEL DISTRIBUTION ========================
    // =====================================================================
    private static IEnumerable<ReportDefinition> FuelDistribution()
    {
        yield return R.Def("fd.tankerUtilisation", "FuelDistribution", PermissionModule.FuelDistribution)
            .For("FuelDistribution").F(ReportFilterKind.Period)
            .Cols(C.Text("Tanker"), C.Text("RegistrationNo"), C.Qty("Capacity", total: false), C.Int("Trips"), C.Qty("LitresLoaded"), C.Pct("AvgFillPct"), C.Int("ActiveDays"))
#if OTHER_DATA_MODEL // another data model (FuelTankers, LoadedLitres, ctx.Query, SaDate); the rows below read this model
            .Rows(async ctx =>
            {
                var trips = await ctx.Db.FuelTrips.AsNoTracking().Where(t => t.LoadedAt >= ctx.Query.From && t.LoadedAt <= ctx.Query.To && t.Status != FuelTripStatus.Cancelled)
                    .ToListAsync(ctx.Ct);
                // Every tanker is loaded once, so a trip whose tanker id is not found still gets a
                // row, with no name and zero capacity.
                var tankers = await ctx.Db.FuelTankers.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t, ctx.Ct);
                return trips.GroupBy(t => t.FuelTankerId).Select(g =>
                {
                    var t = tankers.GetValueOrDefault(g.Key);
                    // ActiveDays counts distinct SaDate values of LoadedAt, not distinct
                    // timestamps.
                    return new { t?.Name, t?.RegistrationNo, Cap = t?.Capacity ?? 0m, N = g.Count(), L = g.Sum(x => x.LoadedLitres), Days = g.Select(x => x.LoadedAt.SaDate()).Distinct().Count() };
                }).OrderByDescending(x => x.L)
                .Select(x => ReportContext.Row(x.Name, x.RegistrationNo, x.Cap, x.N, x.L, x.Cap == 0 ? 0 : Math.Round(x.L / x.N / x.Cap * 100m, 1), x.Days));
            });
#else
            .Rows(async ctx =>
            {
                // The period's trips that are not cancelled, with the litres of their loads, per tanker.
                var trips = await ctx.Db.FuelTrips.AsNoTracking().Where(t => t.LoadedAt >= ctx.From && t.LoadedAt < ctx.To && t.Status != FuelTripStatus.Cancelled)
                    .Select(t => new { t.TankerId, t.LoadedAt, Litres = t.Loads.Select(l => l.QuantityLiters).ToList() }).ToListAsync(ctx.Ct);
                var tankers = await ctx.Db.Tankers.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t, ctx.Ct);
                return trips.GroupBy(t => t.TankerId).Select(g =>
                {
                    var t = tankers.GetValueOrDefault(g.Key);
                    return new { t?.Name, t?.RegistrationNo, Cap = t?.CapacityLiters ?? 0m, N = g.Count(), L = g.Sum(x => x.Litres.Sum()), Days = g.Select(x => x.LoadedAt.Date).Distinct().Count() };
                }).OrderByDescending(x => x.L)
                .Select(x => ReportContext.Row(x.Name, x.RegistrationNo, x.Cap, x.N, x.L, x.Cap == 0 ? 0 : Math.Round(x.L / x.N / x.Cap * 100m, 1), x.Days));
            });
#endif

        yield return R.Def("fd.deliveryRegister", "FuelDistribution", PermissionModule.FuelDistribution).For("FuelDistribution")
            .F(ReportFilterKind.Period, ReportFilterKind.Product, ReportFilterKind.Tanker).Cols(C.Text("DeliveryNo"), C.Time("DateTime"), C.Text("TripNo"), C.Text("Station"), C.Text("Product"), C.Qty("Litres"), C.Money("Rate", total: false), C.Money("Amount"), C.Code("Status"))
#if OTHER_DATA_MODEL // another data model (Trip, FuelProductId, ctx.Query, LookupAsync); FuelDeliveryAsync reads this model
            .Rows(async ctx =>
            {
                // Cancelled deliveries are kept here, unlike the variance and station reports
                // below.
                var d = await ctx.Db.FuelDeliveries.AsNoTracking().Include(x => x.Trip)
                    .Where(x => x.DeliveredAt >= ctx.Query.From && x.DeliveredAt <= ctx.Query.To)
                    .Where(x => ctx.Query.ProductId == null || x.FuelProductId == ctx.Query.ProductId)
                    .Where(x => ctx.Query.CustomerId == null || x.CustomerId == ctx.Query.CustomerId)
                    .Where(x => ctx.Query.TankerId == null || (x.Trip != null && x.Trip.FuelTankerId == ctx.Query.TankerId))
                    .OrderByDescending(x => x.DeliveredAt).ToListAsync(ctx.Ct);
                var p = await ctx.LookupAsync("product");
                var c = await ctx.LookupAsync("customer");
                // Station and product names come from lookups keyed by id text. A missing key
                // gives an empty cell.
                return d.Select(x => ReportContext.Row(x.DeliveryNumber, x.DeliveredAt, x.Trip?.TripNumber, c.GetValueOrDefault(x.CustomerId.ToString()), p.GetValueOrDefault(x.FuelProductId.ToString()), x.DeliveredLitres, x.Fuel?.Rate, x.Total, x.Status.ToString()));
            });
#else
            .Rows(FuelDeliveryAsync);
#endif

        yield return R.Def("fd.meterVariance", "FuelDistribution", PermissionModule.FuelDistribution)
            .For("FuelDistribution").F(ReportFilterKind.Period, ReportFilterKind.Product)
            .Cols(C.Text("DeliveryNo"), C.Date("Date"), C.Text("Station"), C.Text("Product"), C.Qty("Litres"), C.Qty("MeterLitres"), C.Qty("Variance"), C.Pct("VariancePct"))
#if OTHER_DATA_MODEL // another data model (FuelProductId, DeliveredLitres, ctx.Query, LookupAsync); FuelDeliveryVarianceAsync reads this model
            .Rows(async ctx =>
            {
                var d = await ctx.Db.FuelDeliveries.AsNoTracking().Where(x => x.Status != FuelDeliveryStatus.Cancelled && x.DeliveredAt >= ctx.Query.From && x.DeliveredAt <= ctx.Query.To)
                    .Where(x => ctx.Query.ProductId == null || x.FuelProductId == ctx.Query.ProductId).ToListAsync(ctx.Ct);
                var p = await ctx.LookupAsync("product");
                var c = await ctx.LookupAsync("customer");
                // VariancePct is Variance over delivered litres, rounded to 3 places. For example,
                // 15 L on 5,000 L gives 0.3. Zero delivered litres yields 0.
                return d.Select(x => ReportContext.Row(x.DeliveryNumber, x.DeliveredAt, c.GetValueOrDefault(x.CustomerId.ToString()), p.GetValueOrDefault(x.FuelProductId.ToString()), x.DeliveredLitres, x.MeterLitres, x.Variance, x.DeliveredLitres == 0 ? 0 : Math.Round(x.Variance / x.DeliveredLitres * 100m, 3)));
            });
#else
            .Rows(FuelDeliveryVarianceAsync);
#endif

        yield return R.Def("fd.stationProduct", "FuelDistribution", PermissionModule.FuelDistribution)
            .For("FuelDistribution").F(ReportFilterKind.Period)
            .Cols(C.Text("Station"), C.Text("Product"), C.Int("Deliveries"), C.Qty("Litres"), C.Money("Amount"), C.Money("AvgRate", total: false))
#if OTHER_DATA_MODEL // another data model (FuelProductId, DeliveredLitres, ctx.Query, LookupAsync); FuelByProductAsync reads this model
            .Rows(async ctx =>
            {
                var d = await ctx.Db.FuelDeliveries.AsNoTracking().Where(x => x.Status != FuelDeliveryStatus.Cancelled && x.DeliveredAt >= ctx.Query.From && x.DeliveredAt <= ctx.Query.To).ToListAsync(ctx.Ct);
                var p = await ctx.LookupAsync("product");
                var c = await ctx.LookupAsync("customer");
                return d.GroupBy(x => new { S = x.CustomerId, P = x.FuelProductId }).Select(g => new
                {
                    s = c.GetValueOrDefault(g.Key.S.ToString()), pr = p.GetValueOrDefault(g.Key.P.ToString()),
                    n = g.Count(), l = g.Sum(x => x.DeliveredLitres), a = g.Sum(x => x.Total)
                }).OrderByDescending(x => x.l).Select(x => ReportContext.Row(x.s, x.pr, x.n, x.l, x.a, x.l == 0 ? 0 : Math.Round(x.a / x.l, 2)));
            });
#else
            .Rows(FuelByProductAsync);
#endif

        yield return R.Def("fd.adjustments", "FuelDistribution", PermissionModule.FuelDistribution)
            .For("FuelDistribution").F(ReportFilterKind.Period)
            .Cols(C.Text("AdjustmentNo"), C.Time("DateTime"), C.Text("TripNo"), C.Text("Product"), C.Code("Kind"), C.Qty("Litres"), C.Code("Status"), C.Code("Tolerance"), C.Text("Reason"))
#if OTHER_DATA_MODEL // another data model (FuelStockAdjustments, ctx.Query, LookupAsync); LoadingVariations reads this model
            .Rows(async ctx =>
            {
                var a = await ctx.Db.FuelStockAdjustments.AsNoTracking().Include(x => x.Trip)
                    .Where(x => x.RecordedAt >= ctx.Query.From && x.RecordedAt <= ctx.Query.To).OrderByDescending(x => x.RecordedAt).ToListAsync(ctx.Ct);
                var p = await ctx.LookupAsync("product");
                // The Tolerance column shows only "Within" or "Exceeds", taken from
                // WithinTolerance.
                return a.Select(x => ReportContext.Row(x.AdjustmentNumber, x.RecordedAt, x.Trip?.TripNumber, p.GetValueOrDefault(x.FuelProductId.ToString()), x.Kind.ToString(), x.Litres, x.Status.ToString(), x.WithinTolerance ? "Within" : "Exceeds", x.Reason));
            });
#else
            .Rows(LoadingVariations);
#endif
    }

    // =====================================================================
    // ========================== FUEL STATEMENT ===========================
    // =====================================================================
    // The fuel delivery statement: incoming purchases from the depot (tanker
    // loads) and outgoing sales to stations (deliveries), plus the per-trip
    // reconciliation.
    private static IEnumerable<ReportDefinition> FuelStatementSections()
    {
        // INCOMING — purchases: each tanker load priced by its supply batch's
        // purchase price and traced back to the depot invoice / order / driver.
        yield return R.Def("fd.incoming", "FuelDistribution", PermissionModule.FuelDistribution)
            .For("FuelDistribution")
            .F(ReportFilterKind.Period, ReportFilterKind.Supplier, ReportFilterKind.Tanker)
            .Cols(
                C.Time("DateTime"), C.Code("TripNo"), C.Code("PurchaseInvoiceNo"), C.Code("DepotInvoiceNo"), C.Code("DepotOrderNo"),
                C.Text("Depot"), C.Text("Tanker"), C.Text("Driver"), C.Text("Product"),
                C.Qty("Litres"), C.Money("Rate", total: false), C.Money("Amount"), C.Code("Status"))
#if OTHER_DATA_MODEL // another data model (FuelTankers, FuelProducts, LoadedLitres, TripSupplyBatchesAsync, ctx.Query); FuelLoadRegister reads this model
            .Rows(async ctx =>
            {
                // Only trips that actually loaded fuel (more than 0 litres) and are not cancelled
                // are taken. The supplier, tanker and driver filters are applied in memory afterwards.
                var trips = await ctx.Db.FuelTrips.AsNoTracking()
                    .Where(t => t.LoadedAt >= ctx.Query.From && t.LoadedAt <= ctx.Query.To
                        && t.Status != FuelTripStatus.Cancelled && t.LoadedLitres > 0)
                    .OrderByDescending(t => t.LoadedAt).ToListAsync(ctx.Ct);
                var supplierId = ctx.Query.SupplierId;
                var driverId = ctx.Query.DriverId;
                var tankerId = ctx.Query.TankerId;
                trips = trips.Where(t => supplierId == null || t.SupplierId == supplierId)
                             .Where(t => tankerId == null || t.FuelTankerId == tankerId)
                             .Where(t => driverId == null || t.DriverUserId == driverId).ToList();

                var tankers = await ctx.Db.FuelTankers.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t, ctx.Ct);
                var products = await ctx.Db.FuelProducts.AsNoTracking().ToDictionaryAsync(p => p.Id, p => p, ctx.Ct);
                var depots = await ctx.Db.Suppliers.AsNoTracking().ToDictionaryAsync(s => s.Id, s => s, ctx.Ct);
                await ctx.NameUsersAsync(trips.Select(t => t.DriverUserId));
                // Supply batch data is fetched per trip id. A trip without a batch shows "—" for
                // the document numbers and 0 for the rate and amount.
                var batches = await TripSupplyBatchesAsync(ctx, trips.Select(t => t.Id).ToList());

                return trips.Select(t =>
                {
                    var tanker = tankers.GetValueOrDefault(t.FuelTankerId);
                    products.TryGetValue(t.FuelProductId, out var product);
                    batches.TryGetValue(t.Id, out var b);
                    // A trip with no supplier, or a supplier id not found, shows "—" as the depot.
                    return ReportContext.Row(t.LoadedAt, t.TripNumber, b?.PurchaseInvoiceNo ?? "—", b?.DepotInvoiceNo ?? "—",
                        b?.DepotOrderNo ?? "—", t.SupplierId is int s ? depots.GetValueOrDefault(s)?.Name ?? "—" : "—",
                        tanker?.Name, ctx.User(t.DriverUserId),
                        product?.Name, t.LoadedLitres, b?.Rate ?? 0m, b?.Amount ?? 0m, t.Status.ToString());
                });
            });
#else
            .Rows(FuelLoadRegister);
#endif

        // OUTGOING — sales: every non-cancelled delivery with its invoice,
        // customer PO, trip/tanker/driver, received amount and balance.
        yield return R.Def("fd.outgoing", "FuelDistribution", PermissionModule.FuelDistribution)
            .For("FuelDistribution")
            .F(ReportFilterKind.Period, ReportFilterKind.Product, ReportFilterKind.Tanker)
            .Cols(
                C.Time("DateTime"), C.Code("DeliveryNo"), C.Code("InvoiceNo"), C.Text("Station"), C.Code("CustomerPo"),
                C.Code("TripNo"), C.Text("Tanker"), C.Text("Driver"), C.Text("Product"),
                C.Qty("Litres"), C.Qty("MeterLitres"), C.Money("Rate", total: false), C.Money("Discount"),
                C.Money("Amount"), C.Code("PaymentMode"), C.Money("Received"), C.Money("Balance"))
#if OTHER_DATA_MODEL // another data model (CustomerPaymentAllocations, VoucherPayments, FuelProducts, ctx.Query); DeliverySalesRegister reads this model
            .Rows(async ctx =>
            {
                var deliveries = await ctx.Db.FuelDeliveries.AsNoTracking().Include(d => d.Trip).Include(d => d.SaleInvoice)
                    .Where(d => d.Status != FuelDeliveryStatus.Cancelled
                        && d.DeliveredAt >= ctx.Query.From && d.DeliveredAt <= ctx.Query.To)
                    .Where(d => ctx.Query.ProductId == null || d.FuelProductId == ctx.Query.ProductId)
                    .Where(d => ctx.Query.CustomerId == null || d.CustomerId == ctx.Query.CustomerId)
                    .OrderByDescending(d => d.DeliveredAt).ToListAsync(ctx.Ct);
                // The driver filter is applied in memory because the driver lives on the included
                // trip. Deliveries without a trip drop out when a driver is chosen.
                deliveries = deliveries
                    .Where(d => ctx.Query.DriverId == null || d.Trip?.DriverUserId == ctx.Query.DriverId).ToList();

                // Only invoices linked to the loaded deliveries are queried for customer payment
                // allocations.
                var invoiceIds = deliveries.Where(d => d.SaleInvoiceId != null).Select(d => d.SaleInvoiceId!.Value).Distinct().ToList();
                // Received per invoice for credit sales settled later by customer payment.
                var received = await ctx.Db.CustomerPaymentAllocations.AsNoTracking()
                    .Where(a => a.SaleInvoiceId != null && invoiceIds.Contains(a.SaleInvoiceId.Value))
                    .GroupBy(a => a.SaleInvoiceId!.Value).Select(g => new { Id = g.Key, Sum = g.Sum(a => a.AppliedAmount) })
                    .ToDictionaryAsync(x => x.Id, x => x.Sum, ctx.Ct);
                // Voucher payments are loaded for all invoices, not just these, and are summed per
                // delivery in memory.
                var vouchers = await ctx.Db.VoucherPayments.AsNoTracking().Where(v => v.SaleInvoiceId != null)
                    .Select(v => new { v.SaleInvoiceId, v.Amount }).ToListAsync(ctx.Ct);
                var poDeliveries = await ctx.Db.FuelDeliveries.AsNoTracking().Where(d => d.CustomerId != null)
                    .Select(d => new { d.Id, d.DeliveryNumber }).ToDictionaryAsync(x => x.Id, x => "DLV-" + x.DeliveryNumber, ctx.Ct);

                var products = await ctx.Db.FuelProducts.AsNoTracking().ToDictionaryAsync(p => p.Id, p => p, ctx.Ct);
                var customers = await ctx.Db.Customers.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name, ctx.Ct);
                var tankers = await ctx.Db.FuelTankers.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t, ctx.Ct);
                await ctx.NameUsersAsync(deliveries.Where(d => d.Trip != null).Select(d => d.Trip!.DriverUserId));
                return deliveries.Select(d =>
                {
                    var amount = d.Total;
                    // Paid is the allocated customer payments plus the voucher payments on the
                    // same invoice. A delivery without an invoice looks up key 0.
                    var paid = received.GetValueOrDefault(d.SaleInvoiceId ?? 0) + vouchers.Where(v => v.SaleInvoiceId == d.SaleInvoiceId).Sum(v => v.Amount);
                    // Balance never goes below zero. For example, amount 1,000 with 1,200 paid
                    // gives balance 0.
                    var balance = Math.Max(0, amount - paid);
                    // Nothing paid gives "Credit" and a part payment gives "Cash". When fully
                    // paid, the result is "Cash" unless a product filter is set and no voucher
                    // exists, which gives "Credit". This value is used only when the invoice has
                    // no PaymentMode.
                    var mode = paid <= 0 ? "Credit" : balance <= 0 ? (ctx.Query.ProductId == null || vouchers.Any(v => v.SaleInvoiceId == d.SaleInvoiceId) ? "Cash" : "Credit") : "Cash";
                    products.TryGetValue(d.FuelProductId, out var product);
                    poDeliveries.TryGetValue(d.Id, out var po);
                    return ReportContext.Row(d.DeliveredAt, d.DeliveryNumber, d.SaleInvoice?.InvoiceNumber ?? "—", customers.GetValueOrDefault(d.CustomerId ?? 0) ?? "—",
                        po ?? "—", d.Trip?.TripNumber ?? "—", tankers.GetValueOrDefault(d.Trip?.FuelTankerId ?? 0)?.Name, ctx.User(d.Trip?.DriverUserId ?? 0),
                        product?.Name, d.DeliveredLitres, d.MeterLitres, d.Fuel?.Rate ?? 0m, d.DiscountFlat, amount, d.SaleInvoice?.PaymentMode.ToString() ?? mode, paid, balance);
                });
            });
#else
            .Rows(DeliverySalesRegister);
#endif

        // VARIANCE — per trip, volume and value-of-variance columns.
        yield return R.Def("fd.tripVariance", "FuelDistribution", PermissionModule.FuelDistribution)
            .For("FuelDistribution")
            .F(ReportFilterKind.Period, ReportFilterKind.Tanker)
            .Cols(
                C.Code("TripNo"), C.Date("Date"), C.Text("Tanker"), C.Text("Driver"), C.Text("Product"),
                C.Qty("Loaded"), C.Qty("Delivered"), C.Qty("Shortage"), C.Qty("Excess"), C.Qty("Returned"),
                C.Qty("Transferred"), C.Qty("Remaining"), C.Qty("InTanker"), C.Qty("Unreconciled"),
                C.Money("PurchaseCost"), C.Money("SalesExTax"), C.Money("CostOfSales"),
                C.Money("ShortageCost"), C.Money("GrossProfit"), C.Code("Status"))
#if OTHER_DATA_MODEL // another data model (FuelTankers, trip litre totals, TripSupplyBatchesAsync, ctx.Query); FuelReportAsync reads this model
            .Rows(async ctx =>
            {
                // A trip is included when at least one of its delivered deliveries falls in the
                // period. The tanker and driver filters are applied in memory.
                var trips = await ctx.Db.FuelTrips.AsNoTracking().Include(t => t.Deliveries)
                    .Where(t => t.Deliveries.Any(d => d.Status == FuelDeliveryStatus.Delivered && d.DeliveredAt >= ctx.Query.From && d.DeliveredAt <= ctx.Query.To))
                    .ToListAsync(ctx.Ct);
                trips = trips.Where(t => ctx.Query.TankerId == null || t.FuelTankerId == ctx.Query.TankerId)
                             .Where(t => ctx.Query.DriverId == null || t.DriverUserId == ctx.Query.DriverId).ToList();

                var tankers = await ctx.Db.FuelTankers.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t, ctx.Ct);
                var products = await ctx.Db.FuelProducts.AsNoTracking().ToDictionaryAsync(p => p.Id, p => p, ctx.Ct);
                await ctx.NameUsersAsync(trips.Select(t => t.DriverUserId));
                var batches = await TripSupplyBatchesAsync(ctx, trips.Select(t => t.Id).ToList());

                return trips.Select(t =>
                {
                    batches.TryGetValue(t.Id, out var b);
                    // The filter above guarantees each trip has at least one Delivered delivery,
                    // so Average never runs on an empty set. This is a plain mean of the rates,
                    // not weighted by litres.
                    var avgSelling = t.Deliveries.Where(d => d.Status == FuelDeliveryStatus.Delivered).Average(d => d.Fuel?.Rate ?? 0m);
                    // SalesExTax is delivered litres times the average selling rate. CostOfSales
                    // and ShortageCost use the batch rate, which is 0 when no batch is found.
                    return ReportContext.Row(t.TripNumber, t.LoadedAt, tankers.GetValueOrDefault(t.FuelTankerId)?.Name, ctx.User(t.DriverUserId), products.GetValueOrDefault(t.FuelProductId)?.Name,
                        t.LoadedLitres, t.DeliveredLitres, t.ShortageLitres, t.ExcessLitres, t.ReturnedLitres, t.TransferredLitres, t.RemainingLitres,
                        t.LitresInTanker, t.UnreconciledLitres, b?.Amount ?? 0m, t.DeliveredLitres * avgSelling, t.DeliveredLitres * (b?.Rate ?? 0m),
                        t.ShortageLitres * (b?.Rate ?? 0m), t.GrossProfit, t.Status.ToString());
                });
            });
#else
            .Rows(FuelReportAsync);
#endif
    }

    // =====================================================================
    // =========================== PRODUCTION ==============================
    // =====================================================================
    private static IEnumerable<ReportDefinition> Production()
    {
        yield return R.Def("prd.orders", "Production", PermissionModule.Production).F(ReportFilterKind.Period)
            .Cols(C.Text("OrderNo"), C.Date("Date"), C.Text("Product"), C.Qty("Qty"), C.Money("MaterialCost"), C.Money("UnitCost", total: false), C.Code("Status"))
#if OTHER_DATA_MODEL // another data model (ProducedQuantity, UnitCost, ctx.Query); ManufacturingCostSummaryAsync reads this model
            .Rows(async ctx =>
            {
                var orders = await ctx.Db.ProductionOrders.AsNoTracking().Where(o => o.Status != ProductionOrderStatus.Cancelled && o.CreatedAt >= ctx.Query.From && o.CreatedAt <= ctx.Query.To)
                    .OrderByDescending(o => o.CreatedAt).ToListAsync(ctx.Ct);
                var prod = await ctx.Db.Products.AsNoTracking().ToDictionaryAsync(p => p.Id, p => p.Name, ctx.Ct);
                // When the product id is not found, the product column shows the raw id.
                return orders.Select(o => ReportContext.Row(o.OrderNumber, o.CreatedAt, prod.GetValueOrDefault(o.ProductId) ?? o.ProductId.ToString(), o.ProducedQuantity, o.TotalMaterialCost, o.UnitCost, o.Status.ToString()));
            });
#else
            .Rows(ManufacturingCostSummaryAsync);
#endif

        yield return R.Def("prd.consumption", "Production", PermissionModule.Production).F(ReportFilterKind.Period)
            .Cols(C.Text("Product"), C.Int("Orders"), C.Qty("Qty"), C.Money("Cost"))
#if OTHER_DATA_MODEL // another data model (ProducedQuantity, ctx.Query); ComponentUsage reads this model
            .Rows(async ctx =>
            {
                var orders = await ctx.Db.ProductionOrders.AsNoTracking().Where(o => o.Status != ProductionOrderStatus.Cancelled && o.CreatedAt >= ctx.Query.From && o.CreatedAt <= ctx.Query.To).ToListAsync(ctx.Ct);
                var prod = await ctx.Db.Products.AsNoTracking().ToDictionaryAsync(p => p.Id, p => p.Name, ctx.Ct);
                // Orders are grouped by product id, with the raw id as the name when the product
                // is not found. Rows are ranked by total material cost.
                return orders.GroupBy(o => o.ProductId).Select(g => { var name = prod.GetValueOrDefault(g.Key); return new { P = name ?? g.Key.ToString(), n = g.Count(), q = g.Sum(o => o.ProducedQuantity), c = g.Sum(o => o.TotalMaterialCost) }; })
                    .OrderByDescending(x => x.c).Select(x => ReportContext.Row(x.P, x.n, x.q, x.c));
            });
#else
            .Rows(ComponentUsage);
#endif
    }

    private sealed record OrderFact(int Id, string OrderNo, DateTime OpenedAt, DateTime? SettledAt, RestaurantOrderType Type, int? TableId, string Table, string Section, int WaiterUserId, int Guests, decimal Value);
}
