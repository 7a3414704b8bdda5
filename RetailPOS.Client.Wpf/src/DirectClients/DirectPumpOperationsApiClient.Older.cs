/*
 * Covers fuel-station operations by forwarding each call to the injected pump operations service.
 * These include shift cash movements and variances, attendant settlements and statements, meter
 * replacement, counter sales, tank dip variances and forecasts, fleet rates and reminders, daily
 * reports and owner summaries, the manager PIN, terminal-to-station assignment and loyalty lookup.
 * Calls that return a single value or nothing hand back the service task as is. Calls that return
 * collections await it and copy the result into a new List. The only state is the service
 * reference, so every call, including repeated reads, goes to the service.
 */
using System.Collections.Generic;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>Forwards pump operations to the in-process PumpOperationsService (thin client mode).</summary>
public class DirectPumpOperationsApiClient : IPumpOperationsApiClient
{
    private readonly IPumpOperationsService _service;
    public DirectPumpOperationsApiClient(IPumpOperationsService service) => _service = service;

    public Task<int> RecordCashMovementAsync(CreateShiftCashMovementDto dto, CancellationToken ct = default)
        => _service.RecordCashMovementAsync(dto, ct);

    /// <summary>
    /// Each list method here awaits only so it can call ToList; an empty sequence from the service
    /// becomes an empty List.
    /// </summary>
    public async Task<List<ShiftCashMovementDto>> GetCashMovementsAsync(int shiftSessionId, CancellationToken ct = default)
        => (await _service.GetCashMovementsAsync(shiftSessionId, ct)).ToList();

    public Task DeleteCashMovementAsync(int id, CancellationToken ct = default)
        => _service.DeleteCashMovementAsync(id, ct);

    public async Task<List<ShiftVarianceToPostDto>> GetUnpostedShiftVariancesAsync(CancellationToken ct = default)
        => (await _service.GetUnpostedShiftVariancesAsync(ct)).ToList();

    /// <summary>
    /// Posting is keyed by the shift session id alone. The pending variances come from
    /// GetUnpostedShiftVariancesAsync, and whether posting the same shift twice is accepted is
    /// decided by the service.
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

    public async Task<List<DipVariancePoolDto>> GetDipVariancesAsync(CancellationToken ct = default)
        => (await _service.GetDipVariancesAsync(ct)).ToList();

    /// <summary>
    /// Notes may be null and are forwarded unchanged; the returned posting record is produced by
    /// the service, not built here.
    /// </summary>
    public Task<TankVariancePostingDto> PostDipVarianceAsync(int productId, int warehouseId, string? notes, CancellationToken ct = default)
        => _service.PostDipVarianceAsync(productId, warehouseId, notes, ct);

    public async Task<List<TankVariancePostingDto>> GetDipVariancePostingsAsync(CancellationToken ct = default)
        => (await _service.GetDipVariancePostingsAsync(ct)).ToList();

    /// <summary>
    /// The user id comes from the caller rather than the session, unlike the purchase invoice
    /// client's stamping, and the returned string is passed back unchanged.
    /// </summary>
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

    public Task<FleetReminderResultDto> SendFleetRemindersAsync(IReadOnlyList<int> customerIds, CancellationToken ct = default)
        => _service.SendFleetRemindersAsync(customerIds, ct);

    /// <summary>
    /// The token sits before the optional station id in this signature, and the call keeps that
    /// order, so the caller's stationWarehouseId lands in the service's matching parameter; a null
    /// station id stays null.
    /// </summary>
    public Task<DailySalesReportDto> GetDailySalesReportAsync(DateTime date, CancellationToken ct = default, int? stationWarehouseId = null)
        => _service.GetDailySalesReportAsync(date, ct, stationWarehouseId);

    public Task<string> SendDailySummaryToOwnerAsync(DateTime date, CancellationToken ct = default)
        => _service.SendDailySummaryToOwnerAsync(date, ct);

    /// <summary>
    /// Unlike SendDailySummaryToOwnerAsync, no date is supplied, so deciding whether a summary is
    /// due rests entirely with the service.
    /// </summary>
    public Task<string> SendDailySummaryIfDueAsync(CancellationToken ct = default)
        => _service.SendDailySummaryIfDueAsync(ct);

    public Task<bool> HasManagerPinAsync(CancellationToken ct = default)
        => _service.HasManagerPinAsync(ct);

    /// <summary>
    /// The current PIN may be null and is forwarded as given; neither PIN is checked or changed
    /// here.
    /// </summary>
    public Task SetManagerPinAsync(string newPin, string? currentPin, CancellationToken ct = default)
        => _service.SetManagerPinAsync(newPin, currentPin, ct);

    /// <summary>
    /// Returns the service's boolean verdict directly; action and userId are optional context,
    /// forwarded as null when absent.
    /// </summary>
    public Task<bool> VerifyManagerPinAsync(string pin, string? action, int? userId, CancellationToken ct = default)
        => _service.VerifyManagerPinAsync(pin, action, userId, ct);

    /// <summary>
    /// Here the station id comes first and the token last, the reverse of GetDailySalesReportAsync.
    /// </summary>
    public Task<PumpDashboardDto> GetDashboardAsync(int? stationWarehouseId = null, CancellationToken ct = default)
        => _service.GetDashboardAsync(stationWarehouseId, ct);

    public async Task<List<TerminalStationDto>> GetTerminalStationsAsync(CancellationToken ct = default)
        => (await _service.GetTerminalStationsAsync(ct)).ToList();

    /// <summary>
    /// A null stationWarehouseId is forwarded as null, and its effect on the terminal is decided by
    /// the service.
    /// </summary>
    public Task SetTerminalStationAsync(int terminalId, int? stationWarehouseId, CancellationToken ct = default)
        => _service.SetTerminalStationAsync(terminalId, stationWarehouseId, ct);

    public Task<LoyaltyLookupDto> FindLoyaltyCustomerAsync(string phone, CancellationToken ct = default)
        => _service.FindLoyaltyCustomerAsync(phone, ct);
}
