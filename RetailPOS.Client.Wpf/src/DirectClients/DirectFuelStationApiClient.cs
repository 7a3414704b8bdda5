// ═══════════════════════════════════════════════════════════════
// DirectFuelStationApiClient.cs
// Embedded-mode twin of ServerFuelStationApiClient — local
// IFuelStationService instead of HTTP API.
// Call Tanks/Pumps/Nozzles/FuelPrice/FuelShifts/CreditVehicles
// groups exactly like ServerFuelStationApiClient.
// ═══════════════════════════════════════════════════════════════
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// Implements <see cref="IFuelStationApiClient"/> by routing calls directly to
/// a local <see cref="IFuelStationService"/> instead of over HTTP.
/// </summary>
public class DirectFuelStationApiClient : IFuelStationApiClient
{
    /// <summary>
    /// The one dependency of this class and its only state: every method below forwards to this
    /// service, so the class adds no caching, retry or validation of its own.
    /// </summary>
    private readonly IFuelStationService _service;

    /// <summary>
    /// Stores the service as given, with no check here, so it must be supplied before any method is
    /// called.
    /// </summary>
    public DirectFuelStationApiClient(IFuelStationService service) => _service = service;

    /// <summary>
    /// The spread in the collection expression copies each element the awaited service result
    /// yields into a new List&lt;TankDto&gt;, matching the List return type of the interface. An
    /// empty result becomes an empty list, and a faulted or cancelled service task throws at the
    /// await, before any copying starts.
    /// </summary>
    public async Task<List<TankDto>> GetTanksAsync(CancellationToken ct = default)
        => [.. await _service.GetTanksAsync(ct)];

    /// <summary>
    /// The service's own task is returned without awaiting it, so the new tank's id, any exception
    /// and any cancellation reach the caller unchanged. An exception thrown synchronously by the
    /// service method also surfaces synchronously here, not inside a task.
    /// </summary>
    public Task<int> CreateTankAsync(CreateTankDto dto, CancellationToken ct = default)
        => _service.CreateTankAsync(dto, ct);

    /// <summary>
    /// Pass-through: the id picks the tank, and the same create DTO type carries the replacement
    /// values.
    /// </summary>
    public Task UpdateTankAsync(int id, CreateTankDto dto, CancellationToken ct = default)
        => _service.UpdateTankAsync(id, dto, ct);

    public Task DeleteTankAsync(int id, CancellationToken ct = default)
        => _service.DeleteTankAsync(id, ct);

    /// <summary>
    /// Same copy-into-a-new-list pattern as GetTanksAsync, here for pumps.
    /// </summary>
    public async Task<List<PumpDto>> GetPumpsAsync(CancellationToken ct = default)
        => [.. await _service.GetPumpsAsync(ct)];

    public Task<int> CreatePumpAsync(CreatePumpDto dto, CancellationToken ct = default)
        => _service.CreatePumpAsync(dto, ct);

    public Task UpdatePumpAsync(int id, CreatePumpDto dto, CancellationToken ct = default)
        => _service.UpdatePumpAsync(id, dto, ct);

    public Task DeletePumpAsync(int id, CancellationToken ct = default)
        => _service.DeletePumpAsync(id, ct);

    /// <summary>
    /// Same copy-into-a-new-list pattern, here for nozzles.
    /// </summary>
    public async Task<List<NozzleDto>> GetNozzlesAsync(CancellationToken ct = default)
        => [.. await _service.GetNozzlesAsync(ct)];

    public Task<int> CreateNozzleAsync(CreateNozzleDto dto, CancellationToken ct = default)
        => _service.CreateNozzleAsync(dto, ct);

    public Task UpdateNozzleAsync(int id, CreateNozzleDto dto, CancellationToken ct = default)
        => _service.UpdateNozzleAsync(id, dto, ct);

    public Task DeleteNozzleAsync(int id, CancellationToken ct = default)
        => _service.DeleteNozzleAsync(id, ct);

    /// <summary>
    /// The service returns a sequence of strings, and it is copied into a new list here; this
    /// client gives those strings no meaning.
    /// </summary>
    public async Task<List<string>> SetFuelPriceAsync(SetFuelPriceDto dto, CancellationToken ct = default)
        => [.. await _service.SetFuelPriceAsync(dto, ct)];

    /// <summary>
    /// The product id is forwarded untouched, and the price history for it is copied into a new
    /// list.
    /// </summary>
    public async Task<List<FuelPriceDto>> GetFuelPriceHistoryAsync(int productId, CancellationToken ct = default)
        => [.. await _service.GetFuelPriceHistoryAsync(productId, ct)];

    /// <summary>
    /// The decimal comes straight from the service task, with no rounding or caching in this
    /// client.
    /// </summary>
    public Task<decimal> GetCurrentFuelPriceAsync(int productId, CancellationToken ct = default)
        => _service.GetCurrentFuelPriceAsync(productId, ct);

    /// <summary>
    /// The shift session id is forwarded as is, and the service's string results are copied into a
    /// new list.
    /// </summary>
    public async Task<List<string>> StartFuelShiftAsync(int shiftSessionId, CancellationToken ct = default)
        => [.. await _service.StartFuelShiftAsync(shiftSessionId, ct)];

    public async Task<List<NozzleShiftReadingDto>> GetFuelShiftReadingsAsync(int shiftSessionId, CancellationToken ct = default)
        => [.. await _service.GetFuelShiftReadingsAsync(shiftSessionId, ct)];

    /// <summary>
    /// Keyed by the nozzle shift reading's id, not the nozzle id. The DTO is passed by reference to
    /// the service.
    /// </summary>
    public Task SaveClosingReadingAsync(int nozzleShiftReadingId, SaveClosingReadingDto dto, CancellationToken ct = default)
        => _service.SaveClosingReadingAsync(nozzleShiftReadingId, dto, ct);

    /// <summary>
    /// The userId and reason are forwarded as given. This differs from DirectInvoiceAmendApiClient,
    /// which substitutes the signed-in session user.
    /// </summary>
    public Task CorrectOpeningReadingAsync(int nozzleShiftReadingId, decimal newOpeningReading, int userId, string reason, CancellationToken ct = default)
        => _service.CorrectOpeningReadingAsync(nozzleShiftReadingId, newOpeningReading, userId, reason, ct);

    /// <summary>
    /// Pass-through that returns whatever reading DTO the service produces from the split at the
    /// given meter value.
    /// </summary>
    public Task<NozzleShiftReadingDto> SplitReadingForPriceChangeAsync(int nozzleShiftReadingId, decimal currentMeterReading, CancellationToken ct = default)
        => _service.SplitReadingForPriceChangeAsync(nozzleShiftReadingId, currentMeterReading, ct);

    /// <summary>
    /// The result is nullable, and a null from the service passes straight to the caller, so
    /// callers must handle the no-open-reading case.
    /// </summary>
    public Task<NozzleShiftReadingDto?> GetOpenReadingForNozzleAsync(int nozzleId, CancellationToken ct = default)
        => _service.GetOpenReadingForNozzleAsync(nozzleId, ct);

    /// <summary>
    /// Forwards the vehicle and product ids in that order; the fleet price is computed entirely by
    /// the service.
    /// </summary>
    public Task<decimal> GetFleetPriceAsync(int creditVehicleId, int productId, CancellationToken ct = default)
        => _service.GetFleetPriceAsync(creditVehicleId, productId, ct);

    // ── Operational Slot & Fuel Day Columns ──────

    public Task<OperationalSlotDto> GetNextOperationalSlotAsync(CancellationToken ct = default)
        => _service.GetNextOperationalSlotAsync(ct);

    /// <summary>
    /// Nullable result, passed through unchanged.
    /// </summary>
    public Task<ShiftOperationalDto?> GetShiftOperationalAsync(int shiftSessionId, CancellationToken ct = default)
        => _service.GetShiftOperationalAsync(shiftSessionId, ct);

    /// <summary>
    /// All four shift values are forwarded in the same order. This client does not check shiftNo
    /// against shiftsPerDay.
    /// </summary>
    public Task<ShiftOperationalDto> SetShiftOperationalDateAsync(
        int shiftSessionId, DateTime operationalDate, int shiftNo, int shiftsPerDay,
        CancellationToken ct = default)
        => _service.SetShiftOperationalDateAsync(shiftSessionId, operationalDate, shiftNo, shiftsPerDay, ct);

    /// <summary>
    /// The token comes before the optional nonCashParts here, and both are forwarded in that same
    /// order.
    /// </summary>
    public Task<FuelShiftSettleResultDto> SettleFuelShiftAsync(int shiftSessionId, int salesPersonUserId, string cashPaymentMode, CancellationToken ct = default, IReadOnlyList<PaymentPartDto>? nonCashParts = null)
        => _service.SettleFuelShiftAsync(shiftSessionId, salesPersonUserId, cashPaymentMode, ct, nonCashParts);

    /// <summary>
    /// Pass-through; the returned receipt DTO is the service's.
    /// </summary>
    public Task<TankReceiptDto> RecordTankReceiptAsync(CreateTankReceiptDto dto, CancellationToken ct = default)
        => _service.RecordTankReceiptAsync(dto, ct);

    /// <summary>
    /// Receipts are copied into a new list by the spread.
    /// </summary>
    public async Task<List<TankReceiptDto>> GetTankReceiptsAsync(CancellationToken ct = default)
        => [.. await _service.GetTankReceiptsAsync(ct)];

    // ── Quick Tank Customer Sale ──────────────

    public Task<QuickTankSaleResultDto> RecordQuickTankSaleAsync(
        CreateQuickTankSaleDto dto, int salesPersonUserId, int shiftSessionId, CancellationToken ct = default)
        => _service.RecordQuickTankSaleAsync(dto, salesPersonUserId, shiftSessionId, ct);

    /// <summary>
    /// The quick-add DTO goes straight to the service, and the created vehicle DTO comes straight
    /// back.
    /// </summary>
    public Task<CreditVehicleDto> QuickAddCreditVehicleAsync(QuickCreditVehicleDto dto, CancellationToken ct = default)
        => _service.QuickAddCreditVehicleAsync(dto, ct);

    // ── Tank Dip Readings ──────────────────────────────────────

    public Task<TankDipReadingDto> RecordTankDipAsync(CreateTankDipReadingDto dto, CancellationToken ct = default)
        => _service.RecordTankDipAsync(dto, ct);

    /// <summary>
    /// History for one tank id, copied into a new list.
    /// </summary>
    public async Task<List<TankDipReadingDto>> GetTankDipHistoryAsync(int tankId, CancellationToken ct = default)
        => [.. await _service.GetTankDipHistoryAsync(tankId, ct)];

    /// <summary>
    /// Pass-through delete by id, with no result value.
    /// </summary>
    public Task DeleteTankDipAsync(int id, CancellationToken ct = default)
        => _service.DeleteTankDipAsync(id, ct);

    /// <summary>
    /// The nullable string from the service is returned unchanged; this client does not interpret
    /// it.
    /// </summary>
    public Task<string?> DeleteNozzleTestAsync(int id, CancellationToken ct = default)
        => _service.DeleteNozzleTestAsync(id, ct);

/// <summary>
/// The file name and the same byte array reference are handed over, not a copy, so neither side
/// should modify the array while the call runs.
/// </summary>
public Task<DipChartImportDto> ParseDipChartAsync(string fileName, byte[] content, CancellationToken ct = default)
        => _service.ParseDipChartAsync(fileName, content, ct);

    // Edit-dip API methods
    public Task UpdateTankDipAsync(int id, CreateTankDipReadingDto dto, CancellationToken ct = default)
        => _service.UpdateTankDipAsync(id, dto, ct);

    /// <summary>
    /// The userId is passed explicitly, with no session lookup here.
    /// </summary>
    public Task<TankReceiptDto> UpdateTankReceiptAsync(int id, CreateTankReceiptDto dto, int userId, CancellationToken ct = default)
        => _service.UpdateTankReceiptAsync(id, dto, userId, ct);

    /// <summary>
    /// The int result from the service is returned unchanged.
    /// </summary>
    public Task<int> UpdateFuelPriceAsync(UpdateFuelPriceDto dto, CancellationToken ct = default)
        => _service.UpdateFuelPriceAsync(dto, ct);

    /// <summary>
    /// Pass-through; the int result is whatever the service reports for the deletion.
    /// </summary>
    public Task<int> DeleteFuelPriceAsync(int id, CancellationToken ct = default)
        => _service.DeleteFuelPriceAsync(id, ct);

    // ── Tank Dip Chart ─────────────────────────────────────────

    public Task<TankDipChartDto> GetDipChartAsync(int tankId, CancellationToken ct = default)
        => _service.GetDipChartAsync(tankId, ct);

    /// <summary>
    /// The calibration DTO is forwarded by reference, and the generated chart is returned as the
    /// service builds it.
    /// </summary>
    public Task<TankDipChartDto> GenerateDipChartAsync(int tankId, TankCalibrationDto calibration, CancellationToken ct = default)
        => _service.GenerateDipChartAsync(tankId, calibration, ct);

    /// <summary>
    /// The caller's list instance itself is passed to the service, not a copy.
    /// </summary>
    public Task SaveDipChartEntriesAsync(int tankId, List<TankDipChartEntryDto> entries, CancellationToken ct = default)
        => _service.SaveDipChartEntriesAsync(tankId, entries, ct);

    /// <summary>
    /// A null result, for example when the service cannot convert the millimetre value, is passed
    /// through as null rather than turned into zero.
    /// </summary>
    public Task<decimal?> ConvertDipMmToLitersAsync(int tankId, decimal dipMm, CancellationToken ct = default)
        => _service.ConvertDipMmToLitersAsync(tankId, dipMm, ct);

    // ── Shift operational-state guards (read-only) ────────────────

    public Task<bool> HasUnsettledFuelActivityAsync(CancellationToken ct = default)
        => _service.HasUnsettledFuelActivityAsync(ct);

    // ── Credit Vehicles ────────────────────────────────────────

    public async Task<List<CreditVehicleDto>> GetCreditVehiclesAsync(CancellationToken ct = default)
        => [.. await _service.GetCreditVehiclesAsync(ct)];

    /// <summary>
    /// Pass-through; returns the new vehicle's int from the service.
    /// </summary>
    public Task<int> CreateCreditVehicleAsync(CreateCreditVehicleDto dto, CancellationToken ct = default)
        => _service.CreateCreditVehicleAsync(dto, ct);

    /// <summary>
    /// The id picks the vehicle, and the create DTO carries the new values.
    /// </summary>
    public Task UpdateCreditVehicleAsync(int id, CreateCreditVehicleDto dto, CancellationToken ct = default)
        => _service.UpdateCreditVehicleAsync(id, dto, ct);

    /// <summary>
    /// Pass-through delete by id.
    /// </summary>
    public Task DeleteCreditVehicleAsync(int id, CancellationToken ct = default)
        => _service.DeleteCreditVehicleAsync(id, ct);

    // ── Nozzle credit sales ──────────────────────────

    public Task<NozzleCreditSaleDto> RecordNozzleCreditSaleAsync(CreateNozzleCreditSaleDto dto, CancellationToken ct = default)
        => _service.RecordNozzleCreditSaleAsync(dto, ct);

    /// <summary>
    /// The per-shift summary DTO comes straight from the service.
    /// </summary>
    public Task<NozzleCreditSaleShiftSummaryDto> GetNozzleCreditSalesForShiftAsync(int shiftSessionId, CancellationToken ct = default)
        => _service.GetNozzleCreditSalesForShiftAsync(shiftSessionId, ct);

    // Nozzle readings
    public Task<int> RemoveReopenedReadingsAsync(int shiftSessionId, CancellationToken ct = default)
        => _service.RemoveReopenedReadingsAsync(shiftSessionId, ct);

    /// <summary>
    /// Unlike the list methods, this one awaits without copying: the service's IReadOnlyList is
    /// returned as is, so the async wrapper only re-wraps the task. The DTO type is fully qualified
    /// in the signature.
    /// </summary>
    public async Task<IReadOnlyList<RetailPOS.Application.DTOs.PumpShiftDto>> GetPumpShiftsAsync(DateTime from, DateTime to, CancellationToken ct = default)
        => await _service.GetPumpShiftsAsync(from, to, ct);

    /// <summary>
    /// Pass-through by reading id, with no result value.
    /// </summary>
    public Task MarkReadingNotUsedAsync(int nozzleShiftReadingId, CancellationToken ct = default)
        => _service.MarkReadingNotUsedAsync(nozzleShiftReadingId, ct);

    // ── Settled-shift correction workflow ──────────────────

    public Task<int> ReopenShiftSettlementAsync(int shiftSessionId, int userId, string reason, CancellationToken ct = default)
        => _service.ReopenShiftSettlementAsync(shiftSessionId, userId, reason, ct);

    /// <summary>
    /// Takes no cash payment mode or non-cash parts, unlike SettleFuelShiftAsync; only the session
    /// and salesperson ids are forwarded.
    /// </summary>
    public Task<FuelShiftSettleResultDto> SettleShiftAgainAsync(int shiftSessionId, int salesPersonUserId, CancellationToken ct = default)
        => _service.SettleShiftAgainAsync(shiftSessionId, salesPersonUserId, ct);

    /// <summary>
    /// The IReadOnlyList result is returned directly, with no copy, unlike the List-returning
    /// methods.
    /// </summary>
    public Task<IReadOnlyList<string>> CorrectNozzleReadingAsync(CorrectNozzleReadingDto dto, CancellationToken ct = default)
        => _service.CorrectNozzleReadingAsync(dto, ct);

    /// <summary>
    /// Pass-through; the updated sale DTO comes from the service.
    /// </summary>
    public Task<NozzleCreditSaleDto> UpdateNozzleCreditSaleAsync(UpdateNozzleCreditSaleDto dto, CancellationToken ct = default)
        => _service.UpdateNozzleCreditSaleAsync(dto, ct);

    /// <summary>
    /// Pass-through delete by id.
    /// </summary>
    public Task DeleteNozzleCreditSaleAsync(int id, CancellationToken ct = default)
        => _service.DeleteNozzleCreditSaleAsync(id, ct);

    // Find & Amend filter search.
    public async Task<List<NozzleCreditSaleDto>> SearchNozzleCreditSalesAsync(CreditSlipSearchDto filter, CancellationToken ct = default)
        => [.. await _service.SearchNozzleCreditSalesAsync(filter, ct)];

    // ── Credit Drivers ─────────────────────────────────────────

    public async Task<List<CreditDriverDto>> GetCreditDriversAsync(CancellationToken ct = default)
        => [.. await _service.GetCreditDriversAsync(ct)];

    /// <summary>
    /// Pass-through; the int comes from the service.
    /// </summary>
    public Task<int> CreateCreditDriverAsync(CreateCreditDriverDto dto, CancellationToken ct = default)
        => _service.CreateCreditDriverAsync(dto, ct);

    /// <summary>
    /// The id picks the driver, and the create DTO carries the new values.
    /// </summary>
    public Task UpdateCreditDriverAsync(int id, CreateCreditDriverDto dto, CancellationToken ct = default)
        => _service.UpdateCreditDriverAsync(id, dto, ct);

    /// <summary>
    /// Pass-through delete by id.
    /// </summary>
    public Task DeleteCreditDriverAsync(int id, CancellationToken ct = default)
        => _service.DeleteCreditDriverAsync(id, ct);

    /// <summary>
    /// Both dates are forwarded unchanged, so whether the bounds are inclusive is decided by the
    /// service. The report lines are copied into a new list.
    /// </summary>
    public async Task<List<FuelSalesReportLineDto>> GetFuelSalesReportAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => [.. await _service.GetFuelSalesReportAsync(fromDate, toDate, ct)];

    /// <summary>
    /// Same date forwarding and list copy as the sales report.
    /// </summary>
    public async Task<List<FuelGainLossReportLineDto>> GetFuelGainLossReportAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => [.. await _service.GetFuelGainLossReportAsync(fromDate, toDate, ct)];

    /// <summary>
    /// Pass-through; the test result DTO comes from the service.
    /// </summary>
    public Task<NozzleTestResultDto> RecordNozzleTestAsync(RecordNozzleTestDto dto, CancellationToken ct = default)
        => _service.RecordNozzleTestAsync(dto, ct);

    /// <summary>
    /// A null nozzleId is forwarded as null along with the date range, and the results are copied
    /// into a new list.
    /// </summary>
    public async Task<List<NozzleTestResultDto>> GetNozzleTestHistoryAsync(int? nozzleId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => [.. await _service.GetNozzleTestHistoryAsync(nozzleId, fromDate, toDate, ct)];
}
