using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>Client surface of the pump / tank / shift operations API — cash movements,
/// shift variance, attendant advances, meter replacement, the dispenser-price catalogue and
/// pump-billed counter sales. All endpoints sit behind the <c>FuelDispensingModule</c>
/// optional-module gate; additionally:
///  <list type="bullet">
///   <item>Manual cash movements and replacing a meter index require
///         <c>fuel.pump.supervise</c>; the rest of this surface is event-driven (posted by the
///         shift close) and reachable under the module gate alone.</item>
///   <item>Creating a counter sale requires <c>invoice.write</c> +
///         <c>fuel.counter_sale.create</c>.</item>
///  </list></summary>
public interface IPumpOperationsApiClient
{
    // ── Cash movements / shift variance / attendant balances ──
    Task<int> RecordCashMovementAsync(CreateShiftCashMovementDto dto, CancellationToken ct = default);
    /// <summary>
    /// Movements are scoped to one shift session id.
    /// </summary>
    Task<List<ShiftCashMovementDto>> GetCashMovementsAsync(int shiftSessionId, CancellationToken ct = default);
    /// <summary>
    /// Manual movement removal; like recording, this needs fuel.pump.supervise.
    /// </summary>
    Task DeleteCashMovementAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Shifts closed with a cash variance not yet posted to accounts.
    /// </summary>
    Task<List<ShiftVarianceToPostDto>> GetUnpostedShiftVariancesAsync(CancellationToken ct = default);
    /// <summary>
    /// Posts one shift's variance; each shift should be posted once, after it leaves the unposted
    /// list.
    /// </summary>
    Task PostShiftVarianceAsync(int shiftSessionId, CancellationToken ct = default);
    /// <summary>
    /// Settles an attendant's advance against the balance shown by the balances call.
    /// </summary>
    Task RecordAttendantSettlementAsync(AttendantSettlementDto dto, CancellationToken ct = default);
    /// <summary>
    /// Running balance per attendant, built from the settlement and advance entries.
    /// </summary>
    Task<List<AttendantBalanceDto>> GetAttendantBalancesAsync(CancellationToken ct = default);
    /// <summary>
    /// Entry-by-entry history behind one attendant's balance.
    /// </summary>
    Task<List<AttendantCashEntryDto>> GetAttendantStatementAsync(int userId, CancellationToken ct = default);

    // ── Meter index capture (Pump Management) ──
    Task ReplaceMeterAsync(ReplaceMeterDto dto, CancellationToken ct = default);
    /// <summary>
    /// Dispenser price per fuel product, used to price pump-billed counter sales.
    /// </summary>
    Task<List<FuelProductPriceDto>> GetFuelProductPricesAsync(CancellationToken ct = default);

    // ── Pump-billed counter sale ──
    Task<CounterSaleResultDto> RecordCounterSaleAsync(CreateCounterSaleDto dto, CancellationToken ct = default);
    /// <summary>
    /// Counter sales billed within one shift session.
    /// </summary>
    Task<List<CounterSaleResultDto>> GetCounterSalesAsync(int shiftSessionId, CancellationToken ct = default);

    // ── Tank dip / variance / short delivery ──
    Task<List<DipVariancePoolDto>> GetDipVariancesAsync(CancellationToken ct = default);
    /// <summary>
    /// Posts the pooled dip variance for one product in one warehouse and returns the posting made.
    /// </summary>
    Task<TankVariancePostingDto> PostDipVarianceAsync(int productId, int warehouseId, string? notes, CancellationToken ct = default);
    /// <summary>
    /// Dip variances already posted, as opposed to the open pool.
    /// </summary>
    Task<List<TankVariancePostingDto>> GetDipVariancePostingsAsync(CancellationToken ct = default);
    /// <summary>
    /// Raises a claim for a tank receipt delivered short; the string returned is the server's
    /// message.
    /// </summary>
    Task<string> ClaimShortDeliveryAsync(int tankReceiptId, int userId, CancellationToken ct = default);

    // ── EOD tank forecast ──
    Task<List<TankForecastDto>> GetTankForecastAsync(CancellationToken ct = default);

    // ── Fleet cards & account management ──
    Task<List<FleetRateDto>> GetFleetRatesAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns the id, so a new rate and an edited one share one call.
    /// </summary>
    Task<int> SaveFleetRateAsync(SaveFleetRateDto dto, CancellationToken ct = default);
    /// <summary>
    /// Removes one fleet rate by id.
    /// </summary>
    Task DeleteFleetRateAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Fleet customers with their accounts, the source of ids for reminders.
    /// </summary>
    Task<List<FleetAccountDto>> GetFleetAccountsAsync(CancellationToken ct = default);
    /// <summary>
    /// Sends reminders only to the listed customer ids; an empty list sends none.
    /// </summary>
    Task<FleetReminderResultDto> SendFleetRemindersAsync(IReadOnlyList<int> customerIds, CancellationToken ct = default);

    // ── EOD summary export ──
    Task<DailySalesReportDto> GetDailySalesReportAsync(DateTime date, CancellationToken ct = default, int? stationWarehouseId = null);
    /// <summary>
    /// Sends unconditionally for the given date.
    /// </summary>
    Task<string> SendDailySummaryToOwnerAsync(DateTime date, CancellationToken ct = default);
    /// <summary>
    /// Sends only when the server judges a summary due; the text says what happened.
    /// </summary>
    Task<string> SendDailySummaryIfDueAsync(CancellationToken ct = default);

    // ── Supervisor base PIN ──
    Task<bool> HasManagerPinAsync(CancellationToken ct = default);
    /// <summary>
    /// Current PIN is null only when no PIN is set yet, as HasManagerPinAsync reports.
    /// </summary>
    Task SetManagerPinAsync(string newPin, string? currentPin, CancellationToken ct = default);
    /// <summary>
    /// The action and user are passed so each supervisor approval can be attributed.
    /// </summary>
    Task<bool> VerifyManagerPinAsync(string pin, string action, int? userId, CancellationToken ct = default);

    // ── Owner's pump-station dashboard ──
    Task<PumpDashboardDto> GetDashboardAsync(int? stationWarehouseId = null, CancellationToken ct = default);

    // ── Per-till pump station (FuelDispensingModule) ──
    Task<List<TerminalStationDto>> GetTerminalStationsAsync(CancellationToken ct = default);
    /// <summary>
    /// Null station unassigns the till from any pump station.
    /// </summary>
    Task SetTerminalStationAsync(int terminalId, int? stationWarehouseId, CancellationToken ct = default);

    // ── Loyalty lookup at the counter ──
    Task<LoyaltyLookupDto> FindLoyaltyCustomerAsync(string? phone, CancellationToken ct = default);
    Task AssignPumpSalesmanAsync(int shiftSessionId, int pumpId, int? userId, CancellationToken ct = default);
    Task AssignSlipSalesmanAsync(int creditSaleId, int? userId, CancellationToken ct = default);
    Task DeleteAttendantEntryAsync(int id, CancellationToken ct = default);
    Task DeleteCounterSaleAsync(int id, int userId, string reason, CancellationToken ct = default);
    Task DeleteOwnUseAsync(int id, CancellationToken ct = default);
    Task DeleteTankVariancePostingAsync(int id, CancellationToken ct = default);
    Task PostSalesmanVarianceAsync(int shiftSessionId, int userId, CancellationToken ct = default);
    Task SaveSalesmanCashAsync(SaveSalesmanCashDto dto, CancellationToken ct = default);
    Task UnpostSalesmanVarianceAsync(int shiftSessionId, int userId, CancellationToken ct = default);
    Task<CounterSaleResultDto> UpdateCounterSaleAsync(UpdateCounterSaleDto dto, CancellationToken ct = default);
    Task<IReadOnlyList<OwnUseDto>> GetOwnUsesAsync(int shiftSessionId, CancellationToken ct = default);
    Task<IReadOnlyList<PumpDayCheckDto>> GetDayChecksAsync(DateTime from, DateTime to, CancellationToken ct = default);
    Task<OwnUseDto> RecordOwnUseAsync(CreateOwnUseDto dto, CancellationToken ct = default);
    Task<SalesmanShiftDto> GetSalesmanShiftAsync(int shiftSessionId, CancellationToken ct = default);
    Task<TankCountResultDto> SaveTankCountAsync(SaveTankCountDto dto, int userId, CancellationToken ct = default);
    Task<TankCountSheetDto> GetTankCountSheetAsync(DateTime countTime, CancellationToken ct = default);
    Task<TankVariancePostingDto> PostManualTankAdjustmentAsync(ManualTankAdjustmentDto dto, int userId, CancellationToken ct = default);
    Task<int> UpdateCashMovementAsync(int id, CreateShiftCashMovementDto dto, CancellationToken ct = default);
    /// <summary>Setup readiness per pump, nozzle and tank, and the station cash drawers.</summary>
    Task<List<PumpSetupCheckDto>> GetSetupChecklistAsync(CancellationToken ct = default);
}
