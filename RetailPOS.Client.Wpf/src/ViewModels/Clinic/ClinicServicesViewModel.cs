/*
 * Keeps the editing state for the clinic service catalogue. It loads tax rates, panels and
 * services through IClinicApiClient, copies a selected service into editable fields, and sends an
 * upsert with panel-specific prices. Tax rates and panels are loaded before services so that
 * selecting a service can match its TaxRateId and panel ids against those lists. After a save, the
 * returned id goes into EditingId and the lists reload, which selects the saved service again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Clinic;

public partial class ClinicPanelPriceRowViewModel : ObservableObject
{
    /// <summary>
    /// A new row has no panel until one is picked, and rows with no panel are dropped on save.
    /// </summary>
    [ObservableProperty] private ClinicOptionDto? panel;
    [ObservableProperty] private decimal price;
}

/// <summary>
/// View-model for the clinic "Services" page. Adding and editing are gated by
/// <see cref="PermissionModule.ClinicServices"/>.
/// </summary>
public partial class ClinicServicesViewModel : ObservableObject
{
    private readonly IClinicApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;

    public ClinicServicesViewModel(IClinicApiClient api, PermissionContext permissions, UserSessionService session)
    {
        _api = api;
        _permissions = permissions;
        _session = session;
        // The load is not awaited, and any error it hits is caught inside LoadAsync and shown in
        // StatusMessage.
        _ = LoadAsync();
    }

    public ObservableCollection<ClinicServiceDto> Services { get; } = new();
    public ObservableCollection<ClinicOptionDto> TaxRates { get; } = new();
    public ObservableCollection<ClinicOptionDto> Panels { get; } = new();

    public ObservableCollection<ClinicPanelPriceRowViewModel> PanelPrices { get; } = new();

    /// <summary>
    /// Zero means a new service and any other value is the id being edited, which decides whether
    /// add or edit permission applies.
    /// </summary>
    [ObservableProperty] private int editingId;
    [ObservableProperty] private string? code;
    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private string category = "Consultation";
    [ObservableProperty] private decimal price;
    [ObservableProperty] private ClinicOptionDto? taxRate;
    [ObservableProperty] private bool doctorShareApplies = true;
    [ObservableProperty] private bool isActive = true;
    [ObservableProperty] private bool showInactive;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public bool CanSave => EditingId == 0
        ? _permissions.CanAdd(PermissionModule.ClinicServices)
        : _permissions.CanEdit(PermissionModule.ClinicServices);

    public static IReadOnlyList<string> CategoryOptions { get; } = new[]
    {
        "Consultation", "Procedure", "Injection", "Dressing", "Laboratory", "Radiology", "Other",
    };

    [ObservableProperty] private ClinicServiceDto? selectedService;

    partial void OnSelectedServiceChanged(ClinicServiceDto? value)
    {
        if (value == null) return;
        EditingId = value.Id;
        Code = value.Code;
        Name = value.Name;
        Category = value.Category;
        Price = value.Price;
        // If no loaded tax rate has a matching id, including when TaxRateId is null, this gives
        // null and the field shows no tax rate.
        TaxRate = TaxRates.FirstOrDefault(t => t.Id == value.TaxRateId);
        DoctorShareApplies = value.DoctorShareApplies;
        IsActive = value.IsActive;
        PanelPrices.Clear();
        foreach (var p in value.PanelPrices)
            PanelPrices.Add(new ClinicPanelPriceRowViewModel { Panel = Panels.FirstOrDefault(x => x.Id == p.PanelCustomerId), Price = p.Price });
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            // The id is captured before the lists are refilled so the same service can be selected
            // again and its fields refreshed from the server copy.
            var keep = EditingId;
            var taxes = await _api.GetTaxRatesAsync();
            TaxRates.Clear();
            foreach (var t in taxes) TaxRates.Add(t);
            var panels = await _api.GetPanelsAsync();
            Panels.Clear();
            foreach (var p in panels) Panels.Add(p);
            var list = await _api.GetServicesAsync(ShowInactive);
            Services.Clear();
            foreach (var s in list) Services.Add(s);
            // If the kept service is no longer listed, for example inactive while ShowInactive is
            // false, the selection becomes null and the edit fields keep their old values.
            if (keep != 0) SelectedService = Services.FirstOrDefault(s => s.Id == keep);
        }
        catch (Exception ex)
        {
            // Lists that were cleared and refilled before the failure stay as they are.
            StatusMessage = "Could not load: " + ex.Message;
        }
    }

    [RelayCommand]
    private void New()
    {
        // A null selection is ignored by OnSelectedServiceChanged, so the fields are reset
        // explicitly below.
        SelectedService = null;
        EditingId = 0;
        Code = null;
        Name = string.Empty;
        Category = "Consultation";
        Price = 0;
        TaxRate = null;
        DoctorShareApplies = true;
        IsActive = true;
        PanelPrices.Clear();
        StatusMessage = null;
    }

    [RelayCommand]
    private void AddPanelPrice() => PanelPrices.Add(new ClinicPanelPriceRowViewModel { Price = Price });

    [RelayCommand]
    private void RemovePanelPrice(ClinicPanelPriceRowViewModel? row)
    {
        if (row != null) PanelPrices.Remove(row);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!CanSave) { StatusMessage = "You don't have permission to save services."; return; }
        IsBusy = true;
        try
        {
            // Three rows where one has no panel send two panel prices.
            var panelPrices = PanelPrices.Where(p => p.Panel != null)
                .Select(p => new ClinicPanelPriceDto(p.Panel!.Id, p.Panel.Name, p.Price)).ToList();
            // When the session has no user id, 0 is sent as the user.
            var saved = await _api.SaveServiceAsync(new UpsertClinicServiceDto(
                Id: EditingId,
                Code: EditingId == 0 ? Code : null, // updates can't change an existing code
                Name: Name,
                Category: Category,
                Price: Price,
                TaxRateId: TaxRate?.Id,
                DoctorShareApplies: DoctorShareApplies,
                IsActive: IsActive,
                PanelPrices: panelPrices), _session.UserId ?? 0);
            StatusMessage = "Service saved.";
            // Saving a new service moves EditingId from 0 to the returned id, for example 42.
            // CanSave then checks edit permission, and the reload selects service 42 again.
            EditingId = saved;
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = "Save failed: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// CanSave is computed, so its change has to be raised by hand whenever EditingId changes.
    /// </summary>
    partial void OnEditingIdChanged(int value) => OnPropertyChanged(nameof(CanSave));
    /// <summary>
    /// Toggling the flag reloads services with or without inactive ones.
    /// </summary>
    partial void OnShowInactiveChanged(bool value) => _ = LoadAsync();
}
