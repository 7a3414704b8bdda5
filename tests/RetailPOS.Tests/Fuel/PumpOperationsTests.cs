/*
 * Two tests drive the pump operations service on a freshly started host. The first walks one shift
 * through a counter sale and its reversal, a salesman's cash count, the posting, repeated posting
 * and unposting of his shortage, and a safe drop; the second checks how loyalty points pay a
 * counter sale. Each sets the petrol price a day back, stocks the station with 5,000 L and opens a
 * shift before selling, and every step reads back what the previous one wrote.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Services;

namespace RetailPOS.Tests.Fuel;

/// <summary>The pump screen's counter sales and the salesmen's cash settlement of a shift.</summary>
public class PumpOperationsTests
{
    [Fact]
    public async Task Counter_sale_is_taken_back_and_a_salesman_shortage_is_posted_once()
    {
        await using var h = await FuelHost.StartAsync();
        var petrol = await h.AddFuelAsync("Petrol", 100m, 80m);
        await h.AddForecourtAsync(petrol, 1000m);
        var fuel = h.Get<IFuelStationService>();
        var ops = h.Get<IPumpOperationsService>();
        var stock = h.Get<IStockService>();
        await fuel.SetFuelPriceAsync(new SetFuelPriceDto(petrol.Id, 100m, DateTime.Now.AddDays(-1)));
        await h.StockStationAsync(petrol, 5000m);
        var shift = await h.OpenShiftAsync();
        await fuel.StartFuelShiftAsync(shift);

        // A counter sale bills its litres and takes them out of the tank; taking it back puts them in again.
        var sale = await ops.RecordCounterSaleAsync(new CreateCounterSaleDto(shift, petrol.Id, 10m, null, "Cash", h.UserId));
        Assert.Equal(Assert.Single(await ops.GetCounterSalesAsync(shift)).Id, sale.Id);
        // The 5,000 L stocked less the 10 L sold leaves 4,990 in the station warehouse.
        Assert.Equal(4990m, await stock.GetCurrentStockAsync(petrol.Id, h.WarehouseId));
        // A reason of only white space is refused, and the sale stays in place.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ops.DeleteCounterSaleAsync(sale.Id, h.UserId, " "));
        await ops.DeleteCounterSaleAsync(sale.Id, h.UserId, "Wrong fuel");
        Assert.Empty(await ops.GetCounterSalesAsync(shift));
        // Taking the sale back puts its 10 L back into the warehouse.
        Assert.Equal(5000m, await stock.GetCurrentStockAsync(petrol.Id, h.WarehouseId));

        // 50 L at 100 make 5,000 due; 4,900 handed in is 100 short.
        var reading = Assert.Single(await fuel.GetFuelShiftReadingsAsync(shift));
        await fuel.SaveClosingReadingAsync(reading.Id, new SaveClosingReadingDto(1050m, null));
        // Posting is refused while no cash has been saved for the salesman.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ops.PostSalesmanVarianceAsync(shift, h.UserId));
        await ops.SaveSalesmanCashAsync(new SaveSalesmanCashDto(shift, h.UserId, 4900m, 0m));
        var account = Assert.Single((await ops.GetSalesmanShiftAsync(shift)).Accounts);
        // Due cash is the 50 L from 1,000 to 1,050 at 100, so 5,000; the difference is 4,900 −
        // 5,000 = −100, not yet posted.
        Assert.Equal((50m, 5000m, -100m, false), (account.Liters, account.DueCash, account.Difference, account.Posted));

        await ops.PostSalesmanVarianceAsync(shift, h.UserId);
        // The second post leaves a single statement entry, so posting twice books the shortage
        // once.
        await ops.PostSalesmanVarianceAsync(shift, h.UserId);
        var entry = Assert.Single(await ops.GetAttendantStatementAsync(h.UserId));
        // The shortage is booked as kind "Shortage" with the amount 100 as a positive figure.
        Assert.Equal(("Shortage", 100m), (entry.Kind, entry.Amount));
        Assert.True(Assert.Single((await ops.GetSalesmanShiftAsync(shift)).Accounts).Posted);
        // A posted difference is frozen until it is unposted.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ops.SaveSalesmanCashAsync(new SaveSalesmanCashDto(shift, h.UserId, 5000m, 0m)));

        // Unposting removes both the attendant's statement entry and the journal entry under its
        // voucher number.
        await ops.UnpostSalesmanVarianceAsync(shift, h.UserId);
        Assert.Empty(await ops.GetAttendantStatementAsync(h.UserId));
        Assert.Null(await h.Db.JournalEntries.AsNoTracking().FirstOrDefaultAsync(j => j.VoucherNo == entry.VoucherNo));

        // A safe drop keeps the time typed for it.
        var droppedAt = DateTime.Today.AddMinutes(30);
        // The safe drop is dated 00:30 today, and that typed time is what comes back, not the time
        // it was recorded.
        await ops.RecordCashMovementAsync(new CreateShiftCashMovementDto(shift, "SafeDrop", 50m, h.UserId, MovedAt: droppedAt));
        Assert.Equal(droppedAt, Assert.Single(await ops.GetCashMovementsAsync(shift)).MovedAt);
    }

    [Fact]
    public async Task Redeeming_more_points_than_the_bill_takes_only_the_points_it_needs()
    {
        await using var h = await FuelHost.StartAsync();
        var petrol = await h.AddFuelAsync("Petrol", 100m, 80m);
        await h.AddForecourtAsync(petrol, 1000m);
        await h.Get<IFuelStationService>().SetFuelPriceAsync(new SetFuelPriceDto(petrol.Id, 100m, DateTime.Now.AddDays(-1)));
        await h.StockStationAsync(petrol, 5000m);
        var settings = h.Get<ISystemSettingsService>();
        // One point is earned for each litre sold.
        await settings.SetValueAsync(PumpOperationsService.LoyaltyPointsPerLiterSetting, "1");
        // Each point is worth 10 when redeemed.
        await settings.SetValueAsync(PumpOperationsService.LoyaltyPointValueSetting, "10");
        var member = new Customer { Code = "LOY-1", Name = "Member", Phone = "0501234567", LoyaltyPoints = 150 };
        h.Db.Customers.Add(member);
        await h.Db.SaveChangesAsync();
        var shift = await h.OpenShiftAsync();

        // 10 L make a bill of 1,000 and earn 10 points; 100 of the 150 points (worth 1,500) cover the bill.
        await h.Get<IPumpOperationsService>().RecordCounterSaleAsync(
            new CreateCounterSaleDto(shift, petrol.Id, 10m, null, "Cash", h.UserId, null, "0501234567", 150));

        // The bill of 10 L × 100 = 1,000 takes 100 points at 10 each; 150 − 100 + 10 earned = 60
        // left, though all 150 were offered.
        Assert.Equal(60, await h.Db.Customers.AsNoTracking().Where(c => c.Id == member.Id).Select(c => c.LoyaltyPoints).SingleAsync());
    }
}
