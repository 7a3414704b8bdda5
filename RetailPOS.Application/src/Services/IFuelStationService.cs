using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Fuel station configuration and fuel pricing.
/// </summary>
public interface IFuelStationService
{
    /// <summary>
    /// Tank CRUD. The Create methods return the new record's id, and Update reuses the create DTO,
    /// so an update sends the full definition, not only the changed fields.
    /// </summary>
    Task<IReadOnlyList<TankDto>> GetTanksAsync(CancellationToken ct = default);
    Task<int> CreateTankAsync(CreateTankDto dto, CancellationToken ct = default);
    Task UpdateTankAsync(int id, CreateTankDto dto, CancellationToken ct = default);
    Task DeleteTankAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Pump CRUD, following the same pattern as tanks. The Create method returns the new id, and
    /// Update takes the same DTO that Create does.
    /// </summary>
    Task<IReadOnlyList<PumpDto>> GetPumpsAsync(CancellationToken ct = default);
    Task<int> CreatePumpAsync(CreatePumpDto dto, CancellationToken ct = default);
    Task UpdatePumpAsync(int id, CreatePumpDto dto, CancellationToken ct = default);
    Task DeletePumpAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Nozzle CRUD. The nozzle is the unit that shift readings, credit sales, tests and
    /// price-change splits are keyed on (nozzleId / nozzleShiftReadingId).
    /// </summary>
    Task<IReadOnlyList<NozzleDto>> GetNozzlesAsync(CancellationToken ct = default);
    Task<int> CreateNozzleAsync(CreateNozzleDto dto, CancellationToken ct = default);
    Task UpdateNozzleAsync(int id, CreateNozzleDto dto, CancellationToken ct = default);
    Task DeleteNozzleAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Sets a new fuel price. Returns the voucher numbers of any variance
    /// journal entries posted (empty if none was posted, e.g. first price entry).
    /// </summary>
    Task<IReadOnlyList<string>> SetFuelPriceAsync(SetFuelPriceDto dto, CancellationToken ct = default);

    /// <summary>
    /// Rolls an open nozzle shift reading over mid-shift at a new price's effective moment (closes
    /// <paramref name="nozzleShiftReadingId"/>, opens a continuation at the same nozzle with the
    /// new price). Used when a price change takes effect while a nozzle shift is still open.
    /// </summary>
    Task<NozzleShiftReadingDto> SplitReadingForPriceChangeAsync(int nozzleShiftReadingId, decimal currentMeterReading, CancellationToken ct = default);

    /// <summary>
    /// Price history is per product, while GetCurrentFuelPriceAsync returns one decimal for the
    /// product. SplitReadingForPriceChangeAsync exists because a price change can take effect while
    /// a nozzle shift is open.
    /// </summary>
    Task<IReadOnlyList<FuelPriceDto>> GetFuelPriceHistoryAsync(int productId, CancellationToken ct = default);
    /// <summary>
    /// Returns a plain decimal with no null case, so callers cannot tell "no price set" apart from
    /// a real value through this signature.
    /// </summary>
    Task<decimal> GetCurrentFuelPriceAsync(int productId, CancellationToken ct = default);
    /// <summary>
    /// The price for a product depends on the credit vehicle as well as the product. Pass the
    /// credit vehicle's id here, not a customer or driver id.
    /// </summary>
    Task<decimal> GetFleetPriceAsync(int creditVehicleId, int productId, CancellationToken ct = default);

    // ─── Pump-operator sales ───
    /// <summary>
    /// Snapshots open nozzle shift readings for the pump nozzles when a fuel sales shift is
    /// started. Returns human-readable status lines.
    /// </summary>
    Task<IReadOnlyList<string>> StartFuelShiftAsync(int shiftSessionId, CancellationToken ct = default);

    /// <summary>Current readings for a shift (open or settled), for nozzle assignment display.</summary>
    Task<IReadOnlyList<NozzleShiftReadingDto>> GetFuelShiftReadingsAsync(int shiftSessionId, CancellationToken ct = default);

    /// <summary>
    /// Pump operator saves a closing meter reading for a nozzle shift reading.
    /// </summary>
    Task SaveClosingReadingAsync(int nozzleShiftReadingId, SaveClosingReadingDto dto, CancellationToken ct = default);

    /// <summary>
    /// Records a counter/credit fuel sale against an open nozzle reading.
    /// </summary>
    Task<NozzleCreditSaleDto> RecordNozzleCreditSaleAsync(CreateNozzleCreditSaleDto dto, CancellationToken ct = default);

    /// <summary>
    /// Summary of all nozzle-level credit/counter fuel sales in a station shift.
    /// </summary>
    Task<NozzleCreditSaleShiftSummaryDto> GetNozzleCreditSalesForShiftAsync(int shiftSessionId, CancellationToken ct = default);

    /// <summary>
    /// The currently-open reading for a nozzle, for display. Null if no reading is open.
    /// </summary>
    Task<NozzleShiftReadingDto> GetOpenReadingForNozzleAsync(int nozzleId, CancellationToken ct = default);

    /// <summary>
    /// Settles the station shift: cash is taken in the given payment mode, with any non-cash
    /// payment parts alongside.
    /// </summary>
    Task<FuelShiftSettleResultDto> SettleFuelShiftAsync(int shiftSessionId, int salesPersonUserId, string cashPaymentMode, CancellationToken ct = default, IReadOnlyList<PaymentPartDto> nonCashParts = null);

    /// <summary>
    /// Manual fuel delivery into a tank.
    /// </summary>
    Task<TankReceiptDto> RecordTankReceiptAsync(CreateTankReceiptDto dto, CancellationToken ct = default);

    /// <summary>Recent tank receipts, for the management UI.</summary>
    Task<IReadOnlyList<TankReceiptDto>> GetTankReceiptsAsync(CancellationToken ct = default);

    /// <summary>Quick tank sale: a fuel invoice straight from the station
    /// tank (no open nozzle reading).</summary>
    Task<QuickTankSaleResultDto> RecordQuickTankSaleAsync(CreateQuickTankSaleDto dto, int salesPersonUserId, int shiftSessionId, CancellationToken ct = default);

    /// <summary>Dip reading: records a manual dip entry for a tank.</summary>
    Task<TankDipReadingDto> RecordTankDipAsync(CreateTankDipReadingDto dto, CancellationToken ct = default);

    /// <summary>Dip history for a tank.</summary>
    Task<IReadOnlyList<TankDipReadingDto>> GetTankDipHistoryAsync(int tankId, CancellationToken ct = default);

    /// <summary>Saved dip chart for a tank.</summary>
    Task<TankDipChartDto> GetDipChartAsync(int tankId, CancellationToken ct = default);

    /// <summary>
    /// Generates a dip chart for a tank from a calibration. The caller reviews the result and
    /// calls SaveDipChartEntriesAsync to commit.
    /// </summary>
    Task<TankDipChartDto> GenerateDipChartAsync(int tankId, TankCalibrationDto calibration, CancellationToken ct = default);

    /// <summary>
    /// Bulk-saves dip chart entries for a tank. Used for both generated charts (after
    /// GenerateDipChartAsync) and user-edited ones (direct grid edits).
    /// </summary>
    Task SaveDipChartEntriesAsync(int tankId, IReadOnlyList<TankDipChartEntryDto> entries, CancellationToken ct = default);

    /// <summary>Quick conversion: dipstick mm → volume liters for this tank.
    /// Null if no conversion is available.</summary>
    Task<decimal?> ConvertDipMmToLitersAsync(int tankId, decimal dipMm, CancellationToken ct = default);

    // ─── Credit vehicles / drivers ───
    Task<IReadOnlyList<CreditVehicleDto>> GetCreditVehiclesAsync(CancellationToken ct = default);
    /// <summary>
    /// Credit vehicle CRUD. The id returned here is the creditVehicleId that GetFleetPriceAsync
    /// takes.
    /// </summary>
    Task<int> CreateCreditVehicleAsync(CreateCreditVehicleDto dto, CancellationToken ct = default);
    /// <summary>
    /// Update takes the create DTO, so it replaces the vehicle's full definition.
    /// </summary>
    Task UpdateCreditVehicleAsync(int id, CreateCreditVehicleDto dto, CancellationToken ct = default);
    /// <summary>
    /// Deletes a credit vehicle by id.
    /// </summary>
    Task DeleteCreditVehicleAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Credit driver CRUD, following the same pattern as credit vehicles.
    /// </summary>
    Task<IReadOnlyList<CreditDriverDto>> GetCreditDriversAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns the new driver's id.
    /// </summary>
    Task<int> CreateCreditDriverAsync(CreateCreditDriverDto dto, CancellationToken ct = default);
    /// <summary>
    /// Update takes the create DTO, so it replaces the driver's full definition.
    /// </summary>
    Task UpdateCreditDriverAsync(int id, CreateCreditDriverDto dto, CancellationToken ct = default);
    /// <summary>
    /// Deletes a credit driver by id.
    /// </summary>
    Task DeleteCreditDriverAsync(int id, CancellationToken ct = default);

    // ─── Reports ───

    /// <summary>
    /// Fuel sales report for a date range.
    /// </summary>
    Task<IReadOnlyList<FuelSalesReportLineDto>> GetFuelSalesReportAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>
    /// Fuel gain/loss report for a date range.
    /// </summary>
    Task<IReadOnlyList<FuelGainLossReportLineDto>> GetFuelGainLossReportAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>
    /// Records a nozzle test/calibration run.
    /// </summary>
    Task<NozzleTestResultDto> RecordNozzleTestAsync(RecordNozzleTestDto dto, CancellationToken ct = default);

    /// <summary>Nozzle test history filtered by nozzle (null = all) and date range.</summary>
    Task<IReadOnlyList<NozzleTestResultDto>> GetNozzleTestHistoryAsync(int? nozzleId, DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>
    /// True when there is fuel activity that has not been settled yet.
    /// </summary>
    Task<bool> HasUnsettledFuelActivityAsync(CancellationToken ct = default);

    // ── Corrections and shift housekeeping used by the station screens ──

    /// <summary>Corrects a price already set; returns how many unsettled readings were repriced.</summary>
    Task<int> UpdateFuelPriceAsync(UpdateFuelPriceDto dto, CancellationToken ct = default);
    /// <summary>Deletes a price; returns how many unsettled readings were repriced.</summary>
    Task<int> DeleteFuelPriceAsync(int id, CancellationToken ct = default);

    Task UpdateTankDipAsync(int id, CreateTankDipReadingDto dto, CancellationToken ct = default);
    Task DeleteTankDipAsync(int id, CancellationToken ct = default);
    Task<TankReceiptDto> UpdateTankReceiptAsync(int id, CreateTankReceiptDto dto, int userId, CancellationToken ct = default);
    /// <summary>Reads a tank dip-chart file into entries for review before saving.</summary>
    Task<DipChartImportDto> ParseDipChartAsync(string fileName, byte[] content, CancellationToken ct = default);

    /// <summary>Deletes a nozzle test; returns a warning to show instead of the plain success, or null.</summary>
    Task<string?> DeleteNozzleTestAsync(int id, CancellationToken ct = default);
    Task CorrectOpeningReadingAsync(int nozzleShiftReadingId, decimal newOpeningReading, int userId, string reason, CancellationToken ct = default);
    /// <summary>Corrects a closed reading; returns the warnings the correction raised.</summary>
    Task<IReadOnlyList<string>> CorrectNozzleReadingAsync(CorrectNozzleReadingDto dto, CancellationToken ct = default);
    Task MarkReadingNotUsedAsync(int nozzleShiftReadingId, CancellationToken ct = default);
    Task<int> RemoveReopenedReadingsAsync(int shiftSessionId, CancellationToken ct = default);

    Task<NozzleCreditSaleDto> UpdateNozzleCreditSaleAsync(UpdateNozzleCreditSaleDto dto, CancellationToken ct = default);
    Task DeleteNozzleCreditSaleAsync(int id, CancellationToken ct = default);
    Task<IReadOnlyList<NozzleCreditSaleDto>> SearchNozzleCreditSalesAsync(CreditSlipSearchDto filter, CancellationToken ct = default);
    Task<CreditVehicleDto> QuickAddCreditVehicleAsync(QuickCreditVehicleDto dto, CancellationToken ct = default);

    /// <summary>Reopens a settled shift; returns how many of its postings were voided.</summary>
    Task<int> ReopenShiftSettlementAsync(int shiftSessionId, int userId, string reason, CancellationToken ct = default);
    Task<FuelShiftSettleResultDto> SettleShiftAgainAsync(int shiftSessionId, int salesPersonUserId, CancellationToken ct = default);

    Task<OperationalSlotDto> GetNextOperationalSlotAsync(CancellationToken ct = default);
    Task<ShiftOperationalDto?> GetShiftOperationalAsync(int shiftSessionId, CancellationToken ct = default);
    Task<ShiftOperationalDto> SetShiftOperationalDateAsync(int shiftSessionId, DateTime operationalDate, int shiftNo, int shiftsPerDay, CancellationToken ct = default);
    Task<IReadOnlyList<PumpShiftDto>> GetPumpShiftsAsync(DateTime from, DateTime to, CancellationToken ct = default);
    /// <summary>What a nozzle usually sells in a shift: the median litres of its last closed readings
    /// before <paramref name="before"/>, other than on the given shift; 0 when it has no history.</summary>
    Task<decimal> GetUsualLitersAsync(int nozzleId, int? exceptShiftSessionId, DateTime before, int shifts = 10, CancellationToken ct = default);
}
