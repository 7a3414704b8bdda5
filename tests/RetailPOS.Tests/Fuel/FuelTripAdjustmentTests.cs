using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Tests.Fuel;

/// <summary>A tanker trip's corrections as the fuel reconciliation screen records them, and the trip they close.</summary>
public class FuelTripAdjustmentTests
{
    [Fact]
    public async Task Returned_transferred_and_excess_fuel_each_book_their_own_document_and_close_the_trip()
    {
        await using var h = await FuelHost.StartAsync();
        var petrol = await h.AddFuelAsync("Petrol", 110m, 100m);
        var diesel = await h.AddFuelAsync("Diesel", 100m, 90m);
        var (trip, station) = await h.DispatchTripAsync(
            new FuelLoadLineInputDto(petrol.Id, null, 5000m, 100m), new FuelLoadLineInputDto(diesel.Id, null, 4000m, 90m));
        var distribution = h.Get<IFuelDistributionService>();
        var shift = await h.OpenShiftAsync();
        foreach (var (product, liters) in new[] { (petrol, 3000m), (diesel, 3960m) })
        {
            var delivery = await distribution.CreateDeliveryAsync(new CreateFuelDeliveryDto("del-" + product.Id, trip.Id,
                product.Id, station.Id, liters, product.SalePrice, AmountReceived: liters * product.SalePrice));
            await distribution.ConfirmDeliveryAsync(delivery.Id, shift, h.UserId);
        }
        var storageId = (await distribution.GetStorageWarehousesAsync()).First().Id;
        Task<FuelAdjustmentDto> Record(string kind, Product product, decimal liters, int? toWarehouseId = null) =>
            distribution.RecordAdjustmentAsync(new RecordFuelAdjustmentDto(Guid.NewGuid().ToString("N"), trip.Id, product.Id,
                kind, liters, kind + " check", ToWarehouseId: toWarehouseId, RequestedByUserId: h.UserId));

        // 40 L diesel goes back against the depot's bill; 2,000 L petrol goes into storage, which
        // empties the petrol; then 5 L more petrol is found in the tanker and goes into storage too.
        await Record("ReturnToDepot", diesel, 40m);
        await Record("TransferToStorage", petrol, 2000m, storageId);
        await Record("Excess", petrol, 5m);
        await Record("TransferToStorage", petrol, 5m, storageId);

        var purchaseReturn = await h.Db.PurchaseReturns.AsNoTracking().Include(r => r.Lines).SingleAsync();
        Assert.Equal(trip.PurchaseInvoiceId, purchaseReturn.PurchaseInvoiceId);
        Assert.Equal(40m, Assert.Single(purchaseReturn.Lines).ReturnQty);
        Assert.Equal(2005m, await h.Get<IStockService>().GetCurrentStockAsync(petrol.Id, storageId));
        var closed = await distribution.CompleteTripAsync(trip.Id);
        Assert.Equal("Completed", closed.Status);
        var (p, d) = (closed.Balances.Single(b => b.ProductId == petrol.Id), closed.Balances.Single(b => b.ProductId == diesel.Id));
        Assert.Equal((5m, 2005m, 0m), (p.ExcessLiters, p.TransferredLiters, p.RemainingLiters));
        Assert.Equal((40m, 0m), (d.ReturnedLiters, d.RemainingLiters));
        // The excess is the one gain (5 L at the 100 it was bought at); the return and the transfers leave the profit alone.
        var profit = Assert.Single(await h.Get<IFuelDistributionReportService>().GetTripProfitabilityAsync(
            new FuelReportFilterDto(DateTime.Today, DateTime.Today)));
        Assert.Equal((0m, -500m), (profit.ShortageLiters, profit.ShortageCost));
    }
}
