/*
 * View model for the Automation Center settings screen. It loads server-side automation settings,
 * quick start field flags, edit/delete rules, numbering formats and the ZATCA module switch into
 * bindable properties and collections, and sends edits back through the matching API clients.
 * Every command, and the load started by the constructor, runs through one single-slot semaphore,
 * so a save or manual run never overlaps a load or another save. General settings, numbering and
 * manual runs need the Settings edit permission. Quick start fields and edit rules instead need a
 * technician or vendor super admin session.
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
using EditRules_Domain = RetailPOS.Domain.Common.EditRules;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

public partial class AutomationSettingsViewModel : ObservableObject
{
    private readonly IAutomationApiClient _api;
    private readonly INumberingApiClient _numberingApi;
    private readonly ITaxComplianceModuleApiClient _taxComplianceApi;
    private readonly QuickTankSaleModuleContext _quickTankSaleModule;
    private readonly FuelWorkflowModeContext _fuelWorkflowMode;
    private readonly CountryContext _country;
    /// <summary>
    /// When this context is not supplied, quick start fields are never loaded, and saving them
    /// reports the technician-only message.
    /// </summary>
    private readonly OptionalFieldsContext? _optionalFields;
    private readonly RetailPOS.Client.Core.Services.UserSessionService? _session;
    private readonly RetailPOS.Client.Wpf.Services.LocalizationService? _loc;
    /// <summary>
    /// When this client is not supplied, edit rules are never loaded, and saving them reports the
    /// technician-only message.
    /// </summary>
    private readonly ISystemSettingsApiClient? _settings;

    /// <summary>
    /// Rebuilt from the server on each full load, one row per format returned.
    /// </summary>
    public ObservableCollection<NumberingFormatRowViewModel> NumberingFormats { get; } = new();
    public ObservableCollection<QuickStartFieldRowViewModel> QuickStartFields { get; } = new();

    // The "can be edited for X days after save" + "can it be deleted" rules - one row per
    // area.
    public ObservableCollection<EditRuleRowViewModel> EditRules { get; } = new();

    /// <summary>
    /// Prefixes for the localization keys that supply row wording; the built-in texts are used when
    /// no translation exists.
    /// </summary>
    private const string QuickStartKeyPrefix = "UI.QuickStart";
    private const string EditRuleKeyPrefix = "UI.EditRule";

    public AutomationSettingsViewModel(
        IAutomationApiClient api,
        INumberingApiClient numberingApi,
        ITaxComplianceModuleApiClient taxComplianceApi,
        PermissionContext permissions,
        QuickTankSaleModuleContext quickTankSaleModule,
        CountryContext country,
        FuelWorkflowModeContext fuelWorkflowMode,
        OptionalFieldsContext? optionalFields = null,
        RetailPOS.Client.Core.Services.UserSessionService? session = null,
        RetailPOS.Client.Wpf.Services.LocalizationService? loc = null,
        ISystemSettingsApiClient? settings = null)
    {
        _settings = settings;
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
        // The returned task is not awaited, so the constructor returns before data arrives.
        // Commands invoked meanwhile queue on the gate until the load releases it.
        RunExclusiveAsync(LoadAsync);
    }

    /// <summary>
    /// Shared by the initial load and every command. With one slot, operations run strictly one
    /// after another in the order they acquire it.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    /// <summary>
    /// Releasing in finally keeps the gate usable after a throwing operation. The gate is not
    /// re-entrant, so code already inside it must call the Core methods directly rather than this
    /// wrapper.
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    /// <summary>ZATCA Phase 2 is for KSA.</summary>
    public bool IsSaudiArabia => _country.CurrentCountry == TaxCountry.SaudiArabia;

    private readonly PermissionContext _permissions;

    /// <summary>
    /// Used by the numbering save, the general save and both manual runs. On refusal it writes the
    /// reason to StatusMessage, so the caller just returns.
    /// </summary>
    private bool EnsureCanEditSettings()
    {
        if (!_permissions.CanEdit(PermissionModule.Settings))
        {
            StatusMessage = "You don't have permission to change Automation Center settings.";
            return false;
        }
        return true;
    }

    // ----------------------------------------------------------------- quick start

    public bool CanEditQuickStartFields => _session is { IsTechnician: true } or { IsVendorSuperAdmin: true };

    /// <summary>
    /// Falls back when there is no localization service, when the lookup is empty, or when it
    /// echoes the key back. For example, a missing "UI.QuickStartGroupStock" comes back as the key
    /// itself, so the fallback text is shown.
    /// </summary>
    private string Text(string key, string fallback)
    {
        var value = _loc?[key];
        return string.IsNullOrEmpty(value) || value == key ? fallback : value;
    }

    private async Task LoadQuickStartFieldsAsync()
    {
        // Returns before Clear, so without the context the collection is left as it was.
        if (_optionalFields is null) return;
        // Rows follow the order of OptionalFields.All; a code with no saved entry gets the default
        // value for IsOptional.
        var saved = await _optionalFields.GetAllAsync();
        QuickStartFields.Clear();
        foreach (var d in OptionalFields.All)
        {
            // Dots are stripped from the code to form the key. A code "Sale.Note" gives
            // "UI.QuickStartSaleNote", then "Title" or "Hint" is appended. In group names spaces
            // are dropped and "&" becomes "And", so "Stock & Sales" looks up
            // "UI.QuickStartGroupStockAndSales".
            var prefix = QuickStartKeyPrefix + d.Code.Replace(".", "");
            QuickStartFields.Add(new QuickStartFieldRowViewModel
            {
                Code = d.Code,
                Group = Text("UI.QuickStartGroup" + d.Group.Replace(" ", "").Replace("&", "And"), d.Group),
                Title = Text(prefix + "Title", d.Title),
                Description = Text(prefix + "Hint", d.Description),
                IsOptional = saved.GetValueOrDefault(d.Code),
            });
        }
    }

    /// <summary>The edit/delete rules, with their wording from the language resources.</summary>
    private async Task LoadEditRulesAsync()
    {
        // Returns before Clear, so without a settings client the rows are left as they were.
        if (_settings is null) return;
        EditRules.Clear();
        foreach (var area in EditRules_Domain.All)
        {
            string? locked = null, days = null;
            // Each area has its own try, so a failed read affects only that row. Values not read
            // stay null, and the domain's IsLocked and Days turn null into their defaults.
            try
            {
                locked = await _settings.GetValueAsync(EditRules_Domain.LockKey(area.Code));
                days = await _settings.GetValueAsync(EditRules_Domain.DaysKey(area.Code));
            }
            catch { /* nothing saved yet - shown with the defaults */ }
            EditRules.Add(new EditRuleRowViewModel
            {
                Code = area.Code,
                Group = Text("UI.EditRuleGroup" + area.Group, area.Group),
                Title = Text(EditRuleKeyPrefix + area.Code + "Title", area.Title),
                Description = Text(EditRuleKeyPrefix + area.Code + "Hint", area.Description),
                IsLocked = EditRules_Domain.IsLocked(locked),
                Days = EditRules_Domain.Days(days),
            });
        }
    }

    /// <summary>
    /// The toolkit generates a bindable SaveEditRulesCommand from this method; the other
    /// RelayCommand methods below follow the same pattern.
    /// </summary>
    [RelayCommand]
    private Task SaveEditRulesAsync() => RunExclusiveAsync(SaveEditRulesCoreAsync);

    private async Task SaveEditRulesCoreAsync()
    {
        // Gated by the technician/vendor check, not the Settings permission; a missing settings
        // client produces the same message.
        if (!CanEditQuickStartFields || _settings is null)
        {
            StatusMessage = "Only the technician can change the edit and delete rules.";
            return;
        }
        try
        {
            // Rows are written one after another. A failure partway leaves earlier rows saved and
            // later ones unsaved, and only the error message is shown.
            foreach (var row in EditRules)
            {
                await _settings.SetValueAsync(EditRules_Domain.LockKey(row.Code), row.IsLocked ? "true" : "false");
                // Negative day counts are stored as zero and formatted culture-independently, so
                // -3 is saved as "0" and 14 as "14".
                await _settings.SetValueAsync(EditRules_Domain.DaysKey(row.Code),
                    Math.Max(0, row.Days).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            StatusMessage = "Edit and delete rules saved - they apply straight away.";
        }
        catch (Exception ex) { StatusMessage = "Save failed: " + ex.Message; }
    }

    [RelayCommand]
    private Task SaveQuickStartFieldsAsync() => RunExclusiveAsync(SaveQuickStartFieldsCoreAsync);

    private async Task SaveQuickStartFieldsCoreAsync()
    {
        if (!CanEditQuickStartFields || _optionalFields is null)
        {
            StatusMessage = "Only the technician can change the quick start fields.";
            return;
        }
        try
        {
            // Sequential like the edit rules save; an exception stops at the failing row, and
            // earlier rows remain saved.
            foreach (var row in QuickStartFields)
                await _optionalFields.SetAsync(row.Code, row.IsOptional);
            StatusMessage = "Quick start fields saved - they apply to the next save on every screen.";
        }
        catch (Exception ex) { StatusMessage = "Save failed: " + ex.Message; }
    }

    /// <summary>
    /// Only the constructor uses this wrapper. Command paths call LoadCoreAsync inside their own
    /// try blocks so their own error message applies.
    /// </summary>
    private async Task LoadAsync()
    {
        try { await LoadCoreAsync(); }
        catch (Exception ex) { StatusMessage = "Could not load Automation Center settings: " + ex.Message; }
    }

    private async Task LoadCoreAsync()
    {
        // An exception here skips everything below, including quick start fields, edit rules,
        // numbering formats and the ZATCA switch.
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

        // Both loads share one try, so a quick start failure also skips edit rules. Loading then
        // continues with numbering formats.
        try
        {
            await LoadQuickStartFieldsAsync();
            await LoadEditRulesAsync();
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }

        // Errors here are not caught locally; they end the load and reach the caller's catch, and
        // the ZATCA switch is not read.
        var formats = await _numberingApi.GetAllFormatsAsync();
        NumberingFormats.Clear();
        foreach (var f in formats) NumberingFormats.Add(new NumberingFormatRowViewModel(f));

        try
        {
            // A missing ZATCA provider entry shows as disabled. On error only the message is set,
            // and ZatcaPhase2Enabled keeps its previous value.
            var modules = await _taxComplianceApi.GetModulesAsync();
            ZatcaPhase2Enabled =
                modules.FirstOrDefault(m => m.ProviderCode == "ZATCA")?.IsEnabled ?? false;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load the ZATCA integration switch: " + ex.Message;
        }
    }

    [RelayCommand]
    private Task SaveNumberingFormatsAsync() => RunExclusiveAsync(SaveNumberingFormatsCoreAsync);

    private async Task SaveNumberingFormatsCoreAsync()
    {
        if (!EnsureCanEditSettings()) return;
        IsBusy = true;
        try
        {
            foreach (var row in NumberingFormats)
                await _numberingApi.UpdateFormatAsync(row.EntityType, row.ToUpdateDto());
            // The reload below can replace this message with an error text if part of it fails.
            StatusMessage = "Numbering formats saved.";
            // Called directly because the gate is already held; going through RunExclusiveAsync
            // here would wait on itself forever.
            await LoadCoreAsync();
        }
        catch (Exception ex) { StatusMessage = "Could not save numbering formats: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task SaveAsync() => RunExclusiveAsync(SaveCoreAsync);

    private async Task SaveCoreAsync()
    {
        if (!EnsureCanEditSettings()) return;
        IsBusy = true;
        try
        {
            // The DTO is built positionally, so its argument order must match the record's
            // parameters. The last-run timestamps are sent back unchanged as loaded.
            await _api.SaveSettingsAsync(new AutomationSettingsDto(
                MonthlyReportEnabled, MonthlyReportRunDay, OwnerWhatsAppNumber.Trim(),
                AutoApplyLowRiskMobileEntries,
                LowTankAlertEnabled, LowTankAlertThresholdLiters,
                GainLossAlertEnabled, GainLossAlertThresholdPct,
                NozzleComplianceAlertEnabled, NozzleComplianceDays,
                NearExpiryAlertEnabled, NearExpiryDays,
                LastMonthlyRunAt, LastDailyCheckAt,
                AutoApproveBookedOrdersEnabled, AutoApproveBookedOrdersMaxValue,
                SkipRetailStockSufficiencyCheck,
                SkipNozzleReadingSanityChecks, AllowShiftCloseWithIncompleteNozzleReadings,
                EnableQuickTankSaleEntry,
                AllowSettleWithNoDispensedVolume,
                AllowCreditExceedsDispensed,
                SkipFuelCreditLimitChecks, SkipFuelStockSufficiencyCheck, SkipFuelMinPriceCheck,
                FuelBubbleSheetsEnabled));
            // The in-process contexts are updated only after the server save succeeds, so other
            // screens pick up the switches without a reload.
            _quickTankSaleModule.IsEnabled = EnableQuickTankSaleEntry;
            _fuelWorkflowMode.BubbleSheetsEnabled = FuelBubbleSheetsEnabled;
            // Sent after the main settings, so if this call fails the automation settings are
            // already saved but the message reports a failure.
            await _taxComplianceApi.SetModuleEnabledAsync("ZATCA", ZatcaPhase2Enabled);
            StatusMessage = "Saved.";
        }
        catch (Exception ex) { StatusMessage = "Save failed: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task RunMonthlyNowAsync() => RunExclusiveAsync(RunMonthlyNowCoreAsync);

    private async Task RunMonthlyNowCoreAsync()
    {
        if (!EnsureCanEditSettings()) return;
        IsBusy = true;
        try
        {
            var result = await _api.RunMonthlyAutomationAsync(true);
            // The summary is followed by each detail on its own line; with no details only the
            // summary is shown.
            StatusMessage = result.Summary + (result.Details.Count > 0 ? "\n" + string.Join("\n", result.Details) : "");
            // Re-reads all settings so values changed by the run, such as LastMonthlyRunAt, are
            // displayed.
            await LoadCoreAsync();
        }
        catch (Exception ex) { StatusMessage = "Could not run the monthly automation: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task RunDailyChecksNowAsync() => RunExclusiveAsync(RunDailyChecksNowCoreAsync);

    private async Task RunDailyChecksNowCoreAsync()
    {
        if (!EnsureCanEditSettings()) return;
        IsBusy = true;
        try
        {
            var result = await _api.RunDailyChecksAsync();
            StatusMessage = result.Summary + (result.Details.Count > 0 ? "\n" + string.Join("\n", result.Details) : "");
            // Re-reads settings so that LastDailyCheckAt and other values reflect the run that
            // just finished.
            await LoadCoreAsync();
        }
        catch (Exception ex) { StatusMessage = "Could not run the daily checks: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// These initial values are shown until the load assigns the server's values, or stay if the
    /// load fails first. Examples: run day 1, 500 liters, 0.5 percent, 90 days.
    /// </summary>
    [ObservableProperty] private bool monthlyReportEnabled;
    [ObservableProperty] private int monthlyReportRunDay = 1;
    [ObservableProperty] private string ownerWhatsAppNumber = string.Empty;
    [ObservableProperty] private bool autoApplyLowRiskMobileEntries;
    [ObservableProperty] private bool lowTankAlertEnabled;
    [ObservableProperty] private decimal lowTankAlertThresholdLiters = 500m;
    [ObservableProperty] private bool gainLossAlertEnabled;
    [ObservableProperty] private decimal gainLossAlertThresholdPct = 0.5m;
    [ObservableProperty] private bool nozzleComplianceAlertEnabled;
    [ObservableProperty] private int nozzleComplianceDays = 90;
    [ObservableProperty] private bool nearExpiryAlertEnabled;
    [ObservableProperty] private int nearExpiryDays = 90;

    /// <summary>
    /// Read from the server and sent back unchanged on save; nothing in this view model edits them.
    /// </summary>
    [ObservableProperty] private DateTime? lastMonthlyRunAt;
    [ObservableProperty] private DateTime? lastDailyCheckAt;

    [ObservableProperty] private bool autoApproveBookedOrdersEnabled;
    [ObservableProperty] private decimal autoApproveBookedOrdersMaxValue;

    [ObservableProperty] private bool skipRetailStockSufficiencyCheck;
    [ObservableProperty] private bool skipNozzleReadingSanityChecks;
    [ObservableProperty] private bool allowShiftCloseWithIncompleteNozzleReadings;
    [ObservableProperty] private bool enableQuickTankSaleEntry;
    [ObservableProperty] private bool allowSettleWithNoDispensedVolume;
    [ObservableProperty] private bool allowCreditExceedsDispensed;
    [ObservableProperty] private bool skipFuelCreditLimitChecks;
    [ObservableProperty] private bool skipFuelStockSufficiencyCheck;
    [ObservableProperty] private bool skipFuelMinPriceCheck;
    /// <summary>
    /// Starts enabled, unlike the other switches in this group, until the loaded value replaces it.
    /// </summary>
    [ObservableProperty] private bool fuelBubbleSheetsEnabled = true;

    /// <summary>
    /// Stored through the tax compliance module API, not in the automation settings DTO.
    /// </summary>
    [ObservableProperty] private bool zatcaPhase2Enabled;

    [ObservableProperty] private string statusMessage;
    /// <summary>
    /// Set only by the numbering save, the general save and both manual runs; the load, quick start
    /// and edit rule saves leave it unchanged.
    /// </summary>
    [ObservableProperty] private bool isBusy;

    /// <summary>
    /// A fixed list of three choices exposed for binding.
    /// </summary>
    public string[] ResetPeriodOptions { get; } = ["Never", "Monthly", "Yearly"];
}
