using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

// ═══════════════════════════════════════════════════════════════════════════
// FUEL STATION (petrol pump) SERVICE - pump → nozzle readings, fuel sales
// ═══════════════════════════════════════════════════════════════════════════
//
// "Fuel" here is just a Product flagged Product.IsFuel = true, sold off a Tank.
// It deliberately REUSES, never reimplements:
//
//   - Every fuel sale still flows through SalesService.CreateInvoiceAsync -
//     stock (tank) deduction, GL posting, ZATCA e-invoicing - all unchanged.
//
// This service only adds the nozzle→tank mapping, the reading registration,
// and the shift-level fuel summary the cashier needs at handover time.
public partial class FuelStationService : IFuelStationService
{
    private async Task EnsureCreditSlipPriceAsync(
        Product product,
        CreateNozzleCreditSaleDto dto,
        CancellationToken ct)
    {
        // This is checked before anything else, so a zero or negative price never reaches the
        // tolerance test, where a zero price would otherwise sit within tolerance of nothing.
        if (dto.UnitPrice <= 0)
            throw new InvalidOperationException($"The credit slip's price must be greater than zero.");

        var toleranceStr = await _settingsService.GetValueAsync(
            "FuelStation.CreditSlipPriceTolerancePct", ct);
        // A missing, unparsable or negative tolerance setting falls back to 1%; zero is kept and
        // means an exact match is required.
        decimal tolerancePct = decimal.TryParse(toleranceStr, NumberStyles.Number,
            CultureInfo.InvariantCulture, out var t) && t >= 0 ? t : 1m;

        // The distinct prices the slip could legitimately be priced at: the pump's current
        // price and, when known, that day's (start/end-of-day brackets running a card-only
        // slip issued live between readings, so it can't be judged against exactly one of
        // these - whichever one the cashier picked will have moved since the slip actually
        // happened). For a supplier-transfer repair the books deliberately leave at cost,
        // judge against the product's cost instead - exempt from the fleet rebate, which is
        // a sale discount that never applied to a cost-priced repair.
        List<decimal> references;
        // Only the cost price is used here, with no fleet discount applied to it.
        if (dto.IsEmergencyTransfer)
        {
            references = [product.CostPrice];
        }
        else
        {
            references =
            [
                await GetCurrentFuelPriceAsync(product.Id, ct),
                await GetFuelPriceAtAsync(product.Id, dto.SlipDate.Date, ct),
                // End-of-day: the last tick of THAT calendar date, not of whatever moment
                // this call happens to run at.
                await GetFuelPriceAtAsync(product.Id, dto.SlipDate.Date.AddDays(1).AddTicks(-1), ct),
            ];
            // An unknown vehicle yields a customer id of 0, which is passed on to
            // FleetDiscountAsync unchanged.
            var vehicleCustomerId = (await _db.CreditVehicles.AsNoTracking()
                .Where(v => v.Id == dto.CreditVehicleId).Select(v => v.CustomerId).FirstOrDefaultAsync(ct));
            var discount = await FleetDiscountAsync(vehicleCustomerId, product.Id, ct);
            if (discount > 0)
                // A fleet/corporate controller sells to this customer below the pump - so the
                // slip was priced below the (zero-discount) current pump rate too, and that
                // lower rate is exactly what this card's books get posted at.
                references.AddRange(references.ToList().Select(p => p - discount));
            // The vehicle's own price is accepted too: a fixed price agreed for it, when it has one.
            references.Add(await GetFleetPriceAsync(dto.CreditVehicleId, product.Id, ct));
        }
        // Non-positive references are dropped, which covers an unknown price or a discount larger
        // than the price. Duplicates are removed so the error message lists each price only once.
        references = references.Where(p => p > 0).Distinct().ToList();
        // With no usable reference price there is nothing to judge against, and the slip is
        // accepted as it stands.
        if (references.Count == 0) return;

        // The tolerance is a percentage of each reference price, so it widens with the price. At a
        // reference of 2.10 and 1%, any slip price from 2.079 to 2.121 passes.
        if (references.Any(p => Math.Abs(dto.UnitPrice - p) <= p * tolerancePct / 100m))
            return;

        var refDesc = string.Join(" or ", references.Select(p => p.ToString("N2")));
        throw new InvalidOperationException(
            $"{product.Name}: this slip works out to {dto.UnitPrice:N2} per liter, but the {(dto.IsEmergencyTransfer ? "cost" : "pump")} price is {refDesc} " +
            $"(allowed difference {tolerancePct:0.##}%). Check the liters and amount on the slip.");
    }

    // ── Fuel-station credit limit (per CustomerAccount, station-wide) ────────
    // Unlike the generic CreditLimit setting (liability balance across all customers,
    // see SalesService.ValidateCreditLimitAsync) this is opt-in PER CUSTOMER (via
    // CustomerAccount.CreditLimit, edited from the Fuel Stations portal) and is measured
    // against that ONE customer's open fuel ledger across the whole station regardless of
    // vehicle or pump island - the CustomerAccount picked here is the same one for that
    // customer's entire fleet of cards. Only enforced on the way INTO a new credit slip -
    // a payment received, a receipt voided, or an edited slip's new figure are all allowed
    // to land even over someone's cap.
#if LEGACY_DUPLICATE // other data model (customer accounts, fuel credit transactions); FuelStationService.FleetCreditLimit.cs checks the customer's credit limit
    private async Task ValidateFleetCreditLimitAsync(
        int creditVehicleId, decimal newAmount, CancellationToken ct)
    {
        var customerId = await _db.CreditVehicles.AsNoTracking()
            .Where(v => v.Id == creditVehicleId)
            .Select(v => v.CustomerId)
            .FirstOrDefaultAsync(ct);

        // A customer with no account row is treated the same as a zero limit.
        var limit = await _db.CustomerAccounts.AsNoTracking()
            .Where(ca => ca.Id == customerId)
            .Select(ca => (decimal?)ca.CreditLimit)
            .FirstOrDefaultAsync(ct) ?? 0m;

        // A zero or negative limit means no cap at all, rather than a cap of zero.
        if (limit <= 0) return;                   // unconfigured → no enforcement

        // This sums every fuel credit transaction of the customer, whatever its sign. Payments
        // therefore reduce the outstanding figure only if they are stored as negative amounts.
        var outstanding = await _db.FuelCreditTransactions.AsNoTracking()
            .Where(t => t.CustomerId == customerId)
            .SumAsync(t => t.Amount, ct);

        // The check rejects only a strictly greater total, so a slip that brings the balance
        // exactly to the limit is accepted.
        if (outstanding + newAmount > limit)
            throw new InvalidOperationException(
                $"This customer's station-wide fuel credit limit ({limit:N2}) would be exceeded -" +
                $" outstanding: {outstanding:N2}, new slip: {newAmount:N2}.");
    }
#endif

#if LEGACY_DUPLICATE // other data model (POS devices, island groups); FuelStationService.ShiftLookups.cs lists the shift's slips
    public async Task<NozzleCreditSaleShiftSummaryDto> GetNozzleCreditSalesForShiftAsync(
        int shiftSessionId,
        CancellationToken ct = default)
    {
        var session = await _db.PosShiftSessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == shiftSessionId, ct)
            ?? throw new KeyNotFoundException($"Shift session {shiftSessionId} not found.");

        // The English ProductName sits alongside the stored Product.Id on the slip itself
        // (immutable price snapshot at issue time, never joined to a live Product row) - so
        // the translated name is resolved here once, reused for C2's own nozzle list and
        // C4's end-of-shift receipt alike.
        var items = await _db.NozzleCreditSales
            .AsNoTracking().Where(s => s.ShiftSessionId == shiftSessionId).OrderBy(s => s.SlipDate)
            .GroupJoin(_db.Products, c => c.ProductId, p => p.Id, (c, product) => new { Credit = c, Product = product.FirstOrDefault() })
            .GroupJoin(_db.PosDevices, x => x.Credit.PosDeviceId, d => d.Id, (x, device) => new { x.Credit, x.Product, Device = device.FirstOrDefault() })
            .GroupJoin(_db.PumpNozzles, x => x.Credit.NozzleId, n => n.Id, (x, nozzle) => new { x.Credit, x.Product, x.Device, Nozzle = nozzle.FirstOrDefault() })
            .GroupJoin(_db.CreditVehicles, x => x.Credit.CreditVehicleId, v => v.Id, (x, vehicle) => new { x.Credit, x.Product, x.Device, x.Nozzle, Vehicle = vehicle.FirstOrDefault() })
            .GroupJoin(_db.Customers, x => x.Vehicle != null ? x.Vehicle.CustomerId : 0, c => c.Id, (x, customer) => new { x.Credit, x.Product, x.Device, x.Nozzle, x.Vehicle, Customer = customer.FirstOrDefault() })
            .Select(x => new
            {
                x.Credit.Id,
                x.Credit.CreditVehicleId,
                x.Credit.CreditCardNo,
                x.Credit.VehicleNo,
                x.Credit.SlipDate,
                x.Credit.ActualStartTime,
                PosDeviceName = x.Device != null ? (x.Device.NameEn ?? x.Device.DeviceCode) : null,
                NozzleName = x.Nozzle != null ? (x.Nozzle.NameEn ?? x.Nozzle.NozzleCode) : null,
                ProductName = x.Product != null ? (x.Product.NameEn ?? x.Product.Name) : null,
                x.Credit.Liters,
                x.Credit.UnitPrice,
                x.Credit.Amount,
                x.Credit.SalesInvoiceId,
                x.Credit.IsVoided,
                CustomerId = x.Customer != null ? (int?)x.Customer.Id : null,
                CustomerName = x.Customer != null ? x.Customer.Name : null,
            })
            .ToListAsync(ct);

        var recorded = items.Select(i => new NozzleCreditSaleListDto(
            i.Id, i.CreditVehicleId, i.CreditCardNo, i.VehicleNo, i.SlipDate, i.ActualStartTime,
            i.PosDeviceName, i.NozzleName, i.ProductName,
            i.Liters, i.UnitPrice, i.Amount, i.SalesInvoiceId, i.IsVoided,
            i.CustomerId, i.CustomerName)).ToList();

        // Per-island / product rollup (the C3 pump-island report). An emergency-transfer
        // slip (Customer = null) is its own group ("Emergency Transfer"), not a blank row.
        // Also collects the emergency-transfer slips' paper-slip ids for the supplier/
        // customer exchange-pair lookup right below - one round trip for both.
        var valid = recorded.Where(c => !c.IsVoided).ToList();
        var byGroup = valid
            .GroupBy(c => new { c.PosDeviceName, c.ProductName, c.CustomerName })
            .Select(g => new NozzleCreditSaleIslandSummaryDto(
                g.Key.PosDeviceName, g.Key.ProductName, g.Key.CustomerName, g.Count(), g.Sum(c => c.Liters), g.Sum(c => c.Amount)))
            .OrderBy(s => s.PosDeviceName).ThenBy(s => s.ProductName).ThenBy(s => s.CustomerName)
            .ToList();

        // Repair Transfer exchange pairs: a supplier's repair-transfer slip (Customer =
        // null, no CreditVehicleId) and the station's own customer-facing slip that got issued with
        // its price pinned to that exact repair event - the later of the two carries its partner's
        // paper-slip id in FleetRepairTransferSlipNo ("" when no pump-side price source was set).
        // Matched two ways, in priority order:
        //   1. strong link: the customer slip's own FleetRepairTransferSlipNo is exactly another
        //      slip's CreditCardNo in this same shift - the common case (address what really
        //      happened: on day X truck A had a supplier transfer at 1:30pm; on day Y the truck came
        //      back to the station, someone else was driving, the driver asked for today's fuel at
        //      2:00pm - so the system is pointed at day X's real event time, not day Y's).
        //   2. plain fallback: no strong link given - match the two slips themselves by
        //      vehicle+product+closest SlipDate (a slip's date IS its pump event's date - "بتاريخ ......"
        //      on the printed slip), tolerance tunable in one place. Never rechecks the slip-number
        //      string itself and still works on its own if link data is missing for any reason.
        var emergencySlipNos = valid.Where(c => c.CustomerName == null).Select(c => c.CreditCardNo).ToList();

        var customerSlipNosByNo = valid
            .Where(c => c.CustomerName != null && !string.IsNullOrEmpty(c.FleetRepairTransferSlipNo))
            .Select(c => c.FleetRepairTransferSlipNo!).Distinct()
            .ToList();

        // Batched DB round trip CAN be null if the transfer row itself got deleted - the
        // slip's FleetRepairTransferSlipId is ON DELETE SET NULL, so the slip survives with the
        // link stripped and simply won't re-pair later; NOT an error worth surfacing as one.
        var strongLinks = customerSlipNosByNo.Count == 0 ? new List<(string? SlipNo, string? LinkedSlipNo)>() :
            (await (
                from c in _db.NozzleCreditSales.AsNoTracking()
                where customerSlipNosByNo.Contains(c.CreditCardNo)
                join t in _db.FleetRepairTransfers.AsNoTracking() on c.FleetRepairTransferSlipId equals t.Id
                select new
                {
                    c.CreditCardNo,
                    LinkedSlipNo = t.PumpNozzleCreditSaleId != null
                        ? _db.NozzleCreditSales.Where(n => n.Id == t.PumpNozzleCreditSaleId).Select(n => (string?)n.CreditCardNo).FirstOrDefault()
                        : _db.FleetRepairTransfers.Where(n => n.SupplierNozzleCreditSaleId == t.SupplierNozzleCreditSaleId).Select(n => (string?)n.CreditCardNo).FirstOrDefault()
                }
            ).ToListAsync(ct))
            .Select(x => (SlipNo: (string?)x.CreditCardNo, x.LinkedSlipNo)).ToList();
        var strongLinkedSlipNos = strongLinks.Select(l => l.LinkedSlipNo).ToList();

        // Every fleet pump slip in this shift that's NOT already strong-linked by someone else's
        // FleetRepairTransferSlipId - the "probable/unlinked" pool a plain fallback-match
        // candidates any still-unpaired repair-transfer slips against below. A strong-linked slip
        // can't double as its own partner's counterpart, and a slip can never legitimately match
        // itself, so both are cut out up front.
        var linkedSlipNos = new HashSet<string?>(strongLinkedSlipNos.Where(n => n != null));
        // This reloads the shift's unvoided slips that have a vehicle. Slips with no date are
        // dropped here, and so are slips already claimed by a strong link.
        var matchableSlips = (await _db.NozzleCreditSales.AsNoTracking()
            .Where(c => c.ShiftSessionId == shiftSessionId && !c.IsVoided && c.CreditVehicleId != null)
            .Select(c => new { c.CreditCardNo, c.CreditVehicleId, c.ProductId, c.SlipDate, c.ActualStartTime })
            .ToListAsync(ct))
            .Where(s => s.SlipDate != null && !linkedSlipNos.Contains(s.CreditCardNo))
            .ToList();

        const int SlipMatchWindowMinutes = 45;

        // Each emergency slip is paired with the strong-link result recorded for its own slip
        // number. A slip with no such result gets null and falls through to the fallback below.
        var exchangePairs = emergencySlipNos.Select((slipNo, i) =>
        {
            var linkedSlipNo = strongLinks.FirstOrDefault(l => l.SlipNo == slipNo).LinkedSlipNo;
            if (linkedSlipNo != null)
                return new FleetRepairTransferCounterpartDto(slipNo, linkedSlipNo, MatchConfidence: "Verified");

            // Fallback: compare this specific slip's own details against every unpaired
            // customer-facing slip's own details - needs the transfer's own vehicle/product/
            // date to do it, so transfers with no linked pump-side price source just show
            // "No counterpart yet" rather than guessing.
            var transfer = valid.First(c => c.CreditCardNo == slipNo);
            // Without a vehicle, product and slip date there is nothing to compare against, so the
            // slip is reported with no counterpart.
            if (transfer.CreditVehicleId == null || transfer.ProductId == null || transfer.SlipDate == null)
                return new FleetRepairTransferCounterpartDto(slipNo, null);

            string? description() => $"{transfer.VehicleNo} · {transfer.ProductName}";

            // Delta is the difference between the slip-date gap and the actual-start-time gap, in
            // minutes. When either start time is missing, the second term is 0. For example, slip
            // dates 50 minutes apart with start times 10 minutes apart give a Delta of 40, which
            // falls inside the 45-minute window.
            var matches = matchableSlips
                .Where(s => s.CreditVehicleId == transfer.CreditVehicleId && s.ProductId == transfer.ProductId)
                .Select(s => new { CardNo = s.CreditCardNo, Delta = Math.Abs((Math.Abs((s.SlipDate!.Value - transfer.SlipDate.Value).TotalMinutes)) - (transfer.ActualStartTime != null && s.ActualStartTime != null ? Math.Abs((s.ActualStartTime!.Value - transfer.ActualStartTime.Value).TotalMinutes) : 0)) })
                .Where(x => x.Delta <= SlipMatchWindowMinutes)
                .OrderBy(x => x.Delta)
                .ToList();

            // A single candidate inside the window is reported as Probable, never as Verified.
            if (matches.Count == 1)
                return new FleetRepairTransferCounterpartDto(
                    slipNo,
                    matches[0].CardNo,
                    MatchConfidence: "Probable",
                    MatchDescription: description(),
                    PossibleAlternatives: null);

            if (matches.Count > 1)
                // Same truck/product/time-window close to more than one station slip in this shift
                // - never guess which is "the" one (could silently double-price the same transfer
                // onto two different slips) - show every candidate and let the reader pick.
                return new FleetRepairTransferCounterpartDto(
                    slipNo,
                    null,
                    MatchConfidence: "PossibleAlternatives",
                    MatchDescription: description(),
                    PossibleAlternatives: matches.Select(m => m.CardNo).ToList());

            return new FleetRepairTransferCounterpartDto(slipNo, null);
        }).ToList();

        return new NozzleCreditSaleShiftSummaryDto(recorded, byGroup, exchangePairs);
    }
#endif

#if LEGACY_DUPLICATE // other reading model (EndReading); FuelStationService.ShiftLookups.cs finds the open reading
    public async Task<NozzleShiftReadingDto?> GetOpenReadingForNozzleAsync(
        int nozzleId, CancellationToken ct = default)
    {
        var r = await _db.NozzleShiftReadings.AsNoTracking()
            .FirstOrDefaultAsync(x => x.NozzleId == nozzleId && x.EndReading == null, ct);
        return r == null ? null : FuelStationMapper.ToDto(r); // null when idle → "Start Reading" enabled
    }
#endif

    // ── C6: Fuel shift settlement ────────────────────────────────────────
#if LEGACY_DUPLICATE // other version; FuelStationService.ShiftSettlement.cs settles against this data model
    public async Task<FuelShiftSettleResultDto> SettleFuelShiftAsync(int shiftSessionId, int salesPersonUserId, string cashPaymentMode, CancellationToken ct = default, IReadOnlyList<PaymentPartDto>? nonCashParts = null)
    {
        // Zero and negative parts are dropped before validation, so a zero-amount Cash entry does
        // not cause a rejection.
        var nonCash = (nonCashParts ?? Array.Empty<PaymentPartDto>()).Where(p => p.Amount > 0).ToList();
        if (nonCash.Any(p => p.Mode is "Cash" or "Credit"))
            throw new InvalidOperationException("Only card, bank, wallet or cheque takings can be entered separately - the rest of the shift's sales is the cash.");

        var lockResource = $"FuelShiftSettle:{shiftSessionId}";
        // SQLite has no sp_getapplock, so an in-process lock keyed on the same resource name is
        // used instead. That lock serialises settlement only within this process.
        if (_db.Database.IsSqlite())
        {
            using (await InProcessAppLock.AcquireAsync(lockResource, 10000, ct))
                return await SettleFuelShiftCoreAsync(shiftSessionId, salesPersonUserId, cashPaymentMode, nonCash, ct);
        }

        // The connection is opened explicitly so that the session-owned applock and the settlement
        // work run on the same connection. If the connection closes, the lock is released.
        await _db.Database.OpenConnectionAsync(ct);
        try
        {
            var lockResult = await _db.Database
                .SqlQueryRaw<int>(
                    "DECLARE @result int; EXEC @result = sp_getapplock @Resource = @resource, @LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = 10000; SELECT @result AS [Value];",
                    new SqlParameter("@resource", lockResource))
                .ToListAsync(ct);
            // sp_getapplock returns a negative value on timeout, deadlock or error. A value of 0
            // or 1 means the lock was granted.
            if (lockResult.First() < 0)
                throw new InvalidOperationException("This shift is already being settled by another terminal - try again in a moment.");

            return await SettleFuelShiftCoreAsync(shiftSessionId, salesPersonUserId, cashPaymentMode, nonCash, ct);
        }
        finally
        {
            try
            {
                await _db.Database.ExecuteSqlRawAsync(
                    "EXEC sp_releaseapplock @resource = {0}, @LockOwner = 'Session'", lockResource);
            }
            catch
            {
                // Closing the connection below still releases the session-owned applock.
            }
            await _db.Database.CloseConnectionAsync();
        }
    }
#endif

#if LEGACY_DUPLICATE // other data model (POS devices, fleet repair transfers); FuelStationService.ShiftSettlement.cs settles the shift
    private async Task<FuelShiftSettleResultDto> SettleFuelShiftCoreAsync(
        int shiftSessionId, int salesPersonUserId, string cashPaymentMode, IReadOnlyList<PaymentPartDto> nonCashParts, CancellationToken ct)
    {
        var session = await _db.PosShiftSessions
            .FirstOrDefaultAsync(s => s.Id == shiftSessionId, ct)
            ?? throw new KeyNotFoundException($"Shift session {shiftSessionId} not found.");

        // The session's lifespan exists solely to let every nozzle in it open and close its
        // own reading (PosShiftService.OpenShiftAsync) - the final dip read and cash
        // settlement downstream both assume every nozzle reading was already closed first,
        // so a still-open one would silently report a half-finished session as final
        // instead of surfacing the real state.
        var openNozzle = await _db.NozzleShiftReadings.AsNoTracking()
            .Where(r => r.PosDeviceId == session.PosDeviceId && r.ShiftSessionId == shiftSessionId && r.EndReading == null)
            .Join(_db.PumpNozzles.AsNoTracking(), r => r.NozzleId, n => n.Id, (r, n) => n.NameEn ?? n.NozzleCode)
            .FirstOrDefaultAsync(ct);
        if (openNozzle != null)
            throw new InvalidOperationException(
                $"Nozzle {openNozzle} still has an open reading - close every nozzle's reading before settling the shift.");

        var summary = await GetNozzleCreditSalesForShiftAsync(shiftSessionId, ct);

        // Revenue per product across every live fuel line on this shift's invoice(s) -
        // voided cash receipts contribute nothing (IsVoided excluded everywhere).
        var saleLineRows = await _db.SalesInvoices.AsNoTracking()
            .Where(inv => inv.PosShiftSessionId == shiftSessionId && !inv.IsVoided)
            .SelectMany(inv => inv.Lines)
            .Where(l => l.Product!.IsFuel && l.ReturnDetailId == null && !l.IsVoided)
            .Select(l => new { l.ProductId, l.LineTotal })
            .ToListAsync(ct);
        var saleLines = saleLineRows
            .GroupBy(l => l.ProductId)
            .Select(g => new { ProductId = g.Key, Total = g.Sum(l => l.LineTotal) })
            .ToList();
        // Only unvoided, non-return fuel lines are counted. This total includes credit slips,
        // which is why creditTotal is subtracted from it below.
        var salesTotal = saleLines.Sum(l => l.Total);
        var creditTotal = summary.ValidRecordings.Sum(c => c.Amount);

        // `cashPaymentMode` just names which tendered mode absorbs the shift's whole cash
        // residual - always exactly one mode, never a split (a real pump's cash still
        // arrives as one lump, whether it's banded into "Cash" or a deposit bank), so it
        // can't also be one of the separately-entered non-cash parts.
        var parts = cashPaymentMode is "Credit"
            ? throw new InvalidOperationException("The cash residual's payment mode must be a real cash mode, not Credit.")
            : nonCashParts.ToList();
        // A credit slip lands inside the live sales total above but never touches the
        // cashier's till, so it has to come off here - the cash residual is only ever
        // (real sales revenue) - (card/bank/wallet) - (credit slips), never grossed up to
        // fit every liter out there was.
        var cashResidual = salesTotal - parts.Sum(p => p.Amount) - creditTotal;
        // A residual of exactly zero is allowed and still gets its own payment line added below.
        if (cashResidual < 0)
            throw new InvalidOperationException("The take entered across the non-cash modes exceeds the shift's actual fuel sales - check each amount before settling.");
        // Always added as its own line (zero included) under the exact label the cashier
        // picked (cashPaymentMode = "Cash" or "BankTransfer") - an empty cash drawer is still
        // a legitimate end state worth recording on its own line rather than dropped silently.
        parts.Add(new PaymentPartDto(cashPaymentMode, cashResidual, null));

        // Dip movements already booked on this session's own PumpNozzleShiftReadings (the
        // same table the in-flight bracket figure above was computed from - one source of
        // truth, no duplicate dip data).
        var tankIds = saleLines.Select(l => l.ProductId).Distinct().ToList();
        var tankByProduct = await _db.Tanks.AsNoTracking()
            .Where(t => tankIds.Contains(t.ProductId))
            .ToDictionaryAsync(t => t.ProductId, ct);

        var dipRows = await _db.NozzleShiftReadings.AsNoTracking()
            .Where(r => r.PosDeviceId == session.PosDeviceId
                && r.ShiftSessionId == shiftSessionId
                && (r.Adjustment != 0 || r.IsOpeningCorrection))
            .Join(_db.PumpNozzles, r => r.NozzleId, n => n.Id, (r, n) => new { n.ProductId, r.Adjustment })
            .ToListAsync(ct);
        var dipByProduct = dipRows.GroupBy(x => x.ProductId).ToDictionary(g => g.Key, g => g.Sum(x => x.Adjustment));
        // Dips for a product that has no tank are silently dropped, and so are any sale lines for
        // it.
        var dipsPerTank = dipByProduct
            .Where(kv => tankByProduct.ContainsKey(kv.Key))
            .ToDictionary(kv => tankByProduct[kv.Key].Id, kv => kv.Value);
        var dipLinesPerTank = dipByProduct
            .Where(kv => tankByProduct.ContainsKey(kv.Key) && kv.Value != 0)
            .Select(kv => new FuelShiftDipLineDto(tankByProduct[kv.Key].Id, tankByProduct[kv.Key].Name, kv.Value))
            .ToList();
        // The per-nozzle sale figure above is meter truth (what the nozzle itself counted),
        // not stock truth - only dips are reconciled against tanks. Sales are still going
        // through right now (settlement runs against the LIVE stock level), so re-derive
        // only as many of that tank's lines as its own dips already account for over what
        // the tank's been told already; that sale waits out the morning dip reconciliation
        // instead of double-completing on Complete Pump Close (matches
        // FleetDataIntegrityService.RecommendRepair's own adjusted-vs-original split).
        var saleLinesPerTank = new List<FuelShiftSaleLineDto>();
        foreach (var (productId, total) in saleLines.Select(l => (l.ProductId, l.Total)))
        {
            if (!tankByProduct.TryGetValue(productId, out var tank)) continue;
            dipsPerTank.TryGetValue(tank.Id, out var dipAdj);
            // Same tank can carry more than one product over its own lifetime (a product
            // retired, a supplier's transport company swapped) - sum EVERY product's sales
            // out of THIS tank, NOT just the one line matched by productId alone, or the
            // other product's sales would silently never be reflected in the tank's own
            // remaining stock level.
            var otherProductIds = saleLines.Where(l => l.ProductId != productId && tankByProduct.TryGetValue(l.ProductId, out var ot) && ot.Id == tank.Id).Select(l => l.ProductId).ToList();
            var (statedEarlier, _) = await FleetDataIntegrityService.FuelSaleCoverageAsync(_db, tank.Id, shiftSessionId, ct, productId, otherProductIds);
            // Only the part of a negative dip adjustment that earlier coverage has not already
            // stated is counted. A positive adjustment counts as 0. For example, a dip of -120
            // with 80 stated earlier gives 40. If 150 had been stated earlier, the result would be
            // clamped to 0.
            var statedThisPass = Math.Max(0m, Math.Abs(System.Math.Min(dipAdj, 0)) - statedEarlier);
            saleLinesPerTank.Add(new FuelShiftSaleLineDto(tank.Id, tank.Name, total, statedThisPass));
        }
        // Same reasoning as FleetDipCorrectionService.AddCorrectionAsync - the tank's already
        // told about whatever part of this adjustment a morning dip already covered, so
        // only head down (or up, for a leak) whatever's still genuinely unaccounted.
        foreach (var (tankId, dipAdj) in dipsPerTank)
        {
            var statedEarlier = await FleetDataIntegrityService.StatedMovementCoverageAsync(_db, tankId, FleetDataIntegrityService.DipMovementType, FleetDataIntegrityService.DipReference(shiftSessionId), ct);
            // Subtracting earlier coverage keeps a re-run from booking the same dip twice. When
            // the remainder is exactly zero, no movement is posted.
            var standardAdj = dipAdj - statedEarlier;
            if (standardAdj < 0)
                await PostTankMovementAsync(tankId, "Decanting", standardAdj, -standardAdj, "Consumption", "Automatic shift fuel settlement", null, null, null, shiftSessionId, salesPersonUserId, ct);
            else if (standardAdj > 0)
                await PostTankMovementAsync(tankId, "Decanting", standardAdj, standardAdj, "Positive", "Automatic shift fuel settlement", null, null, null, shiftSessionId, salesPersonUserId, ct);
        }

        // A bracket with no live fuel sale on this particular shift still counts as "used"
        // for the next-session boundary nudge (otherwise a session's own start would be
        // mistaken for one long carried-forward gap).
        var usedProductIds = saleLines.Select(l => l.ProductId).Union(dipByProduct.Keys).Distinct();

        const int dipWindowMinutes = 3;
        // The dip offset is measured in minutes: start dip minus session start, and session close
        // minus end dip. A dip recorded before the boundary therefore gives a negative number.
        var startDip = session.StartDipLiters.HasValue && session.SessionStartedAt != null
            ? new FuelShiftSessionDipDto(session.StartDipLiters.Value, session.StartDipRecordedAt, session.StartDipRecordedAt, session.StartDipRecordedAt!.Value.Subtract(session.SessionStartedAt.Value).TotalMinutes, dipWindowMinutes)
            : null;
        var endDip = session.EndDipLiters.HasValue && session.SessionClosedAt != null
            ? new FuelShiftSessionDipDto(session.EndDipLiters.Value, session.EndDipRecordedAt, session.EndDipRecordedAt, session.SessionClosedAt!.Value.Subtract(session.EndDipRecordedAt!.Value).TotalMinutes, dipWindowMinutes)
            : null;

        // Only the last 2 minutes BEFORE a session's own start time is in-window - nothing
        // after it, since the whole point is that fuel drawn any time after the session
        // opened genuinely belongs to this session's own sales.
        const int boundaryNudgeWindowMinutes = 2;
        async Task<FuelShiftSessionDipDto?> BoundaryNudgeAsync(DateTime boundaryTime)
        {
            var byProduct = (await _db.NozzleShiftReadings.AsNoTracking()
                    .Where(r => r.PosDeviceId == session.PosDeviceId
                        && r.Origin == NozzleReadingOriginType.Automatic
                        && r.Adjustment != 0
                        && r.AdjustedAt >= boundaryTime.AddMinutes(-boundaryNudgeWindowMinutes)
                        && r.AdjustedAt <= boundaryTime)
                    .Join(_db.PumpNozzles, r => r.NozzleId, n => n.Id,
                        (r, n) => new { n.ProductId, r.Adjustment, r.AdjustedAt }).ToListAsync(ct))
                .GroupBy(x => x.ProductId).ToDictionary(g => g.Key, g => g.Select(x => x.Adjustment).ToList());
            var sum = byProduct.Values.SelectMany(a => a).Sum();
            // If the adjustments in the window cancel out to zero, no nudge is reported, even when
            // individual rows are non-zero.
            if (sum == 0)
                return null;
            // Only the first product with a non-zero total is named in the result, even though the
            // liters figure sums all products in the window.
            var productId = byProduct.Keys.FirstOrDefault(k => byProduct[k].Sum() != 0);
            var productName = productId == 0
                ? null
                : await _db.Products.AsNoTracking().Where(p => p.Id == productId).Select(p => p.NameEn ?? p.Name).FirstOrDefaultAsync(ct);
            // The single-reading label appends that reading's liters to the product name. For
            // example, a product with one reading of 12.5 shows "<name> - 12.5 L".
            return new FuelShiftSessionDipDto(Math.Abs(sum), byProduct[productId].Count == 1 ? productName + " - " + byProduct[productId].First().ToString("0.##") + " L" : productName, null, null, boundaryNudgeWindowMinutes, false, byProduct[productId]);
        }

        // Regenerated every settlement - identical figures on a plain re-run (each movement
        // row above is separately idempotent, so nothing books twice), so the report simply
        // matches whatever the settled shift now looks like; carries across any cashier
        // swap on the same shared pump (sessions themselves are per-shift, never reused).
        var report = new FuelShiftDailyReportDto(
            startDip, endDip,
            await BoundaryNudgeAsync(session.SessionStartedAt!.Value),
            session.SessionClosedAt.HasValue ? await BoundaryNudgeAsync(session.SessionClosedAt.Value) : null,
            saleLinesPerTank, dipLinesPerTank);
        // The report is written onto the tracked session entity. This method does not save it
        // here, so it is persisted only by a later SaveChanges on this context.
        session.FuelShiftReportJson = JsonSerializer.Serialize(report, FuelStationMapper.ReportJsonOptions);

        var tankOverview = await TankTotalsAsync(ct);
        var workingUnitIds = session.WorkingUsedDeviceIds;
        var counts = await CountPaymentModesAsync(workingUnitIds, shiftSessionId, session.PosDevice.Id, ct);

        return new FuelShiftSettleResultDto(summary, parts, tankOverview, counts);
    }
#endif

    // ── Direct manual tank receipt ──────────────────────────────────────────
    public async Task<TankReceiptDto> RecordTankReceiptAsync(CreateTankReceiptDto dto, CancellationToken ct = default)
    {
        var tank = await _db.Tanks.AsNoTracking()
            .Include(t => t.Product)
            .FirstOrDefaultAsync(t => t.Id == dto.TankId, ct)
            ?? throw new KeyNotFoundException($"Tank {dto.TankId} not found.");

        // Equal dips are allowed, which records a delivery with no level change.
        if (dto.DipAfterLiters < dto.DipBeforeLiters)
            throw new InvalidOperationException("Dip After cannot be less than Dip Before - the fuel level can't drop during a delivery.");

        if (dto.DipAfterLiters > tank.CapacityLiters)
            throw new InvalidOperationException($"Dip After ({dto.DipAfterLiters:N2} L) exceeds tank '{tank.Name}' capacity ({tank.CapacityLiters:N2} L).");

        // One ordinary, fully validated purchase invoice doing everything an
        // invoice already does: stock increase on the tank's own warehouse,
        // GL posting, and the same unpaid/partial/paid branching as any other
        // purchase - nothing reimplemented here.
        var invoiceDto = new CreatePurchaseInvoiceDto(
            dto.SupplierId,
            tank.WarehouseId,
            $"Tank Receipt {dto.ReceiptDate:yyyy-MM-dd}",
            0,
            dto.SupplierStatedQuantityLiters * dto.UnitCost,
            "Fuel tank delivery",
            null,
            new[] { new PurchaseInvoiceLineInputDto(tank.ProductId, tank.Product.BaseUnitId,
                dto.SupplierStatedQuantityLiters, dto.UnitCost, 0, 0, null, null, null, null) },
            dto.ReceiptDate,
            null,
            dto.PaymentMode,
            null,
            null,
            null);

        // The invoice is created before the receipt row. If the save below fails, the purchase
        // invoice is left standing without a receipt linked to it.
        var invoiceResult = await _purchaseInvoiceService.CreateInvoiceAsync(invoiceDto, ct);

        var receipt = new TankReceipt
        {
            TankId = dto.TankId,
            SupplierId = dto.SupplierId,
            PurchaseInvoiceId = invoiceResult.Id,
            ReceiptDate = dto.ReceiptDate,
            DipBeforeLiters = dto.DipBeforeLiters,
            DipAfterLiters = dto.DipAfterLiters,
            SupplierStatedQuantityLiters = dto.SupplierStatedQuantityLiters,
        };
        if (dto.Decanting is { } d)
        {
            receipt.TankLorryNo = Blank(d.TankLorryNo);
            receipt.DriverName = Blank(d.DriverName);
            receipt.SealNumbers = Blank(d.SealNumbers);
            receipt.SealsIntact = d.SealsIntact;
            receipt.InvoiceDensity = d.InvoiceDensity;
            receipt.ObservedDensity = d.ObservedDensity;
            receipt.TemperatureC = d.TemperatureC;
        }
        _db.TankReceipts.Add(receipt);
        await _db.SaveChangesAsync(ct);

        var supplier = await _db.Suppliers.AsNoTracking()
            .FirstAsync(s => s.Id == dto.SupplierId, ct);

        return new TankReceiptDto(
            receipt.Id, tank.Name, supplier.Name, receipt.ReceiptDate,
            receipt.DipBeforeLiters, receipt.DipAfterLiters,
            receipt.SupplierStatedQuantityLiters, receipt.VarianceLiters,
            invoiceResult.InvoiceNo, invoiceResult.TotalAmount, DecantingOf(receipt), null);
    }

    /// <summary>
    /// Whitespace-only text becomes null, and any other text is trimmed.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    private static TankDecantingCheckDto? DecantingOf(TankReceipt r) =>
        new(r.TankLorryNo, r.DriverName, r.SealNumbers, r.SealsIntact,
            r.InvoiceDensity, r.ObservedDensity, r.TemperatureC);

    public async Task<IReadOnlyList<TankReceiptDto>> GetTankReceiptsAsync(CancellationToken ct = default)
    {
        var rows = await _db.TankReceipts.AsNoTracking()
            .Include(r => r.Tank)
            .Include(r => r.Supplier)
            .OrderByDescending(r => r.ReceiptDate)
            .ToListAsync(ct);

        var result = new List<TankReceiptDto>();
        foreach (var r in rows)
        {
            // This makes one invoice lookup per receipt, so the cost grows with the number of
            // receipts. A missing invoice shows as an empty number with a zero total.
            var invoice = await _purchaseInvoiceService.GetByIdAsync(r.PurchaseInvoiceId, ct);
            result.Add(new TankReceiptDto(
                r.Id, r.Tank?.Name ?? string.Empty, r.Supplier?.Name ?? string.Empty, r.ReceiptDate,
                r.DipBeforeLiters, r.DipAfterLiters, r.SupplierStatedQuantityLiters, r.VarianceLiters,
                invoice?.InvoiceNo ?? string.Empty, invoice?.TotalAmount ?? 0m, DecantingOf(r),
                r.ShortClaimPurchaseReturnId));
        }
        return result;
    }

    // ── Quick fuel line on Cash Retail ──────────────────────────────────────
    public async Task<QuickTankSaleResultDto> RecordQuickTankSaleAsync(CreateQuickTankSaleDto dto, int salesPersonUserId, int shiftSessionId, CancellationToken ct = default)
    {
        if (dto.Liters <= 0) throw new InvalidOperationException("Liters must be greater than zero.");
        if (dto.UnitPrice <= 0) throw new InvalidOperationException("Unit price must be greater than zero.");

        var tank = await _db.Tanks.AsNoTracking()
            .Include(t => t.Product)
            .FirstOrDefaultAsync(t => t.Id == dto.TankId, ct)
            ?? throw new KeyNotFoundException($"Tank {dto.TankId} not found.");

        var isCredit = dto.CreditVehicleId != null;
        // Customer id 1 is used as the default customer for every sale that is not on credit.
        var customerId = 1;   // default customer unless the chosen vehicle says otherwise
        if (isCredit)
        {
            var vehicle = await _db.CreditVehicles.AsNoTracking()
                .FirstOrDefaultAsync(v => v.Id == dto.CreditVehicleId!.Value, ct)
                ?? throw new KeyNotFoundException($"Credit vehicle {dto.CreditVehicleId} not found.");
            customerId = vehicle.CustomerId;
        }

        // With ZATCA configured (enabled, or prices entered VAT-inclusive) the line total is
        // rounded to 2 decimals; otherwise to whole units.
        var zatcaConfigured = await _db.ZatcaSettings.AsNoTracking()
            .AnyAsync(z => z.IsEnabled || z.PricesIncludeVat, ct);
        // Without ZATCA settings, the total is rounded to whole units. For example, 10 liters at
        // 2.345 gives 23.45, which rounds to 23.
        var roundingDecimals = zatcaConfigured ? 2 : 0;

        var (fuelRate, fuelIncludesVat) = await FuelVatAsync(_db, tank.ProductId, ct);
        // The rounded total is used only as the cash tendered. The invoice line itself carries the
        // raw liters, price and VAT rate for SalesService to total.
        var lineTotal = Math.Round(FuelLineTotal(dto.Liters, dto.UnitPrice, (fuelRate, fuelIncludesVat)),
            roundingDecimals, MidpointRounding.AwayFromZero);

        var lines = new List<SalesInvoiceLineInputDto>
        {
            new SalesInvoiceLineInputDto(tank.ProductId, null, dto.Liters, tank.Product.BaseUnitId, dto.UnitPrice, 0, fuelRate, false),
        };

        var dtoWire = new CreateSalesInvoiceDto(
            customerId,
            tank.WarehouseId,
            shiftSessionId,
            salesPersonUserId,
            "Retail Price",
            0,
            isCredit ? "Credit" : dto.PaymentMode,
            AmountPaid: isCredit ? 0 : lineTotal,
            Notes: string.IsNullOrWhiteSpace(dto.Notes) ? "Quick Tank Sale" : $"Quick Tank Sale - {dto.Notes}",
            Lines: lines,
            HoldInsteadOfComplete: false,
            SkipCreditLimitCheck: false,
            SkipStockCheck: false,
            IsB2B: null,
            SkipTaxFloorCheck: false,
            PaymentParts: null,
            MoneyAccountId: null);

        var invoiceResult = await _salesService.CreateInvoiceAsync(dtoWire, ct);

        return new QuickTankSaleResultDto(
            invoiceResult.Id, invoiceResult.InvoiceNo, dto.Liters, invoiceResult.NetTotal,
            tank.Name, tank.Product.Name);
    }

    // ── Dip / water reading ─────────────────────────────────────────────────
    public async Task<TankDipReadingDto> RecordTankDipAsync(CreateTankDipReadingDto dto, CancellationToken ct = default)
    {
        var tank = await _db.Tanks.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == dto.TankId, ct)
            ?? throw new KeyNotFoundException($"Tank {dto.TankId} not found.");

        if (dto.DipValueLiters <= 0)
            throw new InvalidOperationException("Dip value must be greater than zero.");

        if (dto.DipValueLiters > tank.CapacityLiters)
            throw new InvalidOperationException($"Dip value ({dto.DipValueLiters:N2} L) exceeds tank '{tank.Name}' capacity ({tank.CapacityLiters:N2} L).");

        // This compares against local server time, so the dip date must be in the same local
        // clock.
        if (dto.DipDate > DateTime.Now)
            throw new InvalidOperationException("Dip date/time cannot be in the future.");

        // A tank with a calibrated chart is entered by raw stick reading only (DipReadingMm) -
        // the client never types a liters value directly (DipValueLiters is simply echoed back,
        // already converted, for display/audit parity with this field's original contract). So
        // a real stick reading arithmetically reproduces its own chart-derived liters figure
        // here by construction - this can't reject a genuine entry. It exists only to catch a
        // DIRECT API caller bypassing the client entirely and hand-sending both properties out
        // of sync with each other (the exact input path this rejects).
        if (await _db.TankDipChartEntries.AnyAsync(e => e.TankId == dto.TankId, ct))
        {
            if (dto.DipReadingMm == null)
                throw new InvalidOperationException($"Tank '{tank.Name}' has a calibrated dip chart - a raw dip stick reading in mm is required, not a liters figure typed directly.");

            var expectedLiters = await ConvertDipMmToLitersAsync(dto.TankId, dto.DipReadingMm.Value, ct)
                ?? throw new InvalidOperationException($"{dto.DipReadingMm:N0} mm is outside tank '{tank.Name}''s calibrated dip chart range.");

            // Up to 1 liter of drift from the chart figure is tolerated, so that rounding on the
            // client does not cause a rejection.
            if (Math.Abs(expectedLiters - dto.DipValueLiters) > 1m)
                throw new InvalidOperationException($"The dip value ({dto.DipValueLiters:N2} L) doesn't match what tank '{tank.Name}''s calibrated chart says {dto.DipReadingMm:N0} mm should be ({expectedLiters:N2} L).");
        }

        // The system quantity is read before the dip row is saved, and the variance returned is
        // the dip minus that figure.
        var systemQty = await _stockService.GetCurrentStockAsync(tank.ProductId, tank.WarehouseId, ct);

        var dip = new TankDipReading
        {
            TankId = dto.TankId,
            DipDate = dto.DipDate,
            DipValueLiters = dto.DipValueLiters,
            WaterLevelMm = dto.WaterLevelMm,
            RecordedByUserId = dto.RecordedByUserId,
            Notes = dto.Notes,
            DipReadingMm = dto.DipReadingMm,
        };
        _db.TankDipReadings.Add(dip);
        await _db.SaveChangesAsync(ct);

        var warnings = await DipWarningsAsync(tank, dip, ct);
        await SendLowStockAlertsAsync(warnings, ct);

        return new TankDipReadingDto(
            dip.Id, tank.Name, dip.DipDate, dip.DipValueLiters, dip.WaterLevelMm,
            systemQty, dip.DipValueLiters - systemQty, dip.Notes, dip.DipReadingMm,
            warnings);
    }
}
