/*
 * Two read-only lookups for the fuel station: the active credit vehicle list and a tank's dip
 * chart. Both queries use AsNoTracking, so the returned data is not tracked by the context. The
 * dip chart lookup first confirms that the tank exists and only then loads its chart rows.
 */
using BCrypt.Net;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Interfaces;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services
{
    public partial class FuelStationService : IFuelStationService
    {
        /// <summary>
        /// Lists the active credit vehicles sorted by vehicle code, each with its customer's name and its
        /// daily and monthly litre and amount limits.
        /// </summary>
        public async Task<IReadOnlyList<CreditVehicleDto>> GetActiveCreditVehiclesAsync(CancellationToken ct = default)
        {
            // Filtering, sorting and projection run in the database query. The DTO also carries
            // the weekly litre limit and the tag code.
            return await _db.CreditVehicles.AsNoTracking()
                .Include(v => v.Customer)
                .Where(v => v.IsActive)
                .OrderBy(v => v.VehicleCode)
                .Select(v => new CreditVehicleDto(
                    v.Id, v.VehicleCode, v.CustomerId, v.Customer.Name, v.PlateNumber,
                    v.VehicleType, v.IsActive, v.DailyLimitLiters, v.MonthlyLimitLiters, v.MonthlyLimitAmount, v.WeeklyLimitLiters, v.TagCode))
                .ToListAsync(ct);
        }

        #region Tanks / Dip Chart

        /// <summary>Returns a tank with its strapping/dip chart entries, ordered by dip (mm).</summary>
        public async Task<TankDipChartDto> GetTankDipChartAsync(int tankId, CancellationToken ct = default)
        {
            // An unknown id throws before the chart query runs, so a missing tank is never
            // reported as an empty chart.
            var tank = await _db.Tanks.AsNoTracking()
                .FirstOrDefaultAsync(t => t.Id == tankId, ct)
                ?? throw new KeyNotFoundException($"Tank {tankId} not found.");

            // A tank with no chart rows gets an empty list. Rows are in ascending order by dip.
            var entries = await _db.TankDipChartEntries.AsNoTracking()
                .Where(e => e.TankId == tankId)
                .OrderBy(e => e.DipMm)
                .Select(e => new TankDipChartEntryDto(e.DipMm, e.VolumeLiters))
                .ToListAsync(ct);

            // When the shape or end-cap type is unset, `?.ToString()` yields null; otherwise it
            // yields the value as text.
            return new TankDipChartDto(
                tank.Id, tank.Name, tank.CapacityLiters,
                tank.ShapeType?.ToString(), tank.EndCapType?.ToString(),
                tank.DiameterMm, tank.LengthMm, tank.WidthMm, tank.HeightMm,
                entries, tank.ClearanceMm);
        }

        #endregion
    }
}
