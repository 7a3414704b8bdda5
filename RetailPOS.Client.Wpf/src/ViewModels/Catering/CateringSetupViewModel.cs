/*
 * Backs a screen that edits catering venues and the shared catering settings through
 * ICateringApiClient. Loading fills the venue and tax-rate lists and copies the settings into
 * bindable fields. Choosing a venue copies it into the editable venue fields, and NewVenue clears
 * them. Saving a venue stores the returned id and then reloads everything. Both save commands
 * check CanSave and set IsBusy around the call, and every outcome is reported through
 * StatusMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Catering;

/// <summary>View model for managing catering venues and catering settings.</summary>
public partial class CateringSetupViewModel : ObservableObject
{
    private readonly ICateringApiClient _api;
    private readonly PermissionContext _permissions;

    public ObservableCollection<CateringVenueDto> Venues { get; } = new();
    public ObservableCollection<CateringOptionDto> TaxRates { get; } = new();

    [ObservablePropertyAttribute] private CateringVenueDto? selectedVenue;
    [ObservablePropertyAttribute] private int venueId;
    [ObservablePropertyAttribute] private string venueName = string.Empty;
    [ObservablePropertyAttribute] private bool venueIsOwnHall = true;
    [ObservablePropertyAttribute] private int venueCapacity;
    [ObservablePropertyAttribute] private string? venueAddress;
    [ObservablePropertyAttribute] private string? venuePhone;
    [ObservablePropertyAttribute] private bool venueIsActive = true;

    [ObservablePropertyAttribute] private int maxEventsPerDay;
    [ObservablePropertyAttribute] private int maxGuestsPerDay;
    [ObservablePropertyAttribute] private decimal minAdvancePct;
    [ObservablePropertyAttribute] private int? taxRateId;
    [ObservablePropertyAttribute] private string quotationTerms = string.Empty;
    [ObservablePropertyAttribute] private int personsPerThaal = 4;
    [ObservablePropertyAttribute] private int personsPerDeg = 50;
    [ObservablePropertyAttribute] private string checklistTemplate = string.Empty;
    [ObservablePropertyAttribute] private string? statusMessage;
    [ObservablePropertyAttribute] private bool isBusy;

    public CateringSetupViewModel(ICateringApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        // The load is not awaited, so the constructor returns before any data arrives. Load errors
        // are caught inside LoadAsync and shown in StatusMessage.
        LoadAsync();
    }

    /// <summary>
    /// Either edit or add permission on the catering module is enough to save both venues and
    /// settings.
    /// </summary>
    public bool CanSave => _permissions.CanEdit(PermissionModule.Catering) || _permissions.CanAdd(PermissionModule.Catering);

    [RelayCommandAttribute]
    private async Task LoadAsync()
    {
        try
        {
            // The current id is kept before the list is cleared so the same venue can be
            // reselected. For example, after venue 7 is saved, the list reloads and venue 7 is
            // selected again. An id of 0 selects nothing.
            var keep = VenueId;
            Venues.Clear();
            // Inactive venues are included so they can still be edited and reactivated.
            foreach (var v in await _api.GetVenuesAsync(includeInactive: true))
                Venues.Add(v);
            if (keep != 0)
                SelectedVenue = Venues.FirstOrDefault(v => v.Id == keep);

            TaxRates.Clear();
            foreach (var t in await _api.GetTaxRatesAsync())
                TaxRates.Add(t);

            var s = await _api.GetSettingsAsync();
            MaxEventsPerDay = s.MaxEventsPerDay;
            MaxGuestsPerDay = s.MaxGuestsPerDay;
            MinAdvancePct = s.MinAdvancePct;
            TaxRateId = s.TaxRateId;
            QuotationTerms = s.QuotationTerms;
            PersonsPerThaal = s.DefaultPersonsPerThaal;
            PersonsPerDeg = s.DefaultPersonsPerDeg;
            ChecklistTemplate = s.ChecklistTemplate;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load: {ex.Message}";
        }
    }

    [RelayCommandAttribute]
    private void NewVenue()
    {
        // Setting SelectedVenue to null does not clear the fields, because OnSelectedVenueChanged
        // returns early on null. That is why each field is reset explicitly below.
        SelectedVenue = null;
        VenueId = 0;
        VenueName = string.Empty;
        VenueIsOwnHall = true;
        VenueCapacity = 0;
        VenueAddress = VenuePhone = null;
        VenueIsActive = true;
        StatusMessage = null;
    }

    [RelayCommandAttribute]
    private async Task SaveVenueAsync()
    {
        if (!CanSave) { StatusMessage = "You don't have permission to change the catering setup."; return; }
        IsBusy = true;
        try
        {
            var dto = new UpsertCateringVenueDto(VenueId, VenueName, VenueIsOwnHall, VenueCapacity,
                VenueAddress, VenuePhone, VenueIsActive);
            var id = await _api.SaveVenueAsync(dto);
            // Storing the returned id before the reload lets LoadAsync reselect the saved venue,
            // including one that was just created.
            VenueId = id;
            StatusMessage = "Venue saved.";
            // The reload also reads the settings again, which overwrites any unsaved edits to the
            // settings fields.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // On failure the entered values and VenueId stay as they were, so the save can be
            // retried.
            StatusMessage = $"Save failed: {ex.Message}";
        }
        finally { IsBusy = false; }
    }

    [RelayCommandAttribute]
    private async Task SaveSettingsAsync()
    {
        if (!CanSave) { StatusMessage = "You don't have permission to change the catering setup."; return; }
        IsBusy = true;
        try
        {
            // The DTO is built from the current field values, and nothing is reloaded afterwards.
            await _api.SaveSettingsAsync(new CateringSettingsDto(MaxEventsPerDay, MaxGuestsPerDay, MinAdvancePct,
                TaxRateId, QuotationTerms, PersonsPerThaal, PersonsPerDeg, ChecklistTemplate));
            StatusMessage = "Settings saved.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
        }
        finally { IsBusy = false; }
    }

    partial void OnSelectedVenueChanged(CateringVenueDto? value)
    {
        // A null selection, from NewVenue or a reselect that found no match, leaves the fields
        // untouched.
        if (value is null) return;
        VenueId = value.Id;
        VenueName = value.Name;
        VenueIsOwnHall = value.IsOwnHall;
        VenueCapacity = value.Capacity;
        VenueAddress = value.Address;
        VenuePhone = value.Phone;
        VenueIsActive = value.IsActive;
    }
}
