/*
 * Edits pharmacy insurance panel terms (discount, co-pay, approval-number flag, notes, active) for
 * a chosen customer account, lists claims filtered by panel, status and date range, and lets
 * ticked claims move to a new status in one request. The constructor starts a background load that
 * fills Customers first and then panels and claims, so a selected panel can be matched to its
 * customer. Saving panels and changing claim status both check insurance edit permission and
 * reload afterwards. Failures are reported through StatusMessage instead of being thrown.
 */
using System.Collections.ObjectModel;
using System.IO;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

public partial class InsuranceClaimsViewModel : ObservableObject
{
    private readonly IPharmacyApiClient _api;
    private readonly ICustomerApiClient _customers;
    private readonly PermissionContext _permissions;

    public ObservableCollection<PharmacyPanelDto> Panels { get; } = [];
    public ObservableCollection<CustomerListItemDto> Customers { get; } = [];
    public ObservableCollection<ClaimRowViewModel> Claims { get; } = [];
    /// <summary>
    /// The empty first entry means no status filter, and LoadAsync and ExportClaimsAsync send it as
    /// null.
    /// </summary>
    public IReadOnlyList<string> Statuses { get; } = ["", "Pending", "Submitted", "Paid", "Rejected"];

    [ObservableProperty] private PharmacyPanelDto? selectedPanel;
    [ObservableProperty] private int editingPanelId;
    [ObservableProperty] private CustomerListItemDto? panelCustomer;
    [ObservableProperty] private decimal discountPct;
    [ObservableProperty] private decimal coPayPct;
    [ObservableProperty] private bool requiresApprovalNo;
    [ObservableProperty] private string? panelNotes;
    [ObservableProperty] private bool panelActive = true;

    [ObservableProperty] private PharmacyPanelDto? filterPanel;
    [ObservableProperty] private string filterStatus = "";
    /// <summary>
    /// The default filter window runs from one month ago up to today.
    /// </summary>
    [ObservableProperty] private DateTime fromDate = DateTime.Today.AddMonths(-1);
    [ObservableProperty] private DateTime toDate = DateTime.Today;

    [ObservableProperty] private string? claimReference;
    [ObservableProperty] private decimal? paidAmount;
    [ObservableProperty] private string? claimNotes;
    [ObservableProperty] private string? statusMessage;

    public InsuranceClaimsViewModel(
        IPharmacyApiClient api, ICustomerApiClient customers, PermissionContext permissions)
    {
        _api = api;
        _customers = customers;
        _permissions = permissions;
        // The task is discarded, so the constructor returns before any data arrives. A failed
        // customer search is swallowed, so panels and claims still load.
        _ = InitAsync();
    }

    /// <summary>
    /// Computed on each read from the ticked rows. For example, ticked claims of 120 and 80.50 give
    /// 200.50.
    /// </summary>
    public decimal SelectedClaimTotal => Claims.Where(c => c.IsSelected).Sum(c => c.Dto.ClaimAmount);

    private async Task InitAsync()
    {
        try
        {
            foreach (var customer in await _customers.SearchAsync()) Customers.Add(customer);
        }
        catch { /* the list is a convenience */ }
        await LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            Panels.Clear();
            foreach (var panel in await _api.GetPanelsAsync(true)) Panels.Add(panel);

            // The list is cleared before the request, so if the request throws it stays empty and
            // the error shows in StatusMessage.
            Claims.Clear();
            var rows = await _api.GetClaimsAsync(FilterPanel?.CustomerId,
                string.IsNullOrEmpty(FilterStatus) ? null : FilterStatus,
                FromDate, ToDate);
            foreach (var row in rows)
            {
                var vm = new ClaimRowViewModel(row);
                // The handler does not check which property changed, so a change to any row
                // property re-raises the total.
                vm.PropertyChanged += (_, _) => OnPropertyChanged(nameof(SelectedClaimTotal));
                Claims.Add(vm);
            }
            // Raised once more after the reload so an empty or replaced list also refreshes the
            // displayed total.
            OnPropertyChanged(nameof(SelectedClaimTotal));
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void NewPanel()
    {
        // Setting this to null runs OnSelectedPanelChanged, which returns early on null, so it
        // does not overwrite the resets below. An id of 0 is what SavePanelAsync sends for a panel
        // not yet saved.
        SelectedPanel = null;
        EditingPanelId = 0;
        PanelCustomer = null;
        DiscountPct = 0m;
        CoPayPct = 0m;
        RequiresApprovalNo = false;
        PanelNotes = null;
        PanelActive = true;
    }

    partial void OnSelectedPanelChanged(PharmacyPanelDto? value)
    {
        if (value is null) return;
        EditingPanelId = value.Id;
        // This is null when the customer list failed to load or lacks this account, and
        // SavePanelAsync then refuses until one is chosen.
        PanelCustomer = Customers.FirstOrDefault(c => c.Id == value.CustomerId);
        DiscountPct = value.DiscountPct;
        CoPayPct = value.CoPayPct;
        RequiresApprovalNo = value.RequiresApprovalNo;
        PanelNotes = value.Notes;
        PanelActive = value.IsActive;
    }

    [RelayCommand]
    private async Task SavePanelAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.Insurance))
        {
            StatusMessage = "You don't have permission to change panel terms.";
            return;
        }
        if (PanelCustomer is null)
        {
            StatusMessage = "Choose the insurance / panel customer account.";
            return;
        }

        try
        {
            var id = await _api.SavePanelAsync(EditingPanelId, new UpsertPharmacyPanelDto(
                PanelCustomer.Id, DiscountPct, CoPayPct, RequiresApprovalNo, PanelNotes, PanelActive));
            // Keeping the returned id means a second save sends that id instead of 0 again.
            EditingPanelId = id;
            StatusMessage = "Panel terms saved.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ExportClaimsAsync()
    {
        try
        {
            var csv = await _api.ExportClaimsCsvAsync(FilterPanel?.CustomerId,
                string.IsNullOrEmpty(FilterStatus) ? null : FilterStatus,
                FromDate, ToDate);
            // The suggested name carries today's date as yyyyMMdd. A null result means the dialog
            // was cancelled, and the message is left unchanged.
            var saved = PharmacyFiles.SaveCsv($"claims-{DateTime.Today:yyyyMMdd}.csv", csv);
            if (saved != null) StatusMessage = $"Saved {saved}.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task SetClaimStatusAsync(string status)
    {
        if (!_permissions.CanEdit(PermissionModule.Insurance))
        {
            StatusMessage = "You don't have permission to change claims.";
            return;
        }
        // Claims are sent by SaleDetailId, one id per ticked row.
        var ids = Claims.Where(c => c.IsSelected).Select(c => c.Dto.SaleDetailId).ToList();
        if (ids.Count == 0)
        {
            StatusMessage = "Tick the claims first.";
            return;
        }

        try
        {
            await _api.UpdateClaimStatusAsync(
                new UpdateClaimStatusDto(ids, status, ClaimReference, PaidAmount, ClaimNotes));
            StatusMessage = $"{ids.Count} claim(s) marked {status}.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }
}

/// <summary>
/// Wraps the Win32 save and open dialogs and returns null when the user cancels.
/// </summary>
internal static class PharmacyFiles
{
    public static string? SaveCsv(string fileName, string csv)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = fileName, Filter = "CSV|*.csv" };
        if (dialog.ShowDialog() != true) return null;
        // UTF8Encoding(true) writes a byte order mark at the start of the file.
        File.WriteAllText(dialog.FileName, csv, new System.Text.UTF8Encoding(true));
        return dialog.FileName;
    }

    public static (byte[] Bytes, string FileName)? Open()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Excel or CSV|*.xlsx;*.csv" };
        if (dialog.ShowDialog() != true) return null;
        // Returns the whole file's bytes together with its name without the folder path.
        return (File.ReadAllBytes(dialog.FileName), Path.GetFileName(dialog.FileName));
    }
}
