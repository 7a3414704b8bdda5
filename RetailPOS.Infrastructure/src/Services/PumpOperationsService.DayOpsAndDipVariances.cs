/*
 * Handles fuel station day operations. It checks a manager PIN against a stored BCrypt hash and
 * audits each success, lists terminals and moves them between station warehouses, and sends
 * yesterday's digest at most once a day. It also compares tank dips against book stock:
 * GetDipVariancesAsync groups active tanks into pools by product and warehouse and passes each
 * pool to PoolVarianceAsync. PostDipVarianceAsync reuses PoolVarianceAsync before booking a stock
 * movement and a journal entry in one transaction. ClaimShortDeliveryAsync turns a short tank
 * receipt into a purchase-return credit note and links it back to the receipt.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>Fuel station day-ops: manager approvals, kiosk-terminal list, daily summary digest.</summary>
public partial class PumpOperationsService : IPumpOperationsService
{
    public async Task<bool> VerifyManagerPinAsync(string pin, string action, int? userId, CancellationToken ct = default)
    {
        // The setting holds a BCrypt hash, not the PIN itself; while it is unset or blank, every
        // PIN is rejected, so no approval can succeed.
        var hash = await _settings.GetValueAsync(ManagerPinSetting, ct);
        if (string.IsNullOrWhiteSpace(hash) || string.IsNullOrEmpty(pin)
            || !BCrypt.Net.BCrypt.Verify(pin, hash))
        {
            return false;
        }

        // Every successful override leaves an audit entry - who unlocked, for what.
        _db.AuditLogEntries.Add(new AuditLogEntry
        {
            UserId = userId is > 0 ? userId : null,
            Module = "FuelStation",
            Action = AuditAction.Validate,
            RecordType = "ManagerApproval",
            RecordId = 0,
            NewValuesJson = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string?> { ["action"] = action }),
            Timestamp = DateTime.UtcNow
        });
        // The audit row is saved before returning true, so if the save throws, the caller never
        // receives an approval.
        await _db.SaveChangesAsync(ct);
        return true;
    }

    public async Task<IReadOnlyList<TerminalStationDto>> GetTerminalStationsAsync(CancellationToken ct = default)
    {
        // Station names are loaded once into a dictionary so each terminal is a lookup instead of
        // a query; an assigned id with no matching warehouse yields a null name.
        var warehouses = await _db.Warehouses.AsNoTracking()
            .ToDictionaryAsync(w => w.Id, w => w.Name, ct);
        var terminals = await _db.Terminals.AsNoTracking().OrderBy(t => t.Name).ToListAsync(ct);
        return terminals.Select(t => new TerminalStationDto(
                t.Id, t.Name, t.StationWarehouseId,
                t.StationWarehouseId is { } wid && warehouses.TryGetValue(wid, out var name) ? name : null))
            .ToList();
    }

    public async Task SetTerminalStationAsync(int terminalId, int? stationWarehouseId, CancellationToken ct = default)
    {
        var terminal = await _db.Terminals.FirstOrDefaultAsync(t => t.Id == terminalId, ct)
                       ?? throw new KeyNotFoundException($"Terminal {terminalId} not found.");
        // A null station id unassigns the terminal, so the existence check applies only when an id
        // is given.
        if (stationWarehouseId is { } wid && !await _db.Warehouses.AnyAsync(w => w.Id == wid, ct))
        {
            throw new KeyNotFoundException($"Station {wid} not found.");
        }

        // The open-shift check runs only when the station actually changes, so re-saving the same
        // assignment succeeds even while a shift is open.
        if (terminal.StationWarehouseId != stationWarehouseId
            && await _db.ShiftSessions.AnyAsync(s => s.TerminalId == terminalId
                                                    && s.Status == ShiftStatus.Open, ct))
        {
            throw new InvalidOperationException(
                "Close this terminal's open shift before moving it to another station.");
        }

        terminal.StationWarehouseId = stationWarehouseId;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Sends yesterday's fuel-ops digest to the owner once a day, the first time
    /// it is checked after 06:00 local. A send failure is returned as a message
    /// instead of thrown.
    /// </summary>
    public async Task<string?> SendDailySummaryIfDueAsync(CancellationToken ct = default)
    {
        // A missing or unparseable setting counts as disabled, the same as false.
        if (!bool.TryParse(await _settings.GetValueAsync(AutoSendSummarySetting, ct), out var enabled) || !enabled)
        {
            return null;
        }
        // Uses local time, so checks made before 06:00 do nothing and a later check sends the
        // digest.
        if (DateTime.Now.Hour < 6)
        {
            return null;
        }

        var yesterday = DateTime.Today.AddDays(-1);
        // The key is yesterday's date in yyyy-MM-dd form; if it matches the stored marker, that
        // day's digest has already gone out.
        var key = yesterday.ToString("yyyy-MM-dd");
        if (await _settings.GetValueAsync(SummarySentForSetting, ct) == key)
        {
            return null;
        }

        var error = await SendDailySummaryToOwnerAsync(yesterday, ct);
        if (error is null)
        {
            // The marker is written only on success, so a failed send is retried at the next
            // check.
            await _settings.SetValueAsync(SummarySentForSetting, key, ct);
        }
        return error ?? $"Daily summary for {yesterday:d} sent to the owner.";
    }

    // The pool's combined tank dip vs its book quantity, valued at its CostPrice.
    private async Task<DipVariancePoolDto> PoolVarianceAsync(int productId, int warehouseId,
        List<Tank> poolTanks, CancellationToken ct)
    {
        // Each tank contributes its LATEST dip, and the book quantity is read as
        // of the NEWEST of those moments.
        decimal? dipSum = 0;
        // Ends up holding the newest DipDate among the dipped tanks; it stays null only when no
        // tank in the pool has any dip.
        DateTime? asOf = null;
        foreach (var t in poolTanks)
        {
            // Ties on DipDate go to the highest Id, so the reading entered last wins.
            var latest = await _db.TankDipReadings.AsNoTracking()
                .Where(d => d.TankId == t.Id)
                .OrderByDescending(d => d.DipDate).ThenByDescending(d => d.Id)
                .FirstOrDefaultAsync(ct);
            if (latest is null)
            {
                // Any un-dipped tank makes the whole pool undipped: summing around a
                // hole would fabricate a variance out of a measurement nobody took.
                dipSum = null;
                // The tank is skipped, but later tanks still advance asOf; dipSum stays null
                // because the addition below runs only while it has a value.
                continue;
            }
            if (dipSum.HasValue)
            {
                dipSum += latest.DipValueLiters;
            }
            if (asOf is null || latest.DipDate > asOf)
            {
                asOf = latest.DipDate;
            }
        }

        var product = await _db.Products.AsNoTracking().FirstAsync(p => p.Id == productId, ct);
        decimal bookQty;
        if (asOf is { } at)
        {
            // Book quantity is the sum of the ledger changes up to the newest dip, so later
            // movements do not distort the comparison; with no ledger rows it is 0.
            bookQty = await _db.StockLedgerEntries.AsNoTracking()
                .Where(e => e.ProductId == productId && e.WarehouseId == warehouseId && e.TransactionDate <= at)
                .SumAsync(e => (decimal?)e.QuantityChangeBaseUnit, ct) ?? 0m;
        }
        else
        {
            // With no dips at all there is no moment to measure at, so current stock is reported
            // instead.
            bookQty = await _stock.GetCurrentStockAsync(productId, warehouseId, ct);
        }

        // Example: dips of 4,980 and 3,010 L against a book of 8,000 give 7,990 − 8,000 = −10.000
        // L; at a cost of 250, the value is −2,500.00.
        var variance = dipSum is { } d ? Math.Round(d - bookQty, 3) : (decimal?)null;
        return new DipVariancePoolDto(productId, warehouseId, product.Name,
            string.Join(" + ", poolTanks.Select(t => t.Name)),
            asOf, dipSum, bookQty, variance, product.CostPrice,
            variance is { } v ? Math.Round(v * product.CostPrice, 2) : null,
            dipSum.HasValue);
    }

    public async Task<IReadOnlyList<DipVariancePoolDto>> GetDipVariancesAsync(CancellationToken ct = default)
    {
        // Ordering by Code fixes the order of tank names within each pool.
        var all = await _db.Tanks.AsNoTracking().Where(t => t.IsActive).OrderBy(t => t.Code).ToListAsync(ct);
        var result = new List<DipVariancePoolDto>();
        foreach (var pool in all.GroupBy(t => (t.ProductId, t.WarehouseId)))
        {
            // Pools are awaited one at a time because a DbContext does not support concurrent
            // queries.
            result.Add(await PoolVarianceAsync(pool.Key.ProductId, pool.Key.WarehouseId, pool.ToList(), ct));
        }
        return result;
    }

    public async Task<TankVariancePostingDto> PostDipVarianceAsync(int productId, int warehouseId, string? notes,
        CancellationToken ct = default)
    {
        var poolTanks = await _db.Tanks.AsNoTracking()
            .Where(t => t.ProductId == productId && t.WarehouseId == warehouseId && t.IsActive)
            .ToListAsync(ct);
        if (poolTanks.Count == 0)
        {
            throw new InvalidOperationException("No active tank holds this fuel at this station.");
        }

        var pool = await PoolVarianceAsync(productId, warehouseId, poolTanks, ct);
        // Posting needs every tank dipped; the patterns also unwrap asOf and the variance for the
        // steps below.
        if (!pool.AllTanksDipped || pool.AsOf is not { } asOf || pool.VarianceLiters is not { } variance)
        {
            throw new InvalidOperationException(
                $"Dip every {pool.ProductName} tank first - the variance can only be booked against all of them together ({pool.TankNames}).");
        }
        // Differences under 0.01 L count as a match; for example, −0.004 L is rejected here.
        if (Math.Abs(variance) < 0.01m)
        {
            throw new InvalidOperationException("The dips already match the book stock - nothing to book.");
        }

        // The accounting period is checked for the dip date before the transaction opens.
        await _db.EnsurePeriodOpenAsync(asOf, ct);
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        // The amount uses the absolute variance, so it is never negative; the sign travels
        // separately through isLoss.
        var amount = Math.Round(Math.Abs(variance) * pool.UnitCost, 2);
        var posting = new TankVariancePosting
        {
            ProductId = productId,
            WarehouseId = warehouseId,
            AsOf = asOf,
            BookLiters = pool.BookLiters,
            DipLiters = pool.DipLiters!.Value,
            VarianceLiters = variance,
            UnitCost = pool.UnitCost,
            Amount = amount,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim()
        };
        _db.TankVariancePostings.Add(posting);
        // This first save assigns the posting's Id, which the voucher number and the stock
        // reference need.
        await _db.SaveChangesAsync(ct);

        // The voucher number carries the record's own id, so it can only exist
        // once the row does.
        posting.VoucherNo = "JV-DIP-" + posting.Id.ToString("D6");

        var product = await _db.Products.AsNoTracking().FirstAsync(p => p.Id == productId, ct);
        // The signed variance moves stock directly: a negative value removes liters and a positive
        // value adds them, dated at the dip moment.
        await _stock.RecordMovementAsync(
            productId, null, warehouseId, variance, product.BaseUnitId, pool.UnitCost,
            StockReferenceType.DipVariance, posting.Id, asOf, ct);

        // A zero amount, for example from a zero unit cost, still moves stock but posts no journal
        // entry.
        if (amount > 0)
        {
            var inventory = await _db.GetSystemAccountAsync("1200", ct);
            var loss = await _db.GetSystemAccountAsync(DipLossAccountCode, ct);
            var isLoss = variance < 0;
            // A loss debits the dip-loss account and credits the inventory account; a gain
            // reverses them. Both lines carry the same amount, so the entry balances.
            _db.JournalEntries.Add(new JournalEntry
            {
                VoucherNo = posting.VoucherNo,
                VoucherType = VoucherType.Journal,
                EntryDate = asOf,
                Description = $"{product.Name} tank dip {(isLoss ? "loss" : "gain")} {Math.Abs(variance):N2} L ({pool.TankNames})",
                Lines = new List<JournalEntryLine>
                {
                    new() { AccountId = isLoss ? loss.Id : inventory.Id, DebitAmount = amount, CreditAmount = 0 },
                    new() { AccountId = isLoss ? inventory.Id : loss.Id, DebitAmount = 0, CreditAmount = amount },
                }
            });
        }

        // This second save writes the voucher number and the journal entry; the commit makes them
        // atomic with the posting row.
        await _db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return new TankVariancePostingDto(posting.Id, posting.AsOf, product.Name, posting.BookLiters,
            posting.DipLiters, posting.VarianceLiters, posting.Amount, posting.VoucherNo, posting.Notes);
    }

    public async Task<string> ClaimShortDeliveryAsync(int tankReceiptId, int userId, CancellationToken ct = default)
    {
        // The receipt is tracked so that setting its claim link below is persisted.
        var receipt = await _db.TankReceipts.FirstOrDefaultAsync(r => r.Id == tankReceiptId, ct)
                      ?? throw new KeyNotFoundException($"Tank receipt {tankReceiptId} not found.");
        if (receipt.ShortClaimPurchaseReturnId is not null)
        {
            throw new InvalidOperationException("This delivery's shortage has already been claimed.");
        }

        // A SURPLUS (VarianceLiters > 0) is not claimable: only a shortage can be
        // returned against the delivery's purchase invoice.
        var shortLiters = Math.Round(-receipt.VarianceLiters, 3);
        // For example, a VarianceLiters of −12.3456 gives a claim of 12.346 L, while zero or any
        // surplus is refused.
        if (shortLiters <= 0)
        {
            throw new InvalidOperationException("The dips show this delivery was not short - there is nothing to claim.");
        }
        // The claim can never exceed the quantity the supplier stated.
        shortLiters = Math.Min(shortLiters, receipt.SupplierStatedQuantityLiters);

        // The return is raised against the invoice's lowest-Id line, at that line's unit cost.
        var line = await _db.PurchaseInvoiceLines.AsNoTracking()
                       .Where(l => l.PurchaseInvoiceId == receipt.PurchaseInvoiceId)
                       .OrderBy(l => l.Id)
                       .FirstOrDefaultAsync(ct)
                   ?? throw new InvalidOperationException("The delivery's purchase invoice has no line to claim against.");

        var result = await _purchaseReturns.CreateReturnAsync(new CreatePurchaseReturnDto(
            receipt.PurchaseInvoiceId,
            "Short delivery",
            "CreditNote",
            $"Tank receipt #{receipt.Id}: dips show {shortLiters:N2} L less than invoiced",
            [new PurchaseReturnLineInputDto(line.Id, shortLiters, line.UnitCost, "Short delivery (dip)")],
            null),
            userId, ct);

        // Linking the return id makes the earlier already-claimed check refuse any second claim on
        // this receipt.
        receipt.ShortClaimPurchaseReturnId = result.Id;
        await _db.SaveChangesAsync(ct);
        return result.ReturnNo;
    }

}
