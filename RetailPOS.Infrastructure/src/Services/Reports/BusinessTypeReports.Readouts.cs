/*
 * Builds tabular readouts for petrol pump, pharmacy and distribution businesses, each method
 * returning rows as object arrays made by ReportContext.Row. Each method projects only the columns
 * it needs from one entity set on ctx.Db and, in most methods, skips soft-deleted records and
 * keeps only records whose calendar date falls inclusively between ctx.FromDate and ctx.ToDate.
 * Rows are pulled into memory with ToListAsync, then sorted, grouped and computed there. The
 * methods share no state beyond the ReportContext passed in and never call one another. Most of
 * them dereference FromDate and ToDate with the null-forgiving operator, so callers must set both
 * before calling.
 */
namespace RetailPOS.Infrastructure.Services.Reports;
using RetailPOS.Application.Interfaces;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using Microsoft.EntityFrameworkCore;

// =============================================================================
// BUSINESS-TYPE REPORTS — petrol pump, pharmacy and distribution readouts.
// =============================================================================
internal static partial class BusinessTypeReports
{
    // ---------------- Petrol Pump ----------------

    internal static async Task<IEnumerable<object[]>> TankDips(ReportContext ctx) =>
        (await ctx.Db.FuelTankDips
            .Where(d => !d.IsDeleted && d.DipDate.Date >= ctx.FromDate!.Value.Date && d.DipDate.Date <= ctx.ToDate!.Value.Date)
            .Select(d => new
            {
                d.DipDate,
                Tank = d.FuelTank!.Name,
                Product = d.FuelTank!.FuelProduct!.Name,
                d.DipReadingMm,
                d.DipValueLiters,
                d.WaterLevelMm,
                d.Notes
            })
            .ToListAsync())
        .OrderBy(d => d.DipDate)
        .Select(d => ReportContext.Row(d.DipDate, d.Tank, d.Product, d.DipReadingMm, d.DipValueLiters, d.WaterLevelMm, d.Notes));

    /// <summary>
    /// Lists received tanker loads with the dip readings taken before and after each receipt;
    /// transfers without a ReceivedAt value are excluded in the query.
    /// </summary>
    internal static async Task<IEnumerable<object[]>> TankerReceipts(ReportContext ctx) =>
        (await ctx.Db.FuelTankerTransfers
            .Where(t => !t.IsDeleted && t.ReceivedAt.HasValue
                     && t.ReceivedAt.Value.Date >= ctx.FromDate!.Value.Date
                     && t.ReceivedAt.Value.Date <= ctx.ToDate!.Value.Date)
            .Select(t => new
            {
                ReceiptDate = t.ReceivedAt!.Value,
                Tank = t.FuelTank!.Name,
                Supplier = t.FuelTanker!.Supplier!.CompanyName,
                t.SupplierStatedQuantityLiters,
                DipBeforeLiters = (decimal)t.DipBeforeReceipt!.DipValueLiters,
                DipAfterLiters = (decimal)t.DipAfterReceipt!.DipValueLiters
            })
            .ToListAsync())
        .OrderBy(t => t.ReceiptDate)
        .Select(t =>
        {
            // The volume actually received is the rise in the tank between the two dips. For
            // example, a before-dip of 1,200 L and an after-dip of 6,150 L give 4,950 L.
            var received = t.DipAfterLiters - t.DipBeforeLiters;
            // The last column compares measured against stated quantity. With 4,950 L received
            // against 5,000 L stated it is -50, so a negative value means less arrived than the
            // supplier declared.
            return ReportContext.Row(t.ReceiptDate, t.Tank, t.Supplier,
                t.SupplierStatedQuantityLiters, t.DipBeforeLiters, t.DipAfterLiters,
                received, received - t.SupplierStatedQuantityLiters);
        });

    /// <summary>
    /// Totals credit fuel sales per credit vehicle, giving slip count, liters and net amount.
    /// </summary>
    internal static async Task<IEnumerable<object[]>> CreditVehicleLedger(ReportContext ctx)
    {
        // The date range is applied through the linked SaleSlip's SlipDate rather than a date on
        // the credit slip itself.
        var rows = await ctx.Db.FuelCreditSaleSlips
            .Where(c => !c.IsDeleted && c.SaleSlip!.SlipDate.Date >= ctx.FromDate!.Value.Date
                                     && c.SaleSlip.SlipDate.Date <= ctx.ToDate!.Value.Date)
            .Select(c => new
            {
                c.CreditVehicleId,
                Customer = c.CreditVehicle!.Customer!.Name,
                PlateNumber = c.CreditVehicle.PlateNumber,
                LitersSold = c.FuelSaleSlip!.LitersSold,
                Amount = c.FuelSaleSlip.NetAmount
            })
            .ToListAsync();

        // Rows are grouped by vehicle id, and customer and plate are taken from each group's first
        // row. The result is sorted by customer name, then plate number, which reads those values
        // back from row positions 0 and 1.
        return rows.GroupBy(c => c.CreditVehicleId)
            .Select(g => ReportContext.Row(g.First().Customer, g.First().PlateNumber, g.Count(),
                g.Sum(c => c.LitersSold), g.Sum(c => c.Amount)))
            .OrderBy(r => (string)r[0])
            .ThenBy(r => (string)r[1]);
    }

    /// <summary>
    /// Lists individual fuel sale slips in the range with the credit customer and vehicle reached
    /// through FuelCreditSaleSlip.
    /// </summary>
    internal static async Task<IEnumerable<object[]>> CreditVehicleSlips(ReportContext ctx)
    {
        // The query filters only on deletion and slip date, so every sale slip in the range is
        // read, whatever its credit link.
        var slips = await ctx.Db.FuelSaleSlips
            .Where(s => !s.IsDeleted && s.SlipDate.Date >= ctx.FromDate!.Value.Date
                                     && s.SlipDate.Date <= ctx.ToDate!.Value.Date)
            .Select(s => new
            {
                s.SlipDate,
                s.SlipNo,
                Customer = s.FuelCreditSaleSlip!.CreditVehicle!.Customer!.Name,
                PlateNumber = s.FuelCreditSaleSlip.CreditVehicle.PlateNumber,
                Product = s.FuelProduct!.Name,
                s.LitersSold,
                s.UnitPrice,
                Amount = s.NetAmount
            })
            .ToListAsync();

        // The date sort runs in memory after loading. ReportContext.Row receives the columns in
        // report order: date, slip, customer, plate, product, liters, price, amount.
        return slips.OrderBy(s => s.SlipDate)
            .Select(s => ReportContext.Row(s.SlipDate, s.SlipNo, s.Customer, s.PlateNumber,
                s.Product, s.LitersSold, s.UnitPrice, s.Amount));
    }

    // ---------------- Meter Test ----------------

    internal static async Task<IEnumerable<object[]>> MeterTestResults(ReportContext ctx) =>
        (await ctx.Db.FuelMeterTestResults
            .Where(t => !t.IsDeleted && t.TestDate.Date >= ctx.FromDate!.Value.Date
                                     && t.TestDate.Date <= ctx.ToDate!.Value.Date)
            .Select(t => new
            {
                t.TestDate,
                Pump = t.FuelPump!.Name,
                NozzleNumber = t.FuelPump!.NozzleNumber,
                TesterName = t.FuelMeterTest!.TesterName,
                t.TestContainerVolume,
                t.DispensedVolume,
                t.VarianceLiters,
                t.VariancePct,
                t.Passed
            })
            .ToListAsync())
        .OrderBy(t => t.TestDate)
        .Select(t => ReportContext.Row(t.TestDate, t.Pump, t.NozzleNumber, t.TesterName, t.TestContainerVolume,
            t.DispensedVolume, t.VarianceLiters, t.VariancePct, t.Passed ? "Passed" : "Failed"));

    // ---------------- Price History ----------------

    internal static async Task<IEnumerable<object[]>> PriceChanges(ReportContext ctx)
    {
        // Price history rows are not filtered on deletion, only on EffectiveFrom falling within
        // the range.
        var changes = await ctx.Db.ProductPriceHistories
            .Where(p => p.EffectiveFrom.Date >= ctx.FromDate!.Value.Date
                     && p.EffectiveFrom.Date <= ctx.ToDate!.Value.Date)
            .Select(p => new
            {
                p.ProductId,
                Product = p.Product!.Name,
                p.EffectiveFrom,
                p.Price
            })
            .ToListAsync();

        // Rows are built in a loop because each row needs the price of the previous change of the
        // same product.
        var rows = new List<object[]>();
        // Tracks which product the loop is on, so the previous price can be reset when the product
        // changes.
        int? currentProduct = null;
        // Stays null for a product's first change in the range, even when an older price exists
        // before FromDate.
        decimal? previousPrice = null;

        // Sorting by product and then date is what makes previousPrice the immediately earlier
        // price of the same product. Without this order, prices of different products would be
        // compared.
        foreach (var p in changes.OrderBy(p => p.ProductId).ThenBy(p => p.EffectiveFrom))
        {
            // Entering a new product, so the carried price of the last product must not leak into
            // it.
            if (currentProduct != p.ProductId)
            {
                currentProduct = p.ProductId;
                previousPrice = null;
            }

            // Lifted decimal arithmetic turns the difference into null when previousPrice is null.
            // For example, product A at 100 and then 110 yields rows with change null and then 10.
            rows.Add(ReportContext.Row(p.EffectiveFrom, p.Product, previousPrice, p.Price, p.Price - previousPrice));
            // Remembers this price for the next change of the same product.
            previousPrice = p.Price;
        }

        // The final list is re-sorted by effective date, so changes of all products are
        // interleaved chronologically.
        return rows.OrderBy(r => (DateTime)r[0]);
    }

    // ---------------- Tank Stock ----------------

    internal static async Task<IEnumerable<object[]>> StockBalance(ReportContext ctx)
    {
        // Keeps, for each tank, its latest dip across all time, with no date range. Tanks never
        // dipped have no entry.
        var latestDips = (await ctx.Db.FuelTankDips
                .Where(d => !d.IsDeleted)
                .Select(d => new { d.TankId, d.DipDate, d.DipValueLiters })
                .ToListAsync())
            .GroupBy(d => d.TankId)
            .ToDictionary(g => g.Key, g => g.OrderBy(d => d.DipDate).Last());

        // Book stock is the sum of every stock movement per warehouse and product, with no date or
        // deletion filter, giving the current balance in base units.
        var bookStock = (await ctx.Db.StockMovements
                .Select(m => new { m.WarehouseId, m.ProductId, m.QuantityChangeBaseUnit })
                .ToListAsync())
            .GroupBy(m => (m.WarehouseId, m.ProductId))
            .ToDictionary(g => g.Key, g => g.Sum(m => m.QuantityChangeBaseUnit));

        // Only non-deleted tanks are read. Each carries the warehouse and product keys used to
        // match it to book stock.
        var tanks = await ctx.Db.FuelTanks
            .Where(t => !t.IsDeleted)
            .OrderBy(t => t.Name)
            .Select(t => new
            {
                t.Id,
                t.Name,
                t.WarehouseId,
                t.ProductId,
                Product = t.Product!.Name,
                t.CapacityLiters
            })
            .ToListAsync();

        // Tanks holding the same product in the same warehouse are merged into one row, because
        // book stock exists only at that level.
        return tanks
            .GroupBy(t => (t.WarehouseId, t.ProductId))
            .Select(g =>
            {
                // Tanks without any dip are left out of the measured figures but still count
                // toward capacity and the tank name list.
                var dips = g.Where(t => latestDips.ContainsKey(t.Id)).Select(t => latestDips[t.Id]).ToList();
                // Capacity is summed over all tanks in the group. For example, 10,000 L plus
                // 15,000 L gives 25,000 L.
                var capacity = g.Sum(t => t.CapacityLiters);
                // Names are listed in tank-name order, since the query sorted tanks by Name before
                // grouping.
                var tankNames = string.Join(", ", g.Select(t => t.Name));
                // Measured stock is the sum of each tank's latest dip. For example, 4,000 L and
                // 6,500 L give 10,500 L.
                var dipLiters = dips.Sum(d => d.DipValueLiters);
                // Shows the most recent of the tanks' latest dips, or null when no tank in the
                // group was ever dipped.
                DateTime? lastDip = dips.Count == 0 ? null : dips.Max(d => d.DipDate);
                // A warehouse and product pair with no movements counts as zero book stock.
                var book = bookStock.GetValueOrDefault(g.Key, 0m);
                // The variance column is measured minus book. With 10,500 L dipped and 10,800 book
                // it is -300, meaning less fuel in the tanks than the books show. Groups are
                // emitted in the order they first appear, not re-sorted.
                return ReportContext.Row(g.First().Product, tankNames, capacity, book, dipLiters,
                    dipLiters - book, lastDip);
            });
    }

    // ---------------- Pharmacy ----------------

    internal static async Task<IEnumerable<object[]>> ControlledDrugRegister(ReportContext ctx) =>
        (await ctx.Db.ControlledDrugDispensings
            .Where(l => l.DispensedAt.Date >= ctx.FromDate!.Value.Date
                     && l.DispensedAt.Date <= ctx.ToDate!.Value.Date)
            .Select(l => new
            {
                l.DispensedAt,
                Product = l.Product!.Name,
                l.QuantityDispensed,
                l.InvoiceNo,
                l.PatientName,
                l.PatientCnic,
                l.DoctorName,
                l.DoctorLicenseNumber,
                Pharmacist = l.Pharmacist!.FullName
            })
            .ToListAsync())
        .OrderBy(l => l.DispensedAt)
        .Select(l => ReportContext.Row(l.DispensedAt, l.Product, l.QuantityDispensed, l.InvoiceNo,
            l.PatientName, l.PatientCnic, l.DoctorName, l.DoctorLicenseNumber, l.Pharmacist));

    /// <summary>
    /// Summarises prescriptions per row: number of lines plus total quantities prescribed and
    /// dispensed, computed from the lines loaded with each prescription.
    /// </summary>
    internal static async Task<IEnumerable<object[]>> Prescriptions(ReportContext ctx) =>
        (await ctx.Db.Prescriptions
            .Where(p => !p.IsDeleted && p.PrescriptionDate.Date >= ctx.FromDate!.Value.Date
                                     && p.PrescriptionDate.Date <= ctx.ToDate!.Value.Date)
            .Select(p => new
            {
                p.PrescriptionDate,
                p.PatientName,
                p.DoctorName,
                Lines = p.Lines.Select(l => new { l.QuantityPrescribed, l.QuantityDispensed }).ToList(),
                p.Status
            })
            .ToListAsync())
        .OrderBy(p => p.PrescriptionDate)
        .Select(p => ReportContext.Row(p.PrescriptionDate, p.PatientName, p.DoctorName, p.Lines.Count,
            p.Lines.Sum(l => l.QuantityPrescribed), p.Lines.Sum(l => l.QuantityDispensed), p.Status.ToString()));

    /// <summary>
    /// Lists pharmacist shifts started in the range with their duration in hours.
    /// </summary>
    internal static async Task<IEnumerable<object[]>> PharmacistShifts(ReportContext ctx) =>
        (await ctx.Db.PharmacistShifts
            .Where(s => s.StartedAt.Date >= ctx.FromDate!.Value.Date
                     && s.StartedAt.Date <= ctx.ToDate!.Value.Date)
            .Select(s => new
            {
                PharmacistName = s.Pharmacist!.FullName,
                s.LicenseNumber,
                s.StartedAt,
                s.EndedAt
            })
            .ToListAsync())
        .OrderBy(s => s.StartedAt)
        .Select(s => ReportContext.Row(s.PharmacistName, s.LicenseNumber, s.StartedAt, s.EndedAt,
            s.EndedAt.HasValue ? Math.Round((decimal)(s.EndedAt.Value - s.StartedAt).TotalHours, 2) : 0m));

    // ---------------- Distribution ----------------

    internal static async Task<IEnumerable<object[]>> BookedOrders(ReportContext ctx) =>
        (await ctx.Db.BookedOrders
            .Where(o => !o.IsDeleted && o.BookedAt.Date >= ctx.FromDate!.Value.Date
                                     && o.BookedAt.Date <= ctx.ToDate!.Value.Date)
            .Select(o => new
            {
                o.BookedAt,
                Booker = o.Booker!.FullName,
                Outlet = o.Customer!.Name,
                Route = o.Route!.Name,
                Lines = o.Lines.Select(l => new { l.Qty, l.UnitPrice }).ToList(),
                o.Status,
                o.RejectionReason
            })
            .ToListAsync())
        .OrderBy(o => o.BookedAt)
        .Select(o => ReportContext.Row(o.BookedAt, o.Booker, o.Outlet, o.Route, o.Lines.Count,
            o.Lines.Sum(l => l.Qty * l.UnitPrice), o.Status.ToString(), o.RejectionReason));

    /// <summary>
    /// Lists delivery assignments made in the range, with invoice, driver, customer, timing, status
    /// and the amounts due and collected.
    /// </summary>
    internal static async Task<IEnumerable<object[]>> Deliveries(ReportContext ctx) =>
        (await ctx.Db.DeliveryAssignments
            .Where(d => !d.IsDeleted && d.AssignedAt.Date >= ctx.FromDate!.Value.Date
                                     && d.AssignedAt.Date <= ctx.ToDate!.Value.Date)
            .Select(d => new
            {
                InvoiceNo = d.SaleInvoice!.InvoiceNo,
                Driver = d.DeliveryDriver!.Name,
                Customer = d.SaleInvoice.Customer!.Name,
                d.AssignedAt,
                d.CompletedAt,
                d.Status,
                d.AmountDue,
                d.AmountCollected,
                d.Notes
            })
            .ToListAsync())
        .OrderBy(d => d.AssignedAt)
        .Select(d => ReportContext.Row(d.InvoiceNo, d.Driver, d.Customer, d.AssignedAt, d.CompletedAt,
            d.Status.ToString(), d.AmountDue, d.AmountCollected, d.Notes));

    /// <summary>
    /// Summarises delivery assignments per driver: counts by status, amounts, and the shortfall on
    /// completed deliveries.
    /// </summary>
    internal static async Task<IEnumerable<object[]>> DriverSummary(ReportContext ctx)
    {
        // Uses the same range and deletion filter as Deliveries, so the per-driver totals add up
        // to that report.
        var rows = await ctx.Db.DeliveryAssignments
            .Where(d => !d.IsDeleted && d.AssignedAt.Date >= ctx.FromDate!.Value.Date
                                     && d.AssignedAt.Date <= ctx.ToDate!.Value.Date)
            .Select(d => new
            {
                d.DeliveryDriverId,
                Driver = d.DeliveryDriver!.Name,
                d.Status,
                d.AmountDue,
                d.AmountCollected
            })
            .ToListAsync();

        // Groups by driver id and takes the name from the first row. Outstanding money counts only
        // Delivered assignments: due 5,000 with 4,200 collected adds 800. No sort is applied to
        // the driver rows.
        return rows.GroupBy(d => d.DeliveryDriverId)
            .Select(g => ReportContext.Row(g.First().Driver, g.Count(),
                g.Count(d => d.Status == DeliveryStatus.Delivered),
                g.Count(d => d.Status == DeliveryStatus.Failed),
                g.Sum(d => d.AmountDue), g.Sum(d => d.AmountCollected),
                g.Where(d => d.Status == DeliveryStatus.Delivered).Sum(d => d.AmountDue - d.AmountCollected)));
    }

    /// <summary>
    /// Splits sales by the outlet channel set on each customer, ordered by net sales from largest
    /// to smallest.
    /// </summary>
    internal static async Task<IEnumerable<object[]>> SalesByOutletChannel(ReportContext ctx)
    {
        // Maps every customer id to its channel, with blank or whitespace-only channels shown as
        // "-".
        var channels = (await ctx.Db.Customers
                .Select(c => new { c.Id, c.OutletChannel })
                .ToListAsync())
            .ToDictionary(c => c.Id, c => string.IsNullOrWhiteSpace(c.OutletChannel) ? "-" : c.OutletChannel);

        // Sale facts come from ReportContext rather than a query here, and any filtering they
        // apply is decided there.
        var sales = await ctx.SaleFactsAsync();
        // The grand total is the denominator for each channel's share.
        var total = sales.Sum(s => s.Net);

        // Sales with no customer, or with a customer id missing from the map, fall into the "-"
        // group together with blank channels.
        return sales
            .GroupBy(s => s.CustomerId is int id && channels.TryGetValue(id, out var channel) ? channel : "-")
            .OrderByDescending(g => g.Sum(s => s.Net))
            .Select(g =>
            {
                // Net is summed again for the row, because the sort key's sum is not kept.
                var net = g.Sum(s => s.Net);
                // The row gives channel, sale count, net, and the channel's share of the total as
                // computed by ReportContext.Pct.
                return ReportContext.Row(g.Key, g.Count(), net, ReportContext.Pct(net, total));
            });
    }

    /// <summary>
    /// Shows each active outlet's most recent invoice up to ToDate and how many days have passed
    /// since it. FromDate is not used.
    /// </summary>
    internal static async Task<IEnumerable<object[]>> OutletLastInvoice(ReportContext ctx)
    {
        // Only invoices with a customer and dated on or before ToDate count, however old they are.
        var lastInvoice = (await ctx.Db.SaleInvoices
                .Where(i => !i.IsDeleted && i.CustomerId != null
                         && i.InvoiceDate.Date <= ctx.ToDate!.Value.Date)
                .Select(i => new { CustomerId = i.CustomerId!.Value, i.InvoiceDate })
                .ToListAsync())
            .GroupBy(x => x.CustomerId)
            .ToDictionary(g => g.Key, g => g.Max(x => x.InvoiceDate));

        // Every non-deleted customer appears, including those never invoiced.
        var outlets = await ctx.Db.Customers
            .Where(c => !c.IsDeleted)
            .Select(c => new { c.Id, c.Name, Route = c.Route!.Name, c.OutletChannel })
            .ToListAsync();

        // Day counts are measured from the end of the report range, not from today.
        var asOf = ctx.ToDate!.Value.Date;

        // Outlets are grouped visually by sorting on route name and then outlet name.
        return outlets
            .OrderBy(o => o.Route)
            .ThenBy(o => o.Name)
            .Select(o =>
            {
                // Null for outlets with no qualifying invoice.
                DateTime? last = lastInvoice.TryGetValue(o.Id, out var date) ? date : null;
                // Days since the last invoice compares dates only. A ToDate on the 20th and a last
                // invoice on the 12th gives 8. Outlets never invoiced get null for both columns.
                return ReportContext.Row(o.Route, o.Name, o.OutletChannel, last,
                    last.HasValue ? (asOf - last.Value.Date).Days : null);
            });
    }

    // ---------------- Fuel Logistics ----------------

    internal static async Task<IEnumerable<object[]>> TankerUtilization(ReportContext ctx)
    {
        // Collects tanker trips dispatched in the range, each with the liters of its deliveries,
        // keyed by tanker.
        var trips = (await ctx.Db.FuelTankerTrips
                .Where(t => !t.IsDeleted && t.DispatchedAt.Date >= ctx.FromDate!.Value.Date
                                         && t.DispatchedAt.Date <= ctx.ToDate!.Value.Date)
                .Select(t => new
                {
                    t.TankerId,
                    t.DispatchedAt,
                    Quantities = t.Deliveries.Select(d => d.QuantityLiters).ToList()
                })
                .ToListAsync())
            .ToLookup(t => t.TankerId);

        // All active tankers are listed, whether or not they made a trip.
        var tankers = await ctx.Db.FuelTankers
            .Where(t => !t.IsDeleted)
            .Select(t => new { t.Id, t.Name, t.RegistrationNo, t.CapacityLiters })
            .ToListAsync();

        // The rows are sorted by tanker name.
        return tankers
            .OrderBy(t => t.Name)
            .Select(t =>
            {
                // A lookup returns an empty sequence for a missing key, so idle tankers show 0
                // trips and 0 liters.
                var tankerTrips = trips[t.Id].ToList();
                // Liters are summed across every delivery on every trip of this tanker.
                var liters = tankerTrips.Sum(x => x.Quantities.Sum());
                // Utilisation compares delivered liters with capacity times trip count. For
                // example, 3 trips of a 20,000 L tanker delivering 51,000 L pass 51,000 and 60,000
                // to ReportContext.Pct.
                return ReportContext.Row(t.Name, t.RegistrationNo, t.CapacityLiters, tankerTrips.Count, liters,
                    ReportContext.Pct(liters, t.CapacityLiters * tankerTrips.Count));
            });
    }

    /// <summary>
    /// Lists fuel deliveries in the range. The amount is quantity times rate less discount, so
    /// 1,000 L at 250 with a 500 discount gives 249,500.
    /// </summary>
    internal static async Task<IEnumerable<object[]>> FuelDeliveries(ReportContext ctx) =>
        (await ctx.Db.FuelDeliveries
            .Where(d => !d.IsDeleted && d.DeliveredAt.Date >= ctx.FromDate!.Value.Date
                                     && d.DeliveredAt.Date <= ctx.ToDate!.Value.Date)
            .Select(d => new
            {
                d.DeliveryNo,
                d.DeliveredAt,
                TripNo = d.FuelTankerTrip!.TripNo,
                Station = d.Station!.Name,
                Product = d.FuelProduct!.Name,
                d.QuantityLiters,
                d.Rate,
                d.DiscountAmount,
                d.Status
            })
            .ToListAsync())
        .OrderBy(d => d.DeliveredAt)
        .Select(d => ReportContext.Row(d.DeliveryNo, d.DeliveredAt, d.TripNo, d.Station, d.Product,
            d.QuantityLiters, d.Rate, d.QuantityLiters * d.Rate - d.DiscountAmount, d.Status.ToString()));

    /// <summary>
    /// Lists only deliveries where a meter reading exists and differs from the recorded quantity.
    /// The first check runs in the query; the inequality is applied in memory.
    /// </summary>
    internal static async Task<IEnumerable<object[]>> DeliveryMeterVariance(ReportContext ctx) =>
        (await ctx.Db.FuelDeliveries
            .Where(d => !d.IsDeleted && d.MeterQuantityLiters.HasValue
                     && d.DeliveredAt.Date >= ctx.FromDate!.Value.Date
                     && d.DeliveredAt.Date <= ctx.ToDate!.Value.Date)
            .Select(d => new
            {
                d.DeliveryNo,
                d.DeliveredAt,
                Station = d.Station!.Name,
                Product = d.FuelProduct!.Name,
                d.QuantityLiters,
                d.MeterQuantityLiters
            })
            .ToListAsync())
        .Where(d => d.MeterQuantityLiters != d.QuantityLiters)
        .OrderBy(d => d.DeliveredAt)
        .Select(d => ReportContext.Row(d.DeliveryNo, d.DeliveredAt, d.Station, d.Product, d.QuantityLiters,
            d.MeterQuantityLiters, d.MeterQuantityLiters!.Value - d.QuantityLiters,
            ReportContext.Pct(d.MeterQuantityLiters!.Value - d.QuantityLiters, d.QuantityLiters)));

    /// <summary>
    /// Totals deliveries per station and product with count, liters, net amount and average rate.
    /// </summary>
    internal static async Task<IEnumerable<object[]>> StationProductSummary(ReportContext ctx)
    {
        // Only names are projected, so grouping is by station and product name rather than by id.
        var rows = await ctx.Db.FuelDeliveries
            .Where(d => !d.IsDeleted && d.DeliveredAt.Date >= ctx.FromDate!.Value.Date
                                     && d.DeliveredAt.Date <= ctx.ToDate!.Value.Date)
            .Select(d => new
            {
                Station = d.Station!.Name,
                Product = d.FuelProduct!.Name,
                d.QuantityLiters,
                d.Rate,
                d.DiscountAmount
            })
            .ToListAsync();

        // Groups are ordered by station name, then product name.
        return rows.GroupBy(d => (d.Station, d.Product))
            .OrderBy(g => g.Key.Station)
            .ThenBy(g => g.Key.Product)
            .Select(g =>
            {
                // The amount uses the same net formula as FuelDeliveries, so the totals agree with
                // that report.
                var amount = g.Sum(d => d.QuantityLiters * d.Rate - d.DiscountAmount);
                // Total liters in the group, used as the divisor for the average rate.
                var liters = g.Sum(d => d.QuantityLiters);
                // The average rate is the net amount divided by liters through ReportContext.Div,
                // so discounts lower it below the list rate.
                return ReportContext.Row(g.Key.Station, g.Key.Product, g.Count(), liters, amount,
                    ReportContext.Div(amount, liters));
            });
    }
}
