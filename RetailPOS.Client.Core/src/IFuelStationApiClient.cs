/*
 * Client contract for running a petrol pump: tanks, pumps and nozzles, fuel prices, per-shift
 * nozzle meter readings, tank receipts and dip readings, credit vehicles, drivers and slips, tests
 * and reports. The shift flow runs from StartFuelShiftAsync through closing readings, credit slips
 * and price-change splits to SettleFuelShiftAsync, all keyed by one shiftSessionId. A settlement
 * can be reopened or settled again. Several write calls return List<string>, IReadOnlyList<string>
 * or string? instead of an entity, handing the caller text to show.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// API client for the fuel station endpoints
/// (HSD + Petrol petrol-pump management).
/// </summary>
public interface IFuelStationApiClient
{
    // ── Tanks ──
    Task<List<TankDto>> GetTanksAsync(CancellationToken ct = default);
    /// <summary>
    /// Tanks, pumps, nozzles, credit vehicles and credit drivers follow one pattern. Create returns
    /// an int, update takes the id plus the same create DTO, and delete takes the id.
    /// </summary>
    Task<int> CreateTankAsync(CreateTankDto dto, CancellationToken ct = default);
    Task UpdateTankAsync(int id, CreateTankDto dto, CancellationToken ct = default);
    Task DeleteTankAsync(int id, CancellationToken ct = default);

    // ── Pumps ──
    Task<List<PumpDto>> GetPumpsAsync(CancellationToken ct = default);
    /// <summary>
    /// Same create, update and delete pattern as tanks, with CreatePumpDto.
    /// </summary>
    Task<int> CreatePumpAsync(CreatePumpDto dto, CancellationToken ct = default);
    Task UpdatePumpAsync(int id, CreatePumpDto dto, CancellationToken ct = default);
    Task DeletePumpAsync(int id, CancellationToken ct = default);

    // ── Nozzles ──
    Task<List<NozzleDto>> GetNozzlesAsync(CancellationToken ct = default);
    /// <summary>
    /// Same pattern again, with CreateNozzleDto.
    /// </summary>
    Task<int> CreateNozzleAsync(CreateNozzleDto dto, CancellationToken ct = default);
    Task UpdateNozzleAsync(int id, CreateNozzleDto dto, CancellationToken ct = default);
    Task DeleteNozzleAsync(int id, CancellationToken ct = default);

    // ── Fuel Price ──
    Task<List<string>> SetFuelPriceAsync(SetFuelPriceDto dto, CancellationToken ct = default);
    /// <summary>
    /// History is listed per product, while SetFuelPriceAsync above returns a list of strings
    /// rather than an id.
    /// </summary>
    Task<List<FuelPriceDto>> GetFuelPriceHistoryAsync(int productId, CancellationToken ct = default);
    /// <summary>Today's current per-litre rate for a fuel product.</summary>
    Task<decimal> GetCurrentFuelPriceAsync(int productId, CancellationToken ct = default);

    // ── Nozzle shift readings ──
    Task<List<string>> StartFuelShiftAsync(int shiftSessionId, CancellationToken ct = default);
    /// <summary>
    /// A shift's readings are listed by shiftSessionId, but a closing reading is saved by the
    /// reading's own id.
    /// </summary>
    Task<List<NozzleShiftReadingDto>> GetFuelShiftReadingsAsync(int shiftSessionId, CancellationToken ct = default);
    Task SaveClosingReadingAsync(int nozzleShiftReadingId, SaveClosingReadingDto dto, CancellationToken ct = default);
    /// <summary>
    /// Mid-shift fuel-price-change reading split. Closes the
    /// nozzle's currently-open reading at the current rate and opens a fresh one.
    /// </summary>
    Task<NozzleShiftReadingDto> SplitReadingForPriceChangeAsync(int nozzleShiftReadingId,
        decimal currentMeterReading, CancellationToken ct = default);
    /// <summary>
    /// Finds the nozzle's currently-open reading in the latest
    /// unsettled fuel shift, or null if none is open.
    /// </summary>
    Task<NozzleShiftReadingDto?> GetOpenReadingForNozzleAsync(int nozzleId, CancellationToken ct = default);
    /// <summary>
    /// The fleet price is looked up per credit vehicle and product, unlike
    /// GetCurrentFuelPriceAsync, which takes only the product.
    /// </summary>
    Task<decimal> GetFleetPriceAsync(int creditVehicleId, int productId, CancellationToken ct = default);
    /// <summary>
    /// nonCashParts comes after the cancellation token and defaults to null, so a caller has to
    /// pass it by name or supply a token first. The cash mode is a plain string and the sales
    /// person is given by user id.
    /// </summary>
    Task<FuelShiftSettleResultDto> SettleFuelShiftAsync(int shiftSessionId, int salesPersonUserId,
        string cashPaymentMode, CancellationToken ct = default,
        IReadOnlyList<PaymentPartDto>? nonCashParts = null);

    // ── Tank receipts + quick sale ──
    Task<TankReceiptDto> RecordTankReceiptAsync(CreateTankReceiptDto dto, CancellationToken ct = default);
    /// <summary>
    /// Receipts are listed without any filter or date range.
    /// </summary>
    Task<List<TankReceiptDto>> GetTankReceiptsAsync(CancellationToken ct = default);
    /// <summary>
    /// A quick tank sale needs both a sales person user id and a shift session id, which ties it to
    /// a shift just as the nozzle readings are.
    /// </summary>
    Task<QuickTankSaleResultDto> RecordQuickTankSaleAsync(CreateQuickTankSaleDto dto,
        int salesPersonUserId, int shiftSessionId, CancellationToken ct = default);

    // ── Tank dip readings + dip chart ──
    Task<TankDipReadingDto> RecordTankDipAsync(CreateTankDipReadingDto dto, CancellationToken ct = default);
    /// <summary>
    /// Dip history is listed per tank.
    /// </summary>
    Task<List<TankDipReadingDto>> GetTankDipHistoryAsync(int tankId, CancellationToken ct = default);
    /// <summary>
    /// The stored chart is nullable, while GenerateDipChartAsync below returns a non-nullable chart
    /// built from a TankCalibrationDto.
    /// </summary>
    Task<TankDipChartDto?> GetDipChartAsync(int tankId, CancellationToken ct = default);
    Task<TankDipChartDto> GenerateDipChartAsync(int tankId, TankCalibrationDto calibration,
        CancellationToken ct = default);
    /// <summary>
    /// Entries for one tank are sent as a whole list.
    /// </summary>
    Task SaveDipChartEntriesAsync(int tankId, List<TankDipChartEntryDto> entries, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so a caller must check for null before using the litres.
    /// </summary>
    Task<decimal?> ConvertDipMmToLitersAsync(int tankId, decimal dipMm, CancellationToken ct = default);
    /// <summary>
    /// Takes no shift id and answers with a single bool covering unsettled fuel activity.
    /// </summary>
    Task<bool> HasUnsettledFuelActivityAsync(CancellationToken ct = default);

    // ── Credit vehicles ──
    Task<List<CreditVehicleDto>> GetCreditVehiclesAsync(CancellationToken ct = default);
    /// <summary>
    /// Same create, update and delete pattern as tanks, with CreateCreditVehicleDto.
    /// </summary>
    Task<int> CreateCreditVehicleAsync(CreateCreditVehicleDto dto, CancellationToken ct = default);
    Task UpdateCreditVehicleAsync(int id, CreateCreditVehicleDto dto, CancellationToken ct = default);
    Task DeleteCreditVehicleAsync(int id, CancellationToken ct = default);

    // ── Nozzle credit sales ──
    Task<NozzleCreditSaleDto> RecordNozzleCreditSaleAsync(CreateNozzleCreditSaleDto dto,
        CancellationToken ct = default);
    /// <summary>
    /// A shift's credit sales come back as one summary DTO rather than a list.
    /// </summary>
    Task<NozzleCreditSaleShiftSummaryDto> GetNozzleCreditSalesForShiftAsync(int shiftSessionId,
        CancellationToken ct = default);

    // ── Credit drivers ──
    Task<List<CreditDriverDto>> GetCreditDriversAsync(CancellationToken ct = default);
    /// <summary>
    /// Same create, update and delete pattern as tanks, with CreateCreditDriverDto.
    /// </summary>
    Task<int> CreateCreditDriverAsync(CreateCreditDriverDto dto, CancellationToken ct = default);
    Task UpdateCreditDriverAsync(int id, CreateCreditDriverDto dto, CancellationToken ct = default);
    Task DeleteCreditDriverAsync(int id, CancellationToken ct = default);

    // ── Reports ──
    Task<List<FuelSalesReportLineDto>> GetFuelSalesReportAsync(DateTime fromDate, DateTime toDate,
        CancellationToken ct = default);
    /// <summary>
    /// Both fuel reports take the same fromDate/toDate range.
    /// </summary>
    Task<List<FuelGainLossReportLineDto>> GetFuelGainLossReportAsync(DateTime fromDate, DateTime toDate,
        CancellationToken ct = default);

    // ── Nozzle test ──
    Task<NozzleTestResultDto> RecordNozzleTestAsync(RecordNozzleTestDto dto, CancellationToken ct = default);
    /// <summary>
    /// nozzleId is nullable, so test history can be requested over a date range without naming a
    /// nozzle.
    /// </summary>
    Task<List<NozzleTestResultDto>> GetNozzleTestHistoryAsync(int? nozzleId, DateTime fromDate, DateTime toDate,
        CancellationToken ct = default);
    /// <summary>
    /// The correction records the acting user and a reason alongside the new opening value.
    /// </summary>
    Task CorrectOpeningReadingAsync(int nozzleShiftReadingId, decimal newOpeningReading, int userId, string reason, CancellationToken ct = default);
    Task DeleteNozzleCreditSaleAsync(int id, CancellationToken ct = default);
    Task DeleteTankDipAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Only the reading id is passed; no meter value goes with it.
    /// </summary>
    Task MarkReadingNotUsedAsync(int nozzleShiftReadingId, CancellationToken ct = default);
    Task UpdateTankDipAsync(int id, CreateTankDipReadingDto dto, CancellationToken ct = default);
    /// <summary>
    /// Returns the whole CreditVehicleDto, unlike CreateCreditVehicleAsync, which returns an int.
    /// </summary>
    Task<CreditVehicleDto> QuickAddCreditVehicleAsync(QuickCreditVehicleDto dto, CancellationToken ct = default);
    /// <summary>
    /// The dip chart file is sent as a name plus raw bytes and comes back as a parsed
    /// DipChartImportDto. SaveDipChartEntriesAsync is the call that takes a list of entries.
    /// </summary>
    Task<DipChartImportDto> ParseDipChartAsync(string fileName, byte[] content, CancellationToken ct = default);
    /// <summary>
    /// Unlike SettleFuelShiftAsync, settling again takes no cash payment mode and no non-cash
    /// parts.
    /// </summary>
    Task<FuelShiftSettleResultDto> SettleShiftAgainAsync(int shiftSessionId, int salesPersonUserId, CancellationToken ct = default);
    /// <summary>
    /// Pump shifts are listed for a from/to range and returned as a read-only list.
    /// </summary>
    Task<IReadOnlyList<RetailPOS.Application.DTOs.PumpShiftDto>> GetPumpShiftsAsync(DateTime from, DateTime to, CancellationToken ct = default);
    /// <summary>
    /// The correction is sent as a single DTO and answers with a read-only list of strings.
    /// </summary>
    Task<IReadOnlyList<string>> CorrectNozzleReadingAsync(CorrectNozzleReadingDto dto, CancellationToken ct = default);
    Task<List<NozzleCreditSaleDto>> SearchNozzleCreditSalesAsync(CreditSlipSearchDto filter, CancellationToken ct = default);
    /// <summary>
    /// The update takes a DTO without a separate id and returns the resulting NozzleCreditSaleDto.
    /// </summary>
    Task<NozzleCreditSaleDto> UpdateNozzleCreditSaleAsync(UpdateNozzleCreditSaleDto dto, CancellationToken ct = default);
    /// <summary>
    /// Takes no arguments and returns an OperationalSlotDto.
    /// </summary>
    Task<OperationalSlotDto> GetNextOperationalSlotAsync(CancellationToken ct = default);
    /// <summary>
    /// Places a shift on an operational date as shift number shiftNo out of shiftsPerDay, for
    /// example shift 2 of 3.
    /// </summary>
    Task<ShiftOperationalDto> SetShiftOperationalDateAsync(int shiftSessionId, DateTime operationalDate, int shiftNo, int shiftsPerDay, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so a caller has to handle null for a shift.
    /// </summary>
    Task<ShiftOperationalDto?> GetShiftOperationalAsync(int shiftSessionId, CancellationToken ct = default);
    /// <summary>
    /// The update reuses CreateTankReceiptDto and also records the acting user id.
    /// </summary>
    Task<TankReceiptDto> UpdateTankReceiptAsync(int id, CreateTankReceiptDto dto, int userId, CancellationToken ct = default);
    /// <summary>
    /// Deleting and updating a price each return an int, while SetFuelPriceAsync returns a list of
    /// strings.
    /// </summary>
    Task<int> DeleteFuelPriceAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Reopening needs a user id and a reason and returns an int.
    /// </summary>
    Task<int> ReopenShiftSettlementAsync(int shiftSessionId, int userId, string reason, CancellationToken ct = default);
    Task<int> UpdateFuelPriceAsync(UpdateFuelPriceDto dto, CancellationToken ct = default);
    /// <summary>
    /// Returns string?, unlike the other deletes here, which return Task or Task&lt;int&gt;.
    /// </summary>
    Task<string?> DeleteNozzleTestAsync(int id, CancellationToken ct = default);
}
