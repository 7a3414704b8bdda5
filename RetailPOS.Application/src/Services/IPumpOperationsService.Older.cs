using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Pump operations and monitoring: drawer cash management, shift variance posting, attendant
/// settlement, meter replacement, counter sales, dip variances, fleet management, reports,
/// manager PIN and the station dashboard.
/// </summary>
public interface IPumpOperationsService
{
    /// <summary>Records a cash movement against the drawer. Returns the new voucher's number.</summary>
    Task<int> RecordCashMovementAsync(CreateShiftCashMovementDto dto, CancellationToken ct = default);

    /// <summary>Cash movements recorded for a shift.</summary>
    Task<IReadOnlyList<ShiftCashMovementDto>> GetCashMovementsAsync(int shiftSessionId, CancellationToken ct = default);

    /// <summary>
    /// Deletes a cash movement voucher (the "Delete Voucher" button).
    /// </summary>
    Task DeleteCashMovementAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Shift variances not yet posted to the discrepancy account.
    /// </summary>
    Task<IReadOnlyList<ShiftVarianceToPostDto>> GetUnpostedShiftVariancesAsync(CancellationToken ct = default);

    /// <summary>
    /// Posts one shift's variance discrepancy journal entry.
    /// </summary>
    Task PostShiftVarianceAsync(int shiftSessionId, CancellationToken ct = default);

    /// <summary>
    /// Records a cash settlement of an attendant's fuel-shift takings.
    /// </summary>
    Task RecordAttendantSettlementAsync(AttendantSettlementDto dto, CancellationToken ct = default);

    /// <summary>
    /// Outstanding balance per attendant.
    /// </summary>
    Task<IReadOnlyList<AttendantBalanceDto>> GetAttendantBalancesAsync(CancellationToken ct = default);

    /// <summary>
    /// One attendant's running cash statement.
    /// </summary>
    Task<IReadOnlyList<AttendantCashEntryDto>> GetAttendantStatementAsync(int userId, CancellationToken ct = default);

    /// <summary>
    /// Replaces a pump meter.
    /// </summary>
    Task ReplaceMeterAsync(ReplaceMeterDto dto, CancellationToken ct = default);

    /// <summary>Fuel products, each with its current price, for the counter-sale screen's dropdown.</summary>
    Task<IReadOnlyList<FuelProductPriceDto>> GetFuelProductPricesAsync(CancellationToken ct = default);

    /// <summary>
    /// Records a counter sale.
    /// </summary>
    Task<CounterSaleResultDto> RecordCounterSaleAsync(CreateCounterSaleDto dto, CancellationToken ct = default);

    /// <summary>Counter sales recorded for a fuel shift.</summary>
    Task<IReadOnlyList<CounterSaleResultDto>> GetCounterSalesAsync(int shiftSessionId, CancellationToken ct = default);

    /// <summary>
    /// All not-yet-posted dip variances.
    /// </summary>
    Task<IReadOnlyList<DipVariancePoolDto>> GetDipVariancesAsync(CancellationToken ct = default);

    /// <summary>
    /// Posts the dip variance of a product in a warehouse and returns the posting.
    /// </summary>
    Task<TankVariancePostingDto> PostDipVarianceAsync(int productId, int warehouseId, string notes, CancellationToken ct = default);

    /// <summary>All posted dip variances.</summary>
    Task<IReadOnlyList<TankVariancePostingDto>> GetDipVariancePostingsAsync(CancellationToken ct = default);

    /// <summary>
    /// Claims a short tank receipt's adjustment. Returns the posted
    /// voucher number.
    /// </summary>
    Task<string> ClaimShortDeliveryAsync(int tankReceiptId, int userId, CancellationToken ct = default);

    /// <summary>
    /// Advisory forecast of when each tank will run dry at current average daily sales.
    /// </summary>
    Task<IReadOnlyList<TankForecastDto>> GetTankForecastAsync(CancellationToken ct = default);

    // ─── Fleet management ───
    Task<IReadOnlyList<FleetRateDto>> GetFleetRatesAsync(CancellationToken ct = default);
    /// <summary>
    /// A single save method covers both create and update of a fleet rate, and it returns the
    /// rate's id.
    /// </summary>
    Task<int> SaveFleetRateAsync(SaveFleetRateDto dto, CancellationToken ct = default);
    /// <summary>
    /// Deletes a fleet rate by id.
    /// </summary>
    Task DeleteFleetRateAsync(int id, CancellationToken ct = default);

    /// <summary>Fuel credit customers with their outstanding balances, for the Fleet Management screen's grid.</summary>
    Task<IReadOnlyList<FleetAccountDto>> GetFleetAccountsAsync(CancellationToken ct = default);

    /// <summary>
    /// Bulk payment reminders to the given customers.
    /// </summary>
    Task<FleetReminderResultDto> SendFleetRemindersAsync(IReadOnlyList<int> customerIds, CancellationToken ct = default);

    // ─── Reports/analytics ───
    /// <summary>Fuel sales for one date, optionally for one station warehouse.</summary>
    Task<DailySalesReportDto> GetDailySalesReportAsync(DateTime date, CancellationToken ct = default, int? stationWarehouseId = null);

    /// <summary>
    /// Sends the daily summary to the owner on demand. Returns a human-readable status.
    /// </summary>
    Task<string> SendDailySummaryToOwnerAsync(DateTime date, CancellationToken ct = default);

    /// <summary>
    /// Sends the daily summary when it is due. Returns a status string.
    /// </summary>
    Task<string> SendDailySummaryIfDueAsync(CancellationToken ct = default);

    // ─── Manager PIN ───
    Task<bool> HasManagerPinAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes the current PIN alongside the new one. Pair it with HasManagerPinAsync to tell
    /// first-time setup apart from a change.
    /// </summary>
    Task SetManagerPinAsync(string newPin, string currentPin, CancellationToken ct = default);

    /// <summary>
    /// Verifies the configured manager PIN for an action; <paramref name="userId"/> identifies
    /// who submitted it, when known.
    /// </summary>
    Task<bool> VerifyManagerPinAsync(string pin, string action, int? userId, CancellationToken ct = default);

    // ─── Station dashboard ───
    Task<PumpDashboardDto> GetDashboardAsync(int? stationWarehouseId = null, CancellationToken ct = default);

    /// <summary>
    /// Terminals with their fuel-module station warehouse assignment, for the station switcher.
    /// </summary>
    Task<IReadOnlyList<TerminalStationDto>> GetTerminalStationsAsync(CancellationToken ct = default);

    /// <summary>
    /// Sets or clears one terminal's fuel-module station warehouse, the counterpart to
    /// <see cref="GetTerminalStationsAsync"/>.
    /// </summary>
    Task SetTerminalStationAsync(int terminalId, int? stationWarehouseId, CancellationToken ct = default);

    /// <summary>
    /// Customer loyalty lookup by phone.
    /// </summary>
    Task<LoyaltyLookupDto> FindLoyaltyCustomerAsync(string phone, CancellationToken ct = default);
}
