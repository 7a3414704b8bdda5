/*
 * Implements IPumpRoutineApiClient by calling an IPumpRoutineService instance held in memory. Each
 * client method maps one-to-one onto the service method of the same name, with the same arguments
 * in the same order. No method adds logic of its own: arguments, including the cancellation token,
 * go through untouched, and the Task the service returns goes back to the caller as is. The only
 * state is the service reference received at construction, which every method reads and none
 * replaces. Nothing is cached, retried, validated or translated here, so behaviour, errors and
 * results all come from the service implementation.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// Every member is an expression-bodied method without async, so no state machine is built and the
/// caller awaits the service's own Task. An exception a service method throws before returning a
/// Task therefore reaches the caller at the call itself, not at the await.
/// </summary>
public class DirectPumpRoutineApiClient : IPumpRoutineApiClient
{
    /// <summary>
    /// Readonly, so the service chosen at construction serves every call for the lifetime of this
    /// client. Calls from several callers all reach this same instance, so any lifetime or
    /// threading limits of the service carry over directly.
    /// </summary>
    private readonly IPumpRoutineService _service;

    /// <summary>
    /// Takes its one dependency through the constructor, which suits container wiring. The instance
    /// is stored as given, with no wrapping, so what is injected is exactly what every method
    /// calls.
    /// </summary>
    public DirectPumpRoutineApiClient(IPumpRoutineService service)
    {
        _service = service;
    }

    /// <summary>
    /// The nullable result comes back unchanged, so a null from the service reaches the caller as
    /// null rather than zero, and callers must handle both cases.
    /// </summary>
    public Task<decimal?> GetLastCashLeftInDrawerAsync(int terminalId, CancellationToken ct = default)
        => _service.GetLastCashLeftInDrawerAsync(terminalId, ct);

    /// <summary>
    /// cashLeftInDrawer may be null and is forwarded as null. The wrapper never substitutes a
    /// default such as 0, so the service alone decides what null means.
    /// </summary>
    public Task SaveCloseExtrasAsync(int shiftSessionId, string cashCountDetail, decimal? cashLeftInDrawer, CancellationToken ct = default)
        => _service.SaveCloseExtrasAsync(shiftSessionId, cashCountDetail, cashLeftInDrawer, ct);

    public Task SaveOpenChecklistAsync(int shiftSessionId, string checklist, CancellationToken ct = default)
        => _service.SaveOpenChecklistAsync(shiftSessionId, checklist, ct);

    /// <summary>
    /// Returns the service's string as produced. The wrapper alters neither the checklist text
    /// saved through SaveOpenChecklistAsync nor the text read back here.
    /// </summary>
    public Task<string> GetOpenChecklistAsync(int shiftSessionId, CancellationToken ct = default)
        => _service.GetOpenChecklistAsync(shiftSessionId, ct);

    public Task<IReadOnlyList<HandoverMeterDto>> GetHandoverMetersAsync(int shiftSessionId, CancellationToken ct = default)
        => _service.GetHandoverMetersAsync(shiftSessionId, ct);

    /// <summary>
    /// The dto reference goes through with no copy made here, so the service sees the caller's
    /// object, and the int result is handed back exactly as the service returns it.
    /// </summary>
    public Task<int> RecordHandoverAsync(CreateHandoverDto dto, CancellationToken ct = default)
        => _service.RecordHandoverAsync(dto, ct);

    public Task DeleteHandoverAsync(int id, CancellationToken ct = default)
        => _service.DeleteHandoverAsync(id, ct);

    public Task<IReadOnlyList<HandoverSegmentDto>> GetHandoverSegmentsAsync(int shiftSessionId, CancellationToken ct = default)
        => _service.GetHandoverSegmentsAsync(shiftSessionId, ct);

    public Task<decimal> GetUsualLitersForReadingAsync(int readingId, CancellationToken ct = default)
        => _service.GetUsualLitersForReadingAsync(readingId, ct);

    /// <summary>
    /// rolloverAt is forwarded unscaled, so how the rollover value is interpreted belongs to the
    /// service.
    /// </summary>
    public Task SetMeterRolloverAsync(int nozzleId, decimal rolloverAt, CancellationToken ct = default)
        => _service.SetMeterRolloverAsync(nozzleId, rolloverAt, ct);

    public Task SetReadingPhotoAsync(int readingId, string photoPath, CancellationToken ct = default)
        => _service.SetReadingPhotoAsync(readingId, photoPath, ct);

    public Task<string> GetReadingPhotoAsync(int readingId, CancellationToken ct = default)
        => _service.GetReadingPhotoAsync(readingId, ct);

    public Task<IReadOnlyList<UserPinStatusDto>> GetUserPinsAsync(CancellationToken ct = default)
        => _service.GetUserPinsAsync(ct);

    /// <summary>
    /// The pin string is handed over exactly as entered, with no trimming or transformation in this
    /// layer. VerifyUserPinAsync passes its pin untouched in the same way, so the two calls meet
    /// the service with identical text for identical input.
    /// </summary>
    public Task SetUserPinAsync(int userId, string pin, CancellationToken ct = default)
        => _service.SetUserPinAsync(userId, pin, ct);

    public Task<bool> VerifyUserPinAsync(int userId, string pin, CancellationToken ct = default)
        => _service.VerifyUserPinAsync(userId, pin, ct);

    /// <summary>
    /// DateTime arguments keep their Kind and time of day because nothing here truncates to a date.
    /// For example, a value at 14:30 on a given day reaches the service with 14:30 still set.
    /// </summary>
    public Task<PumpDaySummaryDto> GetDaySummaryAsync(DateTime day, CancellationToken ct = default)
        => _service.GetDaySummaryAsync(day, ct);

    /// <summary>
    /// from and to are passed in the order given and are not compared here, so a range with from
    /// after to is forwarded as such.
    /// </summary>
    public Task<IReadOnlyList<PumpDaySummaryDto>> GetDaySummariesAsync(DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetDaySummariesAsync(from, to, ct);

    /// <summary>
    /// userId and notes are forwarded alongside the day. This client does not look up any signed-in
    /// user, so the caller supplies whichever user id the service receives.
    /// </summary>
    public Task ApproveDayAsync(DateTime day, int userId, string notes, CancellationToken ct = default)
        => _service.ApproveDayAsync(day, userId, notes, ct);

    public Task UnapproveDayAsync(DateTime day, CancellationToken ct = default)
        => _service.UnapproveDayAsync(day, ct);

    public Task<IReadOnlyList<DeliveryQualityDto>> GetDeliveryQualityAsync(DateTime from, DateTime to, string search, CancellationToken ct = default)
        => _service.GetDeliveryQualityAsync(from, to, search, ct);

    public Task SaveUnloadChecklistAsync(int receiptId, string checklist, CancellationToken ct = default)
        => _service.SaveUnloadChecklistAsync(receiptId, checklist, ct);

    public Task<IReadOnlyList<WaterTrendDto>> GetWaterTrendAsync(CancellationToken ct = default)
        => _service.GetWaterTrendAsync(ct);

    public Task<IReadOnlyList<LeakCheckDto>> GetLeakChecksAsync(DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetLeakChecksAsync(from, to, ct);

    public Task<IReadOnlyList<FuelReorderDto>> GetFuelReorderAsync(CancellationToken ct = default)
        => _service.GetFuelReorderAsync(ct);

    public Task<int> CreateFuelOrderAsync(CreateFuelOrderDto dto, CancellationToken ct = default)
        => _service.CreateFuelOrderAsync(dto, ct);

    public Task<IReadOnlyList<FuelOrderDto>> GetFuelOrdersAsync(bool openOnly, CancellationToken ct = default)
        => _service.GetFuelOrdersAsync(openOnly, ct);

    public Task<int> TransferBetweenTanksAsync(TankTransferDto dto, int userId, CancellationToken ct = default)
        => _service.TransferBetweenTanksAsync(dto, userId, ct);

    /// <summary>
    /// The shape DTO is passed by reference, and the generated list is returned exactly as the
    /// service builds it.
    /// </summary>
    public Task<IReadOnlyList<TankDipChartEntryDto>> GenerateDipChartAsync(DipChartShapeDto shape, CancellationToken ct = default)
        => _service.GenerateDipChartAsync(shape, ct);

    public Task<IReadOnlyList<string>> CheckDipChartAsync(int tankId, CancellationToken ct = default)
        => _service.CheckDipChartAsync(tankId, ct);

    /// <summary>
    /// year and month are plain ints with no range handling in this layer. A month of 13 or a year
    /// of 0 would reach the service unchanged.
    /// </summary>
    public Task<IReadOnlyList<MonthEndCheckDto>> GetMonthEndCheckAsync(int year, int month, CancellationToken ct = default)
        => _service.GetMonthEndCheckAsync(year, month, ct);

    public Task<IReadOnlyList<StationRegisterDto>> GetRegisterAsync(string kind, DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetRegisterAsync(kind, from, to, ct);

    /// <summary>
    /// withinDays is forwarded as is, including zero or negative values.
    /// </summary>
    public Task<IReadOnlyList<StationRegisterDto>> GetRegisterDueAsync(int withinDays, CancellationToken ct = default)
        => _service.GetRegisterDueAsync(withinDays, ct);

    public Task<int> SaveRegisterEntryAsync(SaveStationRegisterDto dto, CancellationToken ct = default)
        => _service.SaveRegisterEntryAsync(dto, ct);

    public Task DeleteRegisterEntryAsync(int id, CancellationToken ct = default)
        => _service.DeleteRegisterEntryAsync(id, ct);

    public Task<IReadOnlyList<FuelPriceDto>> GetUpcomingPricesAsync(CancellationToken ct = default)
        => _service.GetUpcomingPricesAsync(ct);

    public Task<decimal?> GetLastFuelCostAsync(int productId, CancellationToken ct = default)
        => _service.GetLastFuelCostAsync(productId, ct);

    public Task<IReadOnlyList<FuelMarginDto>> GetFuelMarginAsync(DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetFuelMarginAsync(from, to, ct);

    public Task<IReadOnlyList<FleetCollectionDto>> GetFleetCollectionsAsync(CancellationToken ct = default)
        => _service.GetFleetCollectionsAsync(ct);

    public Task SetPrepaidOnlyAsync(int customerId, bool prepaidOnly, CancellationToken ct = default)
        => _service.SetPrepaidOnlyAsync(customerId, prepaidOnly, ct);

    /// <summary>
    /// The id list is the caller's own instance. Nothing is copied here, so the service receives
    /// the very list the caller built.
    /// </summary>
    public Task<int> SendFleetStatementsAsync(IReadOnlyList<int> customerIds, CancellationToken ct = default)
        => _service.SendFleetStatementsAsync(customerIds, ct);

    public Task<int> SendDueRemindersAsync(bool force, CancellationToken ct = default)
        => _service.SendDueRemindersAsync(force, ct);

    /// <summary>
    /// percent is forwarded without scaling, so whether 2 means two percent is settled by the
    /// service alone.
    /// </summary>
    public Task<IReadOnlyList<string>> ChargeLateFeesAsync(decimal percent, CancellationToken ct = default)
        => _service.ChargeLateFeesAsync(percent, ct);

    public Task<int> ReceiveWithDiscountAsync(ReceiveWithDiscountDto dto, CancellationToken ct = default)
        => _service.ReceiveWithDiscountAsync(dto, ct);

    /// <summary>
    /// The HTML comes back as a single string from the service, and this client does not alter or
    /// wrap it.
    /// </summary>
    public Task<string> BuildStatementHtmlAsync(int customerId, DateTime from, DateTime to, CancellationToken ct = default)
        => _service.BuildStatementHtmlAsync(customerId, from, to, ct);

    /// <summary>
    /// A null customerId is forwarded as null rather than replaced with an id, so the service
    /// decides what an absent customer means.
    /// </summary>
    public Task<IReadOnlyList<FuelCouponDto>> GetCouponsAsync(int? customerId, CancellationToken ct = default)
        => _service.GetCouponsAsync(customerId, ct);

    public Task<IReadOnlyList<FuelCouponDto>> IssueCouponsAsync(IssueCouponsDto dto, CancellationToken ct = default)
        => _service.IssueCouponsAsync(dto, ct);

    public Task SetCouponBlockedAsync(int couponId, bool blocked, CancellationToken ct = default)
        => _service.SetCouponBlockedAsync(couponId, blocked, ct);

    public Task<FuelCouponDto> FindCouponAsync(string code, CancellationToken ct = default)
        => _service.FindCouponAsync(code, ct);

    /// <summary>
    /// Five values travel together in one call. odometerKm, photoPath, signaturePath and couponCode
    /// match the service signature position by position. Because photoPath and signaturePath are
    /// both strings, reordering parameters on either side would still compile but would swap the
    /// two paths.
    /// </summary>
    public Task SetSlipExtrasAsync(int slipId, decimal? odometerKm, string photoPath, string signaturePath, string couponCode, CancellationToken ct = default)
        => _service.SetSlipExtrasAsync(slipId, odometerKm, photoPath, signaturePath, couponCode, ct);

    public Task<IReadOnlyList<VehicleUsageDto>> GetVehicleUsageAsync(DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetVehicleUsageAsync(from, to, ct);

    public Task<IReadOnlyList<DriverCreditDto>> GetCreditByDriverAsync(DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetCreditByDriverAsync(from, to, ct);

    public Task<IReadOnlyList<VehicleAnomalyDto>> GetVehicleAnomaliesAsync(DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetVehicleAnomaliesAsync(from, to, ct);

    public Task<IReadOnlyList<CashBookDayDto>> GetCashBookDaysAsync(DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetCashBookDaysAsync(from, to, ct);

    public Task<IReadOnlyList<BankLineDto>> GetBankLinesAsync(int accountId, DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetBankLinesAsync(accountId, from, to, ct);

    /// <summary>
    /// clearedOn and statementRef are forwarded together with the id list, and a null clearedOn is
    /// passed through unchanged.
    /// </summary>
    public Task SetClearedAsync(IReadOnlyList<int> lineIds, DateTime? clearedOn, string statementRef, CancellationToken ct = default)
        => _service.SetClearedAsync(lineIds, clearedOn, statementRef, ct);

    /// <summary>
    /// asOf and clearedOnly are forwarded unchanged, and the decimal balance is whatever the
    /// service computes for that account.
    /// </summary>
    public Task<decimal> GetBookBalanceAsync(int accountId, DateTime asOf, bool clearedOnly, CancellationToken ct = default)
        => _service.GetBookBalanceAsync(accountId, asOf, clearedOnly, ct);

    public Task<IReadOnlyList<SupplierDueDto>> GetSupplierDuesAsync(CancellationToken ct = default)
        => _service.GetSupplierDuesAsync(ct);

    public Task<SafeSummaryDto> GetSafeSummaryAsync(CancellationToken ct = default)
        => _service.GetSafeSummaryAsync(ct);

    /// <summary>
    /// bankAccountId is nullable and forwarded as given, and the returned int comes straight from
    /// the service.
    /// </summary>
    public Task<int> DepositSafeToBankAsync(decimal amount, int? bankAccountId, string slipNo, int userId, CancellationToken ct = default)
        => _service.DepositSafeToBankAsync(amount, bankAccountId, slipNo, userId, ct);

    public Task<IReadOnlyList<DailyProfitDto>> GetDailyProfitAsync(DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetDailyProfitAsync(from, to, ct);

    public Task<IReadOnlyList<ExpenseBudgetDto>> GetExpenseBudgetAsync(int year, int month, CancellationToken ct = default)
        => _service.GetExpenseBudgetAsync(year, month, ct);

    /// <summary>
    /// A null monthlyBudget goes to the service as null rather than 0.
    /// </summary>
    public Task SetExpenseBudgetAsync(int categoryId, decimal? monthlyBudget, CancellationToken ct = default)
        => _service.SetExpenseBudgetAsync(categoryId, monthlyBudget, ct);

    public Task<IReadOnlyList<RecurringExpenseDto>> GetRecurringExpensesAsync(CancellationToken ct = default)
        => _service.GetRecurringExpensesAsync(ct);

    /// <summary>
    /// rule is an unparsed string here and nextDueDate may be null. Both reach the service
    /// untouched.
    /// </summary>
    public Task SetExpenseRecurringAsync(int expenseId, string rule, DateTime? nextDueDate, CancellationToken ct = default)
        => _service.SetExpenseRecurringAsync(expenseId, rule, nextDueDate, ct);

    public Task<int> PostDueRecurringExpensesAsync(CancellationToken ct = default)
        => _service.PostDueRecurringExpensesAsync(ct);

    public Task<IReadOnlyList<StaffSetupDto>> GetStaffAsync(CancellationToken ct = default)
        => _service.GetStaffAsync(ct);

    public Task SaveStaffSetupAsync(StaffSetupDto dto, CancellationToken ct = default)
        => _service.SaveStaffSetupAsync(dto, ct);

    public Task<IReadOnlyList<AttendanceRowDto>> GetAttendanceAsync(DateTime day, CancellationToken ct = default)
        => _service.GetAttendanceAsync(day, ct);

    /// <summary>
    /// The rows list and the day are forwarded together. This client neither filters rows nor
    /// checks that they belong to the given day.
    /// </summary>
    public Task SaveAttendanceAsync(DateTime day, IReadOnlyList<AttendanceRowDto> rows, CancellationToken ct = default)
        => _service.SaveAttendanceAsync(day, rows, ct);

    public Task<IReadOnlyList<RosterRowDto>> GetRosterAsync(DateTime weekStart, CancellationToken ct = default)
        => _service.GetRosterAsync(weekStart, ct);

    public Task SaveRosterAsync(DateTime weekStart, IReadOnlyList<RosterRowDto> rows, CancellationToken ct = default)
        => _service.SaveRosterAsync(weekStart, rows, ct);

    public Task<IReadOnlyList<SalaryLineDto>> GetSalarySheetAsync(int year, int month, CancellationToken ct = default)
        => _service.GetSalarySheetAsync(year, month, ct);

    public Task<int> PostSalariesAsync(PostSalariesDto dto, CancellationToken ct = default)
        => _service.PostSalariesAsync(dto, ct);

    public Task<IReadOnlyList<StaffPerformanceDto>> GetStaffPerformanceAsync(DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetStaffPerformanceAsync(from, to, ct);

    public Task<IReadOnlyList<DueItemDto>> GetDueItemsAsync(int withinDays, CancellationToken ct = default)
        => _service.GetDueItemsAsync(withinDays, ct);

    public Task<IReadOnlyList<SafetyCheckDto>> GetSafetyChecklistAsync(DateTime day, CancellationToken ct = default)
        => _service.GetSafetyChecklistAsync(day, ct);

    /// <summary>
    /// userId travels with the checklist items, so the caller decides which user id accompanies the
    /// save.
    /// </summary>
    public Task SaveSafetyChecklistAsync(DateTime day, IReadOnlyList<SafetyCheckDto> items, int userId, CancellationToken ct = default)
        => _service.SaveSafetyChecklistAsync(day, items, userId, ct);

    public Task<IReadOnlyList<GeneratorMonthDto>> GetGeneratorSummaryAsync(int year, CancellationToken ct = default)
        => _service.GetGeneratorSummaryAsync(year, ct);

    public Task<IReadOnlyList<NozzleDowntimeDto>> GetNozzleDowntimeAsync(DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetNozzleDowntimeAsync(from, to, ct);

    public Task<IReadOnlyList<AssetDepreciationDto>> GetAssetDepreciationAsync(DateTime asOf, CancellationToken ct = default)
        => _service.GetAssetDepreciationAsync(asOf, ct);

    public Task<int> PostDepreciationAsync(int year, int month, CancellationToken ct = default)
        => _service.PostDepreciationAsync(year, month, ct);

    public Task<IReadOnlyList<CctvCheckDto>> GetCctvChecksAsync(DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetCctvChecksAsync(from, to, ct);

    public Task<IReadOnlyList<ShopProductDto>> GetShopProductsAsync(CancellationToken ct = default)
        => _service.GetShopProductsAsync(ct);

    public Task<string> RecordShopSaleAsync(ShopSaleDto dto, CancellationToken ct = default)
        => _service.RecordShopSaleAsync(dto, ct);

    public Task<IReadOnlyList<ServicePriceDto>> GetServicePricesAsync(CancellationToken ct = default)
        => _service.GetServicePricesAsync(ct);

    public Task<int> RecordServiceTicketAsync(ServiceTicketDto dto, CancellationToken ct = default)
        => _service.RecordServiceTicketAsync(dto, ct);

    public Task<int> RecordOilChangeAsync(OilChangeDto dto, CancellationToken ct = default)
        => _service.RecordOilChangeAsync(dto, ct);

    public Task<int> SendServiceRemindersAsync(CancellationToken ct = default)
        => _service.SendServiceRemindersAsync(ct);

    public Task<IReadOnlyList<ComboRuleDto>> GetComboRulesAsync(CancellationToken ct = default)
        => _service.GetComboRulesAsync(ct);

    /// <summary>
    /// liters is forwarded as a decimal with no rounding, so 20.5 reaches the service as 20.5.
    /// </summary>
    public Task<ComboRuleDto> GetComboForLitersAsync(decimal liters, CancellationToken ct = default)
        => _service.GetComboForLitersAsync(liters, ct);

    public Task GiveComboItemAsync(int productId, decimal qty, string note, CancellationToken ct = default)
        => _service.GiveComboItemAsync(productId, qty, note, ct);

    public Task<IReadOnlyList<PnlLineDto>> GetStationPnlAsync(int year, int month, CancellationToken ct = default)
        => _service.GetStationPnlAsync(year, month, ct);

    public Task<IReadOnlyList<LitersByMonthDto>> GetLitersByMonthAsync(int year, CancellationToken ct = default)
        => _service.GetLitersByMonthAsync(year, ct);

    public Task<IReadOnlyList<HourlySalesDto>> GetHourlySalesAsync(DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetHourlySalesAsync(from, to, ct);

    public Task<IReadOnlyList<NozzleShareDto>> GetNozzleShareAsync(DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetNozzleShareAsync(from, to, ct);

    public Task<IReadOnlyList<GainLossMonthDto>> GetGainLossTrendAsync(int months, CancellationToken ct = default)
        => _service.GetGainLossTrendAsync(months, ct);

    public Task<IReadOnlyList<SalesMixDto>> GetSalesMixAsync(DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetSalesMixAsync(from, to, ct);

    public Task<IReadOnlyList<MonthlyReturnDto>> GetMonthlyReturnAsync(int year, int month, CancellationToken ct = default)
        => _service.GetMonthlyReturnAsync(year, month, ct);

    /// <summary>
    /// The whole CSV text is passed as one string. No file reading, splitting or encoding happens
    /// in this client, and the PumpImportResultDto is returned as the service builds it.
    /// </summary>
    public Task<PumpImportResultDto> ImportControllerReadingsAsync(int shiftSessionId, string csv, CancellationToken ct = default)
        => _service.ImportControllerReadingsAsync(shiftSessionId, csv, ct);

    /// <summary>
    /// Same pass-through as the controller import, with userId forwarded alongside the CSV text.
    /// </summary>
    public Task<PumpImportResultDto> ImportTankGaugeAsync(string csv, int userId, CancellationToken ct = default)
        => _service.ImportTankGaugeAsync(csv, userId, ct);

    /// <summary>
    /// The action string is forwarded verbatim, and the bool result is the service's own,
    /// unchanged.
    /// </summary>
    public Task<bool> SendOwnerCodeAsync(string action, CancellationToken ct = default)
        => _service.SendOwnerCodeAsync(action, ct);

    public Task<BackupStatusDto> GetBackupStatusAsync(CancellationToken ct = default)
        => _service.GetBackupStatusAsync(ct);

    public Task<IReadOnlyList<YearEndItemDto>> GetYearEndChecklistAsync(int year, CancellationToken ct = default)
        => _service.GetYearEndChecklistAsync(year, ct);

    public Task<IReadOnlyList<PriceChangeEffectDto>> GetPriceChangeEffectAsync(DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetPriceChangeEffectAsync(from, to, ct);

    /// <summary>
    /// The three query values keep the service's parameter order. liters and unitCost are both
    /// decimal, so swapping them here would compile without any error.
    /// </summary>
    public Task<FuelOrderFundingDto> GetFuelOrderFundingAsync(int supplierId, decimal liters, decimal unitCost, CancellationToken ct = default)
        => _service.GetFuelOrderFundingAsync(supplierId, liters, unitCost, ct);

    /// <summary>
    /// The attendance text is forwarded whole. The same PumpImportResultDto type used by the two
    /// CSV imports comes back unchanged.
    /// </summary>
    public Task<PumpImportResultDto> ImportAttendanceDeviceAsync(string text, CancellationToken ct = default)
        => _service.ImportAttendanceDeviceAsync(text, ct);
}
