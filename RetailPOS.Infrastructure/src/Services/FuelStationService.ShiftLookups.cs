/*
 * Runs read-only shift lookups against the shared `_db` context: the credit sales logged during a
 * shift along with their totals, the current unclosed reading for a nozzle, the list of pumps, and
 * whether any shift is open. Every query uses AsNoTracking, so the returned data are detached
 * snapshots with no order of calls required between methods.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Interfaces;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// إدارة محطات الوقود.
/// </summary>
public partial class FuelStationService : IFuelStationService
{
    /// <summary>
    /// Projects each credit sale straight into a DTO inside the query, newest EntryTime first; the
    /// invoiced flag is true when SalesInvoiceId is set, and the open flag reflects whether the
    /// sale's shift is still Open.
    /// </summary>
    public async Task<NozzleCreditSaleShiftSummaryDto> GetNozzleCreditSalesForShiftAsync(int shiftSessionId, CancellationToken ct = default)
    {
        var creditSales = await _db.NozzleCreditSales.AsNoTracking()
            .Include(s => s.Product)
            .Include(s => s.CreditVehicle)
            .Where(s => s.ShiftSessionId == shiftSessionId)
            .OrderByDescending(s => s.EntryTime)
            .Select(s => new NozzleCreditSaleDto(
                s.Id,
                s.ProductId,
                s.Product.Name,
                s.CreditVehicleId,
                s.CreditVehicle.PlateNumber,
                s.LitersSold,
                s.UnitPrice,
                s.Amount,
                s.EntryTime,
                s.SlipDate,
                s.SlipNo,
                s.IsEmergencyTransfer,
                s.SalesInvoiceId != null,
                s.CreditVehicle.Customer!.Name,
                s.ShiftSessionId,
                null,
                null,
                s.ShiftSession!.Status == ShiftStatus.Open,
                s.CreditVehicle.VehicleCode,
                s.SalesmanUserId,
                null))
            .ToListAsync(ct);

        // Totals are summed in memory over the fetched list, so an unknown shift id yields an
        // empty list with zero liters and zero amount.
        return new NozzleCreditSaleShiftSummaryDto(
            creditSales,
            creditSales.Sum(s => s.LitersSold),
            creditSales.Sum(s => s.Amount));
    }

    /// <summary>
    /// An open reading is one with no ClosingReading; if a nozzle has several, the one with the
    /// highest Id is returned, and null comes back when there are none.
    /// </summary>
    public async Task<NozzleShiftReadingDto?> GetOpenReadingForNozzleAsync(int nozzleId, CancellationToken ct = default)
    {
        var reading = await _db.NozzleShiftReadings.AsNoTracking()
            .Include(r => r.Nozzle).ThenInclude(n => n.Pump)
            .Include(r => r.Nozzle).ThenInclude(n => n.Tank).ThenInclude(t => t.Product)
            .Include(r => r.CreditVehicle).ThenInclude(v => v.Customer)
            .Where(r => r.NozzleId == nozzleId && r.ClosingReading == null)
            .OrderByDescending(r => r.Id)
            .FirstOrDefaultAsync(ct);

        if (reading == null)
            return null;

        // With no closing reading there is nothing to subtract from, so liters sold and the
        // following amount argument are both reported as zero.
        decimal litersSold = 0m;
        return new NozzleShiftReadingDto(
            reading.Id,
            reading.NozzleId,
            reading.Nozzle.NozzleNumber,
            reading.Nozzle.Pump.Name,
            reading.Nozzle.Tank != null && reading.Nozzle.Tank.Product != null ? reading.Nozzle.Tank.Product.Name : string.Empty,
            reading.OpeningReading,
            reading.ClosingReading,
            reading.UnitPriceAtReading,
            litersSold,
            0m,
            reading.SalesInvoiceId,
            reading.CreditVehicleId,
            reading.CreditVehicle?.PlateNumber,
            reading.CreditVehicle?.Customer?.Name,
            null);
    }

    /// <summary>
    /// Pumps are returned sorted by Code, and each pump's nozzle count is computed within the query
    /// rather than by loading the nozzles.
    /// </summary>
    public async Task<IReadOnlyList<PumpDto>> GetPumpsAsync(CancellationToken ct = default)
    {
        var pumpRows = await _db.Pumps.AsNoTracking()
            .Include(p => p.Warehouse)
            .Include(p => p.Nozzles)
            .OrderBy(p => p.Code)
            .Select(p => new PumpDto(
                p.Id,
                p.Code,
                p.Name,
                p.WarehouseId,
                p.Warehouse != null ? p.Warehouse.Name : string.Empty,
                p.IsActive,
                p.Nozzles.Count))
            .ToListAsync(ct);

        return pumpRows;
    }

    /// <summary>
    /// Returns true if any shift session at all is Open, without filtering by pump or warehouse.
    /// </summary>
    public async Task<bool> HasOpenShiftAsync(CancellationToken ct = default)
    {
        return await _db.ShiftSessions.AnyAsync(s => s.Status == ShiftStatus.Open, ct);
    }

}
