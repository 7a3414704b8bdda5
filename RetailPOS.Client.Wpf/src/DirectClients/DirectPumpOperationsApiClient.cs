/*
 * Gives the pump plugin views access to the in-process pump operations service. It covers shift
 * cash movements and variances, attendant settlements, counter sales, salesman assignments, own
 * use, tank dips and counts, fleet rates and accounts, daily reports and summaries, the manager
 * PIN, the dashboard, terminal station links, loyalty lookup and day checks. Each method forwards
 * its arguments and cancellation token to the service method of the same name. Methods that return
 * List await the service and copy the result into a new List; all others hand back the service's
 * task itself. The adapter holds no state beyond the service reference.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>Desktop direct-mode adapter for the PUMP PLUGIN.
/// Forwards every call to the local <see cref="IPumpOperationsService"/>.
/// Views always call the IPumpOperationsApiClient abstraction.</summary>
public class DirectPumpOperationsApiClient : IPumpOperationsApiClient
{
    /// <summary>
    /// Assigned once in the constructor and used by every method; all calls share this one service
    /// instance.
    /// </summary>
    private readonly IPumpOperationsService _service;

    public DirectPumpOperationsApiClient(IPumpOperationsService service)
    {
        _service = service;
    }

    public Task<int> RecordCashMovementAsync(CreateShiftCashMovementDto dto, CancellationToken ct = default)
        => _service.RecordCashMovementAsync(dto, ct);

    /// <summary>
    /// Awaits the service and copies the shift's cash movements into a new List to satisfy the List
    /// return type.
    /// </summary>
    public async Task<List<ShiftCashMovementDto>> GetCashMovementsAsync(int shiftSessionId, CancellationToken ct = default)
        => (await _service.GetCashMovementsAsync(shiftSessionId, ct)).ToList();

    public Task DeleteCashMovementAsync(int id, CancellationToken ct = default)
        => _service.DeleteCashMovementAsync(id, ct);

    public Task<int> UpdateCashMovementAsync(int id, CreateShiftCashMovementDto dto, CancellationToken ct = default)
        => _service.UpdateCashMovementAsync(id, dto, ct);

    public async Task<List<ShiftVarianceToPostDto>> GetUnpostedShiftVariancesAsync(CancellationToken ct = default)
        => (await _service.GetUnpostedShiftVariancesAsync(ct)).ToList();

    /// <summary>
    /// Posts by shift session id alone; the adapter does not check first that the shift appears in
    /// GetUnpostedShiftVariancesAsync.
    /// </summary>
    public Task PostShiftVarianceAsync(int shiftSessionId, CancellationToken ct = default)
        => _service.PostShiftVarianceAsync(shiftSessionId, ct);

    public Task RecordAttendantSettlementAsync(AttendantSettlementDto dto, CancellationToken ct = default)
        => _service.RecordAttendantSettlementAsync(dto, ct);

    public async Task<List<AttendantBalanceDto>> GetAttendantBalancesAsync(CancellationToken ct = default)
        => (await _service.GetAttendantBalancesAsync(ct)).ToList();

    public async Task<List<AttendantCashEntryDto>> GetAttendantStatementAsync(int userId, CancellationToken ct = default)
        => (await _service.GetAttendantStatementAsync(userId, ct)).ToList();

    public Task ReplaceMeterAsync(ReplaceMeterDto dto, CancellationToken ct = default)
        => _service.ReplaceMeterAsync(dto, ct);

    public async Task<List<FuelProductPriceDto>> GetFuelProductPricesAsync(CancellationToken ct = default)
        => (await _service.GetFuelProductPricesAsync(ct)).ToList();

    public Task<CounterSaleResultDto> RecordCounterSaleAsync(CreateCounterSaleDto dto, CancellationToken ct = default)
        => _service.RecordCounterSaleAsync(dto, ct);

    public async Task<List<CounterSaleResultDto>> GetCounterSalesAsync(int shiftSessionId, CancellationToken ct = default)
        => (await _service.GetCounterSalesAsync(shiftSessionId, ct)).ToList();

    /// <summary>
    /// The acting user id and a reason string are forwarded with the id; the adapter does not
    /// require or check a non-empty reason.
    /// </summary>
    public Task DeleteCounterSaleAsync(int id, int userId, string reason, CancellationToken ct = default)
        => _service.DeleteCounterSaleAsync(id, userId, reason, ct);

    public Task<CounterSaleResultDto> UpdateCounterSaleAsync(UpdateCounterSaleDto dto, CancellationToken ct = default)
        => _service.UpdateCounterSaleAsync(dto, ct);

    public Task<SalesmanShiftDto> GetSalesmanShiftAsync(int shiftSessionId, CancellationToken ct = default)
        => _service.GetSalesmanShiftAsync(shiftSessionId, ct);

    /// <summary>
    /// A null userId is forwarded as is, together with the shift and pump ids; the meaning of null
    /// for the assignment is left to the service.
    /// </summary>
    public Task AssignPumpSalesmanAsync(int shiftSessionId, int pumpId, int? userId, CancellationToken ct = default)
        => _service.AssignPumpSalesmanAsync(shiftSessionId, pumpId, userId, ct);

    /// <summary>
    /// Passes a nullable userId through like AssignPumpSalesmanAsync, but keyed by credit sale id
    /// instead of shift and pump.
    /// </summary>
    public Task AssignSlipSalesmanAsync(int creditSaleId, int? userId, CancellationToken ct = default)
        => _service.AssignSlipSalesmanAsync(creditSaleId, userId, ct);

    public Task SaveSalesmanCashAsync(SaveSalesmanCashDto dto, CancellationToken ct = default)
        => _service.SaveSalesmanCashAsync(dto, ct);

    /// <summary>
    /// Post and unpost take the same shift session and user pair, so an unpost is addressed by the
    /// same arguments as the post it reverses.
    /// </summary>
    public Task PostSalesmanVarianceAsync(int shiftSessionId, int userId, CancellationToken ct = default)
        => _service.PostSalesmanVarianceAsync(shiftSessionId, userId, ct);

    public Task UnpostSalesmanVarianceAsync(int shiftSessionId, int userId, CancellationToken ct = default)
        => _service.UnpostSalesmanVarianceAsync(shiftSessionId, userId, ct);

    public Task DeleteAttendantEntryAsync(int id, CancellationToken ct = default)
        => _service.DeleteAttendantEntryAsync(id, ct);

    public Task<OwnUseDto> RecordOwnUseAsync(CreateOwnUseDto dto, CancellationToken ct = default)
        => _service.RecordOwnUseAsync(dto, ct);

    public Task<IReadOnlyList<OwnUseDto>> GetOwnUsesAsync(int shiftSessionId, CancellationToken ct = default)
        => _service.GetOwnUsesAsync(shiftSessionId, ct);

    public Task DeleteOwnUseAsync(int id, CancellationToken ct = default)
        => _service.DeleteOwnUseAsync(id, ct);

    public Task DeleteTankVariancePostingAsync(int id, CancellationToken ct = default)
        => _service.DeleteTankVariancePostingAsync(id, ct);

    public async Task<List<DipVariancePoolDto>> GetDipVariancesAsync(CancellationToken ct = default)
        => (await _service.GetDipVariancesAsync(ct)).ToList();

    /// <summary>
    /// productId and warehouseId are forwarded with optional notes, which may be null and go
    /// through unchanged.
    /// </summary>
    public Task<TankVariancePostingDto> PostDipVarianceAsync(int productId, int warehouseId, string? notes, CancellationToken ct = default)
        => _service.PostDipVarianceAsync(productId, warehouseId, notes, ct);

    public async Task<List<PumpSetupCheckDto>> GetSetupChecklistAsync(CancellationToken ct = default)
        => (await _service.GetSetupChecklistAsync(ct)).ToList();

    /// <summary>
    /// countTime is forwarded exactly as given; the adapter applies no time zone or rounding
    /// change.
    /// </summary>
    public Task<TankCountSheetDto> GetTankCountSheetAsync(DateTime countTime, CancellationToken ct = default)
        => _service.GetTankCountSheetAsync(countTime, ct);

    /// <summary>
    /// As in PostManualTankAdjustmentAsync, the acting user id travels as a separate argument
    /// beside the DTO.
    /// </summary>
    public Task<TankCountResultDto> SaveTankCountAsync(SaveTankCountDto dto, int userId, CancellationToken ct = default)
        => _service.SaveTankCountAsync(dto, userId, ct);

    public Task<TankVariancePostingDto> PostManualTankAdjustmentAsync(ManualTankAdjustmentDto dto, int userId, CancellationToken ct = default)
        => _service.PostManualTankAdjustmentAsync(dto, userId, ct);

    public async Task<List<TankVariancePostingDto>> GetDipVariancePostingsAsync(CancellationToken ct = default)
        => (await _service.GetDipVariancePostingsAsync(ct)).ToList();

    public Task<string> ClaimShortDeliveryAsync(int tankReceiptId, int userId, CancellationToken ct = default)
        => _service.ClaimShortDeliveryAsync(tankReceiptId, userId, ct);

    public async Task<List<TankForecastDto>> GetTankForecastAsync(CancellationToken ct = default)
        => (await _service.GetTankForecastAsync(ct)).ToList();

    public async Task<List<FleetRateDto>> GetFleetRatesAsync(CancellationToken ct = default)
        => (await _service.GetFleetRatesAsync(ct)).ToList();

    public Task<int> SaveFleetRateAsync(SaveFleetRateDto dto, CancellationToken ct = default)
        => _service.SaveFleetRateAsync(dto, ct);

    public Task DeleteFleetRateAsync(int id, CancellationToken ct = default)
        => _service.DeleteFleetRateAsync(id, ct);

    public async Task<List<FleetAccountDto>> GetFleetAccountsAsync(CancellationToken ct = default)
        => (await _service.GetFleetAccountsAsync(ct)).ToList();

    /// <summary>
    /// The customer id list reference is forwarded as is; an empty list goes to the service like
    /// any other.
    /// </summary>
    public Task<FleetReminderResultDto> SendFleetRemindersAsync(IReadOnlyList<int> customerIds, CancellationToken ct = default)
        => _service.SendFleetRemindersAsync(customerIds, ct);

    /// <summary>
    /// The optional station id comes after the cancellation token, and the forwarded call keeps
    /// that order. A caller who sets only the station must name the argument or pass a token first.
    /// </summary>
    public Task<DailySalesReportDto> GetDailySalesReportAsync(DateTime date, CancellationToken ct = default, int? stationWarehouseId = null)
        => _service.GetDailySalesReportAsync(date, ct, stationWarehouseId);

    public Task<string> SendDailySummaryToOwnerAsync(DateTime date, CancellationToken ct = default)
        => _service.SendDailySummaryToOwnerAsync(date, ct);

    /// <summary>
    /// Takes no date, unlike SendDailySummaryToOwnerAsync; the string result comes straight from
    /// the service.
    /// </summary>
    public Task<string> SendDailySummaryIfDueAsync(CancellationToken ct = default)
        => _service.SendDailySummaryIfDueAsync(ct);

    public Task<bool> HasManagerPinAsync(CancellationToken ct = default)
        => _service.HasManagerPinAsync(ct);

    /// <summary>
    /// currentPin may be null and is forwarded unchanged with the new PIN; the adapter never
    /// compares or stores either value.
    /// </summary>
    public Task SetManagerPinAsync(string newPin, string? currentPin, CancellationToken ct = default)
        => _service.SetManagerPinAsync(newPin, currentPin, ct);

    /// <summary>
    /// Returns the service's bool result directly; the action text and the nullable userId are
    /// passed along with the PIN.
    /// </summary>
    public Task<bool> VerifyManagerPinAsync(string pin, string action, int? userId, CancellationToken ct = default)
        => _service.VerifyManagerPinAsync(pin, action, userId, ct);

    /// <summary>
    /// Here the station id comes before the token, the reverse of GetDailySalesReportAsync; null is
    /// forwarded as is.
    /// </summary>
    public Task<PumpDashboardDto> GetDashboardAsync(int? stationWarehouseId = null, CancellationToken ct = default)
        => _service.GetDashboardAsync(stationWarehouseId, ct);

    public async Task<List<TerminalStationDto>> GetTerminalStationsAsync(CancellationToken ct = default)
        => (await _service.GetTerminalStationsAsync(ct)).ToList();

    /// <summary>
    /// A null stationWarehouseId is forwarded unchanged for the given terminal.
    /// </summary>
    public Task SetTerminalStationAsync(int terminalId, int? stationWarehouseId, CancellationToken ct = default)
        => _service.SetTerminalStationAsync(terminalId, stationWarehouseId, ct);

    /// <summary>
    /// The phone string goes to the service as entered; this method does not normalize it.
    /// </summary>
    public Task<LoyaltyLookupDto> FindLoyaltyCustomerAsync(string phone, CancellationToken ct = default)
        => _service.FindLoyaltyCustomerAsync(phone, ct);

    /// <summary>
    /// Returns the service's IReadOnlyList without copying it, unlike the methods here that return
    /// List.
    /// </summary>
    public Task<IReadOnlyList<PumpDayCheckDto>> GetDayChecksAsync(DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetDayChecksAsync(from, to, ct);
}
