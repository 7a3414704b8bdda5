/*
 * Settles a fuel shift by turning its closed, uninvoiced nozzle readings, open credit sales and
 * unapplied counter sales into sales invoices, one per customer. It first checks, per fuel, that
 * credit and counter litres fit within what the meters show, and treats any leftover metered
 * litres as walk-in sales for customer id 1. Customer id 1 is settled in the cash payment mode, or
 * split with card, bank and wallet takings. Entities loaded through _db stay tracked, so invoice
 * links, counter-sale flags and nozzle meters set along the way are written by the later
 * SaveChangesAsync calls. It finishes by checking stock in the tanks whose readings dispensed
 * fuel.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using System.Net.Http.Json;
using System.Text.Json;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelStationService : IFuelStationService
{
    /// <summary>
    /// Returns one group per invoice plus the summed litres and amounts, and throws
    /// InvalidOperationException when the volumes don't reconcile or the non-cash takings don't
    /// fit.
    /// </summary>
    public async Task<FuelShiftSettleResultDto> SettleFuelShiftAsync(int shiftSessionId, int salesPersonUserId, string cashPaymentMode, CancellationToken ct = default, IReadOnlyList<PaymentPartDto>? nonCashParts = null)
    {
        // An empty list lets the Count and Sum checks further down run without null checks.
        nonCashParts ??= [];
        // No sale counts as dispensed fuel unless the meter moved by more than its test litres -
        // a reading the attendant saved but the pump never worked on doesn't have liters behind it.
        var readings = await _db.NozzleShiftReadings
            .Include(r => r.Nozzle).ThenInclude(n => n.Tank)
            .Include(r => r.CreditVehicle)
            .Where(r => r.ShiftSessionId == shiftSessionId && r.ClosingReading != null && r.SalesInvoiceId == null)
            .ToListAsync(ct);
        // For example, opening 1000, closing 1010 and 5 test litres gives 5 sold and the reading
        // is kept; closing at 1005 gives 0 and the reading is dropped here.
        var dispensedReadings = readings
            .Where(r => Sold(r) > 0)
            .ToList();

        // Credit sales alone can still be settled even when no reading dispensed anything.
        if (dispensedReadings.Count == 0)
        {
            var anyCreditSales = await _db.NozzleCreditSales
                .AsNoTracking()
                .AnyAsync(s => s.ShiftSessionId == shiftSessionId && s.SalesInvoiceId == null, ct);
            if (!anyCreditSales)
            {
                // Every nozzle read zero dispensed and no credit sale is open - normally that's a
                // mistake you want to catch, unless automation allows settling an empty shift.
                if (await AutomationFlagAsync("Automation.AllowSettleWithNoDispensedVolume", ct))
                {
                    // This returns before any invoice is created or any nozzle meter is advanced.
                    return new FuelShiftSettleResultDto(new List<FuelShiftSettleGroupResultDto>(), 0m, 0m, new List<string>());
                }

                throw new InvalidOperationException("No nozzle readings with fuel actually dispensed are ready to settle for this shift.");
            }
        }

        int counterWarehouseId;
        // The tank of the first dispensed reading decides the warehouse used by every invoice in
        // this settlement.
        if (dispensedReadings.Count > 0)
        {
            counterWarehouseId = (await _db.Tanks.AsNoTracking()
                .Where(t => t.Id == dispensedReadings[0].Nozzle.TankId)
                .Select(t => t.WarehouseId)
                .FirstAsync(ct));
        }
        else
        {
            // Without a reading, the warehouse comes from the shift's station or else the active
            // warehouse, preferring the main one; FirstAsync throws if there is no active
            // warehouse.
            int? fromSales = await StationOfShiftAsync(shiftSessionId, ct);
            counterWarehouseId = fromSales
                ?? await _db.Warehouses.AsNoTracking()
                    .Where(w => w.IsActive).OrderByDescending(w => w.IsMainWarehouse).Select(w => w.Id).FirstAsync(ct);
        }

        // These rows are tracked so that the SalesInvoiceId set after each invoice is written by
        // SaveChangesAsync.
        var creditSales = await _db.NozzleCreditSales
            .Include(s => s.CreditVehicle)
            .Where(s => s.ShiftSessionId == shiftSessionId && s.SalesInvoiceId == null)
            .ToListAsync(ct);
        // Despite its name, the list holds credit portions as well as walk-in ones.
        // nozzleReadingId is set for credit-vehicle readings and creditSaleRow for credit sale
        // rows; neither is set for the walk-in remainder added later.
        var walkInPortions = new List<(int customerId, int productId, decimal liters, decimal unitPrice, int? nozzleReadingId, NozzleCreditSale? creditSaleRow, bool isEmergencyTransfer)>();
        // A reading tied to a credit vehicle bills its whole sold volume to that vehicle's
        // customer, at the price recorded on the reading.
        foreach (var r in dispensedReadings.Where(r => r.CreditVehicleId != null))
        {
            decimal delta = Sold(r);
            walkInPortions.Add((r.CreditVehicle!.CustomerId, r.Nozzle.Tank.ProductId, delta, r.UnitPriceAtReading, r.Id, null, false));
        }
        foreach (var credit in creditSales)
        {
            walkInPortions.Add((credit.CreditVehicle.CustomerId, credit.ProductId, credit.LitersSold, credit.UnitPrice, null, credit, credit.IsEmergencyTransfer));
        }

        // Metered litres per fuel, credit-vehicle readings included, which is the ceiling both
        // checks below compare against.
        var automaticByProduct = dispensedReadings
            .GroupBy(r => r.Nozzle.Tank.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(Sold));

        // Counter sales the attendant recorded during the shift that haven't been settled yet.
        var counterSales = await _db.FuelCounterSales
            .Where(s => s.ShiftSessionId == shiftSessionId && !s.AppliedToSettlement)
            .ToListAsync(ct);
        // Counter sales get no invoice line here; their litres are only subtracted from the
        // walk-in remainder.
        var counterByProduct = counterSales
            .GroupBy(s => s.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(s => s.Liters));

        // Per fuel: the credit volume (credit-vehicle readings plus credit sales) may not exceed what
        // the meters show, nor may credit plus counter sales; whatever metered volume is left over
        // becomes the walk-in cash portion.
        var creditVolumeByProduct = walkInPortions
            .GroupBy(p => p.productId)
            .ToDictionary(
                g => g.Key,
                g => g.Sum(p => p.liters));

        // The union brings in fuels that have only credit sales, and for those automatic is 0.
        foreach (int productId in automaticByProduct.Keys.Union(creditVolumeByProduct.Keys))
        {
            decimal automatic = automaticByProduct.GetValueOrDefault(productId);
            decimal anonymous = counterByProduct.GetValueOrDefault(productId);
            decimal creditTotal = creditVolumeByProduct.GetValueOrDefault(productId);

            // The flag is only queried when the credit total actually exceeds the metered litres.
            if (creditTotal > automatic && !await AutomationFlagAsync("Automation.AllowCreditExceedsDispensed", ct))
            {
                string product = await _db.Products.AsNoTracking().Where(p => p.Id == productId).Select(p => p.Name).FirstAsync(ct);
                throw new InvalidOperationException(
                    $"{product}: {creditTotal:N2} L was logged as credit (combining both the per-reading credit vehicle and separately-logged credit sales), but only {automatic:N2} L was actually dispensed this shift.");
            }

            // For example, with 100 L metered, 60 L on credit and 50 L at the counter, 110 exceeds
            // 100 and this throws. With no counter sales, this check is skipped.
            if (creditTotal + anonymous > automatic && anonymous > 0)
            {
                string product = await _db.Products.AsNoTracking().Where(p => p.Id == productId).Select(p => p.Name).FirstAsync(ct);
                throw new InvalidOperationException(
                    $"{product}: {anonymous:N2} L was sold at the counter and {creditTotal:N2} L on credit, but the meters show only {automatic:N2} L dispensed this shift. Check the closing readings.");
            }

            // For example, 100 L metered, 30 L on credit and 20 L at the counter leaves 50 L of
            // walk-in sales. A zero or negative remainder adds nothing.
            decimal remainder = automatic - creditTotal - anonymous;
            if (remainder > 0)
            {
                // The walk-in price is the liter-weighted price of the fuel's readings that have
                // no credit vehicle.
                walkInPortions.Add((1, productId, remainder, automaticPriceByProduct(dispensedReadings, productId), null, null, false));
            }
        }

        var byCustomer = walkInPortions
            .GroupBy(p => p.customerId);

        // Non-cash takings can only be recorded on the walk-in invoice, so they are rejected when
        // there is no customer-1 portion.
        if (nonCashParts.Count > 0 && !walkInPortions.Any(p => p.customerId == 1))
        {
            throw new InvalidOperationException(
                "Card, bank and wallet takings were entered, but credit and counter sales account for all fuel dispensed this shift, so there are no walk-in sales to record them on. Check the amounts.");
        }

        var groups = new List<FuelShiftSettleGroupResultDto>();
        var nozzleReadingToInvoice = new Dictionary<int, int>();
        // The three automation flags are read once, before the loop, and apply to every group.
        bool skipCreditLimit = await AutomationFlagAsync("Automation.SkipFuelCreditLimitChecks", ct);
        bool skipStockCheck = await AutomationFlagAsync("Automation.SkipFuelStockSufficiencyCheck", ct);
        bool skipMinPrice = await AutomationFlagAsync("Automation.SkipFuelMinPriceCheck", ct);
        foreach (var g in byCustomer)
        {
            // Every customer other than 1 is invoiced on credit.
            bool isCredit = g.Key != 1;
            string mode = isCredit ? "Credit" : cashPaymentMode;

            var walkInPortionsForGroup = g.ToList();
            var lines = new List<SalesInvoiceLineInputDto>();
            decimal total = 0m;
            foreach (var p in walkInPortionsForGroup)
            {
                var product = await _db.Products.AsNoTracking().FirstAsync(pr => pr.Id == p.productId, ct);
                var (rateValue, inclusiveValue) = await FuelVatAsync(_db, product.Id, ct);
                // The final flag is set for an emergency transfer portion, or for all portions
                // when skipMinPrice is on.
                lines.Add(new SalesInvoiceLineInputDto(
                    product.Id,
                    null,
                    p.liters,
                    product.BaseUnitId,
                    p.unitPrice,
                    0m,
                    rateValue,
                    p.isEmergencyTransfer || skipMinPrice));
                // The running total goes through FuelLineTotal with the VAT rate and the inclusive
                // setting, so it follows the same VAT treatment as each line.
                total += FuelLineTotal(p.liters, p.unitPrice, (rateValue, inclusiveValue));
            }

            // Totals keep two decimals when any ZATCA setting is enabled or has prices including
            // VAT, and none otherwise. For example, 123.456 becomes 123.46 or 123, and
            // AwayFromZero turns 12.5 into 13.
            int invoiceDecimals = await _db.ZatcaSettings.AsNoTracking()
                .AnyAsync(z => z.IsEnabled || z.PricesIncludeVat, ct) ? 2 : 0;
            total = Math.Round(total, invoiceDecimals, MidpointRounding.AwayFromZero);

            // Split only applies to a group that's otherwise cash (a credit-reading grouping is
            // always mode Credit - there's no realistic "this customer's fuel was part card" case).
            List<PaymentPartDto>? parts = null;
            if (!isCredit && nonCashParts.Count > 0)
            {
                // For example, a total of 500 with 320 in non-cash parts adds a 180 part in the
                // cash mode. With exactly 500 in non-cash parts, no cash part is added.
                decimal nonCashTotal = nonCashParts.Sum(p => p.Amount);
                if (nonCashTotal > total)
                {
                    throw new InvalidOperationException(
                        $"Card, bank and wallet takings ({nonCashTotal:N2}) are more than the shift's walk-in fuel sales ({total:N2}). Check the amounts.");
                }

                parts = nonCashParts.ToList();
                if (total - nonCashTotal > 0)
                {
                    parts.Add(new PaymentPartDto(cashPaymentMode, total - nonCashTotal, null, null));
                }
                mode = "Split";
            }

            // Credit groups pass 0 where cash groups pass the rounded total. The credit-limit skip
            // is set only when every portion is an emergency transfer or the automation flag is
            // on.
            var invoiceDto = new CreateSalesInvoiceDto(
                g.Key,
                counterWarehouseId,
                shiftSessionId,
                salesPersonUserId,
                "Retail Price",
                0m,
                mode,
                isCredit ? 0m : total,
                "Fuel shift settlement",
                lines,
                false,
                walkInPortionsForGroup.All(p => p.isEmergencyTransfer) || skipCreditLimit,
                skipStockCheck,
                null,
                true,
                parts,
                null);

            // Each group's invoice is created and saved before the next group runs, so an
            // exception in a later group leaves the earlier invoices and links in place.
            var invoiceResult = await _salesService.CreateInvoiceAsync(invoiceDto, ct);

            foreach (var p in walkInPortionsForGroup)
            {
                if (p.creditSaleRow != null) p.creditSaleRow.SalesInvoiceId = invoiceResult.Id;
                if (p.nozzleReadingId != null)
                {
                    var reading = dispensedReadings.First(r => r.Id == p.nozzleReadingId.Value);
                    reading.SalesInvoiceId = invoiceResult.Id;
                    // The closing reading becomes the nozzle's last meter reading.
                    reading.Nozzle.LastMeterReading = reading.ClosingReading!.Value;
                }
                else if (!isCredit)
                {
                    // Keyed by product id, not reading id: it records which walk-in invoice each
                    // fuel went onto, for use by the loop below.
                    nozzleReadingToInvoice[p.productId] = invoiceResult.Id;
                }
            }

            await _db.SaveChangesAsync(ct);

            // The group's litres are the sum of its line quantities, taken before any invoice-side
            // changes.
            groups.Add(new FuelShiftSettleGroupResultDto(invoiceResult.CustomerName, invoiceResult.Id,
                invoiceResult.InvoiceNo, lines.Sum(l => l.Qty), invoiceResult.NetTotal, mode));
        }

        // Readings not tied to an invoice above point to the walk-in invoice of their fuel, or
        // failing that to the invoice of a counter or credit sale of the same fuel.
        var cashUnassigned = dispensedReadings.Where(r => r.SalesInvoiceId == null).ToList();
        // At this point only readings without a credit vehicle can still be unassigned. A walk-in
        // reading whose fuel produced no walk-in invoice, such as 100 L metered all sold at the
        // counter, falls back to that fuel's counter-sale invoice and then to a credit sale's
        // invoice. First throws if no credit sale of that fuel exists.
        if (cashUnassigned.Count > 0 || counterSales.Count > 0)
        {
            foreach (var r in cashUnassigned)
            {
                int? invoiceId = nozzleReadingToInvoice.TryGetValue(r.Nozzle.Tank.ProductId, out var inv)
                    ? inv
                    : (counterSales.FirstOrDefault(s => s.ProductId == r.Nozzle.Tank.ProductId)?.SalesInvoiceId)
                      ?? creditSales.First(s => s.ProductId == r.Nozzle.Tank.ProductId).SalesInvoiceId;
                r.SalesInvoiceId = invoiceId;
                r.Nozzle.LastMeterReading = r.ClosingReading!.Value;
            }

            foreach (var s in counterSales)
            {
                // Marking the rows applied keeps them out of the counter-sales query in a later
                // settlement.
                s.AppliedToSettlement = true;
            }

            await _db.SaveChangesAsync(ct);
        }

        // Every nozzle read this shift, including ones that dispensed nothing, has its meter
        // advanced to its latest closing reading so the next shift opens from there.
        foreach (var grp in readings.GroupBy(r => r.NozzleId))
        {
            // The reading with the highest Id per nozzle sets the meter. Readings that sold
            // nothing still have no invoice, so they match the opening query again in a later
            // settlement.
            var last = grp.OrderBy(r => r.Id).Last();
            last.Nozzle.LastMeterReading = last.ClosingReading!.Value;
        }
        await _db.SaveChangesAsync(ct);

        // Once per tank touched this shift, after every group above has saved its invoice:
        // warn when the stock is empty or at or below its dead or safe stock threshold.
        var lowStockAlerts = new List<string>();
        // Only tanks behind dispensed readings are checked, so a settlement made of credit sales
        // alone produces no alerts.
        var tankIdsTouched = dispensedReadings.Select(r => r.Nozzle.TankId).Distinct();
        foreach (var tankId in tankIdsTouched)
        {
            var tank = await _db.Tanks.AsNoTracking().FirstAsync(t => t.Id == tankId, ct);
            decimal stock = await _stockService.GetCurrentStockAsync(tank.ProductId, tank.WarehouseId, ct);
            // The checks run from most to least severe and only the first match is reported. For
            // example, with dead 500, safe 2000 and stock 1200, the safe-stock alert is raised.
            if (stock <= 0)
            {
                lowStockAlerts.Add($"Tank '{tank.Name}' is now at or below empty ({stock:N2} L) - arrange a delivery immediately.");
            }
            else if (stock <= tank.DeadStockLiters)
            {
                lowStockAlerts.Add($"Tank '{tank.Name}' has dropped to {stock:N2} L, at or below its dead stock threshold ({tank.DeadStockLiters:N2} L).");
            }
            else if (stock <= tank.SafeStockLiters)
            {
                lowStockAlerts.Add($"Tank '{tank.Name}' has dropped to {stock:N2} L, at or below its safe stock threshold ({tank.SafeStockLiters:N2} L).");
            }
        }

        // The alerts are sent here and also returned in the result.
        await SendLowStockAlertsAsync(lowStockAlerts, ct);

        // These sums cover every group, credit and cash alike.
        return new FuelShiftSettleResultDto(groups, groups.Sum(g => g.TotalLitersSold),
            groups.Sum(g => g.TotalSaleAmount), lowStockAlerts);

        // The litres a reading sold, as the readings show them: test litres went back into the tank.
        static decimal Sold(NozzleShiftReading r) => r.ClosingReading!.Value - r.OpeningReading - r.TestLiters;

        // For example, walk-in readings of 40 L at 2.10 and 60 L at 2.20 give (84 + 132) / 100 =
        // 2.16 per liter.
        static decimal automaticPriceByProduct(List<NozzleShiftReading> dispensedReadings, int productId)
        {
            // Liter-weighted average price of this fuel's walk-in readings (no credit vehicle);
            // the first such reading's price when they add up to no liters.
            var readings = dispensedReadings.Where(r => r.Nozzle.Tank.ProductId == productId && r.CreditVehicleId == null).ToList();
            decimal totalLiters = readings.Sum(Sold);
            if (totalLiters <= 0)
            {
                // First throws when the fuel has no walk-in reading at all.
                return readings.First().UnitPriceAtReading;
            }

            decimal weighted = readings.Sum(r => Sold(r) * r.UnitPriceAtReading);
            return weighted / totalLiters;
        }
    }
}
