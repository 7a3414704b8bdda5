/*
 * Holds the pharmacy module's settings as bindable properties for a settings screen, backed by the
 * pharmacy API client. Construction starts a load from the server, which copies every setting into
 * the properties. Until that load finishes, or if it fails, the screen shows the field defaults.
 * Saving first checks the Pharmacy edit permission, then sends every property back in one DTO.
 * Each outcome, success or error, is reported through StatusMessage.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

/// <summary>The pharmacy module's own settings — sales rules and related options.</summary>
public partial class PharmacySettingsViewModel : ObservableObject
{
    private readonly IPharmacyApiClient _api;
    private readonly PermissionContext _permissions;

    /// <summary>The three rule modes a control can be set to.</summary>
    public IReadOnlyList<string> Rules { get; } = new[] { "Off", "Warn", "Require" };

    [ObservableProperty] private string rxRule = "Warn";
    [ObservableProperty] private string controlledRule = "Require";
    [ObservableProperty] private bool requirePharmacistOnDuty;
    [ObservableProperty] private int nearExpiryWarnDays = 90;
    [ObservableProperty] private int blockNearExpiryDays;
    [ObservableProperty] private bool blockAboveMrp = true;

    // Clinical & labelling.
    [ObservableProperty] private bool allergyWarnings = true;
    [ObservableProperty] private bool printLabelsAfterSale;
    [ObservableProperty] private string? labelFooter;

    // Procurement suggestions.
    [ObservableProperty] private int reorderSalesDays = 30;
    [ObservableProperty] private int reorderCoverDays = 15;

    // Clinical safety nets.
    [ObservableProperty] private bool interactionWarnings = true;
    [ObservableProperty] private bool blockContraindicated;

    // Statutory track & trace (SFDA/DRAP).
    [ObservableProperty] private bool trackTraceEnabled = true;
    /// <summary>
    /// The default depends on the app brand; LoadAsync keeps it whenever the server returns no
    /// authority.
    /// </summary>
    [ObservableProperty] private string trackTraceAuthority = AppBrand.IsArabian ? "SFDA-RSD" : "DRAP";

    /// <summary>The two supported regimes.</summary>
    public IReadOnlyList<string> Authorities { get; } = new[] { "SFDA-RSD", "DRAP" };
    [ObservableProperty] private string? shopGln;
    [ObservableProperty] private string? statusMessage;

    public PharmacySettingsViewModel(IPharmacyApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        // The load is started but not awaited, so the constructor returns before any values
        // arrive. LoadAsync catches its own exceptions into StatusMessage, so failures there are
        // not lost.
        _ = LoadAsync();
    }

    /// <summary>Save is gated by the Pharmacy module's edit bit.</summary>
    public bool CanSave => _permissions.CanEdit(PermissionModule.Pharmacy);

    /// <summary>
    /// The toolkit generates LoadCommand from this method, so the screen can reload on demand.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            var s = await _api.GetSettingsAsync();
            RxRule = s.RxRule;
            ControlledRule = s.ControlledRule;
            RequirePharmacistOnDuty = s.RequirePharmacistOnDuty;
            NearExpiryWarnDays = s.NearExpiryWarnDays;
            BlockNearExpiryDays = s.BlockNearExpiryDays;
            BlockAboveMrp = s.BlockAboveMrp;
            AllergyWarnings = s.AllergyWarnings;
            PrintLabelsAfterSale = s.PrintLabelsAfterSale;
            LabelFooter = s.LabelFooter;
            ReorderSalesDays = s.ReorderSalesDays;
            ReorderCoverDays = s.ReorderCoverDays;
            InteractionWarnings = s.InteractionWarnings;
            BlockContraindicated = s.BlockContraindicated;
            TrackTraceEnabled = s.TrackTraceEnabled;
            ShopGln = s.ShopGln;
            // A null authority leaves the current value, so the brand default survives an unset
            // server value.
            if (s.TrackTraceAuthority is { } auth) TrackTraceAuthority = auth;
        }
        catch (Exception ex)
        {
            // If the fetch throws, no property has been assigned yet, so the earlier values stay.
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The generated SaveCommand has no CanExecute, so this check is the only permission gate.
        if (!CanSave)
        {
            StatusMessage = "You don't have permission to change the pharmacy settings.";
            return;
        }
        try
        {
            // Arguments are positional and must follow the DTO's parameter order. Swapping
            // same-typed neighbours such as ReorderSalesDays and ReorderCoverDays would still
            // compile but save the wrong values.
            await _api.SaveSettingsAsync(new PharmacySettingsDto(
                RxRule, ControlledRule, RequirePharmacistOnDuty,
                NearExpiryWarnDays, BlockNearExpiryDays, BlockAboveMrp,
                AllergyWarnings, PrintLabelsAfterSale, LabelFooter,
                ReorderSalesDays, ReorderCoverDays,
                InteractionWarnings, BlockContraindicated,
                TrackTraceEnabled, TrackTraceAuthority,
                ShopGln));
            StatusMessage = "Pharmacy settings saved.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }
}
