/*
 * Lists pack-movement events from the pharmacy API as tickable rows, exports the ticked ones to a
 * CSV file and then records the authority's outcome for them. Export and marking reload the list
 * when they succeed. Each reload rebuilds every row, so ticks are lost. API errors are caught and
 * shown in StatusMessage instead of reaching the view.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

public partial class TrackTraceRowViewModel : ObservableObject
{
    public TrackTraceRowViewModel(TrackTraceEventDto dto) => Dto = dto;
    public TrackTraceEventDto Dto { get; }
    /// <summary>
    /// The tick read by Chosen to decide which event ids an action applies to.
    /// </summary>
    [ObservableProperty] private bool isSelected;
}

// Track-and-trace queue: pack movements filtered by their authority status, with the
// export behind it and a quick lookup of a single scanned pack in the shop's records.
public partial class TrackTraceViewModel : ObservableObject
{
    private readonly IPharmacyApiClient _api;
    private readonly PermissionContext _permissions;

    public ObservableCollection<TrackTraceRowViewModel> Rows { get; } = new();
    // The Pending-export queue is the working view; "" = everything.
    public IReadOnlyList<string> Statuses { get; } = new[] { "", "Pending", "Exported", "Sent", "Failed" };
    [ObservableProperty] private string filterStatus = "Pending";
    [ObservableProperty] private DateTime fromDate = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime toDate = DateTime.Today;

    [ObservableProperty] private string authorityReference;
    [ObservableProperty] private string lookupText = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FoundPackText))]
    private PackSerialDto foundPack;
    [ObservableProperty] private string statusMessage;

    public TrackTraceViewModel(IPharmacyApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        // Not awaited, because a constructor cannot await; LoadAsync catches its own errors into
        // StatusMessage.
        _ = LoadAsync();
    }

    /// <summary>
    /// The sold-on part is added only when SoldOn has a value; with no pack found this is null, and
    /// it refreshes whenever FoundPack changes.
    /// </summary>
    public string FoundPackText => FoundPack is { } p
        ? $"{p.ProductName} · {p.Gtin} / {p.SerialNo} · {p.BatchNo} · {p.Status}{(p.SoldOn is null ? "" : " · " + p.SoldOn)}"
        : null;

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            // Cleared before the call, so a failed request leaves the list empty with the error
            // message shown.
            Rows.Clear();
            var data = await _api.GetTrackTraceEventsAsync(
                string.IsNullOrEmpty(FilterStatus) ? null : FilterStatus, FromDate, ToDate);
            foreach (var d in data) Rows.Add(new TrackTraceRowViewModel(d));
            StatusMessage = Rows.Count == 0 ? "No pack movements in this filter." : null;
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var r in Rows) r.IsSelected = true;
    }

    private List<int> Chosen() => Rows.Where(r => r.IsSelected).Select(r => r.Dto.Id).ToList();

    [RelayCommand]
    private async Task ExportAsync()
    {
        var ids = Chosen();
        if (ids.Count == 0) { StatusMessage = "Tick the events first."; return; }
        try
        {
            // The server returns the CSV text and marks these events Exported in the same call.
            var csv = await _api.ExportTrackTraceAsync(ids);
            // The events are already marked Exported by the server, even if saving is cancelled.
            var path = PharmacyFiles.SaveCsv("track-trace-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".csv", csv);
            StatusMessage = path is null
                ? "Export cancelled - the events were still marked Exported."
                : "Saved " + path + ". Upload it to the authority's portal, then mark the events sent.";
            // Reloading drops the exported events from a Pending view.
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task MarkAsync(string outcome)
    {
        // The Sales edit permission is checked before the selection, so a user without it sees
        // only the permission message.
        if (!_permissions.CanEdit(PermissionModule.Sales)) { StatusMessage = "You don't have permission to change the queue."; return; }
        var ids = Chosen();
        if (ids.Count == 0) { StatusMessage = "Tick the events first."; return; }
        try
        {
            // Only the outcome string "Failed" marks failure, and then the reference text is also
            // sent as the error; any other value records the events as sent.
            await _api.MarkTrackTraceSentAsync(new MarkTrackTraceSentDto(ids, AuthorityReference, Failed: outcome == "Failed",
                Error: outcome == "Failed" ? AuthorityReference : null));
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task LookupAsync()
    {
        try
        {
            var parts = await _api.ParsePackAsync(LookupText);
            // The API parses the scanned text. The pack is queried only when both GTIN and serial
            // were found, so an unparsable scan ends in the same not-found message.
            FoundPack = parts.Gtin is not null && parts.SerialNo is not null
                ? await _api.FindPackAsync(parts.Gtin, parts.SerialNo)
                : null;
            StatusMessage = FoundPack is null ? "This pack is not in the shop's records." : null;
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }
}
