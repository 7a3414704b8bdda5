/*
 * Drives a pump shift through the fuel station service, with a fresh FuelHost for each test.
 * OpenPumpAsync prepares petrol with a price, a one-nozzle forecourt, tank stock and an open
 * shift, then starts the fuel shift and returns its single nozzle reading. The tests check that
 * test litres stay out of both sales and stock. They check that a vehicle's fixed fleet rate
 * overrides the pump price only for that vehicle, and that correcting an opening reading needs a
 * reason and is audited with the old and new values.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Tests.Fuel;

/// <summary>A pump shift's readings, fleet slips and corrections, as the pump dashboard calls them.</summary>
public class FuelStationShiftTests
{
    // Petrol at 280 a litre, 5,000 L in the tank, a shift open at the station with the nozzle's meter at 1,000.
    private static async Task<(Product Petrol, int Shift, NozzleShiftReadingDto Reading)> OpenPumpAsync(FuelHost h)
    {
        var petrol = await h.AddFuelAsync("Petrol", 280m, 250m);
        await h.AddForecourtAsync(petrol, 1000m);
        var fuel = h.Get<IFuelStationService>();
        // The price takes effect a day back, so it is already in force when the shift opens.
        await fuel.SetFuelPriceAsync(new SetFuelPriceDto(petrol.Id, 280m, DateTime.Now.AddDays(-1)));
        await h.StockStationAsync(petrol, 5000m);
        var shift = await h.OpenShiftAsync();
        await fuel.StartFuelShiftAsync(shift);
        // Starting the fuel shift creates the readings, and Single requires exactly one for the
        // one nozzle.
        return (petrol, shift, Assert.Single(await fuel.GetFuelShiftReadingsAsync(shift)));
    }

    [Fact]
    public async Task Test_litres_are_neither_billed_nor_taken_from_stock()
    {
        await using var h = await FuelHost.StartAsync();
        var (petrol, shift, reading) = await OpenPumpAsync(h);
        var fuel = h.Get<IFuelStationService>();

        // The meter moves from 1,000 to 1,600, so 600 L were pumped, and taking off 5 test litres
        // leaves 595 sold.
        await fuel.SaveClosingReadingAsync(reading.Id, new SaveClosingReadingDto(1600m, null, TestLiters: 5m));
        Assert.Equal(595m, Assert.Single(await fuel.GetFuelShiftReadingsAsync(shift)).LitersSold);
        var result = await fuel.SettleFuelShiftAsync(shift, h.UserId, "Cash");

        // 595 L at 280 comes to 166,600.
        Assert.Equal((595m, 595m * 280m), (result.TotalLitersSold, result.TotalSaleAmount));
        // 5,000 − 595 = 4,405, so the 5 test litres are still counted in the tank.
        Assert.Equal(5000m - 595m, await h.Get<IStockService>().GetCurrentStockAsync(petrol.Id, h.WarehouseId));
    }

    [Fact]
    public async Task Vehicle_with_a_fixed_price_draws_fuel_at_that_price()
    {
        await using var h = await FuelHost.StartAsync();
        var (petrol, shift, _) = await OpenPumpAsync(h);
        var fuel = h.Get<IFuelStationService>();
        var fleet = new Customer { Code = "C-FL", Name = "Fleet Co" };
        h.Db.Customers.Add(fleet);
        await h.Db.SaveChangesAsync();
        var vehicleId = await fuel.CreateCreditVehicleAsync(new CreateCreditVehicleDto(fleet.Id, "LEA-101", "Truck", true));
        var otherId = await fuel.CreateCreditVehicleAsync(new CreateCreditVehicleDto(fleet.Id, "LEA-102", "Truck", true));
        // The 275 rate is tied to the first vehicle only.
        await h.Get<IPumpOperationsService>().SaveFleetRateAsync(
            new SaveFleetRateDto(null, fleet.Id, petrol.Id, 0m, true, vehicleId, 275m));

        Assert.Equal(275m, await fuel.GetFleetPriceAsync(vehicleId, petrol.Id));
        // The second vehicle has no rate of its own, so it gets the 280 pump price.
        Assert.Equal(280m, await fuel.GetFleetPriceAsync(otherId, petrol.Id));
        var slip = await fuel.RecordNozzleCreditSaleAsync(
            new CreateNozzleCreditSaleDto(shift, petrol.Id, vehicleId, 40m, 275m, h.UserId, DateTime.Today));
        // 40 L at 275 comes to 11,000.
        Assert.Equal(11000m, slip.Amount);
    }

    [Fact]
    public async Task Opening_correction_keeps_its_reason_and_user_in_the_audit_trail()
    {
        await using var h = await FuelHost.StartAsync();
        var (_, shift, reading) = await OpenPumpAsync(h);
        var fuel = h.Get<IFuelStationService>();

        // A reason made only of whitespace is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => fuel.CorrectOpeningReadingAsync(reading.Id, 990m, h.UserId, " "));
        await fuel.CorrectOpeningReadingAsync(reading.Id, 990m, h.UserId, "Meter misread at hand-over");

        Assert.Equal(990m, Assert.Single(await fuel.GetFuelShiftReadingsAsync(shift)).OpeningReading);
        var audit = await h.Db.AuditLogEntries.AsNoTracking()
            .SingleAsync(a => a.Module == "FuelStation" && a.RecordType == nameof(NozzleShiftReading) && a.RecordId == reading.Id);
        Assert.Equal(h.UserId, audit.UserId);
        Assert.Contains("Meter misread at hand-over", audit.NewValuesJson);
        // The old values keep the 1,000 reading that was replaced.
        Assert.Contains("1000", audit.OldValuesJson);
    }
}
