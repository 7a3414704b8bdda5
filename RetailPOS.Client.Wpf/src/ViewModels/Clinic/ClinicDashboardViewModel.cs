/*
 * Fetches a server-computed clinic dashboard for a date range and copies its top-doctor,
 * top-service and attention lists into bound collections. The constructor and each date change
 * start a load, but only when the permission check passes; otherwise a message is shown. Every
 * load takes a version number, so when loads overlap only the newest writes results, errors or the
 * busy flag.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Clinic;

/// <summary>
/// Clinic-tuned Reports dashboard: quick date range, headline figures, top doctors /
/// services, and a "needs your attention" list.
///
/// The server returns a <see cref="ClinicDashboardDto"/> with all the numbers already
/// computed — this class is just shape + binding glue.
/// </summary>
public partial class ClinicDashboardViewModel : ObservableObject
{
    private readonly IClinicApiClient _api;
    private readonly PermissionContext _permissions;
    /// <summary>
    /// Incremented when each load starts; a load whose number no longer matches has been superseded
    /// and discards its outcome.
    /// </summary>
    private int _loadVersion;

    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    [ObservableProperty] private ClinicDashboardDto? data;
    [ObservableProperty] private bool hasAttention;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    /// <summary>"Top" rows for the selected period, as returned by the server.</summary>
    public ObservableCollection<ClinicTopRowDto> TopDoctors { get; } = new();
    public ObservableCollection<ClinicTopRowDto> TopServices { get; } = new();
    public ObservableCollection<ClinicAttentionDto> Attention { get; } = new();

    public ClinicDashboardViewModel(IClinicApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        // Sets the backing fields directly, so no change handler fires and the constructor starts
        // exactly one load below.
        fromDate = toDate = DateTime.Today;
        if (CanView) _ = LoadAsync();
        else StatusMessage = "You don't have permission to open the clinic reports.";
    }

    public bool CanView => _permissions.CanView(PermissionModule.ClinicReports);

    // ---------------- Quick date buttons ----------------

    [RelayCommand]
    private void Today() { FromDate = ToDate = DateTime.Today; }

    [RelayCommand]
    private void Last7Days()
    {
        // Inclusive seven-day range: if today is the 10th, this gives the 4th through the 10th.
        FromDate = DateTime.Today.AddDays(-6);
        ToDate = DateTime.Today;
    }

    [RelayCommand]
    private void ThisMonth()
    {
        FromDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        ToDate = DateTime.Today;
    }

    /// <summary>
    /// Setting both dates, as the quick buttons do, starts two loads, and the version check keeps
    /// only the second. Setting a date to its current value raises no change and starts no load.
    /// </summary>
    partial void OnFromDateChanged(DateTime value) { if (CanView) _ = LoadAsync(); }
    partial void OnToDateChanged(DateTime value) { if (CanView) _ = LoadAsync(); }

    [RelayCommand]
    private async Task LoadAsync()
    {
        if (!CanView) return;
        var version = ++_loadVersion;
        IsBusy = true;
        try
        {
            var d = await _api.GetDashboardAsync(FromDate, ToDate);
            // A newer load began during the await, so this response is dropped.
            if (version != _loadVersion) return;
            Data = d;

            TopDoctors.Clear();
            foreach (var r in d.TopDoctors) TopDoctors.Add(r);
            TopServices.Clear();
            foreach (var r in d.TopServices) TopServices.Add(r);
            Attention.Clear();
            foreach (var a in d.Attention) Attention.Add(a);
            HasAttention = Attention.Count > 0;
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            if (version == _loadVersion) StatusMessage = "Could not load: " + ex.Message;
        }
        finally
        {
            // Only the newest load clears the busy flag, so an older load that finishes first
            // cannot hide the indicator.
            if (version == _loadVersion) IsBusy = false;
        }
    }
}
