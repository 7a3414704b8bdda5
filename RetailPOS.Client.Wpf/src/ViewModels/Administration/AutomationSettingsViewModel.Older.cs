/*
 * View model for the Automation Center settings screen. It loads one settings DTO from the
 * automation API, the quick start optional-field choices, the numbering formats and the ZATCA
 * switch into bindable properties and collections, then writes them back through separate save
 * commands. Every load, save and run goes through RunExclusiveAsync, so they run one at a time;
 * the constructor starts the first load on that gate without awaiting it. The save and run
 * commands check edit permission, toggle IsBusy and report through StatusMessage. The numbering
 * save and both run commands reload everything afterwards, which replaces any unsaved edits with
 * server values.
 */
using System.Collections.ObjectModel;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

/// <summary>
/// Automation Center settings: monthly report automation, the owner WhatsApp number, the
/// low-risk-auto-apply switch for staff readings from the mobile app, and the in-app
/// low-tank/gain-loss/nozzle-compliance/near-expiry alert thresholds.
/// </summary>
public partial class AutomationSettingsViewModel : ObservableObject
{
    /// <summary>
    /// One-slot gate shared by all operations in this class; its only use is RunExclusiveAsync.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);
    // Serializes every load / save / run operation so a double-click can't start two at once.
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // Waits asynchronously, so the UI thread stays free. A second request is not dropped: it
        // queues and runs after the first one finishes.
        await _dbGate.WaitAsync();
        try
        {
            await operation();
        }
        finally
        {
            // Released in finally so that an operation that throws cannot keep the gate held,
            // which would make every later load, save or run wait forever.
            _dbGate.Release();
        }
    }

    private readonly IAutomationApiClient _api;
    private readonly INumberingApiClient _numberingApi;
    private readonly ITaxComplianceModuleApiClient _taxComplianceApi;
    private readonly PermissionContext _permissions;
    private readonly QuickTankSaleModuleContext _quickTankSaleModule;
    private readonly FuelWorkflowModeContext _fuelWorkflowMode;
    private readonly CountryContext _country;

    /// <summary>
    /// Read from the country context on each access; this class raises no change notification for
    /// it.
    /// </summary>
    public bool IsSaudiArabia => _country.CurrentCountry == TaxCountry.SaudiArabia;

    /// <summary>
    /// Returns false and sets the status message when the current user may not change
    /// Automation Center settings.
    /// </summary>
    private bool EnsureCanEditSettings()
    {
        // The three permission-checked commands call this before setting IsBusy, so a denied
        // attempt leaves the busy flag untouched.
        if (_permissions.CanEdit(PermissionModule.AutomationCenter)) return true;
        StatusMessage = "You don't have permission to change Automation Center settings.";
        return false;
    }

    /// <summary>
    /// Rebuilt by LoadCoreAsync with one row per format from GetAllFormatsAsync, and saved row by
    /// row by SaveNumberingFormatsCoreAsync.
    /// </summary>
    public ObservableCollection<NumberingFormatRowViewModel> NumberingFormats { get; } = new();

    public ObservableCollection<QuickStartFieldRowViewModel> QuickStartFields { get; } = new();
    /// <summary>
    /// Optional dependencies: with no optional-fields context, loading the quick start list does
    /// nothing and saving it only shows the refusal message.
    /// </summary>
    private readonly OptionalFieldsContext? _optionalFields;
    private readonly Core.Services.UserSessionService? _session;

    /// <summary>D.120.1 - the quick start fields are changeable only by the technician
    /// or the vendor super admin; the tenant's admin can't change them.</summary>
    public bool CanEditQuickStartFields => _session is { IsTechnician: true } or { IsVendorSuperAdmin: true };

    /// <summary>
    /// Combined with a field code whose dots are removed, so a code "X.Y" looks up
    /// "UI.QuickStartXYTitle" and "UI.QuickStartXYHint".
    /// </summary>
    private const string QuickStartKeyPrefix = "UI.QuickStart";

    private readonly Services.LocalizationService? _loc;

    private string Text(string key, string fallback)
    {
        // A null lookup, an empty result, or a result equal to the key itself all fall back to the
        // given default text.
        var set = _loc?[key];
        return !string.IsNullOrEmpty(set) && set != key ? set : fallback;
    }

    /// <summary>D.120.1 - fill the list from the catalogue plus the saved choices.</summary>
    private async Task LoadQuickStartFieldsAsync()
    {
        // Without the context the existing list is left as it is.
        if (_optionalFields == null) return;
        var saved = await _optionalFields.GetAllAsync();

        // Cleared before refilling, so repeated loads do not duplicate rows.
        QuickStartFields.Clear();
        foreach (var d in OptionalFields.All)
        {
            var k = QuickStartKeyPrefix + d.Code.Replace(".", "");
            // The group key drops spaces and turns "&" into "And", so group "Tax & Fees" looks up
            // "UI.QuickStartGroupTaxAndFees". GetValueOrDefault gives false for a code with no
            // saved choice.
            QuickStartFields.Add(new QuickStartFieldRowViewModel
            {
                Code = d.Code,
                Group = Text("UI.QuickStartGroup" + d.Group.Replace(" ", "").Replace("&", "And"), d.Group),
                Title = Text(k + "Title", d.Title),
                Description = Text(k + "Hint", d.Description),
                IsOptional = saved.GetValueOrDefault(d.Code),
            });
        }
    }

    /// <summary>
    /// The toolkit generates SaveQuickStartFieldsCommand from this method; it only routes the work
    /// through the shared gate.
    /// </summary>
    [RelayCommand]
    private Task SaveQuickStartFieldsAsync()
        => RunExclusiveAsync(SaveQuickStartFieldsCoreAsync);

    private async Task SaveQuickStartFieldsCoreAsync()
    {
        // This check uses the session roles, not PermissionContext. A missing optional-fields
        // context produces the same message.
        if (!CanEditQuickStartFields || _optionalFields == null)
        {
            StatusMessage = "Only the technician can change the quick start fields.";
            return;
        }
        try
        {
            // One call per row, in order. If a call throws, the rows before it stay saved and the
            // rest are not sent.
            foreach (var row in QuickStartFields)
                await _optionalFields.SetAsync(row.Code, row.IsOptional);
            StatusMessage = "Quick start fields saved - they apply to the next save on every screen.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
    }

    // Allowed values for a Numbering Formats row's Reset Period.
    public string[] ResetPeriodOptions { get; } = { "Never", "Monthly", "Yearly" };

    /// <summary>
    /// Each [ObservableProperty] field generates a PascalCase property that raises change
    /// notifications. LoadCoreAsync and SaveCoreAsync map these fields one to one to the
    /// AutomationSettingsDto.
    /// </summary>
    [ObservableProperty]
    private bool monthlyReportEnabled;

    /// <summary>
    /// The defaults here and below are shown only until the first load replaces them with server
    /// values.
    /// </summary>
    [ObservableProperty]
    private int monthlyReportRunDay = 1;

    [ObservableProperty]
    private string ownerWhatsAppNumber = string.Empty;

    [ObservableProperty]
    private bool autoApplyLowRiskMobileEntries;

    [ObservableProperty]
    private bool lowTankAlertEnabled;

    [ObservableProperty]
    private decimal lowTankAlertThresholdLiters = 500m;

    [ObservableProperty]
    private bool gainLossAlertEnabled;

    [ObservableProperty]
    private decimal gainLossAlertThresholdPct = 0.5m;

    [ObservableProperty]
    private bool nozzleComplianceAlertEnabled;

    [ObservableProperty]
    private int nozzleComplianceDays = 90;

    [ObservableProperty]
    private bool nearExpiryAlertEnabled;

    [ObservableProperty]
    private int nearExpiryDays = 90;

    /// <summary>
    /// Both timestamps are not edited on this screen, but SaveCoreAsync sends them back unchanged
    /// in the DTO.
    /// </summary>
    [ObservableProperty]
    private DateTime? lastMonthlyRunAt;

    [ObservableProperty]
    private DateTime? lastDailyCheckAt;

    [ObservableProperty]
    private bool autoApproveBookedOrdersEnabled;

    [ObservableProperty]
    private decimal autoApproveBookedOrdersMaxValue;

    [ObservableProperty]
    private bool skipRetailStockSufficiencyCheck;

    [ObservableProperty]
    private bool skipNozzleReadingSanityChecks;

    [ObservableProperty]
    private bool allowShiftCloseWithIncompleteNozzleReadings;

    /// <summary>
    /// Quick Tank Sale module switch. After a save it is pushed to
    /// <see cref="QuickTankSaleModuleContext"/> so the change is live.
    /// </summary>
    [ObservableProperty]
    private bool enableQuickTankSaleEntry;

    [ObservableProperty]
    private bool allowSettleWithNoDispensedVolume;

    [ObservableProperty]
    private bool allowCreditExceedsDispensed;

    [ObservableProperty]
    private bool skipFuelCreditLimitChecks;

    [ObservableProperty]
    private bool skipFuelStockSufficiencyCheck;

    [ObservableProperty]
    private bool skipFuelMinPriceCheck;

    /// <summary>
    /// Fuel workflow mode. True (default) = the cashier flow uses fuel credit bubble sheets.
    /// Wires through to <see cref="FuelWorkflowModeContext.BubbleSheetsEnabled"/> after a save.
    /// </summary>
    [ObservableProperty]
    private bool fuelBubbleSheetsEnabled = true;

    /// <summary>
    /// D.119.1 - ZATCA Phase 2 (electronic invoicing) switch, saved through
    /// ITaxComplianceModuleApiClient with ProviderCode="ZATCA".
    /// </summary>
    [ObservableProperty]
    private bool zatcaPhase2Enabled;

    /// <summary>
    /// A single message slot: the last operation or load step that writes it wins.
    /// </summary>
    [ObservableProperty]
    private string? statusMessage;

    /// <summary>
    /// Set by the numbering save, the settings save and both run commands. The load and the quick
    /// start save do not set it.
    /// </summary>
    [ObservableProperty]
    private bool isBusy;

    public AutomationSettingsViewModel(
        IAutomationApiClient api,
        INumberingApiClient numberingApi,
        ITaxComplianceModuleApiClient taxComplianceApi,
        PermissionContext permissions,
        QuickTankSaleModuleContext quickTankSaleModule,
        Wpf.Services.CountryContext country,
        FuelWorkflowModeContext fuelWorkflowMode,
        Wpf.Services.OptionalFieldsContext? optionalFields = null,
        Core.Services.UserSessionService? session = null,
        Services.LocalizationService? loc = null)
    {
        _optionalFields = optionalFields;
        _session = session;
        _loc = loc;
        _api = api;
        _numberingApi = numberingApi;
        _taxComplianceApi = taxComplianceApi;
        _permissions = permissions;
        _quickTankSaleModule = quickTankSaleModule;
        _fuelWorkflowMode = fuelWorkflowMode;
        _country = country;
        // Fire-and-forget: the constructor returns before the data arrives. LoadAsync catches its
        // own errors, and any command started in the meantime queues behind this load.
        _ = RunExclusiveAsync(LoadAsync);
    }

    private async Task LoadAsync()
    {
        try
        {
            // Only the settings and numbering calls can escape LoadCoreAsync; they land here for
            // the initial load. The other callers catch them in their own handlers.
            await LoadCoreAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load Automation Center settings: {ex.Message}";
        }
    }

    private async Task LoadCoreAsync()
    {
        // If this call throws, none of the properties below are updated and the quick start,
        // numbering and ZATCA loads are skipped.
        var settings = await _api.GetSettingsAsync();
        MonthlyReportEnabled = settings.MonthlyReportAutomationEnabled;
        MonthlyReportRunDay = settings.MonthlyReportRunDay;
        OwnerWhatsAppNumber = settings.OwnerWhatsAppNumber;
        AutoApplyLowRiskMobileEntries = settings.AutoApplyLowRiskMobileEntries;
        LowTankAlertEnabled = settings.LowTankAlertEnabled;
        LowTankAlertThresholdLiters = settings.LowTankAlertThresholdLiters;
        GainLossAlertEnabled = settings.GainLossAlertEnabled;
        GainLossAlertThresholdPct = settings.GainLossAlertThresholdPct;
        NozzleComplianceAlertEnabled = settings.NozzleComplianceAlertEnabled;
        NozzleComplianceDays = settings.NozzleComplianceDays;
        NearExpiryAlertEnabled = settings.NearExpiryAlertEnabled;
        NearExpiryDays = settings.NearExpiryDays;
        LastMonthlyRunAt = settings.LastMonthlyRunAt;
        LastDailyCheckAt = settings.LastDailyCheckAt;
        AutoApproveBookedOrdersEnabled = settings.AutoApproveBookedOrdersEnabled;
        AutoApproveBookedOrdersMaxValue = settings.AutoApproveBookedOrdersMaxValue;
        SkipRetailStockSufficiencyCheck = settings.SkipRetailStockSufficiencyCheck;
        SkipNozzleReadingSanityChecks = settings.SkipNozzleReadingSanityChecks;
        AllowShiftCloseWithIncompleteNozzleReadings = settings.AllowShiftCloseWithIncompleteNozzleReadings;
        EnableQuickTankSaleEntry = settings.EnableQuickTankSaleEntry;
        AllowSettleWithNoDispensedVolume = settings.AllowSettleWithNoDispensedVolume;
        AllowCreditExceedsDispensed = settings.AllowCreditExceedsDispensed;
        SkipFuelCreditLimitChecks = settings.SkipFuelCreditLimitChecks;
        SkipFuelStockSufficiencyCheck = settings.SkipFuelStockSufficiencyCheck;
        SkipFuelMinPriceCheck = settings.SkipFuelMinPriceCheck;
        FuelBubbleSheetsEnabled = settings.FuelBubbleSheetsEnabled;

        // A quick start failure is reported but does not stop the numbering and ZATCA loads; a
        // later message can overwrite it.
        try { await LoadQuickStartFieldsAsync(); }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }

        // Not caught here: a failure propagates to the caller and skips the ZATCA load.
        var formats = await _numberingApi.GetAllFormatsAsync();
        NumberingFormats.Clear();
        foreach (var f in formats)
        {
            NumberingFormats.Add(new NumberingFormatRowViewModel(f));
        }

        // D.119.1 - the ZATCA row; a missing row reads back as disabled.
        try
        {
            var catalog = await _taxComplianceApi.GetModulesAsync();
            // A catalogue with no "ZATCA" entry, or a null IsEnabled, reads as disabled.
            ZatcaPhase2Enabled = catalog.FirstOrDefault(m => m.ProviderCode == "ZATCA")?.IsEnabled ?? false;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load the ZATCA integration switch: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task SaveNumberingFormatsAsync()
        => RunExclusiveAsync(SaveNumberingFormatsCoreAsync);

    private async Task SaveNumberingFormatsCoreAsync()
    {
        if (!EnsureCanEditSettings()) return;
        IsBusy = true;
        try
        {
            foreach (var row in NumberingFormats)
            {
                // Each row is sent separately, keyed by its entity type. A throw stops the loop
                // with the earlier rows already saved.
                await _numberingApi.UpdateFormatAsync(row.EntityType, row.ToUpdateDto());
            }
            StatusMessage = "Numbering formats saved.";
            // The reload also overwrites every other section with server values. If the reload
            // throws, the message reports a failed save even though the updates went through.
            await LoadCoreAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not save numbering formats: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task SaveAsync()
        => RunExclusiveAsync(SaveCoreAsync);

    private async Task SaveCoreAsync()
    {
        if (!EnsureCanEditSettings()) return;
        IsBusy = true;
        try
        {
            // Positional arguments must follow the record's parameter order. The WhatsApp number
            // is trimmed, and the ZATCA switch is not part of this DTO.
            var dto = new AutomationSettingsDto(
                MonthlyReportEnabled,
                MonthlyReportRunDay,
                OwnerWhatsAppNumber.Trim(),
                AutoApplyLowRiskMobileEntries,
                LowTankAlertEnabled,
                LowTankAlertThresholdLiters,
                GainLossAlertEnabled,
                GainLossAlertThresholdPct,
                NozzleComplianceAlertEnabled,
                NozzleComplianceDays,
                NearExpiryAlertEnabled,
                NearExpiryDays,
                LastMonthlyRunAt,
                LastDailyCheckAt,
                AutoApproveBookedOrdersEnabled,
                AutoApproveBookedOrdersMaxValue,
                SkipRetailStockSufficiencyCheck,
                SkipNozzleReadingSanityChecks,
                AllowShiftCloseWithIncompleteNozzleReadings,
                EnableQuickTankSaleEntry,
                AllowSettleWithNoDispensedVolume,
                AllowCreditExceedsDispensed,
                SkipFuelCreditLimitChecks,
                SkipFuelStockSufficiencyCheck,
                SkipFuelMinPriceCheck,
                FuelBubbleSheetsEnabled);
            // If this throws, the two contexts are not updated and the ZATCA switch is not sent.
            await _api.SaveSettingsAsync(dto);
            // Wire the toggles through to their gates so the change is live without an app restart.
            _quickTankSaleModule.IsEnabled = EnableQuickTankSaleEntry;
            // Pushed only after the server accepted the save, so the live gates match the stored
            // settings.
            _fuelWorkflowMode.BubbleSheetsEnabled = FuelBubbleSheetsEnabled;
            // D.119.1 - the ZATCA switch.
            await _taxComplianceApi.SetModuleEnabledAsync("ZATCA", ZatcaPhase2Enabled);
            StatusMessage = "Saved.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task RunMonthlyNowAsync()
        => RunExclusiveAsync(RunMonthlyNowCoreAsync);

    private async Task RunMonthlyNowCoreAsync()
    {
        if (!EnsureCanEditSettings()) return;
        IsBusy = true;
        try
        {
            // The summary is followed by each detail on its own line: "Done" with details "a" and
            // "b" shows "Done\na\nb", and with no details just "Done".
            var result = await _api.RunMonthlyAutomationAsync(true);
            StatusMessage =
                result.Summary +
                (result.Details.Count > 0 ? "\n" + string.Join("\n", result.Details) : "");
            // Refresh the last-run timestamp shown above.
            await LoadCoreAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not run the monthly automation: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task RunDailyChecksNowAsync()
        => RunExclusiveAsync(RunDailyChecksNowCoreAsync);

    private async Task RunDailyChecksNowCoreAsync()
    {
        if (!EnsureCanEditSettings()) return;
        IsBusy = true;
        try
        {
            // Same message format as the monthly run.
            var result = await _api.RunDailyChecksAsync();
            StatusMessage =
                result.Summary +
                (result.Details.Count > 0 ? "\n" + string.Join("\n", result.Details) : "");
            // Reloads so the screen shows the new LastDailyCheckAt. A load error in the quick
            // start or ZATCA step can overwrite the result message.
            await LoadCoreAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not run the daily checks: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
