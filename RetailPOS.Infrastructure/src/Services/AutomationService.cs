/*
 * Runs the store's scheduled automation and stores its settings as string key/value pairs through
 * the settings service. GetSettingsAsync turns those keys into one settings object. The monthly
 * and daily run methods read that object first, then send WhatsApp messages to the owner or to
 * customers and write "last sent" and "last run" markers back as settings, which the next run
 * reads to avoid sending again. The daily run can also approve low-value booked orders through the
 * distribution service. The class also lets callers create, edit, delete and list recurring
 * expense templates, and turns a template into a real expense once it is confirmed.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Each public run method works out its own date checks from DateTime.Today on every call. It keeps
/// no state between calls except what it writes to the settings store.
/// </summary>
public class AutomationService : IAutomationService
{
    /// <summary>
    /// Used for direct reads of customers, tanks, dip readings, nozzles, batches, shifts and
    /// warehouses, and for tracked edits of recurring expense templates.
    /// </summary>
    private readonly RetailPosDbContext _db;
    private readonly IMonthlyReportPackageService _monthlyReportService;
    private readonly IStatementService _statementService;
    private readonly IWhatsAppService _whatsAppService;
    private readonly IFuelStationService _fuelStationService;
    private readonly IExpenseService _expenseService;
    private readonly ISystemSettingsService _settingsService;
    private readonly IDistributionService _distributionService;

    public AutomationService(
        RetailPosDbContext db,
        IMonthlyReportPackageService monthlyReportService,
        IStatementService statementService,
        IWhatsAppService whatsAppService,
        IFuelStationService fuelStationService,
        IExpenseService expenseService,
        ISystemSettingsService settingsService,
        IDistributionService distributionService)
    {
        _db = db;
        _monthlyReportService = monthlyReportService;
        _statementService = statementService;
        _whatsAppService = whatsAppService;
        _fuelStationService = fuelStationService;
        _expenseService = expenseService;
        _settingsService = settingsService;
        _distributionService = distributionService;
    }

    /// <summary>
    /// Each setting is read with its own awaited call, one after another. A key that is missing or
    /// cannot be parsed falls back to the default given, so a fresh install has every alert and
    /// bypass switched off, except bubble sheets, which default to on.
    /// </summary>
    public async Task<AutomationSettingsDto> GetSettingsAsync(CancellationToken ct = default)
    {
        // bool.TryParse ignores case and fails on null, so a missing key gives the default. It
        // also reads back the "True"/"False" text that SaveSettingsAsync writes with
        // bool.ToString.
        async Task<bool> ReadBool(string key, bool defaultValue)
        {
            if (bool.TryParse(await _settingsService.GetValueAsync(key, ct), out var v)) return v;
            return defaultValue;
        }
        // decimal.TryParse and the decimal.ToString in SaveSettingsAsync both use the current
        // culture. A value saved under one decimal separator may fail to parse under another and
        // quietly fall back to the default.
        async Task<decimal> ReadDecimal(string key, decimal defaultValue)
        {
            if (decimal.TryParse(await _settingsService.GetValueAsync(key, ct), out var v)) return v;
            return defaultValue;
        }
        async Task<int> ReadInt(string key, int defaultValue)
        {
            if (int.TryParse(await _settingsService.GetValueAsync(key, ct), out var v)) return v;
            return defaultValue;
        }
        // Unlike the other readers this one has no default. An unset or unreadable timestamp comes
        // back as null, meaning "never ran".
        async Task<DateTime?> ReadDateTime(string key)
        {
            if (DateTime.TryParse(await _settingsService.GetValueAsync(key, ct), out var v)) return v;
            return null;
        }

        var monthlyEnabled = await ReadBool("Automation.MonthlyReportEnabled", false);
        var runDay = await ReadInt("Automation.MonthlyReportRunDay", 1);
        // The owner number is taken as raw text with no parsing. A missing key becomes an empty
        // string, which the run methods treat as "no number set".
        var ownerNumber = await _settingsService.GetValueAsync("Automation.OwnerWhatsAppNumber", ct) ?? string.Empty;
        var autoApply = await ReadBool("Automation.AutoApplyLowRiskMobileEntries", false);
        var lowTankEnabled = await ReadBool("Automation.LowTankAlertEnabled", false);
        var lowTankThreshold = await ReadDecimal("Automation.LowTankAlertThresholdLiters", 500m);
        var gainLossEnabled = await ReadBool("Automation.GainLossAlertEnabled", false);
        var gainLossThreshold = await ReadDecimal("Automation.GainLossAlertThresholdPct", 0.5m);
        var nozzleComplianceEnabled = await ReadBool("Automation.NozzleComplianceAlertEnabled", false);
        var nozzleComplianceDays = await ReadInt("Automation.NozzleComplianceDays", 90);
        var expiryEnabled = await ReadBool("Automation.NearExpiryAlertEnabled", false);
        var expiryDays = await ReadInt("Automation.NearExpiryDays", 90);
        var lastMonthlyRunAt = await ReadDateTime("Automation.LastMonthlyRunAt");
        var lastDailyCheckAt = await ReadDateTime("Automation.LastDailyCheckAt");
        var autoApproveBookedOrdersEnabled = await ReadBool("Automation.AutoApproveBookedOrdersEnabled", false);
        // With the default of 0, auto-approval only passes orders whose total is 0 or less, even
        // once it is enabled.
        var autoApproveBookedOrdersMaxValue = await ReadDecimal("Automation.AutoApproveBookedOrdersMaxValue", 0m);
        var skipStockCheck = await ReadBool("Automation.SkipRetailStockSufficiencyCheck", false);
        var skipNozzleSanity = await ReadBool("Automation.SkipNozzleReadingSanityChecks", false);
        var allowIncompleteShiftClose = await ReadBool("Automation.AllowShiftCloseWithIncompleteNozzleReadings", false);
        var quickTankEnabled = await ReadBool("Automation.EnableQuickTankSaleEntry", false);

        var allowZeroSettlement = await ReadBool("Automation.AllowSettleWithNoDispensedVolume", false);
        var allowCreditOverDispensed = await ReadBool("Automation.AllowCreditExceedsDispensed", false);
        var skipFuelCreditLimit = await ReadBool("Automation.SkipFuelCreditLimitChecks", false);
        var skipFuelStock = await ReadBool("Automation.SkipFuelStockSufficiencyCheck", false);
        var skipFuelMinPrice = await ReadBool("Automation.SkipFuelMinPriceCheck", false);
        var enableBubbleSheets = await ReadBool("Automation.FuelBubbleSheetsEnabled", true);

        return new AutomationSettingsDto(
            monthlyEnabled,
            runDay,
            ownerNumber,
            autoApply,
            lowTankEnabled,
            lowTankThreshold,
            gainLossEnabled,
            gainLossThreshold,
            nozzleComplianceEnabled,
            nozzleComplianceDays,
            expiryEnabled,
            expiryDays,
            lastMonthlyRunAt,
            lastDailyCheckAt,
            autoApproveBookedOrdersEnabled,
            autoApproveBookedOrdersMaxValue,
            skipStockCheck,
            skipNozzleSanity,
            allowIncompleteShiftClose,
            quickTankEnabled,
            allowZeroSettlement,
            allowCreditOverDispensed,
            skipFuelCreditLimit,
            skipFuelStock,
            skipFuelMinPrice,
            enableBubbleSheets);
    }

    /// <summary>
    /// Writes every field one key at a time, in order, with no transaction around them. If one
    /// write throws, the keys before it are already saved. LastMonthlyRunAt and LastDailyCheckAt
    /// are left alone because only the run methods update them.
    /// </summary>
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
        await _settingsService.SetValueAsync("Automation.SkipRetailStockSufficiencyCheck", dto.SkipRetailStockSufficiencyCheck.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.SkipNozzleReadingSanityChecks", dto.SkipNozzleReadingSanityChecks.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.AllowShiftCloseWithIncompleteNozzleReadings", dto.AllowShiftCloseWithIncompleteNozzleReadings.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.EnableQuickTankSaleEntry", dto.EnableQuickTankSaleEntry.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.AllowSettleWithNoDispensedVolume", dto.AllowSettleWithNoDispensedVolume.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.AllowCreditExceedsDispensed", dto.AllowCreditExceedsDispensed.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.SkipFuelCreditLimitChecks", dto.SkipFuelCreditLimitChecks.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.SkipFuelStockSufficiencyCheck", dto.SkipFuelStockSufficiencyCheck.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.SkipFuelMinPriceCheck", dto.SkipFuelMinPriceCheck.ToString(), ct);
        await _settingsService.SetValueAsync("Automation.FuelBubbleSheetsEnabled", dto.FuelBubbleSheetsEnabled.ToString(), ct);
    }

    /// <summary>
    /// Builds the previous month's report package and sends it to the owner, then sends each
    /// customer in that month's statement summary their own statement. Passing force skips the
    /// enabled, already-ran and due-day checks. It does not skip the owner-number check.
    /// </summary>
    public async Task<AutomationRunResultDto> RunMonthlyAutomationAsync(bool force, CancellationToken ct = default)
    {
        var settings = await GetSettingsAsync(ct);
        var details = new List<string>();

        if (!force && !settings.MonthlyReportAutomationEnabled)
        {
            return new AutomationRunResultDto("Monthly automation is disabled in settings.", details);
        }

        var today = DateTime.Today;
        // The month key looks like year-month with zero padding. It is compared as plain text with
        // the stored LastMonthlyRunYearMonth value, so both sides must use this exact format.
        var thisMonthKey = $"{today.Year:D4}-{today.Month:D2}";

        var lastRunMonth = await _settingsService.GetValueAsync("Automation.LastMonthlyRunYearMonth", ct);
        if (!force && lastRunMonth == thisMonthKey)
        {
            return new AutomationRunResultDto("Already ran for this month.", details);
        }

        // The run day is capped at the month's length so that a high setting still fires. Example:
        // with run day 31 in a 30-day month, Math.Min gives 30, so the run is due from day 30. On
        // any earlier day a non-forced call returns here.
        if (!force && today.Day < Math.Min(settings.MonthlyReportRunDay, DateTime.DaysInMonth(today.Year, today.Month)))
        {
            return new AutomationRunResultDto(
                $"Not due yet - configured to run on day {settings.MonthlyReportRunDay}.", details);
        }

        // Returning here also skips every customer statement, even though those go to customer
        // phones and not to the owner.
        if (string.IsNullOrWhiteSpace(settings.OwnerWhatsAppNumber))
        {
            return new AutomationRunResultDto("Owner WhatsApp number is not set - cannot send.", details);
        }

        // The report always covers the calendar month before the one the run happens in.
        var reportMonth = today.AddMonths(-1);

        // A failure in building or sending the owner's package is written into details and the run
        // goes on to the customer statements.
        try
        {
            var pdf = await _monthlyReportService.GenerateMonthlyPackageAsync(reportMonth.Year, reportMonth.Month, ct);
            var error = await _whatsAppService.SendDocumentAsync(
                settings.OwnerWhatsAppNumber,
                pdf,
                $"Monthly-Report-{reportMonth:yyyy-MM}.pdf",
                $"Monthly Business Report - {reportMonth:MMMM yyyy}",
                ct);
            details.Add(error is null ? "Monthly report sent to owner." : "Monthly report FAILED: " + error);
        }
        catch (Exception ex)
        {
            details.Add("Monthly report generation failed: " + ex.Message);
        }

        var periodStart = new DateTime(reportMonth.Year, reportMonth.Month, 1);
        // Example: for a 30-day report month, periodStart is day 1 and periodEnd is day 30. The
        // period covers whole dates with no time of day.
        var periodEnd = periodStart.AddMonths(1).AddDays(-1);
        // This call sits outside any try block. If it throws, the exception leaves the method and
        // neither run marker below is written, so a later call can try again.
        var summary = await _statementService.GetStatementSummaryAsync(periodStart, periodEnd, ct);

        foreach (var row in summary)
        {
            try
            {
                // The customer's Phone field is used as the WhatsApp destination. Each customer
                // gets a separate lookup inside the loop.
                var customer = await _db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == row.CustomerId, ct);
                if (customer is null || string.IsNullOrWhiteSpace(customer.Phone))
                {
                    details.Add($"{row.CustomerName}: skipped - no WhatsApp number on file.");
                    continue;
                }

                // Each customer's generate-and-send is wrapped in its own try, so one failing
                // statement adds a line to details and the loop moves on.
                var statementPdf = await _statementService.GenerateStatementPdfAsync(row.CustomerId, periodStart, periodEnd, ct);
                var error = await _whatsAppService.SendDocumentAsync(
                    customer.Phone,
                    statementPdf,
                    $"Statement-{customer.Name}-{reportMonth:yyyy-MM}.pdf",
                    $"Statement of Account - {reportMonth:MMMM yyyy}",
                    ct);
                details.Add($"{row.CustomerName}: " + (error is null ? "statement sent." : "FAILED - " + error));
            }
            catch (Exception ex)
            {
                details.Add($"{row.CustomerName}: statement generation failed - " + ex.Message);
            }
        }

        // These markers are written once the loop finishes, whatever each send returned. A
        // non-forced call later in the same month then stops at the already-ran check.
        await _settingsService.SetValueAsync("Automation.LastMonthlyRunYearMonth", thisMonthKey, ct);
        await _settingsService.SetValueAsync("Automation.LastMonthlyRunAt", DateTime.UtcNow.ToString("O"), ct);

        return new AutomationRunResultDto(
            $"Monthly automation complete - {summary.Count} customer statement(s) processed.",
            details);
    }

    /// <summary>
    /// Returns one text line per order it approved or failed to approve. It returns an empty list
    /// when there is no open shift or no active warehouse, because approval needs both IDs.
    /// </summary>
    private async Task<List<string>> AutoApproveLowRiskBookedOrdersAsync(decimal maxValue, CancellationToken ct)
    {
        var details = new List<string>();

        // If more than one shift is open, whichever row the database returns first is used.
        var openShift = await _db.ShiftSessions.AsNoTracking().FirstOrDefaultAsync(s => s.Status == ShiftStatus.Open, ct);
        if (openShift is null)
        {
            return details;
        }

        // OrderByDescending on the bool puts true first, so the main warehouse is chosen when it
        // is active. Otherwise another active warehouse is used.
        var warehouse = await _db.Warehouses.AsNoTracking()
            .Where(w => w.IsActive)
            .OrderByDescending(w => w.IsMainWarehouse)
            .FirstOrDefaultAsync(ct);

        if (warehouse is null)
        {
            return details;
        }

        var pending = await _distributionService.GetPendingBookedOrdersAsync(ct);
        foreach (var order in pending)
        {
            if (order.Total > maxValue) continue;

            // Example: balance 800, order 300, limit 1000 gives 1100, which is over 1000, so the
            // order is skipped. An order that brings the balance to exactly the limit is still
            // approved.
            var wouldExceedCredit = order.OutletCurrentBalance + order.Total > order.OutletCreditLimit;
            if (wouldExceedCredit) continue;

            try
            {
                var result = await _distributionService.ApproveBookedOrderAsync(
                    order.Id, warehouse.Id, openShift.Id, ct);
                // The currency symbol is read again for each approved order. "SAR" is used when
                // the setting is missing.
                var currency = await _settingsService.GetValueAsync("General.CurrencySymbol", ct) ?? "SAR";
                details.Add(
                    $"Auto-approved booked order for {order.CustomerName} ({currency} {order.Total:N2}) - invoice {result.InvoiceNo}.");
            }
            catch (Exception ex)
            {
                details.Add($"Could not auto-approve order for {order.CustomerName}: {ex.Message}");
            }
        }

        return details;
    }

    /// <summary>
    /// Runs the enabled checks in a fixed order: auto-approval, low tank, gain/loss, nozzle
    /// compliance, then near-expiry. Each alert goes as a WhatsApp text to the owner, and each
    /// check keeps its own sent-date key so that it does not repeat.
    /// </summary>
    public async Task<AutomationRunResultDto> RunDailyChecksAsync(CancellationToken ct = default)
    {
        var settings = await GetSettingsAsync(ct);
        var details = new List<string>();

        // Auto-approval runs before the owner-number check, so it still runs when no alert could
        // be sent.
        if (settings.AutoApproveBookedOrdersEnabled)
        {
            details.AddRange(
                await AutoApproveLowRiskBookedOrdersAsync(settings.AutoApproveBookedOrdersMaxValue, ct));
        }

        if (string.IsNullOrWhiteSpace(settings.OwnerWhatsAppNumber))
        {
            // The last-check time is stamped even on this early return, so the run counts as done
            // although every alert was skipped.
            await _settingsService.SetValueAsync("Automation.LastDailyCheckAt", DateTime.UtcNow.ToString("O"), ct);
            return new AutomationRunResultDto(
                "Owner WhatsApp number is not set - alerts cannot be sent.", details);
        }

        if (settings.LowTankAlertEnabled)
        {
            var tanks = await _db.Tanks
                .AsNoTracking()
                .Include(t => t.Product)
                .Where(t => t.IsActive)
                .ToListAsync(ct);

            foreach (var tank in tanks)
            {
                // Only the newest dip by DipDate counts for each tank. A tank with no dip readings
                // at all is skipped.
                var latestDip = await _db.TankDipReadings
                    .AsNoTracking()
                    .Where(d => d.TankId == tank.Id)
                    .OrderByDescending(d => d.DipDate)
                    .FirstOrDefaultAsync(ct);

                // The alert needs the level to be strictly below the threshold. Example: with a
                // 500 L threshold, a 450 L dip alerts and a 500 L dip does not.
                if (latestDip is null || latestDip.DipValueLiters >= settings.LowTankAlertThresholdLiters)
                {
                    continue;
                }

                // The key holds the tank ID, so each tank gets at most one alert per local day.
                // Other tanks are not affected.
                var sentKey = $"Automation.LowTankAlertSentDate.{tank.Id}";
                var lastSentRaw = await _settingsService.GetValueAsync(sentKey, ct);
                if (lastSentRaw == DateTime.Today.ToString("yyyy-MM-dd"))
                {
                    continue;
                }

                var msg = $"Low fuel alert: {tank.Name} ({tank.Product?.Name}) is at {latestDip.DipValueLiters:N0} L, below the {settings.LowTankAlertThresholdLiters:N0} L threshold.";
                var error = await _whatsAppService.SendTextMessageAsync(settings.OwnerWhatsAppNumber, msg, ct);
                details.Add(error is null ? $"Low tank alert sent for {tank.Name}." : $"Low tank alert for {tank.Name} FAILED: {error}");

                // The sent date is stamped even when the send returned an error, so a failed alert
                // is not tried again until the next day.
                await _settingsService.SetValueAsync(sentKey, DateTime.Today.ToString("yyyy-MM-dd"), ct);
            }
        }

        if (settings.GainLossAlertEnabled)
        {
            var monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // The report covers the current month up to today, so the variance grows through the
            // month.
            var report = await _fuelStationService.GetFuelGainLossReportAsync(monthStart, DateTime.Today, ct);

            foreach (var line in report.Where(l => l.LatestDipLiters.HasValue && l.VarianceLiters.HasValue))
            {
                // A theoretical closing of 0 gives 0%, so that tank never alerts. Example: a
                // variance of -60 L against 4000 L theoretical gives -1.5%. Its absolute value,
                // 1.5, is over a 0.5 threshold, so it alerts.
                var variancePct = line.TheoreticalClosingLiters == 0
                    ? 0m
                    : (line.VarianceLiters!.Value / line.TheoreticalClosingLiters) * 100m;

                if (Math.Abs(variancePct) <= settings.GainLossAlertThresholdPct) continue;

                var sentKey = $"Automation.GainLossAlertSentDate.{line.TankId}";
                var lastSentRaw = await _settingsService.GetValueAsync(sentKey, ct);
                if (lastSentRaw == DateTime.Today.ToString("yyyy-MM-dd")) continue;

                // The custom format shows a sign on both gains and losses, for example "+0.75" or
                // "-1.50".
                var msg = $"Fuel variance alert: {line.TankName} ({line.ProductName}) is showing a {variancePct:+0.00;-0.00}% variance this month against theoretical stock - worth checking for leakage, theft, or a meter issue.";
                var error = await _whatsAppService.SendTextMessageAsync(settings.OwnerWhatsAppNumber, msg, ct);
                details.Add(error is null ? $"Gain/loss alert sent for {line.TankName}." : $"Gain/loss alert for {line.TankName} FAILED: {error}");

                await _settingsService.SetValueAsync(sentKey, DateTime.Today.ToString("yyyy-MM-dd"), ct);
            }
        }

        if (settings.NozzleComplianceAlertEnabled)
        {
            // A nozzle counts as overdue if it has never been calibrated or was last calibrated
            // before this cutoff. Example: with 90 days set, that means more than 90 days before
            // today.
            var cutoff = DateTime.Today.AddDays(-settings.NozzleComplianceDays);
            var overdueNozzles = await _db.Nozzles
                .AsNoTracking()
                .Include(n => n.Pump)
                .Where(n => n.Status == NozzleStatus.Active && (n.LastCalibratedAt == null || n.LastCalibratedAt < cutoff))
                .ToListAsync(ct);

            if (overdueNozzles.Count > 0)
            {
                // Unlike the per-tank alerts, this is one shared key for a single combined message
                // listing every overdue nozzle.
                var sentKey = "Automation.NozzleComplianceAlertSentDate";
                var lastSentRaw = await _settingsService.GetValueAsync(sentKey, ct);
                var lastSent = DateTime.TryParse(lastSentRaw, out var parsed) ? parsed : (DateTime?)null;

                // The alert is sent again at most once every 7 days. Example: if it was last sent
                // 3 days ago, 3 is less than 7 and it is skipped. A stored value that will not
                // parse counts as never sent.
                if (lastSent is null || (DateTime.Today - lastSent.Value.Date).TotalDays >= 7)
                {
                    var names = string.Join(", ", overdueNozzles.Select(n => $"{n.Pump?.Name} - {n.NozzleNumber}"));
                    var msg = $"Nozzle testing overdue ({settings.NozzleComplianceDays}+ days): {names}. These should be tested against a certified container soon.";
                    var error = await _whatsAppService.SendTextMessageAsync(settings.OwnerWhatsAppNumber, msg, ct);
                    details.Add(error is null ? "Nozzle compliance alert sent." : $"Nozzle compliance alert FAILED: {error}");

                    await _settingsService.SetValueAsync(sentKey, DateTime.Today.ToString("yyyy-MM-dd"), ct);
                }
            }
        }

        if (settings.NearExpiryAlertEnabled)
        {
            // The window includes both ends, from today to today plus NearExpiryDays. Batches that
            // have already expired or have no stock are left out.
            var cutoff = DateTime.Today.AddDays(settings.NearExpiryDays);
            var nearExpiryBatches = await _db.ProductBatches
                .AsNoTracking()
                .Include(b => b.Product)
                .Where(b => b.QuantityOnHandBaseUnit > 0 && b.ExpiryDate != null && b.ExpiryDate >= DateTime.Today && b.ExpiryDate <= cutoff)
                .OrderBy(b => b.ExpiryDate)
                .ToListAsync(ct);

            if (nearExpiryBatches.Count > 0)
            {
                var sentKey = "Automation.NearExpiryAlertSentDate";
                var lastSentRaw = await _settingsService.GetValueAsync(sentKey, ct);
                var lastSent = DateTime.TryParse(lastSentRaw, out var parsed) ? parsed : (DateTime?)null;

                if (lastSent is null || (DateTime.Today - lastSent.Value.Date).TotalDays >= 7)
                {
                    // Batches are sorted soonest-expiring first, so the 15 listed are the most
                    // urgent. Example: with 18 batches, 15 are listed and the text ends with " and
                    // 3 more.".
                    var summary = string.Join(", ", nearExpiryBatches.Take(15)
                        .Select(b => $"{b.Product?.Name} (batch {b.BatchNo}, {b.QuantityOnHandBaseUnit:N0} units, expires {b.ExpiryDate:d})"));

                    var more = nearExpiryBatches.Count > 15 ? $" and {nearExpiryBatches.Count - 15} more." : ".";
                    var msg = $"Near-expiry stock ({settings.NearExpiryDays} days or less): {summary}{more} Consider a return to the distributor or a clearance push before these expire.";
                    var error = await _whatsAppService.SendTextMessageAsync(settings.OwnerWhatsAppNumber, msg, ct);
                    details.Add(error is null ? $"Near-expiry alert sent - {nearExpiryBatches.Count} batch(es)." : $"Near-expiry alert FAILED: {error}");

                    await _settingsService.SetValueAsync(sentKey, DateTime.Today.ToString("yyyy-MM-dd"), ct);
                }
            }
        }

        // The timestamp is written in UTC using the round-trip "O" format. The sent-date keys
        // above use local dates.
        await _settingsService.SetValueAsync("Automation.LastDailyCheckAt", DateTime.UtcNow.ToString("O"), ct);

        // The count includes auto-approval lines and failure lines as well as alerts that were
        // sent.
        return new AutomationRunResultDto(
            details.Count == 0 ? "Daily checks ran - nothing to report." : $"Daily checks ran - {details.Count} item(s).",
            details);
    }

    /// <summary>
    /// Templates are ordered by their day of month. A template with no loaded category gets an
    /// empty category name.
    /// </summary>
    public async Task<List<RecurringExpenseTemplateDto>> GetRecurringTemplatesAsync(CancellationToken ct = default)
    {
        var rows = await _db.RecurringExpenseTemplates
            .AsNoTracking()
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

    /// <summary>
    /// Enum.Parse is case-sensitive and throws if PaymentMode does not name a member. That happens
    /// before anything is added. LastGeneratedYearMonth is not set here, so a new template can be
    /// due right away.
    /// </summary>
    public async Task<int> CreateRecurringTemplateAsync(UpsertRecurringExpenseTemplateDto dto, CancellationToken ct = default)
    {
        var entity = new RecurringExpenseTemplate
        {
            ExpenseType = dto.ExpenseType,
            CategoryId = dto.CategoryId,
            PaidTo = dto.PaidTo,
            Description = dto.Description,
            Amount = dto.Amount,
            PaymentMode = Enum.Parse<PaymentMode>(dto.PaymentMode),
            DayOfMonth = dto.DayOfMonth,
            IsActive = dto.IsActive
        };

        _db.RecurringExpenseTemplates.Add(entity);
        await _db.SaveChangesAsync(ct);
        // SaveChangesAsync fills in the database-generated key, so entity.Id is valid only after
        // it returns.
        return entity.Id;
    }

    public async Task UpdateRecurringTemplateAsync(int id, UpsertRecurringExpenseTemplateDto dto, CancellationToken ct = default)
    {
        // The entity is loaded with tracking, so changing its properties is enough for
        // SaveChangesAsync to write them. A missing ID throws instead of creating a new template.
        var entity = await _db.RecurringExpenseTemplates.FirstOrDefaultAsync(t => t.Id == id, ct)
            ?? throw new KeyNotFoundException($"Recurring expense template {id} not found.");

        entity.ExpenseType = dto.ExpenseType;
        entity.CategoryId = dto.CategoryId;
        entity.PaidTo = dto.PaidTo;
        entity.Description = dto.Description;
        entity.Amount = dto.Amount;
        entity.PaymentMode = Enum.Parse<PaymentMode>(dto.PaymentMode);
        // LastGeneratedYearMonth is left unchanged. Moving the day of a template already booked
        // this month does not make it due again this month.
        entity.DayOfMonth = dto.DayOfMonth;
        entity.IsActive = dto.IsActive;

        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteRecurringTemplateAsync(int id, CancellationToken ct = default)
    {
        var entity = await _db.RecurringExpenseTemplates.FirstOrDefaultAsync(t => t.Id == id, ct);
        // Deleting an ID that does not exist is a silent no-op, so calling delete again on the
        // same ID does no harm.
        if (entity is null) return;

        _db.RecurringExpenseTemplates.Remove(entity);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// A template is due once its day of month has been reached this month and it has not yet been
    /// booked for this month. A template whose DayOfMonth is above the month's length (for example
    /// 31 in April) becomes due on the month's last day.
    /// </summary>
    public async Task<List<DueRecurringExpenseDto>> GetDueRecurringExpensesAsync(CancellationToken ct = default)
    {
        var today = DateTime.Today;
        var thisMonthKey = $"{today.Year:D4}-{today.Month:D2}";
        // This is computed in C#, and the query receives it as a single true or false value. On
        // the month's last day every active template not yet booked this month is due, whatever
        // its DayOfMonth.
        var isLastDayOfMonth = today.Day == DateTime.DaysInMonth(today.Year, today.Month);

        var templates = await _db.RecurringExpenseTemplates
            .AsNoTracking()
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

    /// <summary>
    /// Creates a real expense from the template through the expense service, then marks the
    /// template as booked for expenseDate's month.
    /// </summary>
    public async Task ConfirmRecurringExpenseAsync(int templateId, DateTime expenseDate, CancellationToken ct = default)
    {
        var template = await _db.RecurringExpenseTemplates.FirstOrDefaultAsync(t => t.Id == templateId, ct)
            ?? throw new KeyNotFoundException($"Recurring expense template {templateId} not found.");

        // The expense is created before the template is marked. If CreateAsync throws, the marker
        // stays unchanged and the template remains due.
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

        // The key comes from expenseDate, not today. Example: confirming with a date in last month
        // marks last month, so the template stays due for the current month.
        template.LastGeneratedYearMonth = $"{expenseDate.Year:D4}-{expenseDate.Month:D2}";
        await _db.SaveChangesAsync(ct);
    }
}
