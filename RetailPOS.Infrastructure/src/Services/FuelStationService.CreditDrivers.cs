using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelStationService : IFuelStationService
{
    // ---------- Credit drivers ----------

    public async Task<IReadOnlyList<CreditDriverDto>> GetCreditDriversAsync(CancellationToken ct = default)
    {
        return await _db.CreditDrivers
            .AsNoTracking()
            .Include(d => d.Customer)
            .Include(d => d.CreditVehicle)
            .OrderBy(d => d.Name)
            .Select(d => new CreditDriverDto(d.Id, d.CustomerId,
                d.Customer != null ? d.Customer.Name : "", d.CreditVehicleId,
                d.CreditVehicle != null ? d.CreditVehicle.PlateNumber : null,
                d.Name, d.CnicOrLicenseNo, d.Phone, d.IsActive))
            .ToListAsync(ct);
    }

    public async Task<int> CreateCreditDriverAsync(CreateCreditDriverDto dto, CancellationToken ct = default)
    {
        // A blank or whitespace CNIC/License is not checked for duplicates, so any number of
        // drivers may have none.
        if (!string.IsNullOrWhiteSpace(dto.CnicOrLicenseNo) &&
            await _db.CreditDrivers.AnyAsync(d => d.CnicOrLicenseNo == dto.CnicOrLicenseNo, ct))
            throw new InvalidOperationException(
                $"A driver with CNIC/License '{dto.CnicOrLicenseNo}' already exists.");

        var driver = new CreditDriver
        {
            CustomerId = dto.CustomerId,
            CreditVehicleId = dto.CreditVehicleId,
            Name = dto.Name,
            CnicOrLicenseNo = dto.CnicOrLicenseNo,
            Phone = dto.Phone,
            IsActive = dto.IsActive,
        };
        _db.CreditDrivers.Add(driver);
        await _db.SaveChangesAsync(ct);
        return driver.Id;
    }

    public async Task UpdateCreditDriverAsync(int id, CreateCreditDriverDto dto, CancellationToken ct = default)
    {
        var driver = await _db.CreditDrivers.FirstOrDefaultAsync(d => d.Id == id, ct)
            ?? throw new KeyNotFoundException($"Credit driver {id} not found.");

        // The driver's own row is left out, so saving the same number again is allowed.
        if (!string.IsNullOrWhiteSpace(dto.CnicOrLicenseNo) &&
            await _db.CreditDrivers.AnyAsync(d => d.Id != id && d.CnicOrLicenseNo == dto.CnicOrLicenseNo, ct))
            throw new InvalidOperationException(
                $"A driver with CNIC/License '{dto.CnicOrLicenseNo}' already exists.");

        driver.CustomerId = dto.CustomerId;
        driver.CreditVehicleId = dto.CreditVehicleId;
        driver.Name = dto.Name;
        driver.CnicOrLicenseNo = dto.CnicOrLicenseNo;
        driver.Phone = dto.Phone;
        driver.IsActive = dto.IsActive;

        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteCreditDriverAsync(int id, CancellationToken ct = default)
    {
        var driver = await _db.CreditDrivers.FirstOrDefaultAsync(d => d.Id == id, ct)
            ?? throw new KeyNotFoundException($"Credit driver {id} not found.");
        // This is a soft delete: the row stays, and only IsDeleted is set.
        driver.IsDeleted = true;
        await _db.SaveChangesAsync(ct);
    }

    // ---------- Fuel sales analysis report ----------

#if LEGACY_DUPLICATE // other version; the one in FuelStationService.SalesReport.cs fills FuelSalesReportLineDto
    public async Task<IReadOnlyList<FuelSalesReportLineDto>> GetFuelSalesReportAsync(
        DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // The upper bound is midnight after toDate's date, so a shift closed at any time on toDate
        // counts. The lower bound uses fromDate just as it is given, time included.
        var toInclusive = toDate.Date.AddDays(1);
        var readings = await _db.NozzleShiftReadings
            .AsNoTracking()
            .Include(r => r.ShiftSession)
            .Include(r => r.Nozzle).ThenInclude(n => n.Tank).ThenInclude(t => t!.Product)
            .Where(r => r.ShiftSession.Status == ShiftSessionStatus.Closed &&
                        r.ShiftSession.ClosedAt >= fromDate && r.ShiftSession.ClosedAt < toInclusive &&
                        r.SalesInvoiceId != null && r.ClosingReading != null)
            .ToListAsync(ct);

        return readings
            .GroupBy(r => new { r.Nozzle.Tank!.ProductId, r.Nozzle.Tank.Product!.Name, r.UnitPriceAtReading })
            .Select(g => new FuelSalesReportLineDto(
                g.Key.Name,
                g.Key.UnitPriceAtReading,
                g.Sum(r => r.ClosingReading!.Value - r.OpeningReading),
                g.Sum(r => (r.ClosingReading!.Value - r.OpeningReading) * r.UnitPriceAtReading)))
            .OrderBy(l => l.ProductName)
            .ThenBy(l => l.UnitPrice)
            .ToList();
    }
#endif

    // ---------- Tanker gain/loss report ----------

#if LEGACY_DUPLICATE // other data model (tank book entries); FuelStationService.GainLossReport.cs builds the report from the stock ledger and dips
    public async Task<IReadOnlyList<FuelGainLossReportLineDto>> GetFuelGainLossReportAsync(
        DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        var tanks = await _db.Tanks
            .AsNoTracking()
            .Include(t => t.Product)
            .Where(t => t.CapacityLiters > 0)
            .ToListAsync(ct);

        var tankIds = tanks.Select(t => t.Id).ToList();
        if (tankIds.Count == 0)
            return new List<FuelGainLossReportLineDto>();

        // Purchase receipts: in fiscal DB + offline sync queue
        var purchaseTaskDb = _db.StockMovements
            .AsNoTracking()
            .Where(m => tankIds.Contains(m.TankId) && m.Quantity > 0 &&
                        (m.ReferenceType == StockReferenceType.PurchaseReceipt ||
                         m.ReferenceType == StockReferenceType.SupplierReturn) &&
                        m.CreatedAt >= fromDate && m.CreatedAt <= toDate)
            .Select(m => new { m.TankId, m.Quantity, ReferenceType = m.ReferenceType, m.CreatedAt })
            .ToListAsync(ct);
        // The query is awaited here, before the sync-queue query starts, so two queries never run
        // at once on the same DbContext; Task.WhenAll below then only collects two tasks that have
        // already finished.
        await purchaseTaskDb;

        var purchaseTaskQueue = _db.OfflineSyncQueue
            .AsNoTracking()
            .Where(q => q.Entity == "PurchaseInvoice" &&
                        (q.Action.Contains(nameof(StockReferenceType.PurchaseReceipt)) ||
                         q.Action.Contains(nameof(StockReferenceType.SupplierReturn))) &&
                        (q.Status == "Pending" || q.Status == "Failed") &&
                        q.CreatedAt >= fromDate && q.CreatedAt <= toDate)
            .Select(q => new { q.Action, q.Payload, q.CreatedAt })
            .ToListAsync(ct);

        await Task.WhenAll(purchaseTaskDb, purchaseTaskQueue);

        var purchaseItems = new List<(int TankId, decimal Qty, StockReferenceType Type, DateTime Date)>();
        foreach (var m in purchaseTaskDb.Result)
            purchaseItems.Add((m.TankId, m.Quantity, m.ReferenceType, m.CreatedAt));

        foreach (var row in purchaseTaskQueue.Result)
        {
            try
            {
                var payload = System.Text.Json.JsonSerializer.Deserialize<PurchaseInvoice>(row.Payload);
                if (payload == null || payload.Items == null) continue;

                StockReferenceType type;
                // The action text decides the type. A text that contains both names is counted as
                // a receipt, since the receipt check runs first.
                if (row.Action.Contains(nameof(StockReferenceType.PurchaseReceipt)))
                    type = StockReferenceType.PurchaseReceipt;
                else if (row.Action.Contains(nameof(StockReferenceType.SupplierReturn)))
                    type = StockReferenceType.SupplierReturn;
                else continue;

                foreach (var item in payload.Items)
                {
                    if (tankIds.Contains(item.TankId) && item.Qty > 0)
                        purchaseItems.Add((item.TankId, item.Qty, type, row.CreatedAt));
                }
            }
            catch { /* ignore malformed */ }
        }

        // Receipts and returns are summed per tank. A tank with neither is left out, and
        // TryGetValue later gives it 0.
        var grnIn   = purchaseItems.Where(x => x.Type == StockReferenceType.PurchaseReceipt).GroupBy(x => x.TankId).ToDictionary(g => g.Key, g => g.Sum(x => x.Qty));
        var grnOut  = purchaseItems.Where(x => x.Type == StockReferenceType.SupplierReturn).GroupBy(x => x.TankId).ToDictionary(g => g.Key, g => g.Sum(x => x.Qty));

        // Opening balances before fromDate
        var stockTankIds = tankIds.ToArray();
        // The opening balance skips purchase receipts, supplier returns and nozzle-test
        // compensation rows in the movements table. Only queued purchase payloads dated before
        // fromDate add receipts (+1) and returns (-1) back in.
        var openingTaskDb = _db.StockMovements
            .AsNoTracking()
            .Where(m => stockTankIds.Contains(m.TankId) && m.CreatedAt < fromDate &&
                        m.ReferenceType != StockReferenceType.PurchaseReceipt &&
                        m.ReferenceType != StockReferenceType.SupplierReturn &&
                        m.ReferenceType != StockReferenceType.NozzleTestCompensation)
            .GroupBy(m => m.TankId)
            .Select(g => new { TankId = g.Key, Total = g.Sum(m => m.Quantity) })
            .ToListAsync(ct);
        // Awaited before the queue query for the same reason: the DbContext never carries two
        // queries at once.
        await openingTaskDb;

        var openingTaskQueue = _db.OfflineSyncQueue
            .AsNoTracking()
            .Where(q => q.Entity == "PurchaseInvoice" &&
                        (q.Action.Contains(nameof(StockReferenceType.PurchaseReceipt)) ||
                         q.Action.Contains(nameof(StockReferenceType.SupplierReturn))) &&
                        (q.Status == "Pending" || q.Status == "Failed") &&
                        q.CreatedAt < fromDate)
            .Select(q => new { q.Action, q.Payload })
            .ToListAsync(ct);

        await Task.WhenAll(openingTaskDb, openingTaskQueue);

        // Each tank already comes back as one row from the SQL GroupBy. Grouping again only turns
        // the list into a dictionary that the queue loop can add to.
        var openingTotals = openingTaskDb.Result
            .GroupBy(m => m.TankId)
            .ToDictionary(g => g.Key, g => g.Sum(m => m.Total));

        foreach (var row in openingTaskQueue.Result)
        {
            try
            {
                var payload = System.Text.Json.JsonSerializer.Deserialize<PurchaseInvoice>(row.Payload);
                if (payload == null || payload.Items == null) continue;
                
                int multiplier = 0;
                if (row.Action.Contains(nameof(StockReferenceType.PurchaseReceipt))) multiplier = 1;
                else if (row.Action.Contains(nameof(StockReferenceType.SupplierReturn))) multiplier = -1;
                if (multiplier == 0) continue;

                foreach (var item in payload.Items)
                {
                    // Unlike the period loop, this has no Qty > 0 check, so a zero or negative
                    // queued quantity still changes the opening total.
                    if (tankIds.Contains(item.TankId))
                    {
                        decimal qty = item.Qty * multiplier;
                        // A tank with no earlier movements starts at zero. For example, a queued
                        // receipt of 500 plus a queued return of 200 leaves its opening at 300.
                        openingTotals[item.TankId] = (openingTotals.TryGetValue(item.TankId, out var curr) ? curr : 0) + qty;
                    }
                }
            }
            catch { /* ignore malformed */ }
        }

        var result = new List<FuelGainLossReportLineDto>(tanks.Count);
        foreach (var tank in tanks)
        {
            openingTotals.TryGetValue(tank.Id, out var opening);
            grnIn.TryGetValue(tank.Id, out var gin);
            grnOut.TryGetValue(tank.Id, out var gout);

            result.Add(new FuelGainLossReportLineDto(
                tank.Id,
                tank.Name,
                tank.Product?.Name ?? "",
                fromDate,
                toDate,
                opening,
                gin,
                gout,
                closingBook: null,   // no physical dip yet supplied
                dipLiters: null));
        }
        return result;
    }
#endif

    // ---------- Nozzle calibration test ----------

#if LEGACY_DUPLICATE // shorter version; FuelStationService.CreditSlipsAndNozzleTests.cs (tolerance, stock movement) is built
    public async Task<NozzleTestResultDto> RecordNozzleTestAsync(RecordNozzleTestDto dto, CancellationToken ct = default)
    {
        // Equal readings are allowed and give zero dispensed volume.
        if (dto.ClosingReading < dto.OpeningReading)
            throw new ArgumentException("Nozzle calibration test: closing reading cannot be less than opening reading.");

        if (dto.TestContainerVolume <= 0)
            throw new ArgumentException("Nozzle calibration test: test container volume must be greater than zero.");

        var dispensedVolume = dto.ClosingReading - dto.OpeningReading;

        // Each test is saved as not passed and not retanked. The variance and percentage come from
        // the entity, not from this method.
        var test = new NozzleTest(
            dto.NozzleId,
            dto.TesterName,
            dto.OpeningReading,
            dto.ClosingReading,
            dto.TestContainerVolume,
            dispensedVolume,
            passed: false,
            isRetanked: false,
            notes: dto.Notes);

        _db.NozzleTests.Add(test);
        await _db.SaveChangesAsync(ct);

        return new NozzleTestResultDto(
            test.Id, test.NozzleId, null, test.TestDate,
            test.TesterName, test.OpeningReading, test.ClosingReading,
            test.TestContainerVolume, test.DispensedVolume,
            test.VarianceLiters, test.VariancePct, test.Passed, test.IsRetanked, test.Notes);
    }
#endif

    // ---------- Nozzle calibration-test log ----------

    public async Task<IReadOnlyList<NozzleTestResultDto>> GetNozzleTestHistoryAsync(
        int? nozzleId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // The end bound reaches through the whole of toDate's day, the same way the sales report
        // does.
        var toExclusive = toDate.Date.AddDays(1);
        var query = _db.NozzleTests
            .AsNoTracking()
            .Include(t => t.Nozzle).ThenInclude(n => n!.Pump)
            .Where(t => t.TestDate >= fromDate && t.TestDate < toExclusive);

        if (nozzleId.HasValue) query = query.Where(t => t.NozzleId == nozzleId.Value);

        var rows = await query.OrderByDescending(t => t.TestDate).ToListAsync(ct);
        return rows.Select(t => new NozzleTestResultDto(
            t.Id, t.NozzleId,
            $"{t.Nozzle?.Pump?.Name} - {t.Nozzle?.NozzleNumber}",
            t.TestDate, t.TesterName, t.OpeningReading, t.ClosingReading,
            t.TestContainerVolume, t.DispensedVolume,
            t.VarianceLiters, t.VariancePct, t.Passed, t.IsRetanked, t.Notes)).ToList();
    }

    // ---------- Open-session guard (Session Open + File menu prompts) ----------

    public async Task<bool> HasUnsettledFuelActivityAsync(CancellationToken ct = default)
    {
        // This is true if at least one shift reading still meets the StillClaimsItsNozzle
        // condition. No rows gives false.
        return await _db.NozzleShiftReadings
            .Where(StillClaimsItsNozzle)
            .AnyAsync(ct);
    }
}
