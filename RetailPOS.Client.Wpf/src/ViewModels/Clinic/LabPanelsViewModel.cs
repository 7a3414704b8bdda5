/*
 * Edits lab panels by loading the test catalogue as tickable choices plus the full panel list
 * (inactive included), copying a chosen panel into editable fields, and saving those fields as an
 * upsert. Selecting a panel fills the fields and ticks each choice whose test id is in the panel's
 * TestIds. New resets to an unsaved panel with EditingId 0. Save sends the ticked test ids, keeps
 * the returned id and reloads so the saved panel is selected again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Clinic;

/// <summary>One test row in the panel editor — a checkbox with the test's name + department.</summary>
public partial class LabPanelTestChoiceViewModel : ObservableObject
{
    [ObservableProperty] private bool isSelected;
    public LabPanelTestChoiceViewModel(LabTestDto test) => Test = test;
    public LabTestDto Test { get; }
    public string Name => Test.Name;
    public string Department => Test.Department;
}

/// <summary>Lab panel editor — create a panel and assemble it from the catalogue's tests.</summary>
public partial class LabPanelsViewModel : ObservableObject
{
    private readonly ILabApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;

    public LabPanelsViewModel(ILabApiClient api, PermissionContext permissions, UserSessionService session)
    {
        _api = api;
        _permissions = permissions;
        _session = session;
        // Started without awaiting; LoadAsync catches its own errors into StatusMessage.
        _ = LoadAsync();
    }

    public ObservableCollection<LabPanelDto> Panels { get; } = new();
    public ObservableCollection<LabPanelTestChoiceViewModel> Choices { get; } = new();

    [ObservableProperty]
    private LabPanelDto? selectedPanel;

    [ObservableProperty]
    private int editingId;

    [ObservableProperty]
    private string? code;

    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private string? nameArabic;

    [ObservableProperty]
    private decimal price;

    [ObservableProperty]
    private bool isActive = true;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isBusy;

    public bool ShowArabicName => AppBrand.IsArabian;
    /// <summary>
    /// Edit permission allows any save, while add permission alone only covers a new panel
    /// (EditingId 0), so such a user loses CanSave once the save returns a real id.
    /// </summary>
    public bool CanSave => _permissions.CanEdit(PermissionModule.Lab) || (EditingId == 0 && _permissions.CanAdd(PermissionModule.Lab));

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            // Captured before the lists are rebuilt so the panel being edited can be selected
            // again afterwards.
            var keep = EditingId;
            var tests = await _api.GetTestsAsync();
            // Choices are rebuilt before panels because reselecting below ticks the current
            // Choices.
            Choices.Clear();
            foreach (var t in tests) Choices.Add(new LabPanelTestChoiceViewModel(t));

            var panels = await _api.GetPanelsAsync(includeInactive: true);
            Panels.Clear();
            foreach (var p in panels) Panels.Add(p);
            if (keep != 0) SelectedPanel = Panels.FirstOrDefault(p => p.Id == keep);
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    partial void OnSelectedPanelChanged(LabPanelDto? value)
    {
        // A null selection, as set by New, leaves the fields untouched.
        if (value is null) return;
        EditingId = value.Id;
        Code = value.Code;
        Name = value.Name;
        NameArabic = value.NameArabic;
        Price = value.Price;
        IsActive = value.IsActive;
        foreach (var c in Choices) c.IsSelected = value.TestIds.Contains(c.Test.Id);
    }

    /// <summary>
    /// CanSave is computed from EditingId, so bindings must be told it changed.
    /// </summary>
    partial void OnEditingIdChanged(int value) => OnPropertyChanged(nameof(CanSave));

    [RelayCommand]
    private void New()
    {
        SelectedPanel = null;
        EditingId = 0;
        Code = null;
        Name = string.Empty;
        NameArabic = null;
        Price = 0;
        IsActive = true;
        foreach (var c in Choices) c.IsSelected = false;
        StatusMessage = null;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!CanSave) { StatusMessage = "You don't have permission to save lab panels."; return; }
        IsBusy = true;
        try
        {
            // Code is sent only when creating a panel; for an existing panel it goes as null.
            var d = new UpsertLabPanelDto(EditingId, EditingId == 0 ? Code : null, Name, NameArabic, Price,
                IsActive, Choices.Where(c => c.IsSelected).Select(c => c.Test.Id).ToList());
            // A session with no user id saves with user 0.
            var id = await _api.SavePanelAsync(d, _session.UserId ?? 0);
            StatusMessage = "Panel saved.";
            // Set before LoadAsync, which reads EditingId to reselect the saved panel.
            EditingId = id;
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = "Save failed: " + ex.Message; }
        finally { IsBusy = false; }
    }
}
