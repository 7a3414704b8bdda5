/*
 * Loads up to 200 audit log entries from the API into an observable list, filtered by an optional
 * module and date range, and shows the selected entry's old and new values as indented JSON.
 * Loading starts from the constructor and from the load command, and both go through a one-slot
 * semaphore, so loads run one after another. The permission check and the date-order check run
 * before any API call. Failures show up as status messages rather than as thrown exceptions.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

public partial class AuditTrailViewModel : ObservableObject
{
    private readonly IAuditTrailApiClient _api;
    private readonly PermissionContext _permissions;
    public ObservableCollection<AuditLogEntryDto> Entries { get; } = new();

    [ObservableProperty] private string? moduleFilter;
    [ObservableProperty] private DateTime? fromDate;
    [ObservableProperty] private DateTime? toDate;
    [ObservableProperty] private AuditLogEntryDto? selectedEntry;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    /// <summary>
    /// With a capacity of one, a second load waits until the first finishes, so two loads never
    /// clear and refill Entries interleaved.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public AuditTrailViewModel(IAuditTrailApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        // The returned task is discarded; errors from the API call are caught inside LoadCoreAsync
        // and shown in StatusMessage.
        _ = LoadAsync();
    }

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    /// <summary>
    /// The formatted properties are computed and raise no notification of their own, so this hook
    /// tells the view to re-read both when the selection changes.
    /// </summary>
    partial void OnSelectedEntryChanged(AuditLogEntryDto? value)
    {
        OnPropertyChanged(nameof(SelectedOldValuesFormatted));
        OnPropertyChanged(nameof(SelectedNewValuesFormatted));
    }
    public string? SelectedOldValuesFormatted => FormatJson(SelectedEntry?.OldValuesJson);
    public string? SelectedNewValuesFormatted => FormatJson(SelectedEntry?.NewValuesJson);

    private static string? FormatJson(string? json)
    {
        // Null, empty or whitespace-only text yields null instead of a parse error.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // Parsing and then re-serializing with indentation reformats valid JSON; text that
            // fails to parse is returned unchanged by the catch below.
            using var doc = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true });
        }
        catch { return json; }
    }

    [RelayCommand] private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        if (!_permissions.CanView(PermissionModule.Administration))
        {
            StatusMessage = "You don't have permission to view the audit trail.";
            return;
        }
        // The check applies only when both dates are set and compares date parts only, so a From
        // and To on the same day pass whatever their times.
        if (FromDate is { } f && ToDate is { } t && f.Date > t.Date)
        {
            StatusMessage = "From date can't be after To date.";
            return;
        }
        IsBusy = true;
        try
        {
            // A blank module filter is sent as null, not as an empty string.
            var results = await _api.GetRecentAsync(200, string.IsNullOrWhiteSpace(ModuleFilter) ? null : ModuleFilter!, FromDate, ToDate);
            // The list is cleared only after the fetch succeeds, so a failed call leaves the
            // previous entries in view.
            Entries.Clear();
            foreach (var entry in results) Entries.Add(entry);
            StatusMessage = null;
        }
        catch (Exception ex) { StatusMessage = "Could not load audit trail: " + ex.Message; }
        finally { IsBusy = false; }
    }
}
