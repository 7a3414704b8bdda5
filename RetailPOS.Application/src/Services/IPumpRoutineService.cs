/*
 * Declares one asynchronous service contract for a station's routine work: shift opening, closing
 * and handover, meter readings, user PINs, day approval, tanks and fuel orders, registers, prices
 * and margins, fleet credit and coupons, cash and bank, expenses, staff, maintenance, shop sales,
 * analytics, and imports and admin. Every member returns a Task and takes a CancellationToken that
 * defaults, so callers can omit it. Several groups pair a reader and a saver over the same DTO
 * type, so rows read for editing can be sent back in the same shape. Many creating calls return an
 * int, and many list reads take a DateTime range, a single day, or a year and month.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

public interface IPumpRoutineService
{
    // ── Shift open / close / handover ──────────────────────────────────────────
    Task<decimal?> GetLastCashLeftInDrawerAsync(int terminalId, CancellationToken ct = default);
    /// <summary>
    /// The count detail is a free-form string whose layout this contract does not fix, and
    /// cashLeftInDrawer is nullable, so a close can be saved without that figure.
    /// </summary>
    Task SaveCloseExtrasAsync(int shiftSessionId, string cashCountDetail, decimal? cashLeftInDrawer, CancellationToken ct = default);
    /// <summary>
    /// The checklist travels as one string both ways, so GetOpenChecklistAsync hands back whatever
    /// layout the saving caller chose.
    /// </summary>
    Task SaveOpenChecklistAsync(int shiftSessionId, string checklist, CancellationToken ct = default);
    Task<string> GetOpenChecklistAsync(int shiftSessionId, CancellationToken ct = default);
    Task<IReadOnlyList<HandoverMeterDto>> GetHandoverMetersAsync(int shiftSessionId, CancellationToken ct = default);
    /// <summary>
    /// Takes all its data in one DTO rather than a shift id, returns an int, and
    /// DeleteHandoverAsync removes by an int id.
    /// </summary>
    Task<int> RecordHandoverAsync(CreateHandoverDto dto, CancellationToken ct = default);
    Task DeleteHandoverAsync(int id, CancellationToken ct = default);
    Task<IReadOnlyList<HandoverSegmentDto>> GetHandoverSegmentsAsync(int shiftSessionId, CancellationToken ct = default);

    // ── Meter readings ─────────────────────────────────────────────────────────
    Task<decimal> GetUsualLitersForReadingAsync(int readingId, CancellationToken ct = default);
    /// <summary>
    /// Set per nozzle, not per reading, so the value belongs to that nozzle rather than to any
    /// single reading.
    /// </summary>
    Task SetMeterRolloverAsync(int nozzleId, decimal rolloverAt, CancellationToken ct = default);
    /// <summary>
    /// Photos are stored and returned as a path string, not as image bytes.
    /// </summary>
    Task SetReadingPhotoAsync(int readingId, string photoPath, CancellationToken ct = default);
    Task<string> GetReadingPhotoAsync(int readingId, CancellationToken ct = default);

    // ── User PINs ──────────────────────────────────────────────────────────────
    Task<IReadOnlyList<UserPinStatusDto>> GetUserPinsAsync(CancellationToken ct = default);
    /// <summary>
    /// The PIN is passed as a plain string; VerifyUserPinAsync later answers only true or false for
    /// a user and PIN.
    /// </summary>
    Task SetUserPinAsync(int userId, string pin, CancellationToken ct = default);
    Task<bool> VerifyUserPinAsync(int userId, string pin, CancellationToken ct = default);

    // ── Day summary / approval ─────────────────────────────────────────────────
    Task<PumpDaySummaryDto> GetDaySummaryAsync(DateTime day, CancellationToken ct = default);
    Task<IReadOnlyList<PumpDaySummaryDto>> GetDaySummariesAsync(DateTime from, DateTime to, CancellationToken ct = default);
    /// <summary>
    /// Approval records the acting user and notes, while UnapproveDayAsync takes only the day and
    /// so carries no actor.
    /// </summary>
    Task ApproveDayAsync(DateTime day, int userId, string notes, CancellationToken ct = default);
    Task UnapproveDayAsync(DateTime day, CancellationToken ct = default);

    // ── Deliveries / tanks ─────────────────────────────────────────────────────
    Task<IReadOnlyList<DeliveryQualityDto>> GetDeliveryQualityAsync(DateTime from, DateTime to, string search, CancellationToken ct = default);
    /// <summary>
    /// The unload checklist is one string per receipt, the same form as the shift open checklist.
    /// </summary>
    Task SaveUnloadChecklistAsync(int receiptId, string checklist, CancellationToken ct = default);
    Task<IReadOnlyList<WaterTrendDto>> GetWaterTrendAsync(CancellationToken ct = default);
    Task<IReadOnlyList<LeakCheckDto>> GetLeakChecksAsync(DateTime from, DateTime to, CancellationToken ct = default);
    Task<IReadOnlyList<FuelReorderDto>> GetFuelReorderAsync(CancellationToken ct = default);
    Task<int> CreateFuelOrderAsync(CreateFuelOrderDto dto, CancellationToken ct = default);
    Task<IReadOnlyList<FuelOrderDto>> GetFuelOrdersAsync(bool openOnly, CancellationToken ct = default);
    /// <summary>
    /// The acting user is passed beside the transfer DTO rather than inside it, and the call
    /// returns an int.
    /// </summary>
    Task<int> TransferBetweenTanksAsync(TankTransferDto dto, int userId, CancellationToken ct = default);
    /// <summary>
    /// Takes only a shape and no tank id, so this call ties the generated chart to no tank;
    /// CheckDipChartAsync, by contrast, works on one tank and returns a list of strings.
    /// </summary>
    Task<IReadOnlyList<TankDipChartEntryDto>> GenerateDipChartAsync(DipChartShapeDto shape, CancellationToken ct = default);
    Task<IReadOnlyList<string>> CheckDipChartAsync(int tankId, CancellationToken ct = default);
    Task<IReadOnlyList<MonthEndCheckDto>> GetMonthEndCheckAsync(int year, int month, CancellationToken ct = default);

    // ── Station registers ──────────────────────────────────────────────────────
    Task<IReadOnlyList<StationRegisterDto>> GetRegisterAsync(string kind, DateTime from, DateTime to, CancellationToken ct = default);
    /// <summary>
    /// withinDays is a day count bounding the returned entries, the same parameter form
    /// GetDueItemsAsync uses.
    /// </summary>
    Task<IReadOnlyList<StationRegisterDto>> GetRegisterDueAsync(int withinDays, CancellationToken ct = default);
    Task<int> SaveRegisterEntryAsync(SaveStationRegisterDto dto, CancellationToken ct = default);
    Task DeleteRegisterEntryAsync(int id, CancellationToken ct = default);

    // ── Fuel prices / margin ───────────────────────────────────────────────────
    Task<IReadOnlyList<FuelPriceDto>> GetUpcomingPricesAsync(CancellationToken ct = default);
    /// <summary>
    /// Nullable per product, so callers must handle a product that yields no cost instead of
    /// assuming zero.
    /// </summary>
    Task<decimal?> GetLastFuelCostAsync(int productId, CancellationToken ct = default);
    Task<IReadOnlyList<FuelMarginDto>> GetFuelMarginAsync(DateTime from, DateTime to, CancellationToken ct = default);

    // ── Fleet credit / coupons ─────────────────────────────────────────────────
    Task<IReadOnlyList<FleetCollectionDto>> GetFleetCollectionsAsync(CancellationToken ct = default);
    Task SetPrepaidOnlyAsync(int customerId, bool prepaidOnly, CancellationToken ct = default);
    /// <summary>
    /// Takes an explicit list of customer ids and returns an int; SendDueRemindersAsync instead
    /// takes only a force switch.
    /// </summary>
    Task<int> SendFleetStatementsAsync(IReadOnlyList<int> customerIds, CancellationToken ct = default);
    Task<int> SendDueRemindersAsync(bool force, CancellationToken ct = default);
    /// <summary>
    /// The percent is a decimal, and the call returns a list of strings rather than a count.
    /// </summary>
    Task<IReadOnlyList<string>> ChargeLateFeesAsync(decimal percent, CancellationToken ct = default);
    Task<int> ReceiveWithDiscountAsync(ReceiveWithDiscountDto dto, CancellationToken ct = default);
    /// <summary>
    /// The statement comes back as an HTML string for one customer over a from/to range.
    /// </summary>
    Task<string> BuildStatementHtmlAsync(int customerId, DateTime from, DateTime to, CancellationToken ct = default);
    /// <summary>
    /// customerId is nullable, so one method serves calls with or without a customer.
    /// </summary>
    Task<IReadOnlyList<FuelCouponDto>> GetCouponsAsync(int? customerId, CancellationToken ct = default);
    Task<IReadOnlyList<FuelCouponDto>> IssueCouponsAsync(IssueCouponsDto dto, CancellationToken ct = default);
    Task SetCouponBlockedAsync(int couponId, bool blocked, CancellationToken ct = default);
    Task<FuelCouponDto> FindCouponAsync(string code, CancellationToken ct = default);
    /// <summary>
    /// Every extra besides the slip id is nullable or a string; couponCode has the same string form
    /// FindCouponAsync takes.
    /// </summary>
    Task SetSlipExtrasAsync(int slipId, decimal? odometerKm, string photoPath, string signaturePath, string couponCode, CancellationToken ct = default);
    Task<IReadOnlyList<VehicleUsageDto>> GetVehicleUsageAsync(DateTime from, DateTime to, CancellationToken ct = default);
    Task<IReadOnlyList<DriverCreditDto>> GetCreditByDriverAsync(DateTime from, DateTime to, CancellationToken ct = default);
    Task<IReadOnlyList<VehicleAnomalyDto>> GetVehicleAnomaliesAsync(DateTime from, DateTime to, CancellationToken ct = default);

    // ── Cash book / bank / safe ────────────────────────────────────────────────
    Task<IReadOnlyList<CashBookDayDto>> GetCashBookDaysAsync(DateTime from, DateTime to, CancellationToken ct = default);
    Task<IReadOnlyList<BankLineDto>> GetBankLinesAsync(int accountId, DateTime from, DateTime to, CancellationToken ct = default);
    /// <summary>
    /// Marks many line ids in one call; clearedOn is nullable and comes with a statement reference
    /// string.
    /// </summary>
    Task SetClearedAsync(IReadOnlyList<int> lineIds, DateTime? clearedOn, string statementRef, CancellationToken ct = default);
    Task<decimal> GetBookBalanceAsync(int accountId, DateTime asOf, bool clearedOnly, CancellationToken ct = default);
    Task<IReadOnlyList<SupplierDueDto>> GetSupplierDuesAsync(CancellationToken ct = default);
    Task<SafeSummaryDto> GetSafeSummaryAsync(CancellationToken ct = default);
    /// <summary>
    /// The bank account is nullable, while the slip number and acting user are always supplied.
    /// </summary>
    Task<int> DepositSafeToBankAsync(decimal amount, int? bankAccountId, string slipNo, int userId, CancellationToken ct = default);
    Task<IReadOnlyList<DailyProfitDto>> GetDailyProfitAsync(DateTime from, DateTime to, CancellationToken ct = default);

    // ── Expenses ───────────────────────────────────────────────────────────────
    Task<IReadOnlyList<ExpenseBudgetDto>> GetExpenseBudgetAsync(int year, int month, CancellationToken ct = default);
    Task SetExpenseBudgetAsync(int categoryId, decimal? monthlyBudget, CancellationToken ct = default);
    Task<IReadOnlyList<RecurringExpenseDto>> GetRecurringExpensesAsync(CancellationToken ct = default);
    /// <summary>
    /// The rule is a string and nextDueDate is nullable; PostDueRecurringExpensesAsync takes no
    /// arguments and returns an int.
    /// </summary>
    Task SetExpenseRecurringAsync(int expenseId, string rule, DateTime? nextDueDate, CancellationToken ct = default);
    Task<int> PostDueRecurringExpensesAsync(CancellationToken ct = default);

    // ── Staff ──────────────────────────────────────────────────────────────────
    Task<IReadOnlyList<StaffSetupDto>> GetStaffAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes the same StaffSetupDto type that GetStaffAsync lists, so a row read can be saved back.
    /// </summary>
    Task SaveStaffSetupAsync(StaffSetupDto dto, CancellationToken ct = default);
    Task<IReadOnlyList<AttendanceRowDto>> GetAttendanceAsync(DateTime day, CancellationToken ct = default);
    /// <summary>
    /// Attendance is read and saved per day with one row DTO type; the roster pair follows the same
    /// pattern keyed by week start.
    /// </summary>
    Task SaveAttendanceAsync(DateTime day, IReadOnlyList<AttendanceRowDto> rows, CancellationToken ct = default);
    Task<IReadOnlyList<RosterRowDto>> GetRosterAsync(DateTime weekStart, CancellationToken ct = default);
    Task SaveRosterAsync(DateTime weekStart, IReadOnlyList<RosterRowDto> rows, CancellationToken ct = default);
    Task<IReadOnlyList<SalaryLineDto>> GetSalarySheetAsync(int year, int month, CancellationToken ct = default);
    Task<int> PostSalariesAsync(PostSalariesDto dto, CancellationToken ct = default);
    Task<IReadOnlyList<StaffPerformanceDto>> GetStaffPerformanceAsync(DateTime from, DateTime to, CancellationToken ct = default);

    // ── Maintenance / safety / assets ──────────────────────────────────────────
    Task<IReadOnlyList<DueItemDto>> GetDueItemsAsync(int withinDays, CancellationToken ct = default);
    Task<IReadOnlyList<SafetyCheckDto>> GetSafetyChecklistAsync(DateTime day, CancellationToken ct = default);
    /// <summary>
    /// Saves the same SafetyCheckDto type the read returns and also records a userId.
    /// </summary>
    Task SaveSafetyChecklistAsync(DateTime day, IReadOnlyList<SafetyCheckDto> items, int userId, CancellationToken ct = default);
    Task<IReadOnlyList<GeneratorMonthDto>> GetGeneratorSummaryAsync(int year, CancellationToken ct = default);
    Task<IReadOnlyList<NozzleDowntimeDto>> GetNozzleDowntimeAsync(DateTime from, DateTime to, CancellationToken ct = default);
    Task<IReadOnlyList<AssetDepreciationDto>> GetAssetDepreciationAsync(DateTime asOf, CancellationToken ct = default);
    /// <summary>
    /// Posting takes a year and month and returns an int, while the depreciation read takes a
    /// single asOf date.
    /// </summary>
    Task<int> PostDepreciationAsync(int year, int month, CancellationToken ct = default);
    Task<IReadOnlyList<CctvCheckDto>> GetCctvChecksAsync(DateTime from, DateTime to, CancellationToken ct = default);

    // ── Shop / services / combos ───────────────────────────────────────────────
    Task<IReadOnlyList<ShopProductDto>> GetShopProductsAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns a string, unlike the service ticket and oil change recorders, which return an int.
    /// </summary>
    Task<string> RecordShopSaleAsync(ShopSaleDto dto, CancellationToken ct = default);
    Task<IReadOnlyList<ServicePriceDto>> GetServicePricesAsync(CancellationToken ct = default);
    Task<int> RecordServiceTicketAsync(ServiceTicketDto dto, CancellationToken ct = default);
    Task<int> RecordOilChangeAsync(OilChangeDto dto, CancellationToken ct = default);
    Task<int> SendServiceRemindersAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ComboRuleDto>> GetComboRulesAsync(CancellationToken ct = default);
    /// <summary>
    /// Looks up a combo by a liters amount; GiveComboItemAsync takes a product, quantity and note
    /// separately.
    /// </summary>
    Task<ComboRuleDto> GetComboForLitersAsync(decimal liters, CancellationToken ct = default);
    Task GiveComboItemAsync(int productId, decimal qty, string note, CancellationToken ct = default);

    // ── Analytics ──────────────────────────────────────────────────────────────
    Task<IReadOnlyList<PnlLineDto>> GetStationPnlAsync(int year, int month, CancellationToken ct = default);
    Task<IReadOnlyList<LitersByMonthDto>> GetLitersByMonthAsync(int year, CancellationToken ct = default);
    Task<IReadOnlyList<HourlySalesDto>> GetHourlySalesAsync(DateTime from, DateTime to, CancellationToken ct = default);
    Task<IReadOnlyList<NozzleShareDto>> GetNozzleShareAsync(DateTime from, DateTime to, CancellationToken ct = default);
    /// <summary>
    /// Takes a count of months instead of a date range, unlike the other analytics reads here.
    /// </summary>
    Task<IReadOnlyList<GainLossMonthDto>> GetGainLossTrendAsync(int months, CancellationToken ct = default);
    Task<IReadOnlyList<SalesMixDto>> GetSalesMixAsync(DateTime from, DateTime to, CancellationToken ct = default);
    Task<IReadOnlyList<MonthlyReturnDto>> GetMonthlyReturnAsync(int year, int month, CancellationToken ct = default);

    // ── Imports / admin ────────────────────────────────────────────────────────
    Task<PumpImportResultDto> ImportControllerReadingsAsync(int shiftSessionId, string csv, CancellationToken ct = default);
    /// <summary>
    /// All three imports return PumpImportResultDto; controller readings target one shift session,
    /// the tank gauge import records a userId, and the attendance import takes text rather than
    /// csv.
    /// </summary>
    Task<PumpImportResultDto> ImportTankGaugeAsync(string csv, int userId, CancellationToken ct = default);
    /// <summary>
    /// The action is passed as a string and the result is only a bool.
    /// </summary>
    Task<bool> SendOwnerCodeAsync(string action, CancellationToken ct = default);
    Task<BackupStatusDto> GetBackupStatusAsync(CancellationToken ct = default);
    Task<IReadOnlyList<YearEndItemDto>> GetYearEndChecklistAsync(int year, CancellationToken ct = default);
    Task<IReadOnlyList<PriceChangeEffectDto>> GetPriceChangeEffectAsync(DateTime from, DateTime to, CancellationToken ct = default);
    /// <summary>
    /// Takes supplier, liters and unit cost as plain values rather than an order id.
    /// </summary>
    Task<FuelOrderFundingDto> GetFuelOrderFundingAsync(int supplierId, decimal liters, decimal unitCost, CancellationToken ct = default);
    Task<PumpImportResultDto> ImportAttendanceDeviceAsync(string text, CancellationToken ct = default);
}
