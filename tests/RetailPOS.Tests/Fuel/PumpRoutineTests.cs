/*
 * Tests of the pump routine's day-to-day jobs: hand-overs within a shift, the day summary and its
 * sign-off, salary overtime, fleet ageing, depreciation, controller imports, staff performance,
 * edits of register entries in a closed month and deleting a tank transfer. OpenDayAsync builds
 * the starting point several tests share and hands its host to the caller, who disposes it with
 * await using; the other tests start a bare host. All money and litre checks trace back to the
 * 1,000 opening meter and the price of 100 set there.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Services;

namespace RetailPOS.Tests.Fuel;

/// <summary>The pump routine's day: a mid-shift hand-over, the day summary and the day's sign-off.</summary>
public class PumpRoutineTests
{
    /// <summary>
    /// Builds an open day: petrol priced at 100 from yesterday, 5,000 L of opening stock at 80, the
    /// terminal tied to the stocked warehouse, a second attendant and a started fuel shift. The
    /// host is returned undisposed, so the caller owns it.
    /// </summary>
    private static async Task<(FuelHost H, int Shift, int NozzleId, int NextUserId)> OpenDayAsync()
    {
        var h = await FuelHost.StartAsync();
        var petrol = await h.AddFuelAsync("Petrol", 100m, 80m);
        var (_, nozzleId) = await h.AddForecourtAsync(petrol, 1000m);
        var fuel = h.Get<IFuelStationService>();
        await fuel.SetFuelPriceAsync(new SetFuelPriceDto(petrol.Id, 100m, DateTime.Now.AddDays(-1)));
        // The opening stock movement is written inside its own transaction, saved and committed
        // before anything else reads the stock.
        await using (var tx = await h.Db.Database.BeginTransactionAsync())
        {
            await h.Get<IStockService>().RecordMovementAsync(petrol.Id, null, h.WarehouseId, 5000m, h.UnitId,
                80m, StockReferenceType.OpeningStock, 0, DateTime.Now.AddDays(-1));
            await h.Db.SaveChangesAsync();
            await tx.CommitAsync();
        }
        var terminal = await h.Db.Terminals.FirstAsync(t => t.Id == h.TerminalId);
        // The terminal is bound to the warehouse that holds the stock; this change is saved
        // together with the new user below.
        terminal.StationWarehouseId = h.WarehouseId;
        var owner = await h.Db.Users.FirstAsync(u => u.Id == h.UserId);
        // The second attendant takes the owner's role and gives hand-overs someone else to pass
        // the shift to.
        var next = new User { Username = "att2", FullName = "Second Attendant", PasswordHash = "x", RoleId = owner.RoleId };
        h.Db.Users.Add(next);
        await h.Db.SaveChangesAsync();
        var shift = await h.OpenShiftAsync();
        await fuel.StartFuelShiftAsync(shift);
        return (h, shift, nozzleId, next.Id);
    }

    [Fact]
    public async Task Handed_over_shift_is_summed_for_the_day_and_signed_off_once_settled()
    {
        var (h, shift, nozzleId, nextUserId) = await OpenDayAsync();
        await using var _ = h;
        var routine = h.Get<IPumpRoutineService>();
        var fuel = h.Get<IFuelStationService>();
        // The business day is derived from now and the day-start hour kept in settings, so the
        // summary and sign-off look at the day this shift belongs to.
        var day = PumpBusinessDay.Of(DateTime.Now, await PumpBusinessDay.HourAsync(h.Get<ISystemSettingsService>()));

        // The first attendant hands over at 1,030: a 30 L stretch worth 3,000 at 100.
        await routine.RecordHandoverAsync(new CreateHandoverDto(shift, h.UserId, nextUserId, 2500m,
            new Dictionary<int, decimal> { [nozzleId] = 1030m }));
        var first = (await routine.GetHandoverSegmentsAsync(shift))[0];
        // The stretch's value is 30 L × 100 = 3,000; the 2,500 handed over is kept as given beside
        // it.
        Assert.Equal((30m, 3000m, 2500m), (first.Liters, first.Value, first.CashHandedOver));
        var reading = Assert.Single(await fuel.GetFuelShiftReadingsAsync(shift));
        await fuel.SaveClosingReadingAsync(reading.Id, new SaveClosingReadingDto(1050m, null));

        // While the shift is open the day shows its litres but can't be signed off.
        var open = await routine.GetDaySummaryAsync(day);
        // One shift, still open, and the full 1,000 to 1,050 = 50 L already counted though
        // unsettled.
        Assert.Equal((1, 1, 50m), (open.Shifts, open.OpenShifts, open.LitersSold));
        await Assert.ThrowsAsync<InvalidOperationException>(() => routine.ApproveDayAsync(day, h.UserId, "ok"));

        await fuel.SettleFuelShiftAsync(shift, h.UserId, "Cash");
        await h.Get<IShiftService>().CloseShiftAsync(new CloseShiftRequest(shift, 5000m));
        // Sign-off goes through once the shift is settled and closed, and the notes are stored
        // trimmed.
        await routine.ApproveDayAsync(day, h.UserId, " checked ");

        var signed = await routine.GetDaySummaryAsync(day);
        Assert.Equal((0, 0, 50m, 5000m, true, "checked"),
            (signed.OpenShifts, signed.UnsettledShifts, signed.LitersSold, signed.SalesAmount, signed.IsApproved, signed.Notes));
        // Signing off the day that is already approved throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => routine.ApproveDayAsync(day, h.UserId, null!));
    }

    [Fact]
    public async Task Hand_over_needs_every_meter_at_or_above_where_the_stretch_started()
    {
        var (h, shift, nozzleId, nextUserId) = await OpenDayAsync();
        await using var _ = h;
        var routine = h.Get<IPumpRoutineService>();
        CreateHandoverDto At(decimal meter, int to) =>
            new(shift, h.UserId, to, 0m, new Dictionary<int, decimal> { [nozzleId] = meter });

        // 990 is below the opening 1,000, so the meter would run backwards.
        await Assert.ThrowsAsync<InvalidOperationException>(() => routine.RecordHandoverAsync(At(990m, nextUserId)));
        // 1,010 is a valid meter, but handing over to the same user who holds the shift is
        // refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => routine.RecordHandoverAsync(At(1010m, h.UserId)));
        // A hand-over with no meter readings at all is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => routine.RecordHandoverAsync(
            new CreateHandoverDto(shift, h.UserId, nextUserId, 0m, new Dictionary<int, decimal>())));
        // None of the three refused hand-overs added a segment; the one left is the shift's own
        // stretch.
        Assert.Single(await routine.GetHandoverSegmentsAsync(shift));
    }

    [Fact]
    public async Task Salary_overtime_counts_only_attendance_hours()
    {
        await using var h = await FuelHost.StartAsync();
        var routine = h.Get<IPumpRoutineService>();
        var today = DateTime.Today;
        // The staff member is set up with an overtime rate of 100 and an 8-hour day.
        await routine.SaveStaffSetupAsync(new StaffSetupDto(h.UserId, "", "", 30000m, 100m, 0m, 8m));
        // A present day of 10 hours is the only attendance row.
        await routine.SaveAttendanceAsync(today, [new AttendanceRowDto(h.UserId, "", "Present", "", "", 10m, "")]);
        // A loan's Quantity is its instalment, not hours worked.
        await routine.SaveRegisterEntryAsync(new SaveStationRegisterDto(null, "StaffLoan", today, "Loan",
            UserId: h.UserId, Amount: 5000m, Quantity: 1000m));

        var line = (await routine.GetSalarySheetAsync(today.Year, today.Month)).Single(l => l.UserId == h.UserId);
        // 10 − 8 = 2 overtime hours at 100 make 200; the loan's quantity of 1,000 adds no hours.
        Assert.Equal((2m, 200m), (line.OvertimeHours, line.Overtime));
    }

    [Fact]
    public async Task Fleet_ageing_carries_what_is_still_owed_back_to_the_older_months()
    {
        await using var h = await FuelHost.StartAsync();
        var diesel = await h.AddFuelAsync("Diesel", 100m, 90m);
        var fleet = new Customer { Code = "FL-1", Name = "Fleet Co", OpeningBalance = 1000m };
        var truck = new CreditVehicle { Customer = fleet, VehicleCode = 1, PlateNumber = "LES-1" };
        h.Db.AddRange(fleet, truck);
        await h.Db.SaveChangesAsync();
        var shift = await h.OpenShiftAsync();
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // Credit slips dated the first of this month, of last month and of the month before fall
        // into the current, 31–60 and 61–90 day buckets.
        foreach (var (back, amount) in new[] { (0, 200m), (1, 300m), (2, 500m) })
            h.Db.NozzleCreditSales.Add(new NozzleCreditSale { ShiftSessionId = shift, CreditVehicleId = truck.Id,
                ProductId = diesel.Id, Amount = amount, SlipDate = month.AddMonths(-back), EntryUserId = h.UserId });
        await h.Db.SaveChangesAsync();

        var row = Assert.Single(await h.Get<IPumpRoutineService>().GetFleetCollectionsAsync());
        // Each month's slips keep to their own bucket, and nothing reaches over 90 days.
        Assert.Equal((200m, 300m, 500m, 0m), (row.Current, row.Days31To60, row.Days61To90, row.Over90));
    }

    [Fact]
    public async Task Depreciation_posted_month_by_month_stops_at_the_asset_cost()
    {
        await using var h = await FuelHost.StartAsync();
        var routine = h.Get<IPumpRoutineService>();
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // 1,200 over one year at 100 a month; every month from the purchase to last month is posted.
        await routine.SaveRegisterEntryAsync(new SaveStationRegisterDto(null, "Asset", month.AddMonths(-14).AddDays(9), "Compressor",
            Amount: 1200m, Quantity: 1m));
        // Fourteen monthly runs go from the purchase month to last month; only twelve of them can
        // carry 100, so the total stops at the 1,200 cost.
        for (var m = month.AddMonths(-14); m < month; m = m.AddMonths(1))
            await routine.PostDepreciationAsync(m.Year, m.Month);

        Assert.Equal(1200m, await h.Db.JournalEntries.Where(j => j.VoucherNo.StartsWith("DEP-"))
            .SelectMany(j => j.Lines).SumAsync(l => l.DebitAmount));
    }

    [Fact]
    public async Task Controller_readings_with_a_decimal_comma_are_read_as_written()
    {
        var (h, shift, nozzleId, _) = await OpenDayAsync();
        await using var _ = h;
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Under German formatting the comma is the decimal separator, and the culture is put back
        // in finally whatever the import does.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        // The import line is the nozzle id and its meter, separated by a semicolon.
        try { await h.Get<IPumpRoutineService>().ImportControllerReadingsAsync(shift, $"{nozzleId};1030,5"); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }

        // 1030,5 is read as 1,030.5 and stored as the reading's closing meter.
        Assert.Equal(1030.5m, (await h.Db.NozzleShiftReadings.AsNoTracking().SingleAsync(r => r.ShiftSessionId == shift)).ClosingReading);
    }

    [Fact]
    public async Task Salesman_of_a_pump_is_on_the_staff_performance_by_his_litres()
    {
        var (h, shift, _, nextUserId) = await OpenDayAsync();
        await using var _ = h;
        var fuel = h.Get<IFuelStationService>();
        // The second attendant is made the salesman of the only pump before its closing reading is
        // saved.
        await h.Get<IPumpOperationsService>().AssignPumpSalesmanAsync(shift, await h.Db.Pumps.Select(p => p.Id).SingleAsync(), nextUserId);
        await fuel.SaveClosingReadingAsync(Assert.Single(await fuel.GetFuelShiftReadingsAsync(shift)).Id, new SaveClosingReadingDto(1050m, null));

        var staff = await h.Get<IPumpRoutineService>().GetStaffPerformanceAsync(DateTime.Today, DateTime.Today);
        // The pump's 50 L are credited to that salesman on the staff performance report.
        Assert.Equal(50m, Assert.Single(staff, p => p.UserId == nextUserId).Liters);
    }

    [Fact]
    public async Task Edit_of_a_posted_entry_from_a_closed_month_is_refused_whole()
    {
        await using var h = await FuelHost.StartAsync();
        var routine = h.Get<IPumpRoutineService>();
        var lastMonth = DateTime.Today.AddMonths(-1);
        var id = await routine.SaveRegisterEntryAsync(new SaveStationRegisterDto(null, "Repair", lastMonth, "Pump seal",
            Amount: 500m, PostToAccounts: true));
        // Last month is closed after the entry was posted into it.
        await h.Get<IAccountingService>().ClosePeriodAsync(lastMonth.Year, lastMonth.Month, h.UserId, null);

        // The edit would move the entry into this month and change its amount, but its posting
        // sits in the closed month, so the whole edit is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => routine.SaveRegisterEntryAsync(new SaveStationRegisterDto(
            id, "Repair", DateTime.Today, "Pump seal", Amount: 700m, PostToAccounts: true)));
        var entry = await h.Db.StationRegisterEntries.AsNoTracking().SingleAsync(e => e.Id == id);
        // The stored entry keeps its first amount and date, so nothing of the refused edit was
        // saved.
        Assert.Equal((500m, lastMonth), (entry.Amount, entry.EntryDate));
    }

    [Fact]
    public async Task Deleting_a_tank_transfer_keeps_the_stock_rows_of_a_stock_transfer_of_the_same_number()
    {
        await using var h = await FuelHost.StartAsync();
        var petrol = await h.AddFuelAsync("Petrol", 100m, 80m);
        var diesel = await h.AddFuelAsync("Diesel", 90m, 70m);
        var (tankA, _) = await h.AddForecourtAsync(petrol, 1000m);
        var (tankB, _) = await h.AddForecourtAsync(petrol, 2000m);
        var routine = h.Get<IPumpRoutineService>();
        // The id returned for the tank transfer is reused below as the reference of an unrelated
        // stock transfer.
        var id = await routine.TransferBetweenTanksAsync(new TankTransferDto(tankA, tankB, 50m), h.UserId);
        // A stock transfer document of the same number moves diesel out of the warehouse.
        await using (var tx = await h.Db.Database.BeginTransactionAsync())
        {
            // This diesel row shares the tank transfer's id as its reference, but carries the
            // stock-transfer-out reference type.
            await h.Get<IStockService>().RecordMovementAsync(diesel.Id, null, h.WarehouseId, -10m, h.UnitId,
                70m, StockReferenceType.StockTransferOut, id, DateTime.Now);
            await h.Db.SaveChangesAsync();
            await tx.CommitAsync();
        }

        // Deleting the tank transfer must take away only the stock rows that belong to it.
        await routine.DeleteRegisterEntryAsync(id);

        // The diesel row of the stock transfer with the same number is still in the ledger.
        Assert.True(await h.Db.StockLedgerEntries.AnyAsync(e => e.ReferenceId == id && e.ProductId == diesel.Id));
    }
}
