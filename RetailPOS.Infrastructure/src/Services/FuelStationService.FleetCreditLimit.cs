using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelStationService : IFuelStationService
{
    /// <summary>
    /// Loads the credit vehicle's customer, then makes sure putting <paramref name="newAmount"/> on
    /// their account won't push their total receivable past their customer-level credit limit --
    /// counting their current balance, uninvoiced fuel slips and uninvoiced closed shift readings.
    /// Throws when it would be exceeded. A <see cref="Customer"/> with a zero/negative
    /// <see cref="Customer.CreditLimit"/> means unlimited, and is skipped.
    /// </summary>
    private async Task ValidateFleetCreditLimitAsync(int creditVehicleId, decimal newAmount, CancellationToken ct)
    {
        var customer = await _db.CreditVehicles.AsNoTracking()
            .Where(v => v.Id == creditVehicleId)
            .Select(v => v.Customer)
            .FirstOrDefaultAsync(ct);

        // Returns early when the vehicle or its customer is missing, or the limit is zero or
        // negative, which means no limit applies.
        if (customer is null || customer.CreditLimit <= 0) return;

        var existingBalance = await _customerService.GetCurrentBalanceAsync(customer.Id, ct);

        // Slips already linked to a sales invoice are left out here, so they are not counted a
        // second time alongside the balance.
        var pendingFuel = await _db.NozzleCreditSales.AsNoTracking()
            .Where(s => s.SalesInvoiceId == null && s.CreditVehicle.CustomerId == customer.Id)
            .SumAsync(s => s.Amount, ct);

        // Only closed readings count, since an open one has no closing figure to price; each
        // reading's value is litres dispensed (closing minus opening) times the price stored on
        // the reading.
        var pendingCash = await _db.NozzleShiftReadings.AsNoTracking()
            .Where(r => r.SalesInvoiceId == null && r.ClosingReading != null && r.CreditVehicle.CustomerId == customer.Id)
            .SumAsync(r => (decimal?)((r.ClosingReading!.Value - r.OpeningReading) * r.UnitPriceAtReading), ct) ?? 0m;

        // Example: balance 800, unbilled slips 150, unbilled readings 100 and a new slip of 40
        // give 1090; with a limit of 1000 the slip is refused, while a limit of exactly 1090 still
        // passes.
        var totalReceivable = existingBalance + pendingFuel + pendingCash + newAmount;
        if (totalReceivable > customer.CreditLimit)
        {
            throw new InvalidOperationException(
                $"This credit slip would put {customer.Name}'s balance at {totalReceivable:N2} (including {pendingFuel + pendingCash:N2} of not-yet-settled fuel this shift), over their credit limit of {customer.CreditLimit:N2}.");
        }
    }
}
