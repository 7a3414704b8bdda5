using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services.Pharmacy;

public partial class PharmacyService : IPharmacyService
{
    public async Task SetRefillsAsync(SetRefillsDto dto, CancellationToken ct = default)
    {
        // A null interval passes this check. The due-date step below then leaves NextRefillDue
        // unchanged rather than computing one.
        if (dto.RefillsAllowed is < 0 or > 24)
            throw new InvalidOperationException("Refills must be between 0 and 24.");
        if (dto.RefillIntervalDays is < 1 or > 365)
            throw new InvalidOperationException("The refill interval must be 1 to 365 days.");

        var rx = await _db.Prescriptions.FirstOrDefaultAsync(p => p.Id == dto.PrescriptionId, ct)
                 ?? throw new InvalidOperationException("Prescription not found.");
        // Allowed may not drop below used, so remaining refills never go negative; equal is
        // accepted and clears the due date.
        if (dto.RefillsAllowed < rx.RefillsUsed)
            throw new InvalidOperationException($"{rx.RefillsUsed} refills were already given.");

        rx.RefillsAllowed = dto.RefillsAllowed;
        rx.RefillIntervalDays = dto.RefillIntervalDays;
        // Due date is kept if already set, else today plus the interval, while refills remain, an
        // interval is set and the status is Active. Inactive with refills left keeps the old date,
        // and no refills left clears it. Example: allowed 3, used 1, interval 30, no date gives
        // today + 30.
        rx.NextRefillDue = rx.RefillsAllowed > rx.RefillsUsed
                           && rx.RefillIntervalDays is > 0
                           && rx.Status == PrescriptionStatus.Active
            ? rx.NextRefillDue ?? DateTime.Today.AddDays(rx.RefillIntervalDays!.Value)
            : rx.RefillsAllowed > rx.RefillsUsed ? rx.NextRefillDue : null;
        await _db.SaveChangesAsync(ct);
    }

    public async Task MarkReminderSentAsync(int prescriptionId, CancellationToken ct = default)
    {
        var rx = await _db.Prescriptions.FirstOrDefaultAsync(p => p.Id == prescriptionId, ct)
                 ?? throw new InvalidOperationException("Prescription not found.");
        rx.LastReminderSentAt = DateTime.Now;
        await _db.SaveChangesAsync(ct);
    }

    // ---- reorder suggestions -----------------------------------------

#if LEGACY_DUPLICATE // another data model (venues, stock balances, packings); PharmacyService.Stock.cs holds GetReorderSuggestionsAsync
    public async Task<IReadOnlyList<ReorderSuggestionDto>> GetReorderSuggestionsAsync(
        int warehouseId, int salesDays, int coverDays, bool onlyNeeded = true,
        CancellationToken ct = default)
    {
        const decimal shrinkageFactor = 1.05m;
        // When a venue owns this warehouse, sales are matched by the invoice's venue; otherwise by
        // the invoice's warehouse only.
        var venue = (await _db.Venues.FirstOrDefaultAsync(v => v.WarehouseId == warehouseId, ct))?.Id;
        var since = DateTime.Today.AddDays(-salesDays);

        // units sold per drug over the period (reversed invoices net out)
        var sold = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.ProductId != null && l.Invoice.InvoiceDate >= since
                        && (venue == null ? l.Invoice.WarehouseId == warehouseId
                                          : l.Invoice.VenueId == venue))
            .GroupBy(l => l.ProductId!.Value)
            .Select(g => new { ProductId = g.Key, Net = g.Sum(l => l.IsReturn ? -l.Quantity : l.Quantity) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Net, ct);

        var products = await _db.Products.AsNoTracking()
            .Where(p => p.IsActive && p.ProductType == ProductType.Drug)
            .Select(p => new { p.Id, p.Name, p.MinStockLevel, p.ReorderPoint, p.PrimarySupplierId })
            .ToListAsync(ct);

        var balances = await _db.StockBalances.AsNoTracking()
            .Where(b => b.WarehouseId == warehouseId)
            .GroupBy(b => b.ProductId)
            .Select(g => new { ProductId = g.Key, Qty = g.Sum(b => (decimal?)b.Quantity) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Qty ?? 0m, ct);

        var packings = await _db.ProductPackings.AsNoTracking()
            .Select(p => new { p.ProductId, p.Factor, p.IsDefault })
            .ToListAsync(ct);

        var suggestions = new List<ReorderSuggestionDto>();
        foreach (var p in products)
        {
            // A drug with no balance row in this warehouse counts as 0 on hand.
            balances.TryGetValue(p.Id, out var onHand);
            // ReorderPoint wins over MinStockLevel. With neither set the threshold is 0, so only
            // negative stock counts as needed.
            var threshold = p.ReorderPoint ?? p.MinStockLevel ?? 0m;
            var needed = threshold - onHand;
            if (onlyNeeded && needed <= 0) continue;

            sold.TryGetValue(p.Id, out var periodQty);
            // Net units can be negative when returns exceed sales, which gives a negative
            // velocity. salesDays of 0 gives 0 instead of dividing by zero.
            var velocity = salesDays > 0 ? periodQty / salesDays : 0m;
            // The default packing comes first, then ascending factor; a factor-1 option is then
            // put in front of all of them.
            List<ReorderPackOptionDto> options = packings
                .Where(x => x.ProductId == p.Id)
                .OrderByDescending(x => x.IsDefault)
                .ThenBy(x => x.Factor)
                .Select(x => new ReorderPackOptionDto(x.Factor))
                .ToList();
            if (!options.Any(o => o.IsSmallestUnit))
                options.Insert(0, new ReorderPackOptionDto(1m));
            else
                options.Insert(0, new ReorderPackOptionDto(1m));

            void Add(decimal reason)
            {
                // Suggested quantity is ceil(velocity × coverDays × 1.05). Example: 60 net units
                // over 30 days is 2/day; 14 cover days gives 29.4, rounded up to 30.
                suggestions.Add(new ReorderSuggestionDto(p.Id, p.Name, onHand, threshold, periodQty,
                    velocity, reason, options, p.PrimarySupplierId,
                    Math.Ceiling(velocity * coverDays * shrinkageFactor)));
            }

            // Below threshold, the shortfall is the reason. Otherwise, with onlyNeeded off, a line
            // is added with reason 0 when stock covers at most half of coverDays. Example: 10 on
            // hand at 2/day is 5 days, and 5 <= 7 for coverDays 14.
            if (needed > 0) Add(needed);
            else if (onlyNeeded == false && velocity > 0
                     && onHand / velocity <= coverDays * 0.5m)
                Add(0m);
        }

        // Lines with a positive ReorderQty come first, then the fastest sellers.
        return suggestions.OrderByDescending(x => x.ReorderQty > 0)
            .ThenByDescending(x => x.Velocity).ToList();
    }
#endif

    public async Task<IReadOnlyList<string>> CreateReorderOrdersAsync(
        CreateReorderOrdersDto dto, CancellationToken ct = default)
    {
        var made = new List<string>();
        // Orders with no positive quantity are skipped, and lines with qty <= 0 are left off the
        // purchase order.
        foreach (var order in dto.Orders.Where(o => o.Lines.Any(l => l.Qty > 0)))
        {
            var po = await _orders.CreateAsync(new CreatePurchaseOrderDto(
                order.SupplierId, DateTime.Today.AddDays(2), "Pharmacy reorder suggestion",
                order.Lines.Where(l => l.Qty > 0)
                    .Select(l => new PurchaseOrderLineInputDto(l.ProductId, l.Qty, l.UnitCost))
                    .ToList()), ct);
            made.Add(po.PoNo);

            var ids = order.Lines.Where(l => l.Qty > 0).Select(l => l.ProductId).ToList();
            // Open shortage entries for any product on this order's lines move to OnOrder.
            var open = await _db.ShortageBookEntries
                .Where(x => x.Status == ShortageStatus.Open && x.ProductId != null
                            && ids.Contains(x.ProductId.Value)).ToListAsync(ct);
            foreach (var s in open) s.Status = ShortageStatus.OnOrder;
            // Saved per order. A failure on a later supplier leaves earlier purchase orders and
            // shortage updates in place.
            await _db.SaveChangesAsync(ct);
        }

        // Thrown only when every order was skipped.
        if (made.Count == 0)
            throw new InvalidOperationException("Nothing to order - enter a quantity on at least one line.");
        return made;
    }

    // ---- shortage book ------------------------------------------------

    public async Task<IReadOnlyList<ShortageBookEntryDto>> GetShortagesAsync(
        bool openOnly = true, CancellationToken ct = default)
    {
        IQueryable<ShortageBookEntry> q = _db.ShortageBookEntries.AsNoTracking();
        // With openOnly, OnOrder entries still show, since they are not yet supplied.
        if (openOnly)
            q = q.Where(x => x.Status == ShortageStatus.Open || x.Status == ShortageStatus.OnOrder);

        // Newest 500 only. Older entries are not returned, even when open.
        return (await q.OrderByDescending(x => x.CreatedAt).Take(500).ToListAsync(ct))
            .Select(x => new ShortageBookEntryDto(x.Id, x.CreatedAt, x.ProductId, x.ItemName,
                x.Quantity, x.CustomerName, x.CustomerPhone, x.Notes, x.Status.ToString()))
            .ToList();
    }

    public async Task<int> AddShortageAsync(AddShortageDto dto, CancellationToken ct = default)
    {
        var name = dto.ItemName?.Trim() ?? "";
        // A blank name falls back to the product's name. An unknown product leaves it empty and
        // fails below.
        if (dto.ProductId is { } pid && name.Length == 0)
            name = await _db.Products.AsNoTracking().Where(p => p.Id == pid)
                          .Select(p => p.Name).FirstOrDefaultAsync(ct) ?? "";
        if (name.Length == 0)
            throw new InvalidOperationException("Enter the item the customer asked for.");
        if (dto.Quantity <= 0)
            throw new InvalidOperationException("The quantity must be more than zero.");

        var row = new ShortageBookEntry
        {
            ProductId = dto.ProductId,
            ItemName = name.Length > 200 ? name[..200] : name,
            Quantity = dto.Quantity,
            CustomerName = string.IsNullOrWhiteSpace(dto.CustomerName) ? null : dto.CustomerName.Trim(),
            CustomerPhone = string.IsNullOrWhiteSpace(dto.CustomerPhone) ? null : dto.CustomerPhone.Trim(),
            Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim(),
        };
        _db.ShortageBookEntries.Add(row);
        await _db.SaveChangesAsync(ct);
        return row.Id;
    }

    public async Task SetShortageStatusAsync(int id, string status, CancellationToken ct = default)
    {
        if (!Enum.TryParse<ShortageStatus>(status, ignoreCase: true, out var st))
            throw new InvalidOperationException($"'{status}' is not a shortage status.");
        var row = await _db.ShortageBookEntries.FirstOrDefaultAsync(x => x.Id == id, ct)
                  ?? throw new InvalidOperationException("Entry not found.");
        row.Status = st;
        // Supplied and Cancelled stamp ClosedAt with the current time on every call; other
        // statuses clear it, which reopens the entry.
        row.ClosedAt = st is ShortageStatus.Supplied or ShortageStatus.Cancelled ? DateTime.Now : null;
        await _db.SaveChangesAsync(ct);
    }

    // ---- fridge temperature log ---------------------------------------

    /// <summary>2-8 °C.</summary>
    public const decimal FridgeMin = 2m;
    public const decimal FridgeMax = 8m;

    public async Task<IReadOnlyList<FridgeTemperatureDto>> GetFridgeLogAsync(
        DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // The range is inclusive of both dates, as the end bound is midnight after toDate.
        var to = toDate.Date.AddDays(1);
        var rows = await _db.FridgeTemperatureLogs.AsNoTracking()
            .Where(x => x.ReadingAt >= fromDate.Date && x.ReadingAt < to)
            .OrderByDescending(x => x.ReadingAt)
            .ToListAsync(ct);
        return rows.Select(x => new FridgeTemperatureDto(
            x.Id, x.FridgeName, x.ReadingAt, x.TemperatureC, x.RecordedBy, x.Notes,
            x.TemperatureC < FridgeMin || x.TemperatureC > FridgeMax)).ToList();
    }

    public async Task<int> AddFridgeReadingAsync(AddFridgeTemperatureDto dto,
        CancellationToken ct = default)
    {
        // Blank names fall into "Fridge 1", and names are cut to 60 characters.
        var fridge = string.IsNullOrWhiteSpace(dto.FridgeName) ? "Fridge 1" : dto.FridgeName.Trim();
        // Sanity bounds only; values outside 2 to 8 inside these bounds are stored and flagged
        // when read.
        if (dto.TemperatureC is < -40m or > 60m)
            throw new InvalidOperationException("That temperature does not look right (-40 to 60 °C).");
        // Up to 5 minutes ahead of the server clock is accepted.
        if (dto.ReadingAt > DateTime.Now.AddMinutes(5))
            throw new InvalidOperationException("A reading cannot be in the future.");

        var row = new FridgeTemperatureLog
        {
            FridgeName = fridge.Length > 60 ? fridge[..60] : fridge,
            ReadingAt = dto.ReadingAt,
            TemperatureC = dto.TemperatureC,
            RecordedBy = dto.RecordedBy,
            Notes = dto.Notes,
        };
        _db.FridgeTemperatureLogs.Add(row);
        await _db.SaveChangesAsync(ct);
        return row.Id;
    }

    // ---- dispensing labels --------------------------------------------

#if LEGACY_DUPLICATE // another data model (invoice pharmacy details per line); PharmacyService.Stock.cs holds GetLabelsAsync
    public async Task<IReadOnlyList<DrugLabelDto>> GetLabelsAsync(
        int salesInvoiceId, CancellationToken ct = default)
    {
        var inv = await _db.SalesInvoices.AsNoTracking()
            .Include(i => i.Customer)
            .Include(i => i.Lines).ThenInclude(l => l.Product)
            .Include(i => i.PharmacyDetails)
            .FirstOrDefaultAsync(i => i.Id == salesInvoiceId, ct)
            ?? throw new InvalidOperationException("Invoice not found.");

        // Keyed by invoice line. ToDictionary throws if two detail rows share a line.
        var details = inv.PharmacyDetails.ToDictionary(d => d.SalesInvoiceLineId);
        // Each month counts as 30 days, so a validity of 6 months would give 180 days after the
        // invoice date.
        var validTo = inv.InvoiceDate.AddDays(
            DrugLabelDefaults.ValidityMonths * 30);

        // Lines without a product, lines with the cosmetics-services prefix, and zero or negative
        // quantities get no label.
        return inv.Lines
            .Where(l => l.ProductId != null
                        && !l.Description.StartsWith("Cosmetics services:", StringComparison.Ordinal)
                        && l.Quantity > 0)
            .Select(l =>
            {
                details.TryGetValue(l.Id, out var d);
                return new DrugLabelDto(
                    salesInvoiceId, inv.InvoiceNo, inv.InvoiceDate, validTo,
                    inv.Customer.Name, d?.Patient?.MrNo ?? d?.PatientName,
                    l.Product?.Name ?? l.Description, l.Quantity,
                    d?.Dosage, d?.Frequency, d?.DurationDays,
                    d?.DoctorName, l.Product?.PoisonLabel);
            })
            .ToList();
    }
#endif

    // ---- insurance / panels ------------------------------------------

#if LEGACY_DUPLICATE // another version; GetPanelsAsync of PharmacyService.PanelsAndProductInfo.cs fills PharmacyPanelDto
    public async Task<IReadOnlyList<PharmacyPanelDto>> GetPanelsAsync(
        bool includeInactive = false, CancellationToken ct = default)
    {
        var q = _db.PharmacyPanels.AsNoTracking().Include(p => p.Customer).AsQueryable();
        if (!includeInactive) q = q.Where(p => p.IsActive);

        var panels = await q.OrderBy(p => p.Customer.Name).ToListAsync(ct);
        var ids = panels.Select(p => p.CustomerId).ToList();

        // Uninvoiced claim value per panel comes straight off the split fields.
        var open = await _db.PharmacySaleDetails.AsNoTracking()
            .Where(d => d.InsurerCustomerId != null && ids.Contains(d.InsurerCustomerId.Value)
                        && d.ClaimStatus != InsuranceClaimStatus.Paid
                        && d.ClaimStatus != InsuranceClaimStatus.Denied
                        && d.ClaimStatus != InsuranceClaimStatus.WrittenOff)
            .GroupBy(d => d.InsurerCustomerId!.Value)
            .Select(g => new { InsurerId = g.Key, Count = g.Count(), Amount = g.Sum(d => d.ClaimAmount) })
            .ToDictionaryAsync(x => x.InsurerId, ct);

        return panels.Select(p =>
        {
            open.TryGetValue(p.CustomerId, out var o);
            return new PharmacyPanelDto(p.Id, p.CustomerId, p.Customer.Name, p.DiscountPct,
                p.CoPayPct, p.RequiresApprovalNo, p.Notes, p.IsActive,
                o?.Count ?? 0, o?.Amount ?? 0m);
        }).ToList();
    }
#endif

    public async Task<int> SavePanelAsync(int id, UpsertPharmacyPanelDto dto,
        CancellationToken ct = default)
    {
        if (dto.DiscountPct < 0 || dto.DiscountPct > 100 || dto.CoPayPct < 0 || dto.CoPayPct > 100)
            throw new InvalidOperationException("Percentages must be between 0 and 100.");
        if (!await _db.Customers.AnyAsync(c => c.Id == dto.CustomerId, ct))
            throw new InvalidOperationException("Choose the insurance / panel customer account.");
        // One panel per customer account; the panel's own row is excluded so it can be re-saved.
        if (await _db.PharmacyPanels.AnyAsync(p => p.Id != id && p.CustomerId == dto.CustomerId, ct))
            throw new InvalidOperationException("That customer already has panel terms.");

        if (dto.CustomerId == await _db.GetWalkInCustomerIdAsync(ct))
            throw new InvalidOperationException("The walk-in customer cannot be an insurance panel.");

        PharmacyPanel row;
        // id 0 creates a new panel; any other id must already exist.
        if (id == 0)
        {
            row = new PharmacyPanel();
            _db.PharmacyPanels.Add(row);
        }
        else
        {
            row = await _db.PharmacyPanels.FirstOrDefaultAsync(p => p.Id == id, ct)
                  ?? throw new InvalidOperationException("Panel not found.");
        }

        row.CustomerId = dto.CustomerId;
        row.DiscountPct = dto.DiscountPct;
        row.CoPayPct = dto.CoPayPct;
        row.RequiresApprovalNo = dto.RequiresApprovalNo;
        row.Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim();
        row.IsActive = dto.IsActive;
        await _db.SaveChangesAsync(ct);
        return row.Id;
    }

#if LEGACY_DUPLICATE // another data model (InsuranceClaimDto of other fields); GetClaimsAsync of PharmacyService.BatchOptionsAndClaims.cs stands
    public async Task<IReadOnlyList<InsuranceClaimDto>> GetClaimsAsync(
        int? insurerCustomerId, string? status, DateTime fromDate, DateTime toDate,
        CancellationToken ct = default)
    {
        // Checked up front so an unknown status fails instead of returning an empty list.
        if (status is not null && !Enum.TryParse<InsuranceClaimStatus>(status, true, out _))
            throw new InvalidOperationException($"'{status}' is not a claim status.");

        // The upper bound is the start of the day after toDate, so the whole of toDate is included
        // whatever its time part.
        var to = toDate.Date.AddDays(1);
        // One row per invoice (a claim is logged per sale, not per strip).
        var rows = (await _db.PharmacySaleDetails.AsNoTracking()
                .Include(d => d.InsurerCustomer)
                .Where(d => d.InsurerCustomerId != null
                            && d.InvoiceDate >= fromDate.Date && d.InvoiceDate < to
                            && (insurerCustomerId == null || d.InsurerCustomerId == insurerCustomerId))
                .OrderByDescending(d => d.InvoiceDate)
                .ToListAsync(ct))
            .GroupBy(d => d.SalesInvoiceId)
            .Select(g =>
            {
                // Header fields come from the group's first row. Reference, dates and notes take
                // the first non-blank value in the group.
                var overallStatus = CombineClaimStatuses(g.Select(x => x.ClaimStatus));
                return new InsuranceClaimDto(
                    g.Key, g.First().SalesInvoiceNo, g.First().InvoiceDate,
                    g.First().InsurerCustomerId!.Value,
                    g.First().InsurerCustomer?.Name ?? "?",
                    g.First().CustomerName, g.First().PatientName,
                    g.Sum(x => x.ClaimAmount), g.Sum(x => x.ClaimPaidAmount),
                    overallStatus.ToString(),
                    g.Select(x => x.ClaimReference).FirstOrDefault(r => !string.IsNullOrWhiteSpace(r)),
                    g.Select(x => x.ClaimSubmittedAt).FirstOrDefault(d => d != null),
                    g.Select(x => x.ClaimClosedAt).FirstOrDefault(d => d != null),
                    g.Select(x => x.ClaimNotes).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)),
                    g.Count());
            });
        // The filter runs on the combined per-invoice status. An invoice is left out when its
        // combined status differs, even if some of its lines match.
        if (status is not null)
            rows = rows.Where(r => string.Equals(r.Status, status, StringComparison.OrdinalIgnoreCase));
        return rows.ToList();
    }
#endif

    public async Task UpdateClaimStatusAsync(UpdateClaimStatusDto dto, CancellationToken ct = default)
    {
        // None is rejected even though it parses.
        if (!Enum.TryParse<InsuranceClaimStatus>(dto.Status, true, out var st)
            || st == InsuranceClaimStatus.None)
            throw new InvalidOperationException($"'{dto.Status}' is not a claim status.");
        if (dto.SaleDetailIds.Count == 0)
            throw new InvalidOperationException("Choose the claims first.");

        // Ids without an insurer are dropped silently. rows.Count below counts the matched rows,
        // not the ids sent.
        var rows = await _db.PharmacySaleDetails
            .Where(d => dto.SaleDetailIds.Contains(d.Id) && d.InsurerCustomerId != null)
            .ToListAsync(ct);
        foreach (var d in rows)
        {
            d.ClaimStatus = st;
            if (!string.IsNullOrWhiteSpace(dto.ClaimReference))
                d.ClaimReference = dto.ClaimReference.Trim();
            if (!string.IsNullOrWhiteSpace(dto.Notes))
                d.ClaimNotes = dto.Notes.Trim();
            // 'Submitted' is stamped once and never moved on follow-up clicks,
            // so ageing measures the ORIGINAL submission, not the last update.
            if (st == InsuranceClaimStatus.Submitted)
                d.ClaimSubmittedAt ??= DateTime.Now;
            // Only Paid and WrittenOff stamp ClaimClosedAt; any other status, Denied included,
            // clears it on each update.
            d.ClaimClosedAt = st is InsuranceClaimStatus.Paid or InsuranceClaimStatus.WrittenOff
                ? DateTime.Now : null;
            // A keyed paid amount is only taken when a single claim line is
            // updated; otherwise each line is marked paid in full.
            if (st == InsuranceClaimStatus.Paid)
                d.ClaimPaidAmount = rows.Count == 1
                    ? dto.PaidAmount ?? d.ClaimAmount
                    : d.ClaimAmount;
        }
        await _db.SaveChangesAsync(ct);
    }

    internal static string? TrimToLength(string? value, int max)
    {
        // Blank or whitespace input becomes null, not an empty string.
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }
}
