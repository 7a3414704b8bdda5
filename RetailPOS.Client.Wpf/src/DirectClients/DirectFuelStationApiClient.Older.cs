/*
 * Exposes the fuel-station operations the WPF client calls (tanks, pumps, nozzles, prices, shift
 * readings and settlement, tank receipts and dips, credit vehicles and drivers, reports and nozzle
 * tests) by calling an injected IFuelStationService in the same process rather than over a
 * transport. Every member forwards its arguments unchanged to the service method of the same name,
 * and the class holds no state except that service reference. Collection results are awaited and
 * copied into a List. All other results are the service's own task, returned as is.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectFuelStationApiClient : IFuelStationApiClient
{
    /// <summary>
    /// The only state; assigned once in the constructor and used by every method.
    /// </summary>
    private readonly IFuelStationService _service;
    public DirectFuelStationApiClient(IFuelStationService service) { _service = service; }

    /// <summary>
    /// The service result is awaited and then passed to LINQ ToList, which builds a new List from
    /// it. Every method returning List follows this shape, so the caller gets a list it can change
    /// without touching the service's sequence.
    /// </summary>
    public async Task<List<TankDto>> GetTanksAsync(CancellationToken ct = default) => (await _service.GetTanksAsync(ct)).ToList();
    /// <summary>
    /// Non-list members return the service task directly, without async/await, so no extra state
    /// machine is created. An exception the service throws before returning its task reaches the
    /// caller at the call rather than at the await.
    /// </summary>
    public Task<int> CreateTankAsync(CreateTankDto dto, CancellationToken ct = default) => _service.CreateTankAsync(dto, ct);
    public Task UpdateTankAsync(int id, CreateTankDto dto, CancellationToken ct = default) => _service.UpdateTankAsync(id, dto, ct);
    public Task DeleteTankAsync(int id, CancellationToken ct = default) => _service.DeleteTankAsync(id, ct);

    public async Task<List<PumpDto>> GetPumpsAsync(CancellationToken ct = default) => (await _service.GetPumpsAsync(ct)).ToList();
    public Task<int> CreatePumpAsync(CreatePumpDto dto, CancellationToken ct = default) => _service.CreatePumpAsync(dto, ct);
    public Task UpdatePumpAsync(int id, CreatePumpDto dto, CancellationToken ct = default) => _service.UpdatePumpAsync(id, dto, ct);
    public Task DeletePumpAsync(int id, CancellationToken ct = default) => _service.DeletePumpAsync(id, ct);

    public async Task<List<NozzleDto>> GetNozzlesAsync(CancellationToken ct = default) => (await _service.GetNozzlesAsync(ct)).ToList();
    public Task<int> CreateNozzleAsync(CreateNozzleDto dto, CancellationToken ct = default) => _service.CreateNozzleAsync(dto, ct);
    public Task UpdateNozzleAsync(int id, CreateNozzleDto dto, CancellationToken ct = default) => _service.UpdateNozzleAsync(id, dto, ct);
    public Task DeleteNozzleAsync(int id, CancellationToken ct = default) => _service.DeleteNozzleAsync(id, ct);

    /// <summary>
    /// The string list from the service is copied into a List unchanged; this wrapper neither reads
    /// nor filters it.
    /// </summary>
    public async Task<List<string>> SetFuelPriceAsync(SetFuelPriceDto dto, CancellationToken ct = default) => (await _service.SetFuelPriceAsync(dto, ct)).ToList();
    public async Task<List<FuelPriceDto>> GetFuelPriceHistoryAsync(int productId, CancellationToken ct = default) => (await _service.GetFuelPriceHistoryAsync(productId, ct)).ToList();
    public Task<decimal> GetCurrentFuelPriceAsync(int productId, CancellationToken ct = default) => _service.GetCurrentFuelPriceAsync(productId, ct);

    public async Task<List<string>> StartFuelShiftAsync(int shiftSessionId, CancellationToken ct = default) => (await _service.StartFuelShiftAsync(shiftSessionId, ct)).ToList();
    public async Task<List<NozzleShiftReadingDto>> GetFuelShiftReadingsAsync(int shiftSessionId, CancellationToken ct = default) => (await _service.GetFuelShiftReadingsAsync(shiftSessionId, ct)).ToList();
    public Task SaveClosingReadingAsync(int nozzleShiftReadingId, SaveClosingReadingDto dto, CancellationToken ct = default) => _service.SaveClosingReadingAsync(nozzleShiftReadingId, dto, ct);
    /// <summary>
    /// The meter reading is forwarded as given, with no rounding or range check here, and the
    /// returned reading DTO is the service's own.
    /// </summary>
    public Task<NozzleShiftReadingDto> SplitReadingForPriceChangeAsync(int nozzleShiftReadingId, decimal currentMeterReading, CancellationToken ct = default) => _service.SplitReadingForPriceChangeAsync(nozzleShiftReadingId, currentMeterReading, ct);
    public Task<NozzleShiftReadingDto> GetOpenReadingForNozzleAsync(int nozzleId, CancellationToken ct = default) => _service.GetOpenReadingForNozzleAsync(nozzleId, ct);
    public Task<decimal> GetFleetPriceAsync(int creditVehicleId, int productId, CancellationToken ct = default) => _service.GetFleetPriceAsync(creditVehicleId, productId, ct);

    /// <summary>
    /// The cancellation token comes before the optional nonCashParts, so a caller supplying
    /// non-cash parts must also pass a token or use a named argument. A null nonCashParts is
    /// forwarded as null.
    /// </summary>
    public Task<FuelShiftSettleResultDto> SettleFuelShiftAsync(int shiftSessionId, int salesPersonUserId, string cashPaymentMode, CancellationToken ct = default, IReadOnlyList<PaymentPartDto>? nonCashParts = null)
        => _service.SettleFuelShiftAsync(shiftSessionId, salesPersonUserId, cashPaymentMode, ct, nonCashParts);

    public Task<TankReceiptDto> RecordTankReceiptAsync(CreateTankReceiptDto dto, CancellationToken ct = default) => _service.RecordTankReceiptAsync(dto, ct);
    public async Task<List<TankReceiptDto>> GetTankReceiptsAsync(CancellationToken ct = default) => (await _service.GetTankReceiptsAsync(ct)).ToList();

    /// <summary>
    /// salesPersonUserId and shiftSessionId are both int and are forwarded in the same order, so a
    /// caller that swaps them still compiles.
    /// </summary>
    public Task<QuickTankSaleResultDto> RecordQuickTankSaleAsync(CreateQuickTankSaleDto dto, int salesPersonUserId, int shiftSessionId, CancellationToken ct = default)
        => _service.RecordQuickTankSaleAsync(dto, salesPersonUserId, shiftSessionId, ct);

    // ── Dip readings + chart ────────────────────────────────────────────────
    public Task<TankDipReadingDto> RecordTankDipAsync(CreateTankDipReadingDto dto, CancellationToken ct = default)
        => _service.RecordTankDipAsync(dto, ct);

    public async Task<List<TankDipReadingDto>> GetTankDipHistoryAsync(int tankId, CancellationToken ct = default)
        => (await _service.GetTankDipHistoryAsync(tankId, ct)).ToList();

    public Task<TankDipChartDto> GetDipChartAsync(int tankId, CancellationToken ct = default)
        => _service.GetDipChartAsync(tankId, ct);

    public Task<TankDipChartDto> GenerateDipChartAsync(int tankId, TankCalibrationDto calibration, CancellationToken ct = default)
        => _service.GenerateDipChartAsync(tankId, calibration, ct);

    /// <summary>
    /// The caller's entries list is handed to the service as the same instance, not copied.
    /// </summary>
    public Task SaveDipChartEntriesAsync(int tankId, List<TankDipChartEntryDto> entries, CancellationToken ct = default)
        => _service.SaveDipChartEntriesAsync(tankId, entries, ct);

    /// <summary>
    /// The nullable result is returned exactly as the service gives it; this wrapper adds no
    /// fallback for null.
    /// </summary>
    public Task<decimal?> ConvertDipMmToLitersAsync(int tankId, decimal dipMm, CancellationToken ct = default)
        => _service.ConvertDipMmToLitersAsync(tankId, dipMm, ct);

    public Task<bool> HasUnsettledFuelActivityAsync(CancellationToken ct = default)
        => _service.HasUnsettledFuelActivityAsync(ct);

    // ── Credit vehicles + nozzle credit sales ───────────────────────────────
    public async Task<List<CreditVehicleDto>> GetCreditVehiclesAsync(CancellationToken ct = default) => (await _service.GetCreditVehiclesAsync(ct)).ToList();
    public Task<int> CreateCreditVehicleAsync(CreateCreditVehicleDto dto, CancellationToken ct = default) => _service.CreateCreditVehicleAsync(dto, ct);
    public Task UpdateCreditVehicleAsync(int id, CreateCreditVehicleDto dto, CancellationToken ct = default) => _service.UpdateCreditVehicleAsync(id, dto, ct);
    public Task DeleteCreditVehicleAsync(int id, CancellationToken ct = default) => _service.DeleteCreditVehicleAsync(id, ct);

    public Task<NozzleCreditSaleDto> RecordNozzleCreditSaleAsync(CreateNozzleCreditSaleDto dto, CancellationToken ct = default)
        => _service.RecordNozzleCreditSaleAsync(dto, ct);

    public Task<NozzleCreditSaleShiftSummaryDto> GetNozzleCreditSalesForShiftAsync(int shiftSessionId, CancellationToken ct = default)
        => _service.GetNozzleCreditSalesForShiftAsync(shiftSessionId, ct);

    // ── Drivers ─────────────────────────────────────────────────────────────
    public async Task<List<CreditDriverDto>> GetCreditDriversAsync(CancellationToken ct = default) => (await _service.GetCreditDriversAsync(ct)).ToList();
    public Task<int> CreateCreditDriverAsync(CreateCreditDriverDto dto, CancellationToken ct = default) => _service.CreateCreditDriverAsync(dto, ct);
    public Task UpdateCreditDriverAsync(int id, CreateCreditDriverDto dto, CancellationToken ct = default) => _service.UpdateCreditDriverAsync(id, dto, ct);
    public Task DeleteCreditDriverAsync(int id, CancellationToken ct = default) => _service.DeleteCreditDriverAsync(id, ct);

    /// <summary>
    /// Both dates go to the service unchanged; no ordering check or time-zone conversion is done
    /// here.
    /// </summary>
    public async Task<List<FuelSalesReportLineDto>> GetFuelSalesReportAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => (await _service.GetFuelSalesReportAsync(fromDate, toDate, ct)).ToList();

    public async Task<List<FuelGainLossReportLineDto>> GetFuelGainLossReportAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => (await _service.GetFuelGainLossReportAsync(fromDate, toDate, ct)).ToList();

    // ── Nozzle precision tests ──────────────────────────────────────────────
    public Task<NozzleTestResultDto> RecordNozzleTestAsync(RecordNozzleTestDto dto, CancellationToken ct = default) => _service.RecordNozzleTestAsync(dto, ct);
    /// <summary>
    /// A null nozzleId is forwarded as null, so its meaning is left entirely to the service.
    /// </summary>
    public async Task<List<NozzleTestResultDto>> GetNozzleTestHistoryAsync(int? nozzleId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => (await _service.GetNozzleTestHistoryAsync(nozzleId, fromDate, toDate, ct)).ToList();
}
