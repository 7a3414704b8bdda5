/*
 * Carries automation, alert and validation-override settings as one immutable record value,
 * pairing each alert toggle with its threshold or day count and holding nullable times of the last
 * monthly and daily runs.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// Parameters from AutoApproveBookedOrdersEnabled onward are optional; when omitted, each flag
/// defaults to false except FuelBubbleSheetsEnabled, which defaults to true, and the max value
/// defaults to zero.
/// </summary>
public record AutomationSettingsDto(
    bool MonthlyReportAutomationEnabled,
    int MonthlyReportRunDay,
    string OwnerWhatsAppNumber,
    bool AutoApplyLowRiskMobileEntries,
    bool LowTankAlertEnabled,
    decimal LowTankAlertThresholdLiters,
    bool GainLossAlertEnabled,
    decimal GainLossAlertThresholdPct,
    bool NozzleComplianceAlertEnabled,
    int NozzleComplianceDays,
    bool NearExpiryAlertEnabled,
    int NearExpiryDays,
    DateTime? LastMonthlyRunAt,
    DateTime? LastDailyCheckAt,
    bool AutoApproveBookedOrdersEnabled = false,
    decimal AutoApproveBookedOrdersMaxValue = 0m,
    bool SkipRetailStockSufficiencyCheck = false,
    bool SkipNozzleReadingSanityChecks = false,
    bool AllowShiftCloseWithIncompleteNozzleReadings = false,
    bool EnableQuickTankSaleEntry = false,
    bool AllowSettleWithNoDispensedVolume = false,
    bool AllowCreditExceedsDispensed = false,
    bool SkipFuelCreditLimitChecks = false,
    bool SkipFuelStockSufficiencyCheck = false,
    bool SkipFuelMinPriceCheck = false,
    bool FuelBubbleSheetsEnabled = true);
