using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionService : IFuelDistributionService
{
#if LEGACY_DUPLICATE // other TankerDto shape (descriptions, balance lists); the mapping below fills TankerDto
    /// <summary>
    /// Builds one TankerDto per tanker, in the order given. Only trips that are neither Delivered
    /// nor Cancelled count as active, and balances come only from those trips, so a tanker with no
    /// open trip shows no holding.
    /// </summary>
    private async Task<IReadOnlyList<TankerDto>> MapTankersAsync(List<Tanker> tankers, CancellationToken ct = default)
    {
        var ids = tankers.Select(t => t.Id).ToList();

        var activeTrips = await _db.FuelTrips.AsNoTracking()
            .Where(t => ids.Contains(t.TankerId) && t.Status != FuelTripStatus.Delivered && t.Status != FuelTripStatus.Cancelled)
            .Select(t => new { t.Id, t.TripNo, t.TankerId })
            .ToListAsync(ct);

        // Current holding: balance = loaded - delivered, per (product, tanker).
        var balances = await ComputeBalancesAsync(activeTrips.Select(t => t.Id).ToList(), ct);

        // A product is listed only while more than 0.0001 litres remain, so rounding leftovers and
        // fully delivered products drop out. For example, 12000 opening and 12000 delivered leaves
        // 0, which is not listed; 12000 and 11999.5 leaves 0.5, which is.
        return tankers.Select(t => new TankerDto
        {
            Id = t.Id,
            RegistrationNo = t.RegistrationNo,
            Description = t.Description,
            IsActive = t.IsActive,
            ActiveTrips = activeTrips.Where(x => x.TankerId == t.Id)
                .Select(x => new ActiveTripRefDto { Id = x.Id, TripNo = x.TripNo })
                .ToList(),
            Balances = balances
                .Where(b => b.Key.tankerId == t.Id && b.Value.OpeningLiters - b.Value.DeliveredLiters > 0.0001m)
                .Select(b => new TankerProductBalanceDto
                {
                    ProductId = b.Key.productId,
                    ProductName = b.Value.ProductName,
                    LtrKg = b.Value.LtrKg,
                    OpeningLiters = b.Value.OpeningLiters,
                    DeliveredLiters = b.Value.DeliveredLiters,
                    RemainingLiters = b.Value.OpeningLiters - b.Value.DeliveredLiters,
                }).ToList(),
        }).ToList();
    }
#endif

    /// <summary>
    /// Builds one TankerDto per tanker, in the order given. The active trip is the tanker's trip
    /// that is neither closed nor cancelled; the litres on board are what that trip still holds.
    /// </summary>
    private async Task<IReadOnlyList<TankerDto>> MapTankersAsync(List<Tanker> tankers, CancellationToken ct = default)
    {
        var ids = tankers.Select(t => t.Id).ToList();
        var activeTrips = (await _db.FuelTrips.AsNoTracking()
                .Where(t => ids.Contains(t.TankerId))
                .Select(t => new { t.Id, t.TripNo, t.TankerId, t.Status })
                .ToListAsync(ct))
            .Where(t => IsActive(t.Status))
            .ToList();
        var balances = await ComputeBalancesAsync(activeTrips.Select(t => t.Id).ToList(), ct);
        var productNames = await ProductNamesAsync(
            tankers.SelectMany(t => t.Compartments).Where(c => c.ProductId != null).Select(c => c.ProductId!.Value), ct);

        return tankers.Select(t =>
        {
            var trip = activeTrips.FirstOrDefault(x => x.TankerId == t.Id);
            var onBoard = trip is null ? 0m : balances.Where(b => b.Key.TripId == trip.Id).Sum(b => b.Value.Remaining);
            return new TankerDto(
                t.Id, t.Code, t.Name, t.RegistrationNo, t.VehicleType, t.CapacityLiters, t.AllowMixedProducts,
                t.Ownership.ToString(), t.Status.ToString(),
                t.DriverEmployeeId, t.Driver?.FullName, t.AssistantEmployeeId, t.Assistant?.FullName,
                t.WarehouseId, t.Notes, t.IsActive,
                t.Compartments.OrderBy(c => c.CompartmentNo)
                    .Select(c => new TankerCompartmentDto(c.Id, c.CompartmentNo, c.CapacityLiters, c.ProductId,
                        c.ProductId is int pid ? productNames.GetValueOrDefault(pid) : null))
                    .ToList(),
                trip?.Id, trip?.TripNo, onBoard);
        }).ToList();
    }

    public async Task<IReadOnlyList<FuelTripListItemDto>> GetTripsAsync(FuelReportFilterDto filter, CancellationToken ct = default)
    {
        // The range covers whole days. FromDate is cut to midnight and ToDate is moved to the next
        // midnight, so the upper bound is exclusive. A report for 1st to 3rd includes every trip
        // loaded up to 23:59:59 on the 3rd.
        var from = filter.FromDate.Date;
        var to = filter.ToDate.Date.AddDays(1);

        var q = _db.FuelTrips.AsNoTracking()
            .Where(t => t.LoadedAt >= from && t.LoadedAt < to);
        if (filter.TankerId is { } tankerId) q = q.Where(t => t.TankerId == tankerId);
        if (filter.DriverEmployeeId is { } driverId) q = q.Where(t => t.DriverEmployeeId == driverId);
        if (filter.SupplierId is { } supplierId) q = q.Where(t => t.SupplierId == supplierId);
        if (filter.ProductId is { } productId) q = q.Where(t => t.Loads.Any(l => l.ProductId == productId));
        // A status text that is blank or does not parse to FuelTripStatus adds no status filter,
        // so it is ignored instead of returning nothing.
        if (!string.IsNullOrWhiteSpace(filter.TripStatus) && Enum.TryParse<FuelTripStatus>(filter.TripStatus, out var status))
            q = q.Where(t => t.Status == status);
        // A trip matches a customer when at least one of its deliveries went to that customer, so
        // a trip split across customers appears under each of them.
        if (filter.CustomerId is { } customerId)
            q = q.Where(t => _db.FuelDeliveries.Any(d => d.FuelTripId == t.Id && d.CustomerId == customerId));

        // Only the newest 1000 trips by load date are mapped. Older matches in the range are
        // silently dropped.
        var ids = await q.OrderByDescending(t => t.LoadedAt).Take(1000).Select(t => t.Id).ToListAsync(ct);
        return await MapTripListAsync(ids, ct);
    }
#if LEGACY_DUPLICATE // other data model (account mappings, POS invoices); FuelDistributionService.DeliveryCreation.cs is built
    /// <summary>
    /// Records one tanker load: the trip with its loads, a received purchase order under the
    /// supplier's reference, and one posted purchase invoice, all saved together at the end. Every
    /// check that needs no database runs before the lock.
    /// </summary>
    public async Task<FuelTripDetailDto> LoadTankerAsync(LoadTankerDto dto, CancellationToken ct = default)
    {
        // -- 1. Validate the whole wizard first (cheap, read-only) ---------------
        if (string.IsNullOrWhiteSpace(dto.RequestKey)) throw new InvalidOperationException("Missing request key.");
        // An empty or missing line list is rejected, so every later sum covers at least one load.
        if (dto.Lines == null || dto.Lines.Count == 0) throw new InvalidOperationException("Add at least one product to load.");
        if (dto.Lines.Any(l => l.QuantityLiters <= 0)) throw new InvalidOperationException("Every loaded quantity must be greater than zero litres.");
        if (dto.Lines.Any(l => l.PurchaseRate < 0)) throw new InvalidOperationException("The purchase rate cannot be negative.");
        if (dto.Lines.Any(l => l.DiscountPct < 0 || l.DiscountPct > 100 || l.TaxPct < 0 || l.TaxPct > 100))
            throw new InvalidOperationException("Discount and tax must be between 0 and 100%.");
        if (dto.AmountPaid < 0 || dto.OtherCharges < 0) throw new InvalidOperationException("Amounts cannot be negative.");
        if (!PurchasePaymentModes.Contains(dto.PaymentMode))
            throw new InvalidOperationException($"Unknown payment method \"{dto.PaymentMode}\".");

        // Everything that reads and then writes runs inside LockedAsync. The check on the request
        // key and the insert of the trip must not interleave with another call that carries the
        // same key.
        return await LockedAsync(async () =>
        {
            // Idempotency — a retry returns the original trip, untouched.
            var existing = await _db.FuelTrips.AsNoTracking()
                .Where(t => t.RequestKey == dto.RequestKey)
                .Select(t => (int?)t.Id)
                .FirstOrDefaultAsync(ct);
            // A repeated request key returns the trip already stored, unchanged, even if this call
            // sends different lines or amounts.
            if (existing.HasValue) return await GetTripAsync(existing.Value, ct);

            var tanker = await _db.Tankers.FirstOrDefaultAsync(t => t.Id == dto.TankerId, ct)
                         ?? throw new InvalidOperationException("Tanker not found.");
            if (!tanker.IsActive) throw new InvalidOperationException("This tanker is retired.");
            var driver = await _db.Employees.FirstOrDefaultAsync(e => e.Id == dto.DriverEmployeeId, ct)
                         ?? throw new InvalidOperationException("Driver not found.");
            if (!driver.IsActive) throw new InvalidOperationException("This driver is no longer active.");
            var supplier = await _db.Suppliers.FirstOrDefaultAsync(s => s.Id == dto.SupplierId, ct)
                           ?? throw new InvalidOperationException("Supplier not found.");
            if (!supplier.IsActive) throw new InvalidOperationException("This supplier is no longer active.");

            // A capacity of zero or less blocks loading. Only the sign is checked here; the loaded
            // quantity is not compared with the capacity.
            if (tanker.CapacityKg <= 0) throw new InvalidOperationException("Set this tanker's capacity (Kg) before loading it.");

            // Product ids are de-duplicated before the count check. Two lines for the same product
            // pass and become two separate loads.
            var productIds = dto.Lines.Select(l => l.ProductId).Distinct().ToList();
            var products = await _db.Products.Where(p => productIds.Contains(p.Id)).ToListAsync(ct);
            if (products.Count != productIds.Count) throw new InvalidOperationException("One of the selected products no longer exists.");

            const string requiredMode = MappingModes.FuelSupplierPurchase;
            var mapping = await _db.Set<AccountMapping>().FirstOrDefaultAsync(m => m.ModeCode == requiredMode, ct)
                          ?? throw new InvalidOperationException("The Fuel Supplier Purchase transaction has not been set up yet. Create it under Accounts → Transactions → Add Purchase → Fuel Supplier Purchase through the approval request before loading fuel — it names the cash/bank and the VAT account.");
            var mappingLines = await _db.Set<AccountMappingLine>().Where(l => l.AccountMappingId == mapping.Id).ToListAsync(ct);
            // Credit (Cr) the supplier — fuel bought ON CREDIT.
            int supplierCr = mappingLines.First(l => l.Role == AccountMapping.SupplierRole).LedgerAccountId;
            // VAT / sales-tax account — fuel purchase tax lands here.
            var taxRole = AccountMapping.WellKnownRoleCodes.TaxOutput;
            // The tax account may be absent, because the query returns null when no role matches.
            // The tax rows further down read it with .Value.
            int? taxAccountId = await _db.AccountMappingRoles.AsNoTracking().Where(r => r.RoleCode == taxRole).Select(r => (int?)r.LedgerAccountId).FirstOrDefaultAsync(ct);

            var services = await _db.Services.AsNoTracking()
                .Where(s => dto.Lines.Select(l => l.LabourServiceId).Distinct().Contains(s.Id))
                .Select(s => new { s.Id, s.CostPrice })
                .ToDictionaryAsync(s => s.Id, ct);

            // -- 2. Build the trip, all its loads, and its PO in one business day
            // The PO is not invented here — it carries forward the supplier's own
            // order reference for this pickup. The transporter does not mint
            // invoice numbers; the truck is sent to collect against the
            // supplier's document.
            if (string.IsNullOrWhiteSpace(supplier.OrderReference))
                throw new InvalidOperationException($"No supplier order reference on file for {supplier.Name} — approve the fuel purchase request (Add Purchase → Fuel Supplier Purchase) with one before loading.");
            // The purchase order number is the supplier's order reference, trimmed. The check
            // above rules out a blank one.
            var ownersPo = supplier.OrderReference!.Trim();
            // Trip, purchase order and invoice all carry the same business-day date, taken once
            // from the business time zone.
            var today = Dates.BusinessNow(timeZone).Date;

            var trip = new FuelTrip
            {
                TripNo = await NextTripNoAsync("TRP", ct),
                TankerId = tanker.Id,
                TransporterId = tanker.TransporterId,
                DriverEmployeeId = driver.Id,
                SupplierId = supplier.Id,
                SupplierLocationId = dto.SupplierLocationId,
                LoadedAt = today,
                ReceivedAt = dto.ReceivedAt,
                ChallanNo = string.IsNullOrWhiteSpace(dto.ChallanNo) ? null : dto.ChallanNo!.Trim(),
                IrpNumber = string.IsNullOrWhiteSpace(dto.IrpNumber) ? null : dto.IrpNumber!.Trim(),
                RequestKey = dto.RequestKey,
                OwnersPoNo = ownersPo,
                Vehicle = tanker.RegistrationNo,
                Status = FuelTripStatus.Loaded,
                Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes!.Trim(),
                CreatedBy = actorId,
            };
            // This counter numbers the invoice lines, allocations and tax rows. It is reset before
            // each pass, so all of them start at 1 in load order and LineNo n refers to the same
            // load in each list.
            int space = 0;
            foreach (var l in dto.Lines)
            {
                var product = products.First(p => p.Id == l.ProductId);
                // Gasoline is recorded in litres and every other product in kilograms. The entered
                // quantity is stored unchanged as both the loaded and the base units.
                var unit = l.ProductId == FuelProducts.Gasoline ? "Ltr" : "Kg";

                // Discount comes off the base, tax applies after discount, and each step is
                // rounded to 2 places. For example, 1000 at 2.50 gives a base of 2500; a 2%
                // discount is 50; 17% tax on 2450 is 416.50; the value is 2866.50.
                decimal baseTotal = l.QuantityLiters * l.PurchaseRate;
                decimal discount = Math.Round(baseTotal * l.DiscountPct / 100m, 2);
                decimal tax = Math.Round((baseTotal - discount) * l.TaxPct / 100m, 2);
                decimal value = Math.Round(baseTotal - discount + tax, 2);

                trip.Loads.Add(new FuelTripLoad
                {
                    ProductId = product.Id,
                    ProductName = product.Name,
                    ProductUser = string.IsNullOrWhiteSpace(l.ProductUser) ? null : l.ProductUser!.Trim(),
                    LoadedUnits = l.QuantityLiters,
                    LoadUnit = unit,
                    Density = l.Density,
                    BaseUnits = l.QuantityLiters,
                    BaseUnit = unit,
                    PurchaseRate = l.PurchaseRate,
                    DiscountPct = l.DiscountPct,
                    DiscountAmount = discount,
                    TaxPct = l.TaxPct,
                    TaxAmount = tax,
                    PurchaseValue = value,
                    LabourServiceId = l.LabourServiceId,
                    DriverExpense = services.TryGetValue(l.LabourServiceId, out var s) ? s.CostPrice : 0,
                    PurchaseAccountId = l.PurchaseAccountId,
                });
            }
            // The trip is only added to the context here. Its Id and number are saved by
            // SaveChangesAsync at the end together with the PO and the invoice, or not at all.
            _db.FuelTrips.Add(trip);

            decimal totalValue = trip.Loads.Sum(l => l.PurchaseValue);
            // The amount paid is compared with the tax-inclusive total before any saving, so an
            // overpayment aborts the whole load.
            if (dto.AmountPaid > totalValue) throw new InvalidOperationException("Cannot pay more than the purchase total.");
            decimal cashPaid = Math.Round(dto.AmountPaid, 2);

            var po = new PurchaseOrder
            {
                OrderNo = ownersPo,
                SupplierId = supplier.Id,
                OrderDate = today,
                ExpectedDate = today,
                Status = PoStatus.Received,
                ApprovedBy = actorId,
                Notes = $"Fuel pickup — {trip.TripNo}, tanker {tanker.RegistrationNo}, driver {driver.Name}",
                SubTotal = totalValue,
                TaxTotal = 0,
                GrandTotal = totalValue,
            };
            foreach (var load in trip.Loads)
            {
                po.Lines.Add(new PurchaseOrderLine
                {
                    ProductId = load.ProductId,
                    Quantity = load.LoadedUnits,
                    ReceivedQuantity = load.LoadedUnits,
                    UnitCost = load.PurchaseRate,
                    LineTotal = load.PurchaseValue,
                });
            }
            _db.PurchaseOrders.Add(po);

            // ONE invoice for the whole load, across every product.
            var productNames = string.Join(", ", trip.Loads.Select(l => l.ProductName));
            string narration = $"Fuel load {trip.TripNo} from {supplier.Name} into {tanker.RegistrationNo}";
            if (!string.IsNullOrWhiteSpace(trip.ChallanNo)) narration += $", challan {trip.ChallanNo}";

            // One invoice covers every product on the trip. Its totals are the same tax-inclusive
            // sum as the purchase order, and payment status is Partial whenever any cash is paid,
            // otherwise Unpaid.
            var inv = await _posting.BuildInvoiceAsync(VoucherType.Purchase, inv => new PosInvoice
            {
                InvoiceNo = inv,
                SessionId = null,
                ShiftId = null,
                DrawerId = null,
                TerminalId = null,
                CounterNo = 0,
                SupplierId = supplier.Id,
                SupplierName = supplier.Name,
                CustomerId = null,
                CustomerName = productNames,
                CashierUserId = actorId,
                SalesmanId = null,
                PartyLedgerAccountId = supplierCr,
                TransactionModeCode = requiredMode,
                InvoiceType = InvoiceType.Sale,
                BusinessDate = today.Date,
                InvoiceTime = timeZone.ToZoned(Timestamp.Now),
                TransactionTime = timeZone.ToZoned(Timestamp.Now),
                PaymentMode = PaymentMode.Credit,
                PaymentStatus = cashPaid > 0 ? PaymentStatus.Partial : PaymentStatus.Unpaid,
                Narration = narration,
                SubTotal = totalValue,
                TaxTotal = 0,
                GrandTotal = totalValue,
                PurchaseOrderId = po.Id,
            }, useApprovedFlow: true);

            foreach (var load in trip.Loads)
            {
                // The item value is taken as the tax-inclusive value minus the discount amount.
                // For the example above this is 2866.50 - 50 = 2816.50.
                decimal itemValue = load.PurchaseValue - load.DiscountAmount;
                inv.Lines.Add(new PosInvoiceLine
                {
                    LineNo = (short)(++space),
                    ProductId = load.ProductId,
                    ProductNameSnapshot = load.ProductName,
                    PackSizeSnapshot = 1,
                    UnitProductId = null,
                    QuantityInput = load.LoadedUnits,
                    Quantity = load.LoadedUnits,
                    StockMultiplier = -1,
                    UnitPrice = load.PurchaseRate,
                    CostPrice = load.PurchaseRate,
                    UnitPriceExclusive = itemValue,
                    LineDiscount = 0,
                    ItemTax = 0,
                    ItemExemptTax = 0,
                    ExciseDuty = 0,
                    WithholdingTax = 0,
                    ItemTaxPercent = 0,
                    ExciseDutyPercent = 0,
                    WithholdingTaxPercent = 0,
                    ItemTaxAmount = 0,
                    ExciseDutyAmount = 0,
                    WithholdingTaxAmount = 0,
                    NetAmount = load.PurchaseValue,
                    CostValue = load.PurchaseValue,
                    ShiftId = null,
                    SalesmanId = null,
                    TaxRateApplied = 0,
                    IsTaxIncluded = false,
                    BookValue = 0,
                    SalesAccountId = null,
                    WorkAccountId = load.PurchaseAccountId,
                    WearAccountId = null,
                    PendingInvestment = PosInvoice.InvestmentNotScanned,
                });
            }

            // Customer docket / delivery-note number on the invoice row itself, like POS sale docket.
            if (trip.ChallanNo != null)
                inv.CustomerDocketNo = trip.ChallanNo;

            // The counter is reset so the allocation line numbers start again at 1 and match the
            // invoice lines.
            space = 0;
            foreach (var load in trip.Loads)
            {
                decimal itemValue = load.PurchaseValue - load.DiscountAmount;
                inv.Allocations.Add(new PosLineAccountAllocation
                {
                    LineNo = (short)(++space),
                    ProductId = load.ProductId,
                    ProductNameSnapshot = load.ProductName,
                    Quantity = load.LoadedUnits,
                    UnitPrice = load.PurchaseRate,
                    CostPrice = load.PurchaseRate,
                    UnitCost = load.PurchaseRate,
                    LineDiscount = 0,
                    LineTax = 0,
                    RoleCode = "PURCHASE",
                    DebitAccountId = load.PurchaseAccountId,
                    CreditAccountId = supplierCr,
                    NetLineAmount = itemValue,
                });
            }

            // Two tax rows are written per load. The first pass writes non-taxable rows with a
            // zero amount against the purchase account; the second writes the tax amount against
            // the tax account. Both passes number the rows from 1.
            space = 0;
            foreach (var load in trip.Loads)
            {
                inv.Taxes.Add(new PosInvoiceLineTax
                {
                    LineNo = (short)(++space),
                    SaleType = PosInvoiceLineTax.SaleTypeDebit,
                    PosInvoiceLineId = null,
                    TaxCategory = PosInvoiceLineTax.CategoryVAT,
                    ParameterAccountId = 0,
                    DebitAccountId = load.PurchaseAccountId,
                    CreditAccountId = supplierCr,
                    TaxableAmount = load.PurchaseValue - load.DiscountAmount,
                    TaxRate = load.TaxPct,
                    IsTaxable = false,
                    TaxAmount = 0,
                });
            }
            space = 0;
            foreach (var load in trip.Loads)
            {
                inv.Taxes.Add(new PosInvoiceLineTax
                {
                    LineNo = (short)(++space),
                    SaleType = PosInvoiceLineTax.SaleTypeDebit,
                    PosInvoiceLineId = null,
                    TaxCategory = PosInvoiceLineTax.CategoryVAT,
                    ParameterAccountId = 0,
                    DebitAccountId = taxAccountId!.Value,
                    CreditAccountId = supplierCr,
                    TaxableAmount = load.PurchaseValue - load.DiscountAmount,
                    TaxRate = load.TaxPct,
                    IsTaxable = true,
                    TaxAmount = load.TaxAmount,
                });
            }

            // Posting runs before SaveChangesAsync, so the trip, PO and invoice rows are written
            // in the single save that follows.
            await _posting.PostAsync(inv, ct);

            await _db.SaveChangesAsync(ct);
            return await GetTripAsync(trip.Id, ct);
        }, ct);
    }
#endif
}
