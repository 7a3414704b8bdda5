/*
 * Each test starts its own fuel host, seeds it through the host's helpers (a fuel product, a
 * forecourt, stock, a supplier, an open shift), then drives the fuel station, fuel distribution or
 * day sheet service and checks the litres, amounts and ledger rows that come back. No test shares
 * state with another, because every host is created and disposed inside the test with await using.
 * Within a test the order of calls matters: a price and stock come before the fuel shift is
 * started, and a closing reading comes before settlement, since settlement prices the litres the
 * readings give.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Services;

namespace RetailPOS.Tests.Fuel;

/// <summary>One test a job of the fuel station and fuel distribution screens, with the rules they rest on.</summary>
public class FuelJobTests
{
    [Fact]
    public async Task Shift_nozzle_readings_give_litres_and_amount_sold()
    {
        await using var h = await FuelHost.StartAsync();
        var petrol = await h.AddFuelAsync("Petrol", 100m, 80m);
        var (_, nozzleId) = await h.AddForecourtAsync(petrol, 1000m);
        var fuel = h.Get<IFuelStationService>();
        // The price is dated a day back, so it is already in force for the shift opened below.
        await fuel.SetFuelPriceAsync(new SetFuelPriceDto(petrol.Id, 100m, DateTime.Now.AddDays(-1)));
        await h.StockStationAsync(petrol, 5000m);

        var shift = await h.OpenShiftAsync();
        await fuel.StartFuelShiftAsync(shift);
        // Starting the fuel shift gives one reading for the forecourt's only nozzle, opened at the
        // 1,000 the forecourt was set up with.
        var reading = Assert.Single(await fuel.GetFuelShiftReadingsAsync(shift));
        Assert.Equal(nozzleId, reading.NozzleId);
        Assert.Equal(1000m, reading.OpeningReading);
        // A meter only counts up.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            fuel.SaveClosingReadingAsync(reading.Id, new SaveClosingReadingDto(990m, null)));
        // A closing of 1,050 against the opening 1,000 is the 50 L this shift sold; the refused
        // 990 above left the reading unchanged.
        await fuel.SaveClosingReadingAsync(reading.Id, new SaveClosingReadingDto(1050m, null));

        // Settlement prices the readings: 50 L at the price of 100 makes 5,000, billed under the
        // cash payment given here.
        var result = await fuel.SettleFuelShiftAsync(shift, h.UserId, "Cash");

        Assert.Equal(50m, result.TotalLitersSold);
        Assert.Equal(5000m, result.TotalSaleAmount);
        // After settlement the reading carries the id of the sales invoice that billed it.
        Assert.NotNull(Assert.Single(await fuel.GetFuelShiftReadingsAsync(shift)).SalesInvoiceId);
    }

    [Fact]
    public async Task Tank_receipt_and_dip_give_the_variance()
    {
        await using var h = await FuelHost.StartAsync();
        var diesel = await h.AddFuelAsync("Diesel", 95m, 85m);
        var (tankId, _) = await h.AddForecourtAsync(diesel, 0m);
        var supplierId = await h.AddSupplierAsync("Depot Oil");
        var fuel = h.Get<IFuelStationService>();

        // The supplier states 5,000 L; the tank rose from 1,000 L to 5,950 L: 50 L short.
        var receipt = await fuel.RecordTankReceiptAsync(new CreateTankReceiptDto(
            tankId, supplierId, DateTime.Now, 1000m, 5950m, 5000m, 85m));
        // The variance is what the tank rose minus what the supplier stated: 4,950 − 1,000 = 3,950
        // against 5,000, or −50.
        Assert.Equal(-50m, receipt.VarianceLiters);
        // The level can't drop during a delivery.
        await Assert.ThrowsAsync<InvalidOperationException>(() => fuel.RecordTankReceiptAsync(
            new CreateTankReceiptDto(tankId, supplierId, DateTime.Now, 1000m, 900m, 5000m, 85m)));

        // The dip of 4,950 L is checked against the book level in the report below.
        await fuel.RecordTankDipAsync(new CreateTankDipReadingDto(tankId, DateTime.Now, 4950m, null, h.UserId, null));
        // The report is asked for today only, and the one tank gives one line.
        var line = Assert.Single(await fuel.GetFuelGainLossReportAsync(DateTime.Today, DateTime.Today));

        // Only the first receipt counts; the refused one with a falling level added nothing.
        Assert.Equal(5000m, line.ReceiptsLiters);
        // The theoretical closing follows the 5,000 L stated on the receipt, not the 3,950 L the
        // tank rose by.
        Assert.Equal(5000m, line.TheoreticalClosingLiters);
        Assert.Equal(4950m, line.LatestDipLiters);
        // The report's variance is dip minus theoretical: 4,950 − 5,000 = −50, the same 50 L the
        // receipt showed short.
        Assert.Equal(-50m, line.VarianceLiters);
    }

    [Fact]
    public async Task Tanker_trip_loaded_and_delivered_closes_with_its_shortage()
    {
        await using var h = await FuelHost.StartAsync();
        var diesel = await h.AddFuelAsync("Diesel", 100m, 90m);
        // The trip is dispatched with one load line of 10,000 L of diesel and a station to deliver
        // to.
        var (trip, station) = await h.DispatchTripAsync(new FuelLoadLineInputDto(diesel.Id, null, 10000m, 90m));
        var distribution = h.Get<IFuelDistributionService>();
        // Fuel still on board keeps the trip open.
        await Assert.ThrowsAsync<InvalidOperationException>(() => distribution.CompleteTripAsync(trip.Id));

        // The tanker meter shows 10,000 L left it; the station received 9,950 L.
        var delivery = await distribution.CreateDeliveryAsync(new CreateFuelDeliveryDto("del-1", trip.Id, diesel.Id,
            station.Id, 9950m, 100m, MeterQuantityLiters: 10000m, AmountReceived: 995000m));
        // The delivery is confirmed against an open shift; only then are its litres counted as
        // delivered.
        await distribution.ConfirmDeliveryAsync(delivery.Id, await h.OpenShiftAsync(), h.UserId);
        // Completion now succeeds, since 9,950 L delivered plus the 50 L shortage account for all
        // 10,000 L loaded.
        var closed = await distribution.CompleteTripAsync(trip.Id);

        Assert.Equal("Completed", closed.Status);
        var balance = Assert.Single(closed.Balances);
        Assert.Equal(9950m, balance.DeliveredLiters);
        // The shortage is the tanker meter less what the station received: 10,000 − 9,950 = 50.
        Assert.Equal(50m, balance.ShortageLiters);
        Assert.Equal(0m, balance.RemainingLiters);
        var profit = Assert.Single(await h.Get<IFuelDistributionReportService>().GetTripProfitabilityAsync(
            new FuelReportFilterDto(DateTime.Today, DateTime.Today)));
        // The profitability report for today picks up the same 50 L shortage for the trip.
        Assert.Equal(50m, profit.ShortageLiters);
    }

    [Fact]
    public async Task Draft_delivery_holds_its_litres_as_reserved_until_confirmed()
    {
        await using var h = await FuelHost.StartAsync();
        var diesel = await h.AddFuelAsync("Diesel", 100m, 90m);
        var (trip, station) = await h.DispatchTripAsync(new FuelLoadLineInputDto(diesel.Id, null, 10000m, 90m));
        var distribution = h.Get<IFuelDistributionService>();

        // The delivery is created but never confirmed, so it stays a draft.
        await distribution.CreateDeliveryAsync(new CreateFuelDeliveryDto("del-1", trip.Id, diesel.Id, station.Id, 4000m, 100m));

        var balance = Assert.Single((await distribution.GetTripAsync(trip.Id)).Balances);
        // A draft moves nothing yet: delivered stays 0 and remaining stays at the full 10,000 L,
        // while its 4,000 L are held as reserved.
        Assert.Equal((0m, 4000m, 10000m), (balance.DeliveredLiters, balance.ReservedLiters, balance.RemainingLiters));
    }

    [Fact]
    public async Task Delivery_confirmation_cut_off_before_its_invoice_can_be_confirmed_again()
    {
        await using var h = await FuelHost.StartAsync();
        var diesel = await h.AddFuelAsync("Diesel", 100m, 90m);
        var (trip, station) = await h.DispatchTripAsync(new FuelLoadLineInputDto(diesel.Id, null, 10000m, 90m));
        var distribution = h.Get<IFuelDistributionService>();
        var delivery = await distribution.CreateDeliveryAsync(new CreateFuelDeliveryDto("del-1", trip.Id, diesel.Id, station.Id, 4000m, 100m));
        var shift = await h.OpenShiftAsync();

        // The request is cancelled right after the confirmation saves its first status.
        using var cut = new CancellationTokenSource();
        // SavedChanges fires after each successful save on this context, so the token is cancelled
        // right after the confirmation's first save and a later step sees the cancellation.
        h.Db.SavedChanges += (_, _) => cut.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            distribution.ConfirmDeliveryAsync(delivery.Id, shift, h.UserId, cut.Token));

        // The handler stays attached, but cancelling the already cancelled source changes nothing
        // and this call takes no token; the half-done confirmation must not block it, and it ends
        // with a sales invoice.
        var confirmed = await distribution.ConfirmDeliveryAsync(delivery.Id, shift, h.UserId);
        Assert.NotNull(confirmed.SalesInvoiceId);
    }

    [Fact]
    public async Task Nozzle_test_stock_loss_points_at_its_test()
    {
        await using var h = await FuelHost.StartAsync();
        var petrol = await h.AddFuelAsync("Petrol", 100m, 80m);
        var (_, nozzleId) = await h.AddForecourtAsync(petrol, 1000m);

        // The test pumps from meter 1,000 to 1,020, 20 L.
        var test = await h.Get<IFuelStationService>().RecordNozzleTestAsync(
            new RecordNozzleTestDto(nozzleId, DateTime.Now, "Tester", 1000m, 1020m, 20m, false, null));

        // Exactly one ledger row is booked as a nozzle test loss.
        var loss = await h.Db.StockLedgerEntries.SingleAsync(e => e.ReferenceType == StockReferenceType.NozzleTestLoss);
        // The loss row takes 20 L off the stock and points back at the test by its id.
        Assert.Equal((test.Id, -20m), (loss.ReferenceId, loss.QuantityChangeBaseUnit));
    }

    [Fact]
    public async Task New_tank_with_opening_stock_starts_with_it()
    {
        await using var h = await FuelHost.StartAsync();
        var petrol = await h.AddFuelAsync("Petrol", 100m, 80m);
        var fuel = h.Get<IFuelStationService>();
        var taken = DateTime.Today.AddDays(-2);

        // The tank is created with 4,000 L of opening stock, taken two days ago at 78 a litre.
        var tankId = await fuel.CreateTankAsync(new CreateTankDto("TK9", "Tank 9", h.WarehouseId, petrol.Id,
            20000m, 200m, 1000m, true, OpeningStockLiters: 4000m, OpeningStockDate: taken, OpeningCostPerLiter: 78m));

        var tank = Assert.Single(await fuel.GetTanksAsync(), t => t.Id == tankId);
        // The tank's current stock starts at the opening 4,000 L and keeps the date typed for it.
        Assert.Equal(4000m, tank.CurrentStockLiters);
        Assert.Equal(taken, tank.OpeningStockDate);
        // The opening stock is the only ledger row for petrol, and it carries the opening cost per
        // litre given for the tank.
        var entry = await h.Db.StockLedgerEntries.SingleAsync(e => e.ProductId == petrol.Id);
        Assert.Equal(78m, entry.UnitCostAtTransaction);
    }

    [Fact]
    public async Task Day_sheet_left_open_by_an_earlier_save_does_not_block_the_next_one()
    {
        await using var h = await FuelHost.StartAsync();
        var petrol = await h.AddFuelAsync("Petrol", 100m, 80m);
        var (_, nozzleId) = await h.AddForecourtAsync(petrol, 1000m);
        await h.StockStationAsync(petrol, 5000m);
        // An earlier day sheet stopped before its close and left its shift open.
        h.Db.ShiftSessions.Add(new ShiftSession { UserId = h.UserId, OpenedAt = DateTime.Today.AddDays(-3), Status = ShiftStatus.Open,
            Terminal = new Terminal { Name = "Day sheet (back office)", MachineId = DaySheetService.TerminalMachineId } });
        // The stale shift sits on a terminal with the day sheet's own machine id and is three days
        // old, so the day sheet service meets it on its next save.
        await h.Db.SaveChangesAsync();
        // The sheet covers 06:00 to 14:00 yesterday and reads the nozzle from 1,000 to 1,050.
        var sheet = new DaySheetDto(DateTime.Today.AddDays(-1).AddHours(6), DateTime.Today.AddDays(-1).AddHours(14), h.UserId, 0m, null,
            [new DaySheetReadingDto(nozzleId, 1000m, 1050m)], [], [], [], [], []);
        var daySheets = h.Get<IDaySheetService>();

        // The first save runs into the stale open shift and throws; the same sheet saved again
        // goes through and sells 1,050 − 1,000 = 50 L.
        await Assert.ThrowsAsync<InvalidOperationException>(() => daySheets.SaveAsync(sheet));
        Assert.Equal(50m, (await daySheets.SaveAsync(sheet)).LitersSold);
    }
}
