using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelStationService : IFuelStationService
{
    public async Task ValidateFleetRulesAsync(CreateNozzleCreditSaleDto dto, decimal amount, CancellationToken ct = default)
    {
        // FirstAsync throws if the vehicle id does not exist, so an unknown vehicle fails here
        // rather than passing unchecked.
        var vehicle = await _db.CreditVehicles.AsNoTracking()
            .Include(v => v.Customer)
            .FirstAsync(v => v.Id == dto.CreditVehicleId, ct);

        // Only a vehicle with at least one limit set pays for the month's sales query.
        if (vehicle.DailyLimitLiters != null || vehicle.MonthlyLimitLiters != null || vehicle.MonthlyLimitAmount != null)
        {
            // Month window runs from the 1st of the slip's month up to, but not including, the 1st
            // of the next, e.g. slip on 2024-03-17 gives 03-01 to 04-01.
            var monthStart = new DateTime(dto.SlipDate.Year, dto.SlipDate.Month, 1);
            var sales = await _db.NozzleCreditSales.AsNoTracking()
                .Where(s => s.CreditVehicleId == vehicle.Id
                         && s.SlipDate >= monthStart && s.SlipDate < monthStart.AddMonths(1))
                .Select(s => new { s.SlipDate, s.LitersSold, s.Amount })
                .ToListAsync(ct);

            // Day total matches SlipDate exactly, so it assumes slip dates carry no time part; a
            // sale stamped 14:30 would not count towards that day. The new sale's litres are
            // included, so reaching the limit exactly passes and only exceeding it throws.
            var dayLiters = sales.Where(s => s.SlipDate == dto.SlipDate).Sum(s => s.LitersSold) + dto.LitersSold;
            var monthLiters = sales.Sum(s => s.LitersSold) + dto.LitersSold;
            var monthAmount = sales.Sum(s => s.Amount) + amount;

            if (vehicle.DailyLimitLiters is { } dayLimit && dayLiters > dayLimit)
                throw new InvalidOperationException($"{vehicle.PlateNumber}: this would make {dayLiters:N2} L today - its daily limit is {dayLimit:N2} L.");
            if (vehicle.MonthlyLimitLiters is { } monthLimit && monthLiters > monthLimit)
                throw new InvalidOperationException($"{vehicle.PlateNumber}: this would make {monthLiters:N2} L this month - its monthly limit is {monthLimit:N2} L.");
            if (vehicle.MonthlyLimitAmount is { } amountLimit && monthAmount > amountLimit)
                throw new InvalidOperationException($"{vehicle.PlateNumber}: this would make {monthAmount:N2} this month - its monthly limit is {amountLimit:N2}.");
        }

        var overdueText = await _settingsService.GetValueAsync(FleetOverdueDaysSetting, ct);
        // A missing, non-numeric, zero or negative setting turns the overdue check off.
        if (int.TryParse(overdueText, out var overdueDays) && overdueDays > 0)
        {
            var owed = await OverdueAmountAsync(_db, _customerService, vehicle.CustomerId, overdueDays, ct);
            if (owed > 0)
                throw new InvalidOperationException(
                    $"{vehicle.Customer?.Name}: {owed:N2} has been unpaid for more than {overdueDays} days - no more fuel on credit until it is paid.");
        }
    }
}

#if LEGACY_DUPLICATE // repeat of InProcessAppLock.cs
public static class InProcessAppLock
{
    private sealed class Releaser : IDisposable
    {
        private readonly SemaphoreSlim _semaphore;
        private bool _released;

        public Releaser(SemaphoreSlim semaphore) => _semaphore = semaphore;

        public void Dispose()
        {
            // Makes a second Dispose a no-op so the semaphore is never released twice and never
            // rises above one holder.
            if (_released)
                return;

            _released = true;
            _semaphore.Release();
        }
    }

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> Locks = new();

    private static SemaphoreSlim GetOrAdd(string resource) => Locks.GetOrAdd(resource, _ => new SemaphoreSlim(1, 1));

    public static async Task<IDisposable> AcquireAsync(string resource, int timeoutMs, CancellationToken ct = default)
    {
        var semaphore = GetOrAdd(resource);
        // A timeout throws instead of returning, so callers never hold a handle without owning the
        // lock.
        if (!await semaphore.WaitAsync(timeoutMs, ct))
            throw new InvalidOperationException(
                $"Could not acquire the \"{resource}\" lock in time - another operation may be stuck.");

        return new Releaser(semaphore);
    }
}
#endif
