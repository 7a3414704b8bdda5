using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Runs the monthly owner report and customer statements, the daily near-expiry alert, and
/// recurring expense templates. All settings are stored as strings through the settings service.
/// </summary>
public class AutomationService : IAutomationService
{
    private readonly RetailPosDbContext      _db;
    private readonly IMonthlyReportPackageService _monthlyReportService;
    private readonly IStatementService       _statementService;
    private readonly IWhatsAppService        _whatsAppService;
    private readonly IExpenseService         _expenseService;
    private readonly ISystemSettingsService  _settingsService;

    public AutomationService(
        RetailPosDbContext      db,
        IMonthlyReportPackageService monthlyReportService,
        IStatementService       statementService,
        IWhatsAppService        whatsAppService,
        IExpenseService         expenseService,
        ISystemSettingsService  settingsService)
    {
        _db                   = db;
        _monthlyReportService = monthlyReportService;
        _statementService     = statementService;
        _whatsAppService      = whatsAppService;
        _expenseService       = expenseService;
        _settingsService      = settingsService;
    }

    /// <summary>
    /// Each typed getter returns the default when the key is missing or its value does not parse.
    /// Parsing uses the current culture, the same one ToString uses when saving.
    /// </summary>
    private async Task<bool> GetBoolSettingAsync(string key, bool defaultValue, CancellationToken ct)
    {
        var raw = await _settingsService.GetValueAsync(key, ct);
        return bool.TryParse(raw, out var b) ? b : defaultValue;
    }

    private async Task<decimal> GetDecimalSettingAsync(string key, decimal defaultValue, CancellationToken ct)
    {
        var raw = await _settingsService.GetValueAsync(key, ct);
        return decimal.TryParse(raw, out var d) ? d : defaultValue;
    }

    private async Task<int> GetIntSettingAsync(string key, int defaultValue, CancellationToken ct)
    {
        var raw = await _settingsService.GetValueAsync(key, ct);
        return int.TryParse(raw, out var i) ? i : defaultValue;
    }

    /// <summary>
    /// Returns null when the value is unset or does not parse.
    /// </summary>
    private async Task<DateTime?> GetNullableDateTimeSettingAsync(string key, CancellationToken ct)
    {
        var raw = await _settingsService.GetValueAsync(key, ct);
        return DateTime.TryParse(raw, out var dt) ? dt : null;
    }

    public async Task<AutomationSettingsDto> GetSettingsAsync(CancellationToken ct = default)
    {
        var monthlyEnabled      = await GetBoolSettingAsync("Automation.MonthlyReportEnabled", false, ct);
        var monthlyRunDay       = await GetIntSettingAsync("Automation.MonthlyReportRunDay", 1, ct);
        // Null becomes empty so the DTO never carries a null number.
        var ownerNumber         = await _settingsService.GetValueAsync("Automation.OwnerWhatsAppNumber", ct) ?? string.Empty;
        var autoApply           = await GetBoolSettingAsync("Automation.AutoApplyLowRiskMobileEntries", false, ct);
        var lowTankEnabled      = await GetBoolSettingAsync("Automation.LowTankAlertEnabled", false, ct);
        var lowTankThreshold    = await GetDecimalSettingAsync("Automation.LowTankAlertThresholdLiters", 500m, ct);
        var gainLossEnabled     = await GetBoolSettingAsync("Automation.GainLossAlertEnabled", false, ct);
        var gainLossThreshold   = await GetDecimalSettingAsync("Automation.GainLossAlertThresholdPct", 0.5m, ct);
        var complianceEnabled   = await GetBoolSettingAsync("Automation.NozzleComplianceAlertEnabled", false, ct);
        var complianceDays      = await GetIntSettingAsync("Automation.NozzleComplianceDays", 90, ct);
        var nearExpiryEnabled   = await GetBoolSettingAsync("Automation.NearExpiryAlertEnabled", false, ct);
        var nearExpiryDays      = await GetIntSettingAsync("Automation.NearExpiryDays", 90, ct);
        var lastMonthlyRunAt    = await GetNullableDateTimeSettingAsync("Automation.LastMonthlyRunAt", ct);
        var lastDailyCheckAt    = await GetNullableDateTimeSettingAsync("Automation.LastDailyCheckAt", ct);
        var autoApproveBookedOrders      = await GetBoolSettingAsync("Automation.AutoApproveBookedOrdersEnabled", false, ct);
        var autoApproveBookedOrdersMaxValue = await GetDecimalSettingAsync("Automation.AutoApproveBookedOrdersMaxValue", 0m, ct);
        var enableQuickTankSaleEntry     = await GetBoolSettingAsync("Automation.EnableQuickTankSaleEntry", false, ct);
        // Unlike the other flags, this one defaults to true when unset.
        var fuelBubbleSheetsEnabled      = await GetBoolSettingAsync("Automation.FuelBubbleSheetsEnabled", true, ct);

        var checkHighReadings         = await GetBoolSettingAsync("Automation.Check.HighReadings", false, ct);
        var checkFuelCreditLimit      = await GetBoolSettingAsync("Automation.Check.FuelCreditLimit", false, ct);
        var checkFuelMinPrice         = await GetBoolSettingAsync("Automation.Check.FuelMinPrice", false, ct);
        var checkRetailStock          = await GetBoolSettingAsync("Automation.Check.RetailStock", false, ct);
        var checkFuelStock            = await GetBoolSettingAsync("Automation.Check.FuelStock", false, ct);
        var checkSettleHasSales       = await GetBoolSettingAsync("Automation.Check.SettleHasSales", false, ct);
        var checkCardWithinWalkIn     = await GetBoolSettingAsync("Automation.Check.CardWithinWalkIn", false, ct);
        var checkCreditWithinMeters   = await GetBoolSettingAsync("Automation.Check.CreditWithinMeters", false, ct);
        var checkAllNozzleReadings    = await GetBoolSettingAsync("Automation.Check.AllNozzleReadings", false, ct);

        return new AutomationSettingsDto(
            monthlyEnabled, monthlyRunDay, ownerNumber, autoApply,
            lowTankEnabled, lowTankThreshold,
            gainLossEnabled, gainLossThreshold,
            complianceEnabled, complianceDays,
            nearExpiryEnabled, nearExpiryDays,
            lastMonthlyRunAt, lastDailyCheckAt,
            autoApproveBookedOrders, autoApproveBookedOrdersMaxValue,
            enableQuickTankSaleEntry,
            fuelBubbleSheetsEnabled,
            checkHighReadings, checkFuelCreditLimit, checkFuelMinPrice,
            checkRetailStock, checkFuelStock, checkSettleHasSales,
            checkCardWithinWalkIn, checkCreditWithinMeters, checkAllNozzleReadings);
    }

    public async Task SaveSettingsAsync(AutomationSettingsDto dto, CancellationToken ct = default)
    {
        await _settingsService.SetValueAsync("Automation.MonthlyReportEnabled", dto.MonthlyReportAutomationEnabled.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.MonthlyReportRunDay", dto.MonthlyReportRunDay.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.OwnerWhatsAppNumber", dto.OwnerWhatsAppNumber, ct);
        await _settingsService.SetValueAsync("Automation.AutoApplyLowRiskMobileEntries", dto.AutoApplyLowRiskMobileEntries.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.LowTankAlertEnabled", dto.LowTankAlertEnabled.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.LowTankAlertThresholdLiters", dto.LowTankAlertThresholdLiters.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.GainLossAlertEnabled", dto.GainLossAlertEnabled.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.GainLossAlertThresholdPct", dto.GainLossAlertThresholdPct.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.NozzleComplianceAlertEnabled", dto.NozzleComplianceAlertEnabled.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.NozzleComplianceDays", dto.NozzleComplianceDays.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.NearExpiryAlertEnabled", dto.NearExpiryAlertEnabled.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.NearExpiryDays", dto.NearExpiryDays.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.AutoApproveBookedOrdersEnabled", dto.AutoApproveBookedOrdersEnabled.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.AutoApproveBookedOrdersMaxValue", dto.AutoApproveBookedOrdersMaxValue.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.EnableQuickTankSaleEntry", dto.EnableQuickTankSaleEntry.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.FuelBubbleSheetsEnabled", dto.FuelBubbleSheetsEnabled.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.Check.HighReadings", dto.CheckHighReadings.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.Check.FuelCreditLimit", dto.CheckFuelCreditLimit.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.Check.FuelMinPrice", dto.CheckFuelMinPrice.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.Check.RetailStock", dto.CheckRetailStock.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.Check.FuelStock", dto.CheckFuelStock.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.Check.SettleHasSales", dto.CheckSettleHasSales.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.Check.CardWithinWalkIn", dto.CheckCardWithinWalkIn.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.Check.CreditWithinMeters", dto.CheckCreditWithinMeters.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.Check.AllNozzleReadings", dto.CheckAllNozzleReadings.ToString(), ct);
    }

    public async Task<AutomationRunResultDto> RunMonthlyAutomationAsync(bool force, CancellationToken ct = default)
    {
        var settings = await GetSettingsAsync(ct);
        var details = new List<string>();

        // Force skips the enabled, already-ran and run-day checks, but not the owner number check
        // below.
        if (!force && !settings.MonthlyReportAutomationEnabled)
            return new AutomationRunResultDto("Monthly automation is disabled in settings.", details);

        var today = DateTime.Today;
        // Four-digit year, dash, two-digit month. Zero padding keeps the string equality check
        // below exact.
        var thisMonthKey = $"{today.Year:D4}-{today.Month:D2}";

        var lastRunKey = await _settingsService.GetValueAsync("Automation.LastMonthlyRunYearMonth", ct);
        if (!force && lastRunKey == thisMonthKey)
            return new AutomationRunResultDto("Already ran for this month.", details);

        // A run day past the current month's last day, such as 31 in a 30-day month, falls on
        // that month's last day.
        if (!force && today.Day < Math.Min(settings.MonthlyReportRunDay, DateTime.DaysInMonth(today.Year, today.Month)))
            return new AutomationRunResultDto(
                $"Not due yet - configured to run on day {settings.MonthlyReportRunDay}.", details);

        if (string.IsNullOrWhiteSpace(settings.OwnerWhatsAppNumber))
            return new AutomationRunResultDto("Owner WhatsApp number is not set - cannot send.", details);

        // Always reports on the previous calendar month; in January this is December of the prior
        // year.
        var reportMonth = today.AddMonths(-1);

        // Owner monthly report PDF
        try
        {
            var pdf = await _monthlyReportService.GenerateMonthlyPackageAsync(reportMonth.Year, reportMonth.Month, ct);
            var sendError = await _whatsAppService.SendDocumentAsync(
                settings.OwnerWhatsAppNumber,
                pdf,
                $"Monthly-Report-{reportMonth:yyyy-MM}.pdf",
                $"Monthly Business Report - {reportMonth:MMMM yyyy}",
                ct);
            details.Add(sendError == null ? "Monthly report sent to owner." : "Monthly report FAILED: " + sendError);
        }
        catch (Exception ex)
        {
            details.Add("Monthly report generation failed: " + ex.Message);
        }

        // Per-customer statements
        var periodStart = new DateTime(reportMonth.Year, reportMonth.Month, 1);
        // The last day of the report month at midnight. A 30-day month gives day 30, and February
        // gives 28 or 29.
        var periodEnd   = periodStart.AddMonths(1).AddDays(-1);

        var summary = await _statementService.GetStatementSummaryAsync(periodStart, periodEnd, ct);
        foreach (var row in summary)
        {
            // Each customer has its own try, so one failure does not stop the rest.
            try
            {
                // The customer's Phone is used as the WhatsApp destination.
                var customer = await _db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == row.CustomerId, ct);
                if (customer == null || string.IsNullOrWhiteSpace(customer.Phone))
                {
                    details.Add($"{row.CustomerName}: skipped - no WhatsApp number on file.");
                    continue;
                }

                var pdf = await _statementService.GenerateStatementPdfAsync(row.CustomerId, periodStart, periodEnd, ct);
                var sendError = await _whatsAppService.SendDocumentAsync(
                    customer.Phone,
                    pdf,
                    $"Statement-{customer.Name}-{reportMonth:yyyy-MM}.pdf",
                    $"Statement of Account - {reportMonth:MMMM yyyy}",
                    ct);
                details.Add($"{row.CustomerName}: " + (sendError == null ? "statement sent." : "FAILED - " + sendError));
            }
            catch (Exception ex)
            {
                details.Add($"{row.CustomerName}: statement generation failed - " + ex.Message);
            }
        }

        // Both run markers are written even when the report or every statement failed, so a failed
        // month is not retried until next month unless forced. The key is the month the job ran,
        // not the reported month.
        await _settingsService.SetValueAsync("Automation.LastMonthlyRunYearMonth", thisMonthKey, ct);
        // Stored as a UTC round-trip string.
        await _settingsService.SetValueAsync("Automation.LastMonthlyRunAt", DateTime.UtcNow.ToString("O"), ct);

        return new AutomationRunResultDto(
            $"Monthly automation complete - {summary.Count} customer statement(s) processed.", details);
    }

    public async Task<AutomationRunResultDto> RunDailyChecksAsync(CancellationToken ct = default)
    {
        var settings = await GetSettingsAsync(ct);
        var details = new List<string>();

        // The check time is still stamped, so the last run shows as recent even though no alert
        // could go out.
        if (string.IsNullOrWhiteSpace(settings.OwnerWhatsAppNumber))
        {
            await _settingsService.SetValueAsync("Automation.LastDailyCheckAt", DateTime.UtcNow.ToString("O"), ct);
            return new AutomationRunResultDto("Owner WhatsApp number is not set - alerts cannot be sent.", details);
        }

        // Near-expiry batch alert
        if (settings.NearExpiryAlertEnabled)
        {
            // With 90 days, batches expiring up to 90 days from today are included.
            var cutoff = DateTime.Today.AddDays(settings.NearExpiryDays);
            var nearExpiryBatches = await _db.ProductBatches.AsNoTracking()
                .Include(b => b.Product)
                .Where(b => b.QuantityOnHandBaseUnit > 0 && b.ExpiryDate != null && b.ExpiryDate >= DateTime.Today && b.ExpiryDate <= cutoff)
                .OrderBy(b => b.ExpiryDate)
                .ToListAsync(ct);

            if (nearExpiryBatches.Count > 0)
            {
                var lastAlertDate = await _settingsService.GetValueAsync("Automation.NearExpiryAlertSentDate", ct);
                // At most one alert every seven days. If the last alert went out on day 1, days 2
                // to 7 are skipped and day 8 sends again. A missing or unparsable stored date
                // never counts as too soon.
                var tooSoon = DateTime.TryParse(lastAlertDate, out var last) && (DateTime.Today - last.Date).TotalDays < 7;
                if (!tooSoon)
                {
                    // Lists only the 15 soonest-expiring batches, since the query sorts by expiry
                    // date. The rest appear only as a count: 20 batches list 15 and add " and 5
                    // more."
                    var list = string.Join(", ", nearExpiryBatches.Take(15).Select(b => $"{b.Product?.Name} (batch {b.BatchNo}, {b.QuantityOnHandBaseUnit:N0} units, expires {b.ExpiryDate:d})"));
                    var more = nearExpiryBatches.Count > 15 ? $" and {nearExpiryBatches.Count - 15} more." : ".";
                    var text = $"Near-expiry stock ({settings.NearExpiryDays} days or less): {list}{more} Consider a return to the distributor or a clearance push before these expire.";

                    var err = await _whatsAppService.SendTextMessageAsync(settings.OwnerWhatsAppNumber, text, ct);
                    details.Add(err == null ? $"Near-expiry alert sent - {nearExpiryBatches.Count} batch(es)." : "Near-expiry alert FAILED: " + err);
                    // The sent date is stored even when the send returned an error, so a failed
                    // alert is also held back for seven days.
                    await _settingsService.SetValueAsync("Automation.NearExpiryAlertSentDate", DateTime.Today.ToString("yyyy-MM-dd"), ct);
                }
            }
        }

        await _settingsService.SetValueAsync("Automation.LastDailyCheckAt", DateTime.UtcNow.ToString("O"), ct);

        return new AutomationRunResultDto(
            details.Count == 0 ? "Daily checks ran - nothing to report." : $"Daily checks ran - {details.Count} item(s).",
            details);
    }

    public async Task<List<RecurringExpenseTemplateDto>> GetRecurringTemplatesAsync(CancellationToken ct = default)
    {
        var rows = await _db.RecurringExpenseTemplates.AsNoTracking()
            .Include(t => t.Category)
            .OrderBy(t => t.DayOfMonth)
            .ToListAsync(ct);

        return rows.Select(t => new RecurringExpenseTemplateDto(
            t.Id,
            t.ExpenseType,
            t.CategoryId,
            t.Category?.Name ?? string.Empty,
            t.PaidTo,
            t.Description,
            t.Amount,
            t.PaymentMode.ToString(),
            t.DayOfMonth,
            t.IsActive,
            t.LastGeneratedYearMonth)).ToList();
    }

    public async Task<int> CreateRecurringTemplateAsync(UpsertRecurringExpenseTemplateDto dto, CancellationToken ct = default)
    {
        var entity = new RecurringExpenseTemplate
        {
            ExpenseType   = dto.ExpenseType,
            CategoryId    = dto.CategoryId,
            PaidTo        = dto.PaidTo,
            Description   = dto.Description,
            Amount        = dto.Amount,
            PaymentMode   = Enum.Parse<PaymentMode>(dto.PaymentMode),
            DayOfMonth    = dto.DayOfMonth,
            IsActive      = dto.IsActive,
        };

        _db.RecurringExpenseTemplates.Add(entity);
        await _db.SaveChangesAsync(ct);
        // The Id is set by the database during SaveChangesAsync.
        return entity.Id;
    }

    public async Task UpdateRecurringTemplateAsync(int id, UpsertRecurringExpenseTemplateDto dto, CancellationToken ct = default)
    {
        // Tracked on purpose, so the assignments below are saved.
        var existing = await _db.RecurringExpenseTemplates.FirstOrDefaultAsync(t => t.Id == id, ct)
            ?? throw new KeyNotFoundException($"Recurring expense template {id} not found.");

        existing.ExpenseType = dto.ExpenseType;
        existing.CategoryId  = dto.CategoryId;
        existing.PaidTo      = dto.PaidTo;
        existing.Description = dto.Description;
        existing.Amount      = dto.Amount;
        existing.PaymentMode = Enum.Parse<PaymentMode>(dto.PaymentMode);
        existing.DayOfMonth  = dto.DayOfMonth;
        existing.IsActive    = dto.IsActive;

        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteRecurringTemplateAsync(int id, CancellationToken ct = default)
    {
        var existing = await _db.RecurringExpenseTemplates.FirstOrDefaultAsync(t => t.Id == id, ct);
        // Deleting an id that does not exist does nothing.
        if (existing == null) return;
        _db.RecurringExpenseTemplates.Remove(existing);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<List<DueRecurringExpenseDto>> GetDueRecurringExpensesAsync(CancellationToken ct = default)
    {
        var today = DateTime.Today;
        var thisMonthKey = $"{today.Year:D4}-{today.Month:D2}";
        var isLastDayOfMonth = today.Day == DateTime.DaysInMonth(today.Year, today.Month);

        var templates = await _db.RecurringExpenseTemplates.AsNoTracking()
            .Include(t => t.Category)
            .Where(t => t.IsActive && (t.DayOfMonth <= today.Day || isLastDayOfMonth) && t.LastGeneratedYearMonth != thisMonthKey)
            .ToListAsync(ct);

        return templates.Select(t => new DueRecurringExpenseDto(
            t.Id,
            t.ExpenseType,
            t.Category?.Name ?? string.Empty,
            t.PaidTo,
            t.Amount,
            t.PaymentMode.ToString(),
            t.DayOfMonth)).ToList();
    }

    public async Task ConfirmRecurringExpenseAsync(int templateId, DateTime expenseDate, CancellationToken ct = default)
    {
        var template = await _db.RecurringExpenseTemplates.FirstOrDefaultAsync(t => t.Id == templateId, ct)
            ?? throw new KeyNotFoundException($"Recurring expense template {templateId} not found.");

        // The expense is created before the marker is saved. If that save fails, the expense
        // exists but the template stays due.
        await _expenseService.CreateAsync(new UpsertExpenseDto(
            expenseDate,
            template.ExpenseType,
            template.CategoryId,
            template.PaidTo,
            template.Description,
            template.Amount,
            template.PaymentMode.ToString(),
            null,
            null), ct);

        // The month marker comes from expenseDate, not today. Confirming with a date in an earlier
        // month leaves the template due this month. Nothing here blocks a second confirm for the
        // same month, and a second confirm creates another expense.
        template.LastGeneratedYearMonth = $"{expenseDate.Year:D4}-{expenseDate.Month:D2}";
        await _db.SaveChangesAsync(ct);
    }
}
