/*
 * Loads the journal entries in a date range into a bound collection for a WPF screen, after
 * checking view permission on the Accounting module. The constructor sets a 30-day default range
 * and starts a load; the generated Load command reruns the same method. Problems are reported
 * through StatusMessage rather than thrown, and IsBusy is raised only around the API call.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;
using System.Collections.ObjectModel;

namespace RetailPOS.Client.Wpf.ViewModels.Accounting;

/// <summary>
/// Read-only view of the journal entries posted within a date range
/// (defaults to the last 30 days).
/// </summary>
public partial class GeneralJournalViewModel : ObservableObject
{
    private readonly IAccountingApiClient _api;
    private readonly PermissionContext _permissions;

    public ObservableCollection<JournalEntryResultDto> Entries { get; } = [];

    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    [ObservableProperty] private JournalEntryResultDto? selectedEntry;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? statusMessage;

    public GeneralJournalViewModel(IAccountingApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        FromDate = DateTime.Today.AddDays(-30);
        ToDate = DateTime.Today;
        // The returned task is not awaited, so the constructor returns before any entries arrive.
        LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        if (!_permissions.CanView(PermissionModule.Accounting))
        {
            StatusMessage = "You don't have permission to view the general journal.";
            return;
        }

        // Example: From = 10 March and To = 1 March skips the API call and empties the grid.
        if (FromDate > ToDate)
        {
            StatusMessage = "'From' date is after 'To' date - swap them to see results.";
            Entries.Clear();
            return;
        }

        StatusMessage = null;
        IsBusy = true;
        try
        {
            var results = await _api.GetJournalEntriesAsync(FromDate, ToDate);
            Entries.Clear();
            foreach (var entry in results)
                Entries.Add(entry);

            // Selects the first row after each load, or null when nothing came back.
            SelectedEntry = Entries.FirstOrDefault();
            if (Entries.Count == 0)
                StatusMessage = "No journal entries found for the selected date range.";
        }
        catch (Exception ex)
        {
            // Clearing the list and selection keeps rows from an earlier successful load from
            // showing beside the error.
            Entries.Clear();
            SelectedEntry = null;
            StatusMessage = $"Failed to load journal entries: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
